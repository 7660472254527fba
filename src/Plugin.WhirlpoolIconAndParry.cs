using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SeaShardArsenal
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private void BindSpinConfig()
        {
            _spinSounds = Config.Bind("Sounds", "Whirlpool sounds", WhirlOpenSound,
                "Sound effect prefabs played as the staff turns to open a whirlpool, comma-separated. They are added to the staff's own; empty adds none. Read at game start; only affects what you hear.");
            _spinImpactSounds = Config.Bind("Sounds", "Whirlpool impact sounds", WhirlCloseSound,
                "Sound effect prefabs played as the whirlpool opens at the crosshair, comma-separated. They are added to the staff's own; empty adds none. Read at game start; only affects what you hear.");
            _spinTrail = Config.Bind("Visuals", "Whirlpool trail", true,
                "A sea-teal streak behind the staff head while it turns to open a whirlpool. Read at game start.");
            _spinRing = Config.Bind("Visuals", "Whirlpool ring", true,
                "A thin foam ring on the ground or water at the whirlpool's edge, showing how far it pulls; it fades as the whirlpool ends. Read at game start.");
            _brightness = Config.Bind("Visuals", "Water brightness", 1f,
                new ConfigDescription(
                    "Opacity of the whirlpool's water, the shoal's mist, the parry wave and the whirlpool trail: 0.5 = faint, 3 = three times as strong. Read at game start.",
                    new AcceptableValueRange<float>(0.5f, 3f)));
        }

        private void BindIconConfig()
        {
            _customIcon = Config.Bind("Visuals", "Custom staff icon", true,
                "Draw the staff's inventory icon from its new model: tilted, with a teal halo and sparkles behind the head. Off keeps RtDOcean's icon. Read at game start.");
        }

        /// <summary>
        /// Clamps the configured water brightness to 0.5–3 whatever value the config file holds.
        /// </summary>
        private float Brightness
        {
            get
            {
                return Mathf.Clamp(_brightness.Value, 0.5f, 3f);
            }
        }

        // A copy of RtDOcean's water aura under the holder, lights taken out.
        private Aoe CloneAura(ZNetScene scene, string name)
        {
            GameObject source = Find(scene, WhirlpoolSource);
            if (source == null || source.GetComponent<Aoe>() == null)
            {
                WarnOnce(name, "RtDOcean water aura " + WhirlpoolSource + " not found, not built");
                return null;
            }
            GameObject aura = Object.Instantiate(source, Holder().transform, false);
            aura.name = name;
            StripLights(aura);
            return aura.GetComponent<Aoe>();
        }

        // The whirlpool: the water aura half as wide again, feeding Icy Water to all it holds.
        private void EnsureWhirlpool(ZNetScene scene)
        {
            if (_whirlpool != null)
            {
                return;
            }
            Aoe aoe = CloneAura(scene, WhirlpoolName);
            if (aoe == null)
            {
                return;
            }
            // 4.5 m becomes 6.75 m; its particles grow with it.
            aoe.m_radius *= SpinScale;
            ScaleEffect(aoe.gameObject, SpinScale);
            // The pulls are the current's; the aura's own push would throw enemies back out.
            aoe.m_attackForce = 0f;
            // Bosses take the same feeder, which slows them by its own boss value.
            aoe.m_statusEffect = WhirlFeedName;
            aoe.m_statusEffectIfBoss = WhirlFeedName;
            if (_castPuff != null)
            {
                aoe.m_hitEffects.m_effectPrefabs = AppendEffect(aoe.m_hitEffects.m_effectPrefabs, _castPuff);
            }
            // The aura's own spinning water and splashes are silenced; the lab's layers take
            // their place.
            int tinted = TintAura(aoe.gameObject, null, WaterAlpha * Brightness, 0f);
            _whirlpool = aoe.gameObject;
            string vortex = BuildVortex(scene);
            string ring = _spinRing.Value ? AddEdgeRing(scene, aoe) : "off";
            Logger.LogInfo($"Created {WhirlpoolName} from {WhirlpoolSource}: radius {aoe.m_radius:0.##} m (x{SpinScale}), " +
                $"{aoe.m_ttl} s, +1 Icy Water a hit ({WhirlFeedName}), pulls up to {PullStep} m a second to {PullHold} m " +
                $"from its centre, {tinted} water part(s) at {WaterAlpha * Brightness:0.##} alpha; lab: {vortex}; ring: {ring}");
        }

        // A GroundRing at the whirlpool's edge, drawn with the water splash ring's material.
        private string AddEdgeRing(ZNetScene scene, Aoe aoe)
        {
            Transform source = FindChild(Find(scene, RingSource), "ring");
            ParticleSystemRenderer look = source != null ? source.GetComponent<ParticleSystemRenderer>() : null;
            if (look == null || look.sharedMaterial == null)
            {
                WarnOnce("whirl-ring", "water ring material not found, the whirlpool has no edge ring");
                return "missing";
            }
            GroundRing ring = aoe.gameObject.AddComponent<GroundRing>();
            ring.m_material = look.sharedMaterial;
            ring.m_color = SeaFoam;
            ring.m_radius = aoe.m_radius;
            ring.m_alpha = RingAlpha;
            // The ring fades out over the whirlpool's life.
            ring.m_lifetime = aoe.m_ttl;
            return $"{aoe.m_radius:0.##} m at {RingAlpha} alpha";
        }

        // The shoal that comes with the whirlpool: harmless, but it keeps feeding Icy Water.
        private void EnsureShoal(ZNetScene scene)
        {
            if (_shoal != null)
            {
                return;
            }
            Aoe aoe = CloneAura(scene, ShoalName);
            if (aoe == null)
            {
                return;
            }
            aoe.m_damage = new HitData.DamageTypes();
            aoe.m_damagePerLevel = new HitData.DamageTypes();
            aoe.m_attackForce = 0f;
            aoe.m_ttl = ShoalLifetime;
            aoe.m_ttlMax = 0f;
            aoe.m_statusEffect = ShoalFeedName;
            aoe.m_statusEffectIfBoss = ShoalFeedName;
            int tinted = TintAura(aoe.gameObject, null, ShoalAlpha, 0f);
            string mist = AddSeaMist(scene, aoe);
            _shoal = aoe.gameObject;
            Logger.LogInfo($"Created {ShoalName}: no damage, radius {aoe.m_radius:0.##} m, {ShoalLifetime} s, " +
                $"+1 Icy Water per {ShoalFeedInterval} s ({ShoalFeedName}), {tinted} water part(s) at {ShoalAlpha} alpha; mist: {mist}");
        }

        /// <summary>
        /// Shapes one system of the water guard into an upright sheet 1.6 m wide and 1.7 m high
        /// that drifts toward the attackers. It loops, follows the guard and stays silent until
        /// the guard plays it.
        /// </summary>
        private static void Curtain(ParticleSystem particles, Color colour, float alpha, float rate, int maxParticles,
            Vector2 lifetime, Vector2 size, float speed, float delay)
        {
            TintSea(particles, colour, alpha);
            // The upright circle is 1.6 m across; its own scale stretches it to 1.7 m high.
            particles.transform.localPosition = Vector3.zero;
            particles.transform.localRotation = Quaternion.identity;
            particles.transform.localScale = new Vector3(1f, 1.7f / 1.6f, 1f);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startDelay = delay;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime.x, lifetime.y);
            main.startSize3D = false;
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = maxParticles;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.enabled = true;
            emission.SetBursts(new ParticleSystem.Burst[0]);
            emission.rateOverTime = rate;
            emission.rateOverDistance = 0f;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.8f;
            shape.radiusThickness = 1f;
            shape.position = Vector3.zero;
            shape.rotation = Vector3.zero;
            // The only motion is the drift forward, along the bearer's look.
            ParticleSystem.VelocityOverLifetimeModule drift = particles.velocityOverLifetime;
            drift.enabled = true;
            drift.space = ParticleSystemSimulationSpace.Local;
            drift.x = 0f;
            drift.y = 0f;
            drift.z = speed;
            ParticleSystem.ForceOverLifetimeModule force = particles.forceOverLifetime;
            force.enabled = false;
            ParticleSystem.CollisionModule collision = particles.collision;
            collision.enabled = false;
            ParticleSystem.SubEmittersModule subEmitters = particles.subEmitters;
            subEmitters.enabled = false;
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        // The staff takes the roots staff's model, dressed in the staff's own texture, with a
        // sea-teal glow.
        private string RetextureStaff(ZNetScene scene, GameObject staffPrefab)
        {
            GameObject donor = ObjectDB.instance.GetItemPrefab(StaffModelSource);
            Transform donorAttach = donor != null ? donor.transform.Find("attach") : null;
            Transform ownAttach = staffPrefab.transform.Find("attach");
            if (donorAttach == null || ownAttach == null)
            {
                WarnOnce(StaffModelSource, "model not found, the staff keeps RtDOcean's");
                return "RtDOcean model";
            }
            // The texture is read from the old model before it goes.
            Texture texture = ownAttach.GetComponentsInChildren<Renderer>(true)
                .Where(r => !(r is ParticleSystemRenderer) && r.sharedMaterial != null && r.sharedMaterial.HasProperty("_MainTex"))
                .Select(r => r.sharedMaterial.GetTexture("_MainTex"))
                .FirstOrDefault(t => t != null);
            // As for the wand: copied under the holder, moved under the staff with the donor's
            // pose, and only then is the old "attach" removed.
            GameObject attach = Object.Instantiate(donorAttach.gameObject, Holder().transform, false);
            attach.name = "attach";
            attach.transform.SetParent(staffPrefab.transform, false);
            attach.transform.localPosition = donorAttach.localPosition;
            attach.transform.localRotation = donorAttach.localRotation;
            attach.transform.localScale = donorAttach.localScale;
            Object.DestroyImmediate(ownAttach.gameObject);

            // Each donor material is copied once, so the roots staff keeps its look.
            Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
            foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                Material[] slots = renderer.sharedMaterials;
                for (int i = 0; i < slots.Length; i++)
                {
                    Material source = slots[i];
                    bool body = source != null && source.name.StartsWith(StaffMaterial);
                    bool glow = source != null && source.name.StartsWith(StaffGlowMaterial);
                    if (!body && !glow)
                    {
                        continue;
                    }
                    if (!copies.TryGetValue(source, out Material copy))
                    {
                        copy = new Material(source) { name = source.name + " (SeaShardArsenal)" };
                        if (body && texture != null)
                        {
                            copy.SetTexture("_MainTex", texture);
                        }
                        if (glow)
                        {
                            copy.SetColor("_Color", HelmGlow);
                            copy.SetColor("_EmissionColor", HelmGlow);
                            copy.EnableKeyword("_EMISSION");
                        }
                        copies.Add(source, copy);
                    }
                    slots[i] = copy;
                }
                renderer.sharedMaterials = slots;
            }
            return string.Format("{0} model, {1} in {2}, {3} glowing {4:0.00},{5:0.00},{6:0.00}", StaffModelSource,
                StaffMaterial, texture != null ? texture.name : "its own texture", StaffGlowMaterial, HelmGlow.r, HelmGlow.g, HelmGlow.b);
        }

        /// <summary>
        /// Draws the staff's icon from its new model: a shot of the model, its head cropped out,
        /// toned down, over a teal halo, with sparkles. The sprite replaces every icon. On failure
        /// the staff keeps its icon.
        /// </summary>
        private string ApplyIcon(ZNetScene scene, GameObject staffPrefab, ItemDrop staff)
        {
            if (!_customIcon.Value)
            {
                return "off";
            }
            Transform attach = staffPrefab.transform.Find("attach");
            if (attach == null)
            {
                WarnOnce("icon", "staff model not found, the staff keeps its icon");
                return "kept";
            }
            // The stage sits far above the world, so the camera sees the model alone.
            GameObject stage = new GameObject("SeaShard_iconstage");
            stage.transform.position = new Vector3(0f, 5000f, 0f);
            RenderTexture target = new RenderTexture(RenderSize, RenderSize, 24);
            RenderTexture previous = RenderTexture.active;
            Texture2D shot = null;
            try
            {
                // The model's scripts go, so nothing of the staff runs on the stage.
                GameObject model = Object.Instantiate(attach.gameObject, Holder().transform, false);
                foreach (MonoBehaviour script in model.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    Object.DestroyImmediate(script);
                }
                model.transform.SetParent(stage.transform, false);
                model.transform.localRotation = Quaternion.Euler(0f, 0f, IconTilt);
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true)
                    .Where(r => !(r is ParticleSystemRenderer)).ToArray();
                if (renderers.Length == 0)
                {
                    throw new InvalidOperationException("the staff model has no renderer");
                }
                Bounds bounds = renderers[0].bounds;
                foreach (Renderer renderer in renderers)
                {
                    bounds.Encapsulate(renderer.bounds);
                    // The stage's own copies carry the emission scaled for the shot.
                    renderer.sharedMaterials = renderer.sharedMaterials.Select(ShotMaterial).ToArray();
                }

                GameObject eye = new GameObject("camera");
                eye.transform.SetParent(stage.transform, false);
                eye.transform.position = bounds.center - Vector3.forward * (bounds.extents.z + 1f);
                Camera camera = eye.AddComponent<Camera>();
                camera.enabled = false;
                camera.orthographic = true;
                camera.orthographicSize = Mathf.Max(bounds.extents.x, bounds.extents.y) * 1.05f;
                camera.nearClipPlane = 0.1f;
                camera.farClipPlane = bounds.size.z + 2f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.targetTexture = target;
                camera.Render();
                RenderTexture.active = target;
                shot = new Texture2D(RenderSize, RenderSize, TextureFormat.RGBA32, false);
                shot.ReadPixels(new Rect(0f, 0f, RenderSize, RenderSize), 0, 0);
                shot.Apply();
                camera.targetTexture = null;

                Texture2D icon = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false) { name = StaffName + "_icon" };
                icon.SetPixels(IconPixels(shot));
                icon.Apply();
                staff.m_itemData.m_shared.m_icons = new[] { Sprite.Create(icon,
                    new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f) };
                return $"drawn from the model at {RenderSize} px, tilted {IconTilt}°, {IconSize} px with halo and {Sparkles} sparkles";
            }
            catch (Exception e)
            {
                WarnOnce("icon", "icon not drawn: " + e.Message);
                return "kept";
            }
            finally
            {
                RenderTexture.active = previous;
                target.Release();
                Object.DestroyImmediate(stage);
                if (shot != null)
                {
                    Object.DestroyImmediate(shot);
                }
            }
        }

        private static Material ShotMaterial(Material material)
        {
            if (material == null || !material.HasProperty("_EmissionColor"))
            {
                return material;
            }
            Material copy = new Material(material);
            copy.SetColor("_EmissionColor", material.GetColor("_EmissionColor") * IconEmissionFactor);
            return copy;
        }

        /// <summary>
        /// The head is the top CropShare of the shot below a CropTopMargin strip; that square,
        /// centred, is scaled to IconSize, desaturated and darkened, and laid over a halo centred
        /// in the top HeadBand of the icon, where the sparkles fall too.
        /// </summary>
        private static Color[] IconPixels(Texture2D shot)
        {
            float crop = CropShare * RenderSize;
            float left = (RenderSize - crop) / 2f;
            float bottom = RenderSize * (1f - CropTopMargin) - crop;
            float headY = 1f - HeadBand / 2f;
            Color halo = Color.Lerp(SeaTeal, Color.white, HaloWhiten);
            Color[] pixels = new Color[IconSize * IconSize];
            for (int y = 0; y < IconSize; y++)
            {
                for (int x = 0; x < IconSize; x++)
                {
                    float u = (x + 0.5f) / IconSize;
                    float v = (y + 0.5f) / IconSize;
                    Color c = shot.GetPixelBilinear((left + u * crop) / RenderSize, (bottom + v * crop) / RenderSize);
                    float grey = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                    c.r = Mathf.Lerp(c.r, grey, IconDesaturate) * IconDarken;
                    c.g = Mathf.Lerp(c.g, grey, IconDesaturate) * IconDarken;
                    c.b = Mathf.Lerp(c.b, grey, IconDesaturate) * IconDarken;
                    // The halo fades to nothing at HaloRadius from its centre and shows only
                    // where the model does not cover it.
                    float d = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - headY) * (v - headY)) / HaloRadius;
                    float glow = Mathf.Clamp01(1f - d);
                    glow = glow * glow * HaloAlpha * (1f - c.a);
                    float a = c.a + glow;
                    if (a > 0f)
                    {
                        c = new Color((c.r * c.a + halo.r * glow) / a, (c.g * c.a + halo.g * glow) / a,
                            (c.b * c.a + halo.b * glow) / a, a);
                    }
                    pixels[y * IconSize + x] = c;
                }
            }
            // The same seed gives the same sparkles on every start; each is a small cross.
            System.Random random = new System.Random(SparkleSeed);
            int band = Mathf.RoundToInt(IconSize * (1f - HeadBand));
            for (int i = 0; i < Sparkles; i++)
            {
                int x = random.Next(1, IconSize - 1);
                int y = random.Next(band, IconSize - 1);
                float strength = 0.5f + 0.5f * (float)random.NextDouble();
                foreach ((int dx, int dy, float share) in new[] { (0, 0, 1f), (1, 0, 0.4f), (-1, 0, 0.4f), (0, 1, 0.4f), (0, -1, 0.4f) })
                {
                    int k = (y + dy) * IconSize + x + dx;
                    pixels[k] = Color.Lerp(pixels[k], Color.white, strength * share);
                }
            }
            return pixels;
        }

        /// <summary>
        /// Decodes a PNG shipped in the plug-in under its file name once, then hands out the same
        /// texture. A missing or unreadable image throws.
        /// </summary>
        private static Texture2D LoadTexture(string name, bool mipChain)
        {
            if (LoadedTextures.TryGetValue(name, out Texture2D cached) && cached != null)
            {
                return cached;
            }
            using (Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("texture " + name + " is not in the plug-in");
                }
                MemoryStream bytes = new MemoryStream();
                stream.CopyTo(bytes);
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain) { name = name };
                if (!texture.LoadImage(bytes.ToArray()))
                {
                    throw new InvalidDataException("texture " + name + " could not be read");
                }
                LoadedTextures[name] = texture;
                return texture;
            }
        }

        /// <summary>
        /// The game's parry window: the block went up less than 0.25 s before the hit, with a
        /// blocker whose timed block bonus is above 1.
        /// </summary>
        private static bool PerfectParry(Player player, ItemDrop.ItemData blocker)
        {
            float raised = BlockTimer(player);
            return raised >= 0f && raised < 0.25f && blocker.m_shared.m_timedBlockBonus > 1f;
        }

        // A parried enemy within five metres is thrown back and soaked, at most once a second.
        private void StaffParry(Player player, Character attacker, HitData hit)
        {
            if (Time.time - _lastStaffParry < StaffParryCooldown || attacker.IsDead() || !BaseAI.IsEnemy(player, attacker) ||
                Vector3.Distance(player.transform.position, attacker.transform.position) > StaffParryReach)
            {
                return;
            }

            _lastStaffParry = Time.time;
            Vector3 dir = attacker.transform.position - player.transform.position;
            dir.y = 0f;
            // No damage: the push, and the parry feeder's two Icy Water stacks at the player's
            // Elemental Magic, which the geyser's frost then follows.
            HitData push = new HitData
            {
                m_point = attacker.GetCenterPoint(),
                m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : player.transform.forward,
                m_pushForce = StaffParryPush,
                m_statusEffectHash = ParryFeedName.GetStableHashCode(),
                m_skill = Skills.SkillType.ElementalMagic,
                m_skillLevel = player.GetSkillLevel(Skills.SkillType.ElementalMagic),
                m_hitType = HitData.HitType.PlayerHit,
                m_blockable = false,
                m_dodgeable = false
            };
            push.SetAttacker(player);
            attacker.Damage(push);

            if (_blockSplash != null)
            {
                Object.Instantiate(_blockSplash, attacker.GetCenterPoint(), Quaternion.identity);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class NeckCallPatch
        {
            /// <summary>
            /// Only the local player's attacks with a weapon that calls the Neck are taken over:
            /// the call goes ahead when TryNeckCall allows it, and the secondary attack dismisses
            /// instead of attacking.
            /// </summary>
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, out bool __state)
            {
                __state = false;
                Player player = __instance as Player;
                if (player == null || player != Player.m_localPlayer)
                {
                    return true;
                }

                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                GameObject call = weapon != null ? weapon.m_shared.m_attack.m_attackProjectile : null;
                if (call == null || !call.name.StartsWith(NeckName))
                {
                    return true;
                }

                if (secondaryAttack)
                {
                    DismissNecks(player);
                    return false;
                }
                __state = TryNeckCall(player);
                return __state;
            }

            /// <summary>
            /// A call that TryNeckCall let through but the game did not start (too little
            /// stamina) is taken back, so no Neck is pending and a stray one is unsummoned.
            /// </summary>
            private static void Postfix(bool __result, bool __state)
            {
                if (__state && !__result)
                {
                    _pendingNecks = 0;
                }
            }
        }
    }
}
