/*
 * Retunes a staff and a shield and builds the effect prefabs they use, and adds a Harmony postfix
 * so every relic prefab reports at least the tier of RelicLand. ApplyRelics runs the ObjectDB-side
 * steps once both ObjectDB and the scene exist. AssignToStaff rewrites the staff's attack values
 * on every call but does the visual work only once, guarded by _staffPatched. The release effect,
 * seawater pool, parry wave and block splash are cloned under Holder() and cached in fields, so
 * each Ensure method builds its prefab at most once. Shared helpers look prefabs up in ZNetScene
 * and then in PrefabManager, copy and strip children, and log a missing source once per key
 * through WarnOnce; the parry and block reactions are rate-limited by Time.time stamps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree;
using PassiveTree.Loot;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SeaShardArsenal
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds RelicLevel as a postfix on the Level overload that takes a string and an int; the
        /// reflection lookup needs Static and NonPublic because RelicLevel is private static.
        /// </summary>
        private void PatchPovTier(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(CraftLevel), nameof(CraftLevel.Level), new[] { typeof(string), typeof(int) }),
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(RelicLevel), BindingFlags.Static | BindingFlags.NonPublic)));
            Logger.LogInfo($"Path of Valheiman counts the {Relics.Count} sea relics as {RelicLand} gear");
        }

        /// <summary>
        /// Harmony binds postfix parameters by name, so prefab must match the original's parameter
        /// name, and __result by ref lets the postfix change the returned level. The level is only
        /// ever raised: if the original returns 3 and the RelicLand tier is 5, the result becomes
        /// 5; a result of 7 stays 7. Null names and prefabs not in Relics pass through unchanged.
        /// </summary>
        private static void RelicLevel(string prefab, ref int __result)
        {
            if (prefab != null && Relics.Contains(prefab))
            {
                int tier = BiomeLevels.Of(RelicLand);
                if (__result < tier)
                {
                    __result = tier;
                }
            }
        }

        /// <summary>
        /// Does nothing until both ObjectDB and the scene exist, so calling it early is harmless.
        /// EnsureSlowEffects runs ahead of the other steps.
        /// </summary>
        private void ApplyRelics(ZNetScene scene)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || scene == null)
            {
                return;
            }

            EnsureSlowEffects(db);
            ApplySphere(db, scene);
            ApplyHarpoon(db);
            ApplyLooks(db, scene);
            ApplyShield(db);
            ApplyLore(db);
            ApplyStaffAndCapeBalance(db);
        }

        /// <summary>
        /// Logs only the first warning for each key: a second call with the same key finds it
        /// already in _warned, Add returns false, and nothing is logged.
        /// </summary>
        private void WarnOnce(string key, string message)
        {
            if (_warned.Add(key))
            {
                Logger.LogWarning($"{key}: {message}");
            }
        }

        /// <summary>
        /// The name hash keeps this idempotent: a prefab whose name is already in the lookup is not
        /// added to m_prefabs again, and the first one registered under that name stays. Writing
        /// named[hash] keeps the lookup in step with the list, so a second Register of the same
        /// name is skipped.
        /// </summary>
        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            Dictionary<int, GameObject> named = NamedPrefabs(scene);
            int hash = prefab.name.GetStableHashCode();
            if (!named.ContainsKey(hash))
            {
                scene.m_prefabs.Add(prefab);
                named[hash] = prefab;
            }
        }

        private void AssignToStaff(ZNetScene scene)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || scene == null || _clone == null)
            {
                return;
            }

            GameObject staffPrefab = db.GetItemPrefab(StaffName);
            ItemDrop staff = staffPrefab != null ? staffPrefab.GetComponent<ItemDrop>() : null;
            if (staff == null)
            {
                WarnOnce(StaffName, "staff not found in ObjectDB");
                return;
            }

            // Every run must be able to reach and fix these, so they cannot be rewritten only on the
            // first.
            ItemDrop.ItemData.SharedData shared = staff.m_itemData.m_shared;
            // Projectile, eitr and stamina costs, the on-hit status effect and the whirlpool are
            // reassigned on every call, before the _staffPatched check.
            Attack primary = shared.m_attack;
            primary.m_attackProjectile = _clone;
            primary.m_attackEitr = PrimaryEitr;
            primary.m_attackStamina = PrimaryStamina;

            // The depths' own status effect, set directly.
            EnsureSlowEffects(db);
            shared.m_attackStatusEffect = _depths;
            // A chance of 1 means every hit of the attack applies _depths.
            shared.m_attackStatusEffectChance = 1f;

            AssignWhirlpool(shared.m_secondaryAttack);

            // Everything below runs only once; a second pass would append the release effect again
            // and add another head light and its particle copies, because those helpers create new
            // objects each time.
            if (_staffPatched)
            {
                return;
            }

            ReplaceCastSounds(scene, primary);

            if (_release != null)
            {
                primary.m_triggerEffect.m_effectPrefabs = AppendEffect(primary.m_triggerEffect.m_effectPrefabs, _release);
            }

            // Each helper returns a short status string such as "off" or "missing", and these
            // strings feed only the summary log line.
            string look = RetextureStaff(scene, staffPrefab);
            string head = AddHeadGlow(scene, staffPrefab);
            string block = AddWaterGuard(scene, staffPrefab);
            string spin = PatchSpin(scene, staffPrefab, shared.m_secondaryAttack);
            string icon = ApplyIcon(scene, staffPrefab, staff);
            _staffPatched = true;
            Logger.LogInfo(
                $"{StaffName}: projectile -> {CloneName}, cast effects: {Names(primary.m_startEffect.m_effectPrefabs)}, " +
                $"release effects: {Names(primary.m_triggerEffect.m_effectPrefabs)}, look: {look}, " +
                $"head glow: {head}; " +
                $"block: {block}, parry x{AboveFine(StrikeStaffParry)} pushes {StaffParryPush}; spin: {spin}; icon: {icon}");
        }

        // The configured sounds replace the cast's own sound effects; its other effects stay.
        private void ReplaceCastSounds(ZNetScene scene, Attack attack)
        {
            // Example: " sfxA, ,sfxB,sfxA" parses to sfxA and sfxB. An empty or blank setting
            // returns here and leaves the cast effects untouched.
            List<string> sounds = ParseList(_castSounds.Value);
            if (sounds.Count == 0)
            {
                return;
            }

            // Only entries whose prefab name starts with "sfx" are dropped. AddEffects then
            // appends the configured prefabs, skipping any already in the list.
            List<EffectList.EffectData> effects = attack.m_startEffect.m_effectPrefabs.Where(e => !IsSound(e)).ToList();
            AddEffects(scene, effects, sounds);
            attack.m_startEffect.m_effectPrefabs = effects.ToArray();
        }

        /// <summary>
        /// Makes a silent copy of the source effect: lights and shakers are stripped, every
        /// particle system is silenced, and the ZSFX and AudioSource components are destroyed. It
        /// returns null when the source is missing, and AssignToStaff checks _release before
        /// appending it.
        /// </summary>
        private GameObject CreateReleaseEffect(ZNetScene scene)
        {
            GameObject source = Find(scene, ReleaseSource);
            if (source == null)
            {
                WarnOnce(ReleaseSource, "frost staff launch effect not found, no launch effect");
                return null;
            }

            // The clone is parented under Holder() and keeps its local transform, because the
            // false argument means world position is not preserved.
            GameObject release = Object.Instantiate(source, Holder().transform, false);
            release.name = ReleaseName;
            StripLights(release);
            StripShakers(release);
            foreach (ParticleSystem ps in release.GetComponentsInChildren<ParticleSystem>(true))
            {
                Silence(ps);
            }
            foreach (ZSFX sfx in release.GetComponentsInChildren<ZSFX>(true))
            {
                Object.DestroyImmediate(sfx);
            }
            foreach (AudioSource audio in release.GetComponentsInChildren<AudioSource>(true))
            {
                Object.DestroyImmediate(audio);
            }
            return release;
        }

        // A point light at the staff head, with the frost staff's flare and embers and a few water drops.
        private string AddHeadGlow(ZNetScene scene, GameObject staff)
        {
            if (!_headGlow.Value)
            {
                return "off";
            }

            // Both the mesh child and a glow Light are needed; either one missing gives a single
            // warning and "missing" in the summary, with nothing added.
            Transform mesh = staff.transform.Find(StaffMeshPath);
            Light source = GlowSource(scene);
            if (mesh == null || source == null)
            {
                WarnOnce("head", "staff head or glow source not found, no head glow");
                return "missing";
            }

            // With t = 0.75 the colour is a quarter the source light and three quarters
            // FallbackGlow; for example, red (1,0,0) against blue (0,0,1) gives (0.25,0,0.75).
            Color colour = Color.Lerp(source.color, FallbackGlow, 0.75f);
            Light light = AddLight(mesh, "SeaShardArsenal_head", StaffHeadPosition, colour, HeadLightIntensity, HeadLightRange, source);
            List<string> parts = new List<string> { "light" };
            GameObject donor = Find(scene, HeadFxSource);
            GameObject splash = Find(scene, HeadMistSource);
            // The flare uses the head colour, HeadFlareAlpha and full emission; the embers use
            // HeadSparkColour at alpha 0.6 and half emission. A missing part adds "no flare" or
            // "no embers (1)" to the summary instead.
            parts.Add(AddHeadPart(donor, "flare", light.transform, colour, HeadFlareAlpha, 1f));
            parts.Add(AddHeadPart(donor, "embers (1)", light.transform, HeadSparkColour, 0.6f, 0.5f));

            // Takes the first transform named "GameObject" anywhere under the splash prefab,
            // inactive ones included. A missing splash prefab gives null, and the droplets are
            // skipped without a warning.
            Transform drops = FindChild(splash, "GameObject");
            if (drops != null)
            {
                GameObject copy = CopyChild(drops.gameObject, light.transform);
                ScaleEffect(copy, 0.12f);
                foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                {
                    TintSea(ps, HeadSparkColour, 0.2f);
                    ParticleSystem.MainModule main = ps.main;
                    main.loop = true;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
                    // The copied splash is turned into a steady trickle: it is shrunk to 0.12, set
                    // to loop, given a lifetime of 0.8 to 1.4 s and 15% of its start speed, and
                    // its bursts are replaced by continuous emission at HeadMistRate.
                    main.startSpeedMultiplier *= 0.15f;
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.SetBursts(new ParticleSystem.Burst[0]);
                    em.rateOverTime = HeadMistRate;
                }
                parts.Add("water droplets");
            }

            // Example summary: "light + flare + embers (1) + water droplets".
            return string.Join(" + ", parts);
        }

        private string AddHeadPart(GameObject donor, string child, Transform head, Color colour, float alpha, float rate)
        {
            Transform part = FindChild(donor, child);
            // A child that exists but has no ParticleSystem of its own is treated as missing.
            if (part == null || part.GetComponent<ParticleSystem>() == null)
            {
                WarnOnce("head-" + child, $"{child} not found on {(donor != null ? donor.name : "a missing staff")}, the staff head goes without it");
                return "no " + child;
            }

            // StripLights runs on the copy, so the donor's lights are not carried onto the staff
            // head; only the point light from AddLight lights it.
            GameObject copy = CopyChild(part.gameObject, head);
            StripLights(copy);
            foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                TintSea(ps, colour, alpha);
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTimeMultiplier *= rate;
            }
            return child;
        }

        /// <summary>
        /// Builds a point light with shadows off. The render mode and culling mask are copied from
        /// template, so template must not be null; AddHeadGlow checks this before calling.
        /// </summary>
        private static Light AddLight(Transform parent, string name, Vector3 localPosition, Color color, float intensity, float range, Light template)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            light.shadows = LightShadows.None;
            light.renderMode = template.renderMode;
            light.cullingMask = template.cullingMask;
            return light;
        }

        private static GameObject CopyChild(GameObject source, Transform parent)
        {
            // The copy is instantiated under Holder() and then re-parented with worldPositionStays
            // false, and its local position and rotation are zeroed, so it sits at the new
            // parent's origin whatever offset it had in the donor. This relies on Instance being
            // set.
            GameObject copy = Object.Instantiate(source, Instance.Holder().transform, false);
            copy.name = source.name;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            return copy;
        }

        // Childless light objects go whole; elsewhere only the light and its flicker and LOD scripts.
        private static void StripLights(GameObject go)
        {
            // The root is never destroyed whole, because the owner != go check sends a light on
            // the root to the component-only branch. GetComponentsInChildren returns an array
            // filled before the loop starts, so destroying objects inside the loop does not change
            // what it visits.
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                GameObject owner = light.gameObject;
                if (owner != go && owner.transform.childCount == 0)
                {
                    Object.DestroyImmediate(owner);
                }
                else
                {
                    foreach (LightFlicker flicker in owner.GetComponents<LightFlicker>())
                    {
                        Object.DestroyImmediate(flicker);
                    }
                    foreach (LightLod lod in owner.GetComponents<LightLod>())
                    {
                        Object.DestroyImmediate(lod);
                    }
                    Object.DestroyImmediate(light);
                }
            }
        }

        private static Transform FindChild(GameObject root, string name)
        {
            if (root == null)
            {
                return null;
            }

            // The search includes the root itself and inactive children, and the first match in
            // hierarchy order wins when names repeat.
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
        }

        /// <summary>
        /// Duplicates are avoided by prefab reference, not by name. A name that resolves to nothing
        /// is warned about once under that name and skipped.
        /// </summary>
        private void AddEffects(ZNetScene scene, List<EffectList.EffectData> target, IEnumerable<string> prefabNames)
        {
            foreach (string prefabName in prefabNames)
            {
                GameObject prefab = Find(scene, prefabName);
                if (prefab == null)
                {
                    WarnOnce(prefabName, "effect prefab not found, skipped");
                }
                else if (target.All(e => e.m_prefab != prefab))
                {
                    target.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 });
                }
            }
        }

        private static bool IsSound(EffectList.EffectData effect)
        {
            return effect != null && effect.m_prefab != null && effect.m_prefab.name.StartsWith("sfx");
        }

        private static List<string> ParseList(string value)
        {
            // A null setting is treated as empty. Entries are trimmed, blanks are dropped, and
            // repeats are removed while keeping first-seen order.
            return (value ?? string.Empty).Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct()
                .ToList();
        }

        private static string Names(IEnumerable<EffectList.EffectData> effects)
        {
            return string.Join(", ", effects.Where(e => e != null && e.m_prefab != null).Select(e => e.m_prefab.name));
        }

        /// <summary>
        /// The scene's own prefab table is tried first, and then Jotunn's PrefabManager for prefabs
        /// that are registered only there.
        /// </summary>
        private static GameObject Find(ZNetScene scene, string name)
        {
            GameObject prefab = scene.GetPrefab(name);
            if (prefab != null)
            {
                return prefab;
            }
            return PrefabManager.Instance.GetPrefab(name);
        }

        private static HitData.DamageTypes PuddleDamage()
        {
            // A new value is built on each call; EnsurePuddles uses it both for the pool's Aoe and
            // for the 15 frost shown in its log line.
            return new HitData.DamageTypes { m_frost = 15f };
        }

        private void EnsurePuddles(ZNetScene scene)
        {
            // The pool is built once and cached in _puddle. A failed build leaves it null, so the
            // next call tries again, and a missing source is still warned about only once.
            if (_puddle != null)
            {
                return;
            }

            // RtDOcean's water aura cloned into a small pool: no flat floor, no lights, no colliders or
            // hit effects, per-second frost and the depths feed instead of its own damage.
            GameObject wave = Find(scene, PuddleSource);
            if (wave == null)
            {
                WarnOnce(PuddleSource, "water aura not found, the staff leaves no seawater pools");
                return;
            }

            GameObject puddle = Object.Instantiate(wave, Holder().transform, false);
            puddle.name = PuddleName;
            Aoe aoe = puddle.GetComponent<Aoe>();
            if (aoe == null)
            {
                WarnOnce("puddle-aoe", PuddleSource + " has no Aoe component");
                Object.Destroy(puddle);
                return;
            }

            // Trimmed to a two-metre pool lasting six seconds.
            float factor = PuddleRadius / Mathf.Max(aoe.m_radius, 0.01f);
            aoe.m_damage = PuddleDamage();
            aoe.m_damagePerLevel = new HitData.DamageTypes();
            aoe.m_radius = PuddleRadius;
            aoe.m_ttl = PuddleLifetime;
            aoe.m_ttlMax = 0f;
            // With a one-second hit interval and hitSame off, the pool deals its frost each second
            // and never hits its owner, friendlies or props.
            aoe.m_hitInterval = 1f;
            aoe.m_hitOwner = false;
            aoe.m_useAttackSettings = false;
            aoe.m_hitSame = false;
            aoe.m_hitFriendly = false;
            aoe.m_hitProps = false;
            aoe.m_attackForce = 0f;
            aoe.m_statusEffect = PuddleFeedName;
            aoe.m_statusEffectIfBoss = PuddleFeedName;
            aoe.m_statusEffectIfPlayer = "";
            // Hit and initiate effects are emptied so the pool spawns no visuals of its own when
            // it starts or hits.
            aoe.m_hitEffects.m_effectPrefabs = new EffectList.EffectData[0];
            aoe.m_initiateEffect.m_effectPrefabs = new EffectList.EffectData[0];

            StripLights(puddle);

            // The wide flat aura part is not needed for a small pool.
            Transform flatAura = FindChild(puddle, FlatAuraPart);
            if (flatAura != null)
            {
                Object.DestroyImmediate(flatAura.gameObject);
            }

            // Walkable: the root colliders go.
            foreach (Collider collider in puddle.GetComponents<Collider>())
            {
                Object.DestroyImmediate(collider);
            }

            // kept counts every particle system, silenced ones included, since none are removed.
            int kept = 0;
            foreach (ParticleSystem ps in puddle.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                // Hierarchy scaling lets the localScale change applied to the children below also
                // shrink the particles.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                ParticleSystem.EmissionModule em = ps.emission;
                if (ps.name == WaveCirclesPart)
                {
                    // The wave circles loop, tinted and thinned; everything else is silenced.
                    TintSea(ps, FallbackGlow, PuddleWaterAlpha);
                    main.loop = true;
                    em.rateOverTimeMultiplier *= 0.6f;
                }
                else
                {
                    Silence(ps);
                }
                kept++;
            }
            // Only direct children are scaled; the root keeps its own scale, and the Aoe radius is
            // set separately above.
            foreach (Transform part in puddle.transform)
            {
                part.localScale *= factor;
            }

            _puddle = puddle;
            Logger.LogInfo(
                $"Created {PuddleName} from {PuddleSource}: {PuddleCount} x radius {PuddleRadius} m, {PuddleLifetime} s, " +
                $"frost {PuddleDamage().m_frost} per second x Elemental Magic, slow {SlowLightSpeed:P0} (bosses {SlowBossSpeed:P0}), +1 Icy Water a pulse; " +
                $"{kept} particle system(s) kept, scaled x{factor:0.00}");
        }

        // The impact drops two pools.
        private string AddSpill(Projectile projectile)
        {
            // This flag is set even when no pool exists, so the projectile's own hit still deals
            // damage in both cases.
            projectile.m_onlySpawnedProjectilesDealDamage = false;

            if (_puddle == null)
            {
                return "none";
            }

            // Every hit spawns PuddleCount pools, whether it lands on terrain, a character or a
            // building. Pools are not spawned when the projectile simply expires.
            projectile.m_spawnOnHit = _puddle;
            projectile.m_spawnCount = PuddleCount;
            projectile.m_spawnOnHitChance = 1f;
            projectile.m_spawnOnTerrain = true;
            projectile.m_spawnOnCharacters = true;
            projectile.m_spawnOnWearNTear = true;
            projectile.m_spawnOnTtl = false;
            projectile.m_groundHitOnly = false;
            projectile.m_staticHitOnly = false;
            // Its pools are their own damage; no hit inheritance.
            projectile.m_projectilesInheritHitData = false;
            return $"{PuddleCount} x {PuddleName} around the impact";
        }

        // One random spot 0.8 to 2.5 m out, moved onto the ground.
        private static void SpreadPuddle(Aoe aoe)
        {
            // Example: angle 0 and distance 1.5 place the spot 1.5 m along +x from the pool's
            // position. That point is passed to GroundRing.Surface, and its result is used as the
            // new position.
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float distance = UnityEngine.Random.Range(PuddleSpreadMin, PuddleSpreadMax);
            Vector3 spot = GroundRing.Surface(aoe.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance, out _);
            aoe.transform.position = spot;
            // The ZDO is updated as well so the networked position matches the moved transform;
            // without a ZNetView only the transform moves.
            ZNetView view = aoe.GetComponent<ZNetView>();
            ZDO zdo = view == null ? null : view.GetZDO();
            zdo?.SetPosition(spot);
        }

        private static float ShieldBlock => Above(NordShieldBlock);

        private static float ShieldParry => AboveFine(NordShieldParry);

        private static float ShieldDeflection => Above(NordShieldDeflection);

        // A three-metre poison wave that pushes and slows, with the RtDOcean splash and water rings.
        private void EnsureParryWave(ZNetScene scene)
        {
            // The wave is built once and cached in _parryWave; if CloneAura returns null nothing
            // is cached, and a later call tries again.
            if (_parryWave != null)
            {
                return;
            }

            Aoe aoe = CloneAura(scene, ParryWaveName);
            if (aoe == null)
            {
                return;
            }

            // Same scaling idea as the pools, with a 0.1 floor: an aura of radius 6 resized to
            // ParryRadius 3 scales its effects by 0.5.
            float factor = ParryRadius / Mathf.Max(aoe.m_radius, 0.1f);
            aoe.m_radius = ParryRadius;
            aoe.m_damage = new HitData.DamageTypes { m_poison = ParryPoison };
            aoe.m_attackForce = ParryPush;
            aoe.m_ttl = ParryWaveLife;
            aoe.m_hitInterval = 0f;
            aoe.m_useTriggers = false;
            aoe.m_skill = Skills.SkillType.None;
            aoe.m_statusEffect = ParrySlowName;
            // Bosses receive SlowBossName instead of the parry slow.
            aoe.m_statusEffectIfBoss = SlowBossName;
            TintAura(aoe.gameObject, WaveCirclesPart, 0.35f * Brightness, 0f);
            ScaleEffect(aoe.gameObject, factor);
            if (_castPuff != null)
            {
                aoe.m_hitEffects.m_effectPrefabs = AppendEffect(aoe.m_hitEffects.m_effectPrefabs, _castPuff);
            }

            string splash = AddParrySplash(scene, aoe.gameObject);
            // Two rings are added, a wide one and a narrower one delayed by 0.15. Only the first
            // ring's result decides whether " + rings" appears in the log.
            bool rings = AddWaterRing(scene, aoe.transform, 0.6f, ParryRadius * 2.2f, 0.7f, 0.45f, 0f) != null;
            AddWaterRing(scene, aoe.transform, 0.5f, ParryRadius * 1.7f, 0.6f, 0.3f, 0.15f);
            splash += rings ? " + rings" : "";
            _parryWave = aoe.gameObject;
            Logger.LogInfo(
                $"Created {ParryWaveName}: radius {ParryRadius} m, push {ParryPush}, poison {ParryPoison}, slow {-0.5f:P0} for " +
                $"{ParrySlowLifetime} s, cooldown {ParryCooldown} s, splash: {splash}");
        }

        private string AddParrySplash(ZNetScene scene, GameObject wave)
        {
            GameObject source = Find(scene, ParrySplashSource);
            if (source == null)
            {
                WarnOnce(ParrySplashSource, "RtDOcean water burst not found, the parry wave has no splash");
                return "missing";
            }

            GameObject splash = CopyChild(source, wave.transform);
            splash.name = "splash";
            // The ZNetView, CamShaker and TimedDestruction components are removed from the copy.
            // ToList takes a snapshot first, so destroying components does not disturb the query.
            foreach (Component component in splash.GetComponentsInChildren<Component>(true)
                .Where(c => c is ZNetView || c is CamShaker || c is TimedDestruction).ToList())
            {
                Object.DestroyImmediate(component);
            }
            StripLights(splash);
            TintSea(scene, splash);
            return ParrySplashSource;
        }

        private void TintSea(ZNetScene scene, GameObject effect)
        {
            // The glow colour is blended 65% with 35% FallbackPoison; FallbackGlow stands in when
            // there is no glow light.
            Color colour = Color.Lerp(GlowSource(scene) != null ? GlowSource(scene).color : FallbackGlow, FallbackPoison, 0.35f);
            foreach (ParticleSystem ps in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                Tint(ps, colour, 1f);
            }
        }

        private void ApplyShield(ObjectDB db)
        {
            // The stats are overwritten on every call, so repeated calls are harmless.
            ItemDrop shield = db.GetItemPrefab(ShieldName)?.GetComponent<ItemDrop>();
            if (shield == null)
            {
                WarnOnce(ShieldName, "shield not found in ObjectDB");
                return;
            }

            ItemDrop.ItemData.SharedData shared = shield.m_itemData.m_shared;
            shared.m_blockPower = ShieldBlock;
            shared.m_timedBlockBonus = ShieldParry;
            shared.m_deflectionForce = ShieldDeflection;
            shared.m_movementModifier = ShieldMove;

            // Both status effects are created once and reused. DontUnloadUnusedAsset keeps Unity's
            // unused-asset sweep from unloading the ScriptableObject while it is held only here.
            _parrySlow = _parrySlow != null ? _parrySlow : MakeSlow(db, ParrySlowName, -0.5f, ParrySlowLifetime);
            if (_parryEffect == null)
            {
                _parryEffect = ScriptableObject.CreateInstance<ParryWaveEffect>();
                _parryEffect.name = ParryEffectName;
                _parryEffect.m_ttl = 0.1f;
                _parryEffect.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }

            foreach (StatusEffect effect in new StatusEffect[] { _parrySlow, _parryEffect })
            {
                // Each effect is registered in ObjectDB only when no effect with its name hash is
                // there yet, which avoids duplicate entries across repeated calls.
                if (effect != null && db.GetStatusEffect(effect.name.GetStableHashCode()) == null)
                {
                    db.m_StatusEffects.Add(effect);
                }
            }

            shared.m_perfectBlockStatusEffect = _parryEffect;
        }

        internal static void ParryWave(Character player)
        {
            if (Instance != null && Instance.ReleaseParryWave(player))
            {
                // The frame is recorded only when a wave was actually released.
                _waveFrame = Time.frameCount;
            }
        }

        // Only the local player, at most once every five seconds.
        internal bool ReleaseParryWave(Character player)
        {
            // Example: with the last wave at t = 10 s and a five-second cooldown, a parry at 13 s
            // is refused. _lastParryWave changes only on success, so refused parries do not push
            // the cooldown back.
            if (_parryWave == null || player == null || player != Player.m_localPlayer || Time.time - _lastParryWave < ParryCooldown)
            {
                return false;
            }

            _lastParryWave = Time.time;
            Vector3 spot = GroundRing.Surface(player.transform.position, out _);
            // The wave is spawned on the ground under the player, with the player as its owner and
            // zero velocity; the ?. tolerates a clone without an Aoe.
            Object.Instantiate(_parryWave, spot, Quaternion.identity).GetComponent<Aoe>()?.Setup(player, Vector3.zero, 0f, null, null, null);
            return true;
        }

        private void EnsureBlockSplash(ZNetScene scene)
        {
            // Unlike AddParrySplash, a missing source returns here without a warning, and only
            // camera shakers are removed, so the splash keeps its other components and is spawned
            // as a standalone object.
            if (_blockSplash != null)
            {
                return;
            }

            GameObject source = Find(scene, ParrySplashSource);
            if (source == null)
            {
                return;
            }

            GameObject splash = Object.Instantiate(source, Holder().transform, false);
            splash.name = BlockSplashName;
            foreach (CamShaker shaker in splash.GetComponentsInChildren<CamShaker>(true).ToList())
            {
                Object.DestroyImmediate(shaker);
            }
            StripLights(splash);
            TintSea(scene, splash);
            ScaleEffect(splash, BlockSplashScale);
            _blockSplash = splash;
        }

        // A blocked enemy within five metres takes poison, a push and the slow, at most once a second.
        private void BlockSplash(Player player, Character attacker)
        {
            // attacker is dereferenced, so it must not be null. The checks cover the cooldown, a
            // dead attacker, a non-enemy and reach, and the timestamp is set only after all of
            // them pass.
            if (Time.time - _lastBlockSplash < BlockSplashCooldown || attacker.IsDead() || !BaseAI.IsEnemy(player, attacker) ||
                Vector3.Distance(player.transform.position, attacker.transform.position) > BlockSplashReach)
            {
                return;
            }

            _lastBlockSplash = Time.time;
            Vector3 dir = attacker.transform.position - player.transform.position;
            // Flattening the direction makes the push horizontal; an attacker standing exactly
            // above the player gives a zero direction after normalising.
            dir.y = 0f;
            // The hit cannot be blocked or dodged, and it carries the boss slow when the attacker
            // is a boss.
            HitData hit = new HitData
            {
                m_damage = new HitData.DamageTypes { m_poison = ParryPoison },
                m_point = attacker.GetCenterPoint(),
                m_dir = dir.normalized,
                m_pushForce = ParryPush,
                m_statusEffectHash = (attacker.IsBoss() ? SlowBossName : ParrySlowName).GetStableHashCode(),
                m_hitType = HitData.HitType.PlayerHit,
                m_blockable = false,
                m_dodgeable = false
            };
            hit.SetAttacker(player);
            attacker.Damage(hit);

            if (_blockSplash != null)
            {
                // Without a built splash prefab the damage still lands, but with no visual.
                Object.Instantiate(_blockSplash, attacker.GetCenterPoint(), Quaternion.identity);
            }
        }
    }
}
