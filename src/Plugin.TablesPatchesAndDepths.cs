/*
 * Holds the plugin's lookup tables (particle sources, skins, glow sources, colours and offsets),
 * cached accessors into non-public game members, and Harmony patches that hook damage, blocking,
 * area-effect setup and eitr cost. It also holds the Sea Depths pair of status effects. A hit
 * applies SE_DepthsFeed to a character, and its Setup and ResetTime find or create SE_SeaDepths on
 * that same character and feed it stacks. SE_SeaDepths counts those stacks into a slow, and on
 * reaching Plugin.DepthsStacks it calls Plugin.Geyser and opens an immunity window. SetLevel and
 * SetAttacker on the feed pass skill level and caster through to the depths effect via Remember.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SeaShardArsenal
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// One configurable particle layer: a display name plus one config entry for each
        /// adjustable property.
        /// </summary>
        private sealed class FxLayer
        {
            public string Name;
            public ConfigEntry<FxPart> Part;
            public ConfigEntry<Color> Colour;
            public ConfigEntry<float> Opacity;
            public ConfigEntry<float> Size;
            public ConfigEntry<float> Amount;
            public ConfigEntry<float> Life;
            public ConfigEntry<float> Speed;
        }

        /// <summary>
        /// Texture names for restyling an item, with MaterialFrom naming another source.
        /// EmissionColor stays black unless set, and of the skins here only NeckSkin sets it.
        /// </summary>
        private sealed class Skin
        {
            public string Albedo;
            public string Emission;
            public Color EmissionColor = Color.black;
            public string MaterialFrom;
        }

        private enum FxMode { Core, Trail, Launch, Hit, Spiral }

        private enum PreviewKind { None, Shot, Launch, Hit, Whirlpool }

        private const decimal NordMarginExact = 1.15m;

        private static readonly HitData.DamageTypes StaffMix = new HitData.DamageTypes { m_frost = 1f };

        /// <summary>
        /// Each particle part borrows from an existing prefab (Prefab), with Child naming an object
        /// inside it. Several parts share one prefab; for example, WaterPatches, WaterRing and
        /// WaterDust all come from fx_float_hitwater.
        /// </summary>
        private static readonly Dictionary<FxPart, (string Prefab, string Child)> PartSources =
            new Dictionary<FxPart, (string, string)>
            {
                { FxPart.FoamMist, ("fx_iceshard_launch", "smoke") },
                { FxPart.IceSmoke, ("DvergerStaffIce_projectile", "smoke") },
                { FxPart.Glints, ("StaffIceShards", null) },
                { FxPart.Glow, ("StaffIceShards", "flare") },
                { FxPart.Halo, ("StaffIceShards", "Particle System") },
                { FxPart.WaterPatches, ("fx_float_hitwater", "vfx_water_surface") },
                { FxPart.WaterRing, ("fx_float_hitwater", "ring") },
                { FxPart.WaterDust, ("fx_float_hitwater", null) },
                { FxPart.WaterBurst, ("WaterExplosionWandSOL_RtD", "WaterExplosionSmall") },
                { FxPart.WaterSpray, ("WaterExplosionWandSOL_RtD", "WaterDroplets") },
                { FxPart.SpinningWater, ("WaterAOESOL_RtD", "AuraSpinningWater") },
                { FxPart.WaveCircles, ("WaterAOESOL_RtD", "WaveCircles") },
            };

        private static readonly HashSet<FxPart> SolidParts =
            new HashSet<FxPart> { FxPart.SerpentOrb };

        /// <summary>
        /// The seven keys match FxLayer's seven config-entry fields, in the same order.
        /// </summary>
        private static readonly HashSet<string> EditorKeys =
            new HashSet<string>
            {
                "Part",
                "Colour",
                "Opacity",
                "Size",
                "Amount",
                "Life",
                "Speed",
            };

        private static readonly HitData.DamageTypes HarpoonMix = new HitData.DamageTypes
        {
            m_pierce = 160f,
            m_poison = 70f,
        };

        private static readonly string[] HarpoonCarriers = new string[]
        {
            "CatFish_RtD",
            "Reptile_RtD",
            "MirLizard_RtD",
            "MirRake_RtD",
        };

        private static int _previewMask = -1;

        private static readonly Skin HarpoonSkin = new Skin { Albedo = "spear_albedo" };

        private static readonly Skin ShieldSkin = new Skin { Albedo = "shield_albedo" };

        private static readonly Skin CapeSkin = new Skin
        {
            Albedo = "cape_albedo",
            MaterialFrom = "CapeAsksvin",
        };

        private static readonly Skin BeltSkin = new Skin { Albedo = "belt_albedo" };

        private static readonly Skin NeckSkin = new Skin
        {
            Albedo = "neck_albedo",
            Emission = "neck_emission",
            EmissionColor = Color.white,
        };

        /// <summary>
        /// Unlike Relics below, this list leaves out SphereName.
        /// </summary>
        private static readonly string[] DescribedRelics =
            new string[]
            {
                StaffName,
                ShieldName,
                HarpoonName,
                CapeName,
                BeltName,
            };

        private static readonly Color SeaTeal = new Color(0.11f, 0.73f, 0.69f);

        private static readonly Color SeaFoam = new Color(0.47f, 0.88f, 0.82f);

        private static readonly Vector3 StaffHeadPosition =
            new Vector3(0f, 1.66f, 0f);

        private static readonly Color HeadSparkColour =
            new Color(0.47f, 0.88f, 0.82f);

        private static readonly Dictionary<GlowPreset, string> GlowSources =
            new Dictionary<GlowPreset, string>
            {
                { GlowPreset.Morkhalla, "BlobMork" },
                { GlowPreset.SeaSerpent, "projectile_serpent_green_RtD" },
                { GlowPreset.SeaCrystal, "SeaCrystal_RtD" },
                { GlowPreset.Guck, "GuckSack" },
                { GlowPreset.Wisp, "Wisp" },
            };

        /// <summary>
        /// Gives by-reference access to ZNetScene's m_namedPrefabs dictionary, keyed by int,
        /// without a reflection lookup on each use.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene,
            Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>(
                "m_namedPrefabs");

        private static readonly HashSet<string> Relics = new HashSet<string>
        {
            StaffName,
            SphereName,
            HarpoonName,
            ShieldName,
            CapeName,
            BeltName,
        };

        /// <summary>
        /// Bound once through AccessTools so ShieldBlockPatch can ask for the item currently
        /// blocking on every successful block.
        /// </summary>
        private static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker =
            AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));

        /// <summary>
        /// When this holds the current Time.frameCount, ShieldBlockPatch skips the shield splash
        /// for that frame.
        /// </summary>
        private static int _waveFrame = -1;

        private static float _lastParryWave = -100f;

        private static readonly Color TideColour = new Color(0.16f, 0.48f, 0.39f, 0.24f);

        private static readonly Color CrystalColour = new Color(0.72f, 0.95f, 0.95f);

        private static readonly Vector3 GuardOffset = new Vector3(0f, 1.05f, 0.8f);

        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

        private static readonly Color HelmGlow = new Color(0.11f, 0.73f, 0.69f, 0.75f);

        private static readonly Dictionary<string, Texture2D> LoadedTextures =
            new Dictionary<string, Texture2D>();

        private static readonly Vector3 TrailBase = new Vector3(0f, 1.3f, 0f);

        private static readonly Vector3 TrailTip = new Vector3(0f, 2f, 0f);

        private static readonly Color FallbackGlow = new Color(0.11f, 0.73f, 0.69f);

        private static readonly Color FallbackPoison = new Color(0.52f, 1f, 0.19f);

        private static readonly HashSet<string> WaterParts = new HashSet<string>
        {
            "AuraSpinningWater",
            "WaterSplash",
        };

        /// <summary>
        /// These accessors read and write MeleeWeaponTrail's material, colour array, lifetime, and
        /// base and tip transforms by reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Material> TrailMaterial =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Material>("_material");

        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Color[]> TrailColours =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Color[]>("_colors");

        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, float> TrailLife =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, float>("_lifeTime");

        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> TrailBaseRef =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_base");

        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Transform> TrailTipRef =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Transform>("_tip");

        private static int _aimMask = -1;

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class NeckHits
        {
            /// <summary>
            /// If hit is null, attacker is null and nothing changes. Otherwise, damage from an
            /// attacker that carries NeckBond, while PassiveTree.MinionLife is active for it, has
            /// every damage type multiplied by NeckPower before Character.Damage applies it.
            /// </summary>
            private static void Prefix(HitData hit)
            {
                Character attacker = hit?.GetAttacker();

                if (attacker != null
                    && attacker.GetComponent<NeckBond>() != null
                    && PassiveTree.MinionLife.IsActive(attacker))
                {
                    hit.m_damage.Modify(NeckPower);
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        private static class ShieldBlockPatch
        {
            /// <summary>
            /// Runs only after a block succeeded (__result) and only for the local player, so each
            /// block's effects start once, on the blocking client. The drop prefab name of the
            /// blocking item picks the reaction.
            /// </summary>
            private static void Postfix(
                Humanoid __instance, Character attacker, HitData hit, bool __result)
            {
                if (!__result || attacker == null || hit == null
                    || Plugin.Instance == null)
                {
                    return;
                }

                Player player = __instance as Player;

                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }

                ItemDrop.ItemData blocker = Plugin.CurrentBlocker(player);

                // Covers both a missing blocker and a blocker with no drop prefab, since the name
                // below is read from that prefab.
                if ((blocker != null ? blocker.m_dropPrefab : null)
                    == null)
                {
                    return;
                }

                string prefab = blocker.m_dropPrefab.name;

                // The staff reacts only to a parry that PerfectParry accepts. The shield reacts to
                // melee hits only, and at most once per frame once _waveFrame has been set to it.
                if (prefab == StaffName)
                {
                    if (Plugin.PerfectParry(player, blocker))
                    {
                        Plugin.Instance.StaffParry(player, attacker, hit);
                    }
                }
                else if (prefab == ShieldName && !hit.m_ranged
                    && _waveFrame != Time.frameCount)
                {
                    Plugin.Instance.BlockSplash(player, attacker);
                }
            }
        }

        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
        private static class AoeSetupPatch
        {
            private static void Postfix(
                Aoe __instance, Character owner, Vector3 velocity,
                float hitNoise, HitData hitData, ItemDrop.ItemData item,
                ItemDrop.ItemData ammo)
            {
                // Passes every Setup argument through unchanged. Nothing happens until a plugin
                // instance exists.
                Plugin.Instance?.OnAoeSetup(
                    __instance, owner, velocity, hitNoise, hitData, item, ammo);
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr),
            new Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
        private static class SpinEitrPatch
        {
            // For attacks that spawn a whirlpool prefab, this scales the eitr cost by this
            // attack's eitr over the weapon's primary attack eitr. Example: primary 20, this
            // attack 30, game result 40, so the cost becomes 40 × 30 / 20 = 60. The <= 0 check
            // keeps the division away from zero.
            private static void Postfix(Attack __instance,
                ItemDrop.ItemData weapon, ref float __result)
            {
                if (__instance.m_spawnOnTrigger == null
                    || !__instance.m_spawnOnTrigger.name.StartsWith(WhirlpoolName)
                    || weapon == null || weapon.m_shared.m_attack.m_attackEitr <= 0f)
                {
                    return;
                }

                __result *= __instance.m_attackEitr
                    / weapon.m_shared.m_attack.m_attackEitr;
            }
        }
    }

    public sealed class SE_SeaDepths : SE_Stats
    {
        /// <summary>
        /// Both arrays start empty rather than null, so an EffectList built from them has zero
        /// prefabs instead of none.
        /// </summary>
        public EffectList.EffectData[] m_light = new EffectList.EffectData[0];

        public EffectList.EffectData[] m_heavy = new EffectList.EffectData[0];

        private int _stacks;

        private float _immuneUntil;

        /// <summary>
        /// The caster is kept as a network id and only looked up when the geyser fires. If it can
        /// no longer be found, the geyser gets a null caster.
        /// </summary>
        private ZDOID _caster = ZDOID.None;

        private float _skillLevel;

        /// <summary>
        /// Starting far in the past lets the first interval-limited Feed through, as Time.time +
        /// 100 exceeds any short interval.
        /// </summary>
        private float _lastShoal = -100f;

        private bool _heavyShown;

        public override void Setup(Character character)
        {
            // The light visual exists from the first bite.
            m_startEffects = new EffectList { m_effectPrefabs = m_light };
            _heavyShown = false;
            base.Setup(character);
            // Stacks are reset after base.Setup, then the first stack is counted, so a new effect
            // starts at one stack. If DepthsStacks is 1, this first Add already fires the geyser.
            _stacks = 0;
            Add(1);
        }

        public override void ResetTime()
        {
            // Reapplying the effect resets its time and adds one stack. The null check skips this
            // if it runs before Setup has attached a character.
            base.ResetTime();

            if (m_character != null)
            {
                Add(1);
            }
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);

            // Calls with zero skill, such as Remember(0f, attacker) from the feed, keep the last
            // positive level for the geyser.
            if (skillLevel > 0f)
            {
                _skillLevel = skillLevel;
            }
        }

        public override void SetAttacker(Character attacker)
        {
            base.SetAttacker(attacker);

            // A null attacker, as passed by Remember from the feed's SetLevel, keeps the caster
            // already stored.
            if (attacker != null)
            {
                _caster = attacker.GetZDOID();
            }
        }

        // A whole shoal arrives as separate hits in one moment: those
        // deepen the rot together, and only a later moment may go deeper
        // still.
        internal void Feed(int count, float interval)
        {
            // An interval of zero or less turns the limit off, so every call adds its count.
            if (interval > 0f)
            {
                if (Time.time - _lastShoal < interval)
                {
                    // A call inside the interval is dropped whole: no stacks are added and the
                    // duration is not restarted.
                    return;
                }

                _lastShoal = Time.time;
            }

            // Zeroing the elapsed time restarts the effect's full duration before the stacks are
            // added.
            m_time = 0f;
            Add(count);
        }

        internal void Remember(float skillLevel, Character caster)
        {
            SetLevel(0, skillLevel);
            SetAttacker(caster);
        }

        private void Add(int count)
        {
            if (Time.time < _immuneUntil)
            {
                // During immunity, nothing changes, not even the slow or the visuals.
                return;
            }

            // Stacks above the cap are lost. Example with DepthsStacks 5: 3 stacks + 4 gives
            // min(5, 7) = 5, which fires the geyser and drops the count back to 0.
            _stacks = Mathf.Min(Plugin.DepthsStacks, _stacks + count);

            if (_stacks >= Plugin.DepthsStacks)
            {
                _stacks = 0;
                _immuneUntil = Time.time + Plugin.DepthsImmunity;

                Character caster = ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(_caster)?.GetComponent<Character>()
                    : null;

                Plugin.Geyser(m_character, caster, _skillLevel);
            }

            // The slow grows linearly with stacks; bosses are never slowed here, and it drops to
            // zero right after a geyser.
            m_speedModifier = m_character.IsBoss()
                ? 0f : Plugin.DepthsSlowPerStack * _stacks;

            bool heavy = _stacks >= 3;

            // The visual changes only when crossing the three-stack line. A geyser reset therefore
            // switches back to the light effect.
            if (heavy != _heavyShown)
            {
                _heavyShown = heavy;
                m_startEffects = new EffectList
                {
                    m_effectPrefabs = heavy ? m_heavy : m_light,
                };

                base.TriggerStartEffects();
            }
        }

        public override string GetIconText()
        {
            // An empty string hides the number when there are no stacks.
            return _stacks > 0 ? _stacks.ToString() : "";
        }
    }

    public sealed class SE_DepthsFeed : SE_Stats
    {
        public int m_count = 1;

        public float m_bossSlow;

        public float m_interval;

        public override void Setup(Character character)
        {
            base.Setup(character);

            // SE_SeaDepths never slows bosses, so this carrier applies its own m_bossSlow to them
            // instead.
            if (character.IsBoss())
            {
                m_speedModifier = m_bossSlow;
            }

            Feed();
        }

        public override void ResetTime()
        {
            base.ResetTime();
            // Every reapplication feeds the depths again, subject to its interval.
            Feed();
        }

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // Level and attacker reach only an existing depths effect; if none exists yet, they
            // are not recorded.
            Depths()?.Remember(skillLevel, null);
        }

        public override void SetAttacker(Character attacker)
        {
            base.SetAttacker(attacker);
            Depths()?.Remember(0f, attacker);
        }

        private SE_SeaDepths Depths()
        {
            // Looks up the effect on the same character by the stable hash of DepthsName. This
            // returns null without a character, or when the effect found is not an SE_SeaDepths.
            return m_character != null
                ? m_character.GetSEMan()
                    .GetStatusEffect(Plugin.DepthsName.GetStableHashCode()) as SE_SeaDepths
                : null;
        }

        private void Feed()
        {
            // Dead characters gain no stacks and no new depths effect.
            if (m_character == null || m_character.IsDead())
            {
                return;
            }

            SE_SeaDepths depths = Depths();

            if (depths == null)
            {
                depths = m_character.GetSEMan().AddStatusEffect(
                        Plugin.DepthsName.GetStableHashCode())
                    as SE_SeaDepths;

                // A new depths effect already counted one stack in its Setup, so only the rest are
                // added. The interval starts here, so later hits of the same moment add nothing.
                if (depths != null)
                {
                    depths.Feed(m_count - 1, m_interval);
                }

                return;
            }

            // An existing effect gets the full count, with the interval applied inside its own
            // Feed.
            depths.Feed(m_count, m_interval);
        }
    }

    /// <summary>
    /// Each field is nullable, so one left unset counts as not specified for that setting.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;

        public int? Order;

        public bool? HideDefaultButton;
    }
}
