/*
 * Prepares the mod's items and effects: their look, stats, drops and text. ShapeLayer rebuilds a
 * particle system for one FxMode role from a configured layer, and PaintSolid recolours copies of
 * a model's non-particle materials. The Apply methods edit prefabs from ObjectDB or ZNetScene in
 * place: harpoon stats and drops, skins and icons through Look, Borrow, Repaint and Paint, and
 * name and description tokens built by NameKey and DescKey. AddLoreTranslations registers
 * Ukrainian, Russian and English text under those same keys. Preview spawns effect copies along
 * the local player's aim, each given a LabFlight, without a real attack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace SeaShardArsenal
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Overwrites most of the particle system's settings from layer and mode. Fields of layer
        /// that are zero or less keep the source value, or fall back to a value derived from the
        /// source emission.
        /// </summary>
        private void ShapeLayer(ParticleSystem particles, FxLayer layer, FxMode mode, float radius)
        {
            // Unity module handles write straight into the particle system, so setting their
            // properties changes it without assigning the modules back.
            var main = particles.main; var emission = particles.emission;
            var ratePerSecond = emission.rateOverTimeMultiplier;
            // The source emission is read before anything changes, so the fallbacks below scale
            // from the source effect. fromBursts adds each burst's upper count, rounded: bursts of
            // 5 and 12 give 17.
            var fromBursts = 0;
            for (int b = 0; b < emission.burstCount; b++)
                fromBursts += Mathf.RoundToInt(emission.GetBurst(b).count.constantMax);
            TintSea(particles, layer.Colour.Value, layer.Opacity.Value);
            var trails = particles.trails;
            // White trail gradients together with inheritParticleColor make existing trails take
            // the tinted particle colour. Systems without trails are left without them.
            if (trails.enabled)
            {
                trails.inheritParticleColor = true;
                trails.colorOverTrail = Color.white;
                trails.colorOverLifetime = Color.white;
            }
            float size = layer.Size.Value, count = layer.Amount.Value,
                  life = layer.Life.Value, speed = layer.Speed.Value;
            // startSize3D is turned off so one size applies to all axes. A size of 0.4 gives a
            // random start size from 0.3 to 0.5.
            if (size > 0f)
            {
                main.startSize3D = false;
                main.startSize = new ParticleSystem.MinMaxCurve(size * 0.75f, size * 1.25f);
            }
            // A life of 2 gives lifetimes from 1.5 to 2 seconds.
            if (life > 0f) main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.75f, life);
            // longest is the upper lifetime, at least 0.05 s, and sizes maxParticles below so a
            // full lifetime of particles fits.
            float longest = Mathf.Max(0.05f, main.startLifetime.constantMax);
            main.startDelay = 0f;
            main.playOnAwake = true;
            main.stopAction = ParticleSystemStopAction.None;
            main.scalingMode = ParticleSystemScalingMode.Local;
            // Collision, sub emitters, lights, triggers and all velocity modules are switched off,
            // so only the settings below shape motion. Spiral turns drift back on.
            var collision = particles.collision; collision.enabled = false;
            var subEmitters = particles.subEmitters; subEmitters.enabled = false;
            var lights = particles.lights; lights.enabled = false;
            var trigger = particles.trigger; trigger.enabled = false;
            var force = particles.forceOverLifetime; force.enabled = false;
            var drag = particles.limitVelocityOverLifetime; drag.enabled = false;
            var drift = particles.velocityOverLifetime; drift.enabled = false;
            var shape = particles.shape;
            emission.enabled = true;
            switch (mode)
            {
                // Core keeps the source simulation space and shape. Trail switches to world space
                // so emitted particles stay behind while the object moves, and emits them from a
                // small sphere.
                case FxMode.Core:
                case FxMode.Trail:
                    main.loop = true;
                    if (mode == FxMode.Trail)
                    {
                        main.simulationSpace = ParticleSystemSimulationSpace.World;
                        shape.enabled = true;
                        shape.shapeType = ParticleSystemShapeType.Sphere;
                        shape.radius = 0.1f;
                        shape.position = Vector3.zero;
                        shape.rotation = Vector3.zero;
                    }
                    // Emission is replaced when an amount is configured, or when the source emits
                    // only by bursts, with no rate over time or distance. Otherwise the source
                    // emission, bursts included, is kept.
                    if (count > 0f || (ratePerSecond <= 0f && emission.rateOverDistanceMultiplier <= 0f))
                    {
                        // With amount 0 and bursts totalling 10, the rate is max(20, 40) = 40 per
                        // second. With longest 1.5 s, maxParticles is ceil(60) + 8 = 68.
                        float rate = count > 0f ? count : Mathf.Max(20f, fromBursts * 4f);
                        emission.SetBursts(new ParticleSystem.Burst[0]);
                        emission.rateOverTime = rate;
                        emission.rateOverDistance = 0f;
                        main.maxParticles = Mathf.CeilToInt(rate * longest) + 8;
                    }
                    // A start speed of zero is allowed, so some particles barely move.
                    if (speed > 0f) main.startSpeed = new ParticleSystem.MinMaxCurve(0f, speed);
                    break;
                case FxMode.Launch:
                case FxMode.Hit:
                {
                    // Uses the configured amount if there is one, otherwise the larger of the
                    // burst total and 30% of the per-second rate, with a minimum of 1. A source
                    // rate of 50 with no bursts gives 15.
                    int amount = count > 0f ? Mathf.RoundToInt(count) : Mathf.Max(1, Mathf.Max(fromBursts, Mathf.RoundToInt(ratePerSecond * 0.3f)));
                    // The effect fires once: one burst at time zero and no looping. World space
                    // leaves the particles where they spawned.
                    main.loop = false;
                    main.duration = 1f;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.maxParticles = Mathf.Max(1, amount);
                    emission.rateOverTime = 0f;
                    emission.rateOverDistance = 0f;
                    // Burst counts are shorts, so the amount is clamped to 1..32767.
                    emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(amount, 1, 32767)) });
                    // A speed of 10 gives start speeds from 4 to 10.
                    if (speed > 0f) main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
                    shape.enabled = true;
                    shape.position = Vector3.zero;
                    shape.rotation = Vector3.zero;
                    // Launch sprays forward in a 25° cone from a near-point origin. Hit bursts out
                    // of a 0.2 sphere around the impact.
                    if (mode == FxMode.Launch)
                    {
                        shape.shapeType = ParticleSystemShapeType.Cone;
                        shape.angle = 25f;
                        shape.radius = 0.05f;
                    }
                    else
                    {
                        shape.shapeType = ParticleSystemShapeType.Sphere;
                        shape.radius = 0.2f;
                    }
                    break;
                }
                case FxMode.Spiral:
                {
                    // Uses the configured amount if there is one, otherwise the source rate with a
                    // minimum of 10 per second. drive defaults to 2.5 when no speed is set.
                    float rate = count > 0f ? count : Mathf.Max(10f, ratePerSecond);
                    float drive = speed > 0f ? speed : 2.5f;
                    var turn = _spiralDirection.Value;
                    main.loop = true;
                    main.duration = 1f;
                    // Start speed is zero, so all motion comes from the drift settings below.
                    // Local space keeps the circling particles attached to the moving object.
                    main.startSpeed = 0f;
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    main.maxParticles = Mathf.CeilToInt(rate * longest) + 8;
                    emission.SetBursts(new ParticleSystem.Burst[0]);
                    emission.rateOverTime = rate;
                    emission.rateOverDistance = 0f;
                    shape.enabled = true;
                    // Rotating 90° about X lays the circle flat around the vertical axis that
                    // orbitalY spins about.
                    shape.shapeType = ParticleSystemShapeType.CircleEdge;
                    shape.position = Vector3.zero;
                    shape.rotation = new Vector3(90f, 0f, 0f);
                    // Still ignores the radius argument and uses 0.8 with full thickness. Inward
                    // uses thickness 0.15 and Outward uses 0.5.
                    shape.radius = turn == SpiralDirection.Still ? 0.8f : radius;
                    shape.radiusThickness = turn == SpiralDirection.Still ? 1f : (turn == SpiralDirection.Inward ? 0.15f : 0.5f);
                    drift.enabled = true;
                    drift.space = ParticleSystemSimulationSpace.Local;
                    // Linear velocities are zeroed, so particles move only by orbit and radial
                    // drift.
                    drift.x = 0f;
                    drift.y = 0f;
                    drift.z = 0f;
                    drift.orbitalX = 0f;
                    drift.orbitalY = _spiralTurn.Value;
                    drift.orbitalZ = 0f;
                    // A negative radial speed pulls particles toward the centre, a positive one
                    // pushes them out, and Still leaves only the orbit.
                    drift.radial = turn == SpiralDirection.Inward ? -drive
                        : turn == SpiralDirection.Outward ? drive : 0f;
                    break;
                }
            }
        }

        /// <summary>
        /// Recolours every renderer under model, inactive ones included, except particle renderers.
        /// Each material slot gets a new copy, so the source material other objects may share keeps
        /// its colour. Each call copies again.
        /// </summary>
        private static void PaintSolid(GameObject model, Color colour, float glow)
        {
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                // sharedMaterials hands back an array, and edits to it take effect only once it is
                // assigned back after the loop.
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;
                    materials[i] = new Material(materials[i]);
                    foreach (var property in new[] { "_Color", "_TintColor" })
                    {
                        if (!materials[i].HasProperty(property)) continue;
                        // Keeps the existing alpha, so the material's transparency does not
                        // change.
                        var look = colour;
                        look.a = materials[i].GetColor(property).a;
                        materials[i].SetColor(property, look);
                    }
                    // A glow of 1 gives an emission of 60% of colour, and a glow of 0 gives black
                    // emission.
                    if (materials[i].HasProperty("_EmissionColor"))
                        materials[i].SetColor("_EmissionColor", colour * (0.6f * glow));
                }
                renderer.sharedMaterials = materials;
            }
        }
        /// <summary>
        /// Rewrites the harpoon's shared item data. Damage, block, parry bonus and deflection come
        /// from Above, AboveFine and Split of the spear values. Stamina costs are set for both poke
        /// and throw.
        /// </summary>
        private void ApplyHarpoon(ObjectDB db)
        {
            var item = db.GetItemPrefab(HarpoonName)?.GetComponent<ItemDrop>();
            // If the harpoon is missing, only a warning is issued and nothing else changes.
            if (item == null) { WarnOnce(HarpoonName, "harpoon not found in ObjectDB"); return; }
            var shared = item.m_itemData.m_shared;
            shared.m_damages = Split(Above(NordSpearDamage), HarpoonMix);
            shared.m_blockPower = Above(NordSpearBlock);
            shared.m_timedBlockBonus = AboveFine(NordSpearParry);
            shared.m_deflectionForce = Above(NordSpearDeflection);
            // default zeroes all per-level damage, so upgrading the harpoon does not raise its
            // damage.
            shared.m_damagesPerLevel = default;
            shared.m_attack.m_attackStamina = HarpoonPokeStamina;
            shared.m_secondaryAttack.m_attackStamina = HarpoonThrowStamina;
        }
        /// <summary>
        /// Changes harpoon drops in the scene's creature prefabs.
        /// </summary>
        private void ApplyHarpoonDrops(ZNetScene scene)
        {
            var harpoon = scene.GetPrefab(HarpoonName);
            if (harpoon == null) { WarnOnce(HarpoonName + "-drop", "harpoon prefab not found, drops unchanged"); return; }
            int changed = 0;
            // Only existing harpoon entries in each carrier's drop list get the new chance; no
            // entry is added to carriers. A missing carrier is skipped with a warning.
            foreach (var creature in HarpoonCarriers)
            {
                var drop = scene.GetPrefab(creature)?.GetComponent<CharacterDrop>();
                if (drop == null) { WarnOnce(creature, "creature not found, its harpoon drop unchanged"); continue; }
                foreach (var d in drop.m_drops)
                    if (d.m_prefab == harpoon) { d.m_chance = HarpoonDropChance; changed++; }
            }
            var boss = scene.GetPrefab(BossName)?.GetComponent<CharacterDrop>();
            // The boss gets a guaranteed single harpoon. The Exists check stops a repeat call from
            // adding a second entry.
            if (boss == null) { WarnOnce(BossName, "Belzor not found, he does not drop the harpoon"); }
            else if (!boss.m_drops.Exists(d => d.m_prefab == harpoon))
                boss.m_drops.Add(new CharacterDrop.Drop { m_prefab = harpoon, m_amountMin = 1, m_amountMax = 1, m_chance = 1f });
            // changed counts matching drop entries, not creatures, so a creature with two harpoon
            // entries adds 2.
            Logger.LogInfo($"{HarpoonName}: drop chance {HarpoonDropChance:P0} on {changed} creature(s), always from {BossName}");
        }

        /// <summary>
        /// Computed on first read from the named layers and cached in a static field, with -1
        /// marking "not yet computed".
        /// </summary>
        private static int PreviewMask
        {
            get
            {
                if (_previewMask == -1)
                    return _previewMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                        "terrain", "vehicle", "character", "character_net", "character_ghost",
                        "character_noenv", "hitbox");
                return _previewMask;
            }
        }

        /// <summary>
        /// Shows one effect where the local player aims.
        /// </summary>
        private void Preview(PreviewKind kind)
        {
            var player = Player.m_localPlayer;
            // Does nothing without a living local player or a loaded scene.
            if (player == null || player.IsDead() || ZNetScene.instance == null) return;
            var look = player.GetLookDir();
            // Effects and the ray start one unit ahead of the eye along the look direction.
            var origin = player.GetEyePoint() + look * 1f;
            var facing = Quaternion.LookRotation(look);
            // The ray ignores trigger colliders. On a miss, the target is the point
            // PreviewMissDistance along the look direction.
            var target = Physics.Raycast(origin, look, out var hit, PreviewRange, PreviewMask,
                QueryTriggerInteraction.Ignore)
                ? hit.point : origin + look * PreviewMissDistance;

            switch (kind)
            {
                case PreviewKind.Shot:  PreviewShot(origin, facing, target); break;
                case PreviewKind.Launch:
                    // The break runs whether or not _release exists.
                    if (_release != null) Instantiate(_release, origin, facing); break;
                case PreviewKind.Hit:
                    if (_hitVisual != null) Instantiate(_hitVisual, target, Quaternion.identity); break;
                case PreviewKind.Whirlpool: PreviewWhirlpool(player); break;
            }
        }
        /// <summary>
        /// Spawns the release effect and a flying copy of the shot visual from origin toward
        /// target.
        /// </summary>
        private void PreviewShot(Vector3 origin, Quaternion facing, Vector3 target)
        {
            if (_release != null) Instantiate(_release, origin, facing);
            if (_shotVisual == null) return;
            var staff = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(StaffName)?.GetComponent<ItemDrop>() : null;
            // Uses the staff attack's projectile velocity when the staff is found and that
            // velocity is positive, otherwise PreviewFallbackSpeed.
            float velocity = staff != null && staff.m_itemData.m_shared.m_attack.m_projectileVel > 0f
                ? staff.m_itemData.m_shared.m_attack.m_projectileVel : PreviewFallbackSpeed;
            var copy = Instantiate(_shotVisual.gameObject, origin, facing);
            copy.name = "SeaShard_lab_preview";
            var flight = copy.AddComponent<LabFlight>();
            flight.m_velocity = (target - origin).normalized * velocity;
            // Flight time is distance divided by velocity: 30 units at 60 per second gives 0.5.
            flight.m_time = Vector3.Distance(origin, target) / velocity;
            flight.m_target = target;
            flight.m_hit = _hitVisual;
        }

        /// <summary>
        /// Needs the whirlpool's Aoe and its "vortex" child, and spawns nothing without both.
        /// </summary>
        private void PreviewWhirlpool(Player player)
        {
            var aoe = _whirlpool != null ? _whirlpool.GetComponent<Aoe>() : null;
            var ring = _whirlpool != null ? _whirlpool.transform.Find("vortex") : null;
            if (aoe == null || ring == null) return;
            var point = GroundRing.Surface(AimPoint(player, WhirlRange), out _);
            // Only the vortex visual is copied, not the Aoe. Adding its localPosition keeps its
            // offset from the whirlpool root.
            var copy = Instantiate(ring.gameObject, point + ring.localPosition, Quaternion.identity);
            copy.name = "SeaShard_lab_preview";
            // The copy's LabFlight time is the area effect's time-to-live.
            copy.AddComponent<LabFlight>().m_time = aoe.m_ttl;
        }
        /// <summary>
        /// Skins the four worn items, the sphere and the neck, then logs one summary line built
        /// from the strings each call returns.
        /// </summary>
        private void ApplyLooks(ObjectDB db, ZNetScene scene)
        {
            var report = new List<string> {
                Look(db, HarpoonName, "ChitinKnife_mat", HarpoonSkin, "icon_spear"),
                Look(db, ShieldName, "SerpentScaleShield_mat", ShieldSkin, "icon_shield"),
                Look(db, CapeName, "OdinCape", CapeSkin, "icon_cape"),
                Look(db, BeltName, "Belt1_Mat", BeltSkin, "icon_belt"),
                SphereLook(db), NeckLook(scene)
            };
            Logger.LogInfo("Looks: " + string.Join("; ", report));
        }

        /// <summary>
        /// The material prefix is matched with StartsWith, so it can cover several numbered
        /// variants.
        /// </summary>
        private string Look(ObjectDB db, string item, string material, Skin skin, string icon)
        {
            var prefab = db.GetItemPrefab(item);
            if (prefab == null) return $"{item} missing";
            // A skin with MaterialFrom borrows another item's material; otherwise the item's own
            // matching materials are textured in place. Either way, the number of materials is
            // reported.
            int count = skin.MaterialFrom != null
                ? Borrow(db, prefab, material, skin)
                : Repaint(prefab, material, skin);
            return $"{item} {count} material(s), icon {SetIcon(prefab, icon)}";
        }

        /// <summary>
        /// Swaps the matching material slots in prefab for one painted copy of a material taken
        /// from the item named by skin.MaterialFrom.
        /// </summary>
        private int Borrow(ObjectDB db, GameObject prefab, string prefix, Skin skin)
        {
            var from = db.GetItemPrefab(skin.MaterialFrom);
            // Looks under the "attach_skin" child if there is one, else the whole prefab, and
            // takes the first material of a non-particle renderer.
            var look = from != null ? (from.transform.Find("attach_skin") ?? from.transform) : null;
            var original = look?.GetComponentsInChildren<Renderer>(true)
                .Where(r => !(r is ParticleSystemRenderer) && r.sharedMaterial != null)
                .Select(r => r.sharedMaterial).FirstOrDefault();
            // Without a source material, falls back to painting prefab's own matching materials.
            if (original == null)
            {
                WarnOnce(skin.MaterialFrom, $"{skin.MaterialFrom} material not found, keeping RtD's");
                return Repaint(prefab, prefix, skin);
            }
            // One copy is shared by every replaced slot, and the source item's material stays as
            // it was.
            var own = new Material(original) { name = original.name + " (SeaShardArsenal)" };
            // If painting fails, the method returns 0 and the prefab is left untouched.
            if (!Paint(own, skin)) return 0;
            int count = 0;
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] != null && materials[i].name.StartsWith(prefix))
                    {
                        materials[i] = own;
                        count++;
                    }
                renderer.sharedMaterials = materials;
            }
            return count;
        }

        /// <summary>
        /// Paints the neck body renderer's own material and puts that same material on the back
        /// pads.
        /// </summary>
        private string NeckLook(ZNetScene scene)
        {
            var prefab = scene.GetPrefab(NeckName);
            var body = prefab != null ? prefab.transform.Find(NeckBody)?.GetComponent<Renderer>() : null;
            if (body == null || body.sharedMaterial == null) return $"{NeckName} body missing";
            // The body's material name serves as the prefix, so that shared material is painted
            // directly, not copied.
            int count = Repaint(body.gameObject, body.sharedMaterial.name, NeckSkin);
            var pads = prefab.transform.Find(NeckPads)?.GetComponent<Renderer>();
            // Pads take the body's material, so both show the same skin.
            if (pads != null) pads.sharedMaterial = body.sharedMaterial;
            return $"{NeckName} {count} material(s){(pads != null ? " + back pads" : "")}";
        }

        /// <summary>
        /// Paints, in place, the shared materials under root whose names start with prefix, and
        /// returns how many slots match.
        /// </summary>
        private int Repaint(GameObject root, string prefix, Skin skin)
        {
            int count = 0;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null || !material.name.StartsWith(prefix)) continue;
                    // Paint runs only for materials not yet in _painted. A recorded material is
                    // counted again but not repainted, and a failed one is not recorded, so it is
                    // tried again on the next call.
                    if (_painted.Contains(material) || Paint(material, skin))
                    {
                        _painted.Add(material);
                        count++;
                    }
                }
            }
            return count;
        }

        private bool Paint(Material material, Skin skin)
        {
            try
            {
                // White base colour lets the albedo texture show without a tint.
                material.SetColor("_Color", Color.white);
                material.SetTexture("_MainTex", LoadTexture(skin.Albedo, true));
                // The emission keyword is enabled only along with an emission map. Without a map,
                // the map is cleared but the keyword is left as it was.
                if (skin.Emission != null)
                {
                    material.SetTexture("_EmissionMap", LoadTexture(skin.Emission, true));
                    material.EnableKeyword("_EMISSION");
                }
                else material.SetTexture("_EmissionMap", null);
                material.SetColor("_EmissionColor", skin.EmissionColor);
                // Hue, saturation and value are zeroed only on shaders that have them.
                foreach (var p in new[] { "_Hue", "_Saturation", "_Value" })
                    if (material.HasProperty(p)) material.SetFloat(p, 0f);
                return true;
            }
            catch (Exception e) { WarnOnce(material.name, "textures not applied: " + e.Message); return false; }
        }
        /// <summary>
        /// Returns the icon name on success, "kept" when loading fails, and "no item" when the
        /// prefab has no ItemDrop.
        /// </summary>
        private string SetIcon(GameObject prefab, string icon)
        {
            var item = prefab.GetComponent<ItemDrop>();
            if (item == null) return "no item";
            try
            {
                var texture = LoadTexture(icon, false);
                // The sprite covers the whole texture, with a centred pivot at 100 pixels per
                // unit, and replaces all existing icons with one.
                item.m_itemData.m_shared.m_icons = new[] { Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f) };
                return icon;
            }
            catch (Exception e) { WarnOnce(icon, "icon not replaced: " + e.Message); return "kept"; }
        }
        /// <summary>
        /// These keys link the items renamed in ApplyLore to the translation tables below.
        /// </summary>
        private static string NameKey(string item) => "seashard_name_" + item;
        private static string DescKey(string item) => "seashard_desc_" + item;

        /// <summary>
        /// The leading "$" makes the name and description localization tokens, resolved through the
        /// keys registered in AddLoreTranslations. Items not found in ObjectDB are skipped without
        /// a warning.
        /// </summary>
        private void ApplyLore(ObjectDB db)
        {
            foreach (var item in DescribedRelics)
            {
                var drop = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                if (drop == null) continue;
                drop.m_itemData.m_shared.m_name = "$" + NameKey(item);
                drop.m_itemData.m_shared.m_description = "$" + DescKey(item);
            }
        }

        /// <summary>
        /// Puts NameColour in front of each of the five display names.
        /// </summary>
        private static Dictionary<string, string> Names(string staff, string shield,
            string harpoon, string cape, string belt) => new Dictionary<string, string> {
            { NameKey(StaffName), NameColour + staff }, { NameKey(ShieldName), NameColour + shield },
            { NameKey(HarpoonName), NameColour + harpoon }, { NameKey(CapeName), NameColour + cape },
            { NameKey(BeltName), NameColour + belt }
        };
        /// <summary>
        /// Registers names, the seashard_depths label and the item descriptions for each of the
        /// three languages, in separate calls per group.
        /// </summary>
        private static void AddLoreTranslations()
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so it is held in a local variable that is
            // reassigned before each call.
            string language = "Ukrainian";
            localization.AddTranslation(ref language, Names("Кермо Глибин", "Хвилеріз", "Гарпун Глибин", "Просолений Плащ", "Пояс Припливу"));
            language = "Russian";
            localization.AddTranslation(ref language, Names("Штурвал Глубин", "Волнорез", "Гарпун Глубин", "Просоленный Плащ", "Пояс Прилива"));
            language = "English";
            localization.AddTranslation(ref language, Names("Helm of the Depths", "Breakwater",
                "Harpoon of the Deep", "Brine Cape", "Tide Belt"));
            language = "Ukrainian";
            localization.AddTranslation(ref language, new Dictionary<string, string> {
                { "seashard_depths", "Крижана вода" }
            });
            language = "Russian";
            localization.AddTranslation(ref language, new Dictionary<string, string> {
                { "seashard_depths", "Ледяная вода" }
            });
            language = "English";
            localization.AddTranslation(ref language, new Dictionary<string, string> {
                { "seashard_depths", "Icy Water" }
            });
            language = "Ukrainian";
            localization.AddTranslation(ref language, new Dictionary<string, string> {
                { DescKey(StaffName), "Кермове колесо драккара, що пішов на дно над лігвом Бельзора. Роками воно лежало в холодній темряві, аж поки ламінарія не обплела його, а глибина не вселилася в дерево й бронзу. Тепер воно править не кораблем, а морем: постріл б'є крижаною водою й лишає калюжі, що сковують холодом; оберт кермом відкриває вир там, куди дивиться стерник, і вир затягує ворогів, а біля самого стерника море відступає й відкидає тих, хто підійшов надто близько. Кого вода промочить до кісток, того забирає глибина." },
                { DescKey(ShieldName), "Луска морського змія на бронзовій оправі, позеленілій від солі. Хто вдарить у неї, отримає хвилю солоної води у відповідь, а вчасне парирування здіймає вал, що розкидає всіх довкола." },
                { DescKey(HarpoonName), "Зазубрене вістря з морського уламка на держаку з плавника. Таку зброю носить рибний народ, та віддає її неохоче, а Бельзор, кажуть, ковтав її разом із човнами. Рана від неї сочиться отрутою, а кинутий гарпун не відпускає здобич." },
                { DescKey(CapeName), "Шкура асксвина, вимочена в солоній воді, аж поки не набула кольору морської трави. Вона не тягне на дно, а тримає на хвилі: хто її носить, пливе довше й легше за будь-кого з команди драккара." },
                { DescKey(BeltName), "Шкіряний пояс із бронзовою пряжкою, в яку вправлено уламок морського кристала. Він б'ється в такт припливу й повертає сили: здоров'я, витривалість і ейтр відновлюються швидше. На ньому знайдеться місце для трьох наїдків у дорогу." }
            });
            language = "Russian";
            localization.AddTranslation(ref language, new Dictionary<string, string> {
                { DescKey(StaffName), "Штурвал драккара, ушедшего на дно над логовом Бельзора. Годами он лежал в холодной темноте, пока ламинария не оплела его, а глубина не вселилась в дерево и бронзу. Теперь он правит не кораблём, а морем: выстрел бьёт ледяной водой и оставляет лужи, сковывающие холодом; поворот штурвала открывает водоворот там, куда смотрит кормчий, и водоворот затягивает врагов, а у самого кормчего море отступает и отбрасывает тех, кто подошёл слишком близко. Кого вода промочит до костей, того забирает глубина." },
                { DescKey(ShieldName), "Чешуя морского змея на бронзовой оправе, позеленевшей от соли. Кто ударит в неё, получит волну солёной воды в ответ, а вовремя парированный удар поднимает вал, что раскидывает всех вокруг." },
                { DescKey(HarpoonName), "Зазубренное остриё из морского осколка на древке из плавника. Такое оружие носит рыбий народ, но отдаёт его неохотно, а Бельзор, говорят, глотал его вместе с лодками. Рана от него сочится ядом, а брошенный гарпун не отпускает добычу." },
                { DescKey(CapeName), "Шкура асксвина, вымоченная в солёной воде, пока не стала цвета морской травы. Она не тянет на дно, а держит на волне: тот, кто её носит, плывёт дольше и легче любого из команды драккара." },
                { DescKey(BeltName), "Кожаный пояс с бронзовой пряжкой, в которую вправлен осколок морского кристалла. Он бьётся в такт прилива и возвращает силы: здоровье, выносливость и эйтир восстанавливаются быстрее. На нём найдётся место для трёх припасов в дорогу." }
            });
            language = "English";
            localization.AddTranslation(ref language, new Dictionary<string, string> {
                { DescKey(StaffName), "The steering wheel of a longship that sank above Belzor's lair. For years it lay in the cold dark, until kelp wound around it and the deep crept into its wood and bronze. Now it steers the sea instead of a ship: its bolt strikes with icy water and leaves pools that numb with cold; a turn of the wheel opens a whirlpool where the helmsman looks, and the whirlpool drags foes in, while at the helmsman's feet the sea ebbs and throws back those who came too close. Whoever the water soaks to the bone, the deep takes." },
                { DescKey(ShieldName), "Sea serpent scales on a bronze rim gone green with salt. Strike it and a wave of brine strikes back; a timely parry raises a surge that throws everyone around aside." },
                { DescKey(HarpoonName), "A barbed sea-shard point on a driftwood haft. The fish folk carry such weapons and part with them unwillingly, and Belzor, they say, swallowed them along with the boats. Its wounds seep poison, and once thrown it does not let its quarry go." },
                { DescKey(CapeName), "Asksvin hide soaked in brine until it took the colour of sea grass. It does not drag you down but keeps you afloat: its wearer swims longer and easier than anyone in a longship's crew." },
                { DescKey(BeltName), "A leather belt with a bronze buckle set with a shard of sea crystal. It beats with the tide and gives strength back: health, stamina and eitr return faster. There is room on it for three meals for the road." }
            });
        }
    }
}
