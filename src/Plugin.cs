/*
 * Holds the names, balance values and effect-tuning constants of the plugin class, plus helpers
 * that write them into game data. Baseline stats are raised by Above and AboveFine, and
 * ApplyStaffAndCapeBalance stores the results on the staff and cape item prefabs found in an
 * ObjectDB. EnsureDepthEffects builds the stacking depths status effect and its feeder effects
 * once. It dresses the depths effect with drip visuals copied from the Wet status, using a denser
 * clone that HeavyDrips caches per source prefab, and registers everything into each ObjectDB it
 * is handed. EnsureGeyser clones the block splash into a geyser visual, which the static Geyser
 * method later spawns through Instance while it deals frost damage around a target. The other
 * helpers register a belt with the Path of Valheiman API, log creature frost resistances once, and
 * clamp the effect intensity setting.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

using Object = UnityEngine.Object;

namespace SeaShardArsenal {
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("soloredis.rtdocean")]
    [BepInDependency(PovGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Baseline values below pass through Above or AboveFine, which raise them by 15%; those two
        /// helpers use the same factor as the decimal NordMarginExact.
        /// </summary>
        private const float NordMargin = 1.15f;
        /// <summary>
        /// Baseline numbers meant for Above and AboveFine rather than for direct use; the margin is
        /// applied when a value is written to a prefab.
        /// </summary>
        private const float NordSpearDamage = 170f;
        private const float NordSpearBlock = 66f;
        private const float NordSpearParry = 2f;
        private const float NordSpearDeflection = 20f;
        private const float NordShieldBlock = 132f;
        private const float NordShieldParry = 1.5f;
        private const float NordShieldDeflection = 50f;
        /// <summary>
        /// Staff baselines: ApplyStaffAndCapeBalance turns block 48 into 55 (55.2 rounded), parry 2
        /// into 2.3 and deflection 20 into 23.
        /// </summary>
        private const float StrikeStaffDamage = 300f;
        private const float StrikeStaffEitr = 40f;
        private const float StrikeStaffBlock = 48f;
        private const float StrikeStaffParry = 2f;
        private const float StrikeStaffDeflection = 20f;
        /// <summary>
        /// Cape armour 12 becomes 14 through Above (13.8 rounds up), and 2 per level becomes 2.3
        /// through AboveFine.
        /// </summary>
        private const float NordCapeArmor = 12f;
        private const float NordCapeArmorPerLevel = 2f;
        private const string BeltName = "OceanBelt_RtD";
        private const int BeltFoodSlots = 3;
        internal const string DepthsName = "SeaShardDepths";
        internal const string WhirlFeedName = "SeaShardDepthsWhirl";
        internal const string ShoalFeedName = "SeaShardDepthsShoal";
        internal const string PuddleFeedName = "SeaShardDepthsPuddle";
        internal const string ParryFeedName = "SeaShardDepthsParry";
        /// <summary>
        /// Stack cap, per-stack speed change, lifetime after the last hit and the stack-free time
        /// that follows; EnsureDepthEffects copies DepthsLife into the status TTL and prints all
        /// four values in its log line.
        /// </summary>
        internal const int DepthsStacks = 5;
        internal const float DepthsSlowPerStack = -0.06f;
        internal const float DepthsLife = 6f;
        internal const float DepthsImmunity = 3f;
        /// <summary>
        /// Geyser reach in metres and its frost at full skill; Geyser scales the frost down to 40%
        /// at skill 0.
        /// </summary>
        internal const float GeyserRadius = 3f;
        internal const float GeyserFrost = 56f;
        /// <summary>
        /// TTL given to every feeder status created by MakeFeed.
        /// </summary>
        private const float FeedSlowLife = 1.5f;
        private const float ShoalFeedInterval = 2f;
        private const string GeyserName = "SeaShard_geyser";
        private const string GeyserSound = "sfx_watercastImpact_RtD_new";
        /// <summary>
        /// Created once by EnsureDepthEffects; while it is null, the next call builds the depths
        /// effect and its feeders.
        /// </summary>
        private SE_SeaDepths _depths;
        /// <summary>
        /// Built from _blockSplash by EnsureGeyser; while it is null, Geyser still deals damage but
        /// spawns no visual.
        /// </summary>
        private GameObject _geyser;
        private const float LabRebuildDelay = 0.3f;
        private const string LabSection = "Effect lab";
        private const int LabPreset = 3;
        private ConfigEntry<float> _fxIntensity;
        private ConfigEntry<float> _launchLight;
        private ConfigEntry<float> _hitLight;
        private ConfigEntry<float> _spiralTurn;
        private ConfigEntry<SpiralDirection> _spiralDirection;
        private ConfigEntry<LabLayer> _editLayer;
        private ConfigEntry<FxPart> _editPart;
        private ConfigEntry<Color> _editColour;
        private ConfigEntry<float> _editOpacity;
        private ConfigEntry<float> _editSize;
        private ConfigEntry<float> _editAmount;
        private ConfigEntry<float> _editLife;
        private ConfigEntry<float> _editSpeed;
        private ConfigEntry<bool> _previewOnChange;
        private ConfigEntry<KeyboardShortcut> _previewKey;
        private bool _syncing;
        private Transform _shotVisual;
        private GameObject _orbBody;
        private bool _shotDirty;
        private bool _releaseDirty;
        private bool _hitDirty;
        private bool _vortexDirty;
        private PreviewKind _changedKind;
        private PreviewKind _previewKind;
        private float _previewAt;
        private const string HarpoonName = "SeaShardSpear_RtD";
        private const float HarpoonPokeStamina = 16f;
        private const float HarpoonThrowStamina = 18f;
        private const float HarpoonDropChance = 0.05f;
        private const string BossName = "Belzor_RtD";
        private const float PreviewRange = 40f;
        private const float PreviewMissDistance = 25f;
        private const float PreviewFallbackSpeed = 30f;
        private const string CapeName = "SeaFareCape_RtD";
        private const string NeckBody = "Visual/Body";
        private const string NeckPads = "Visual/Lillies";
        private const string NameColour = "<#20B2AA>";
        private const string NeckName = "NeckSummon_RtD";
        private const float NeckReserve = 60f;
        private const float NeckLife = 46f;
        private const int NeckQuality = 1;
        private const float NeckPower = 1.8f;
        private const float NeckLeash = 60f;
        private const float RecallReach = 60f;
        private const float RecallCone = 6f;
        private const float ClaimWindow = 15f;
        private const float BatchRadius = 2f;
        private const float NeckCommandLock = 0.6f;
        private const string MsgNoEitr = "$seashard_neck_no_eitr";
        private const string MsgDismissed = "$seashard_neck_dismissed";
        private static float _neckLockUntil;
        private static int _pendingNecks;
        private static float _pendingUntil;
        private static bool _batchSpawned;
        private const string ArriveName = "SeaShard_neckarrive";
        private const string ArriveSoundName = "SeaShard_neckarrive_sfx";
        private const string ArriveSoundSource = "sfx_serpent_idle";
        private const string RingSource = "fx_float_hitwater";
        private const float ArriveScale = 0.7f;
        private GameObject _arrive;
        private GameObject _arriveSound;
        private GameObject _dismissFx;
        public const string Guid = "calvetro.seashardarsenal";
        public const string ModName = "SeaShardArsenal";
        public const string Version = "1.11.1";
        private const string PovGuid = "treextr.pathofvalheiman";

        private const string OldConfigFile = "calvetro.seapoisonstafffx.cfg";

        /// <summary>
        /// Read by the static Geyser method; while it is null, Geyser returns without doing
        /// anything.
        /// </summary>
        internal static Plugin Instance;

        private const string StaffName = "SeaShardStaff_RtD";
        private const string SourceProjectile = "projectile_serpent_green_RtD";
        private const string CloneName = "SeaPoisonStaff_projectile";
        private const string CastPuffSource = "fx_float_hitwater";
        private const string CastPuffName = "SeaPoisonStaff_castpuff";
        private const string ReleaseSource = "fx_iceshard_launch";
        private const string ReleaseName = "SeaPoisonStaff_release";
        private const string WaterSplashEffect = "fx_float_hitwater";
        private const string FlightSoundSource = "staff_OrbofAhri_projectile";
        private const string FlightSoundChild = "sfx_stafforbofahri_projectile_loop";
        private const string HeadFxSource = "StaffIceShards";
        private const string StaffMeshPath = "attach/default";
        private const float HeadLightIntensity = 0.9f;
        private const float HeadLightRange = 2.5f;
        private const float HeadFlareAlpha = 0.45f;
        private const string HeadMistSource = "fx_float_hitwater";
        private const float HeadMistRate = 1.5f;
        private const float HitCloudScale = 0.3f;

        private ConfigEntry<string> _castSounds;
        private ConfigEntry<string> _hitSounds;
        private ConfigEntry<bool> _flightSound;
        private ConfigEntry<float> _flightVolume;
        private ConfigEntry<GlowPreset> _glow;
        private ConfigEntry<bool> _headGlow;

        private GameObject _clone;
        private GameObject _castPuff;
        private GameObject _release;
        private GameObject _hitVisual;
        private GameObject _holder;
        private Light _glowSource;
        private bool _staffPatched;
        /// <summary>
        /// Set on the first LogFrostResistance call so the creature scan runs only once per
        /// session.
        /// </summary>
        private bool _resistLogged;
        private const Heightmap.Biome RelicLand = Heightmap.Biome.AshLands;
        private const string PuddleSource = "WaterAOESOL_RtD";
        private const string PuddleName = "SeaPoisonStaff_puddle";
        private const int PuddleCount = 2;
        private const float PuddleRadius = 2f;
        private const float PuddleLifetime = 6f;
        private const float PuddleSpreadMin = 0.8f;
        private const float PuddleSpreadMax = 2.5f;
        private const float PuddleWaterAlpha = 0.4f;
        private const float PrimaryEitr = 13f;
        private const float PrimaryStamina = 22f;
        private const float SlowLightSpeed = -0.3f;
        private GameObject _puddle;
        private const string ShieldName = "SeaScaleShield_RtD";
        private const float ShieldMove = -0.05f;
        private const string ParryWaveName = "SeaShard_parrywave";
        private const string ParryEffectName = "SeaShardParryWave";
        private const string ParrySlowName = "SeaShardParrySlowed";
        private const float ParryRadius = 3f;
        private const float ParryPoison = 30f;
        private const float ParrySlowLifetime = 2f;
        private const float ParryCooldown = 5f;
        private const float ParryWaveLife = 1.2f;
        private const float ParryPush = 80f;
        private const string ParrySplashSource = "WaterExplosionWandSOL_RtD";
        private const string BlockSplashName = "SeaShard_blocksplash";
        private const float BlockSplashScale = 0.6f;
        private const float BlockSplashCooldown = 1f;
        private const float BlockSplashReach = 5f;
        private GameObject _blockSplash;
        private GameObject _parryWave;
        private ParryWaveEffect _parryEffect;
        private SE_Stats _parrySlow;
        private const string SphereName = "SeaShardWand_RtD";
        private const string SphereSource = "StaffFrostOrbs";
        internal const string SphereStatusName = "SeaShard_TideSphere";
        private const string SphereCastName = "SeaShard_tidesphere_cast";
        private const string SphereWaveName = "SeaShard_tidesphere_wave";
        private const string SphereVisualName = "SeaShard_tidesphere_visual";
        internal const float SphereLifetime = 69f;
        internal const float SphereMinDamage = 0f;
        internal const int SphereMaxCharges = 5;
        internal const float SphereChargeDecay = 4f;
        private const float SphereWaveRadius = 5f;
        private const float SphereWaveDamage = 88.549995f;
        private bool _spherePatched;
        private Aoe _sphereCast;
        private GameObject _sphereWave;
        private GameObject _sphereVisual;
        private TideSphereEffect _sphereStatus;
        private bool _sphereModelBuilt;
        private const float StaffParryPush = 60f;
        private const float StaffParryReach = 5f;
        private const float StaffParryCooldown = 1f;
        private GameObject _waterGuard;
        private const int RenderSize = 512;
        private const int IconSize = 128;
        private const float IconTilt = 8f;
        private const float IconEmissionFactor = 0.35f;
        private const float IconDesaturate = 0.35f;
        private const float IconDarken = 0.85f;
        private const float CropShare = 0.5f;
        private const float CropTopMargin = 0.06f;
        private const float HeadBand = 0.3f;
        private const float HaloRadius = 0.5f;
        private const float HaloAlpha = 0.9f;
        private const float HaloWhiten = 0.2f;
        private const int Sparkles = 18;
        private const int SparkleSeed = 7;
        private ConfigEntry<bool> _customIcon;
        private const string StaffModelSource = "StaffGreenRoots";
        private const string StaffMaterial = "TentacleStaff_mat";
        private const string StaffGlowMaterial = "TentacleStaff_Glow_Mat";
        private const string WhirlpoolSource = "WaterAOESOL_RtD";
        private const string WhirlpoolName = "SeaPoisonStaff_whirlpool";
        private const string ShoalName = "SeaPoisonStaff_shoal";
        private const string FlatAuraPart = "FlatColor";
        private const string WaveCirclesPart = "WaveCircles";
        private const string TrailSource = "AtgeirIron";
        private const float TrailLifetime = 0.35f;
        private const float TrailAlpha = 0.35f;
        private const float WaterAlpha = 0.35f;
        private const float ShoalAlpha = 0.25f;
        private const float RingAlpha = 0.4f;
        private const float RingWidth = 0.08f;
        private const string WhirlOpenSound = "sfx_watercastAOE_RtD_new";
        private const string WhirlCloseSound = "sfx_watercastImpact_RtD_new";
        private const float SpinScale = 1.5f;
        private const float SpinEitr = 30f;
        private const float SpinStamina = 33f;
        private const float ShoalLifetime = 8f;
        internal const float WhirlRange = 25f;
        internal const float EbbRadius = 3f;
        internal const float PullStep = 1.5f;
        internal const float PullHold = 1f;
        private const string SlowSource = "Slimed";
        private const string SlowBossName = "SeaPoisonSlowedBoss";
        private const float SlowSpeed = -0.5f;
        private const float SlowBossSpeed = -0.2f;
        private const float SlowLifetime = 1.5f;
        private ConfigEntry<string> _spinSounds;
        private ConfigEntry<string> _spinImpactSounds;
        private ConfigEntry<bool> _spinTrail;
        private ConfigEntry<bool> _spinRing;
        private ConfigEntry<float> _brightness;
        private GameObject _whirlpool;
        private GameObject _shoal;
        private GameObject _spinBurst;
        private GameObject _ebb;
        private SE_Stats _slowBoss;

        /// <summary>
        /// Rounds to a whole number, with ties going away from zero. The float is converted to
        /// decimal first, so a product such as 170 x 1.15 is exactly 195.5 and becomes 196, instead
        /// of landing on a binary value just below the midpoint.
        /// </summary>
        private static float Above(float nord) {
            return (float)Math.Round((decimal)nord * NordMarginExact, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Same as Above but keeps two decimals: 2 becomes 2.3, and 1.5 becomes exactly 1.725,
        /// which rounds away from zero to 1.73.
        /// </summary>
        private static float AboveFine(float nord) {
            return (float)Math.Round((decimal)nord * NordMarginExact, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Spreads a total over the blunt, pierce, lightning, frost and poison shares of mix in
        /// proportion to them. Any other damage type in mix is left at zero in the result. The mix
        /// total must be non-zero, because it is the divisor of scale.
        /// </summary>
        private static HitData.DamageTypes Split(float total, HitData.DamageTypes mix) {
            float scale = total / mix.GetTotalDamage();
            // Rounds half up using Floor(x + 0.5). Each share is rounded on its own, so the parts
            // can miss the total. For example, a total of 100 over three equal shares gives 33
            // each, which sums to 99.
            float Part(float share) {
                return Mathf.Floor(share * scale + 0.5f);
            }
            return new HitData.DamageTypes {
                m_blunt = Part(mix.m_blunt),
                m_pierce = Part(mix.m_pierce),
                m_lightning = Part(mix.m_lightning),
                m_frost = Part(mix.m_frost),
                m_poison = Part(mix.m_poison)
            };
        }

        /// <summary>
        /// Builds a log string in which the total and each of the five listed types are rounded to
        /// whole numbers by the "0" format; other damage types appear only inside the total.
        /// </summary>
        private static string Describe(HitData.DamageTypes d) {
            return string.Format("{0:0} (blunt {1:0}, pierce {2:0}, lightning {3:0}, frost {4:0}, poison {5:0})",
                d.GetTotalDamage(), d.m_blunt, d.m_pierce, d.m_lightning, d.m_frost, d.m_poison);
        }

        /// <summary>
        /// Overwrites stats on the staff and cape prefabs in the given ObjectDB. A missing prefab
        /// or ItemDrop makes the null-conditional chain yield null, and that item is skipped
        /// without any warning.
        /// </summary>
        private void ApplyStaffAndCapeBalance(ObjectDB db) {
            ItemDrop.ItemData.SharedData staff = db.GetItemPrefab(StaffName)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (staff != null) {
                staff.m_damages = StaffMix;
                // Mathf.Round(112.125f) is 112, so Modify is called with 112 right after the mix
                // is assigned.
                staff.m_damages.Modify(Mathf.Round(112.125f));
                // Cleared so that upgrading the staff adds no damage per level.
                staff.m_damagesPerLevel = default(HitData.DamageTypes);
                staff.m_blockPower = Above(StrikeStaffBlock);
                staff.m_timedBlockBonus = AboveFine(StrikeStaffParry);
                staff.m_deflectionForce = Above(StrikeStaffDeflection);
            }
            ItemDrop.ItemData.SharedData cape = db.GetItemPrefab(CapeName)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (cape != null) {
                cape.m_armor = Above(NordCapeArmor);
                cape.m_armorPerLevel = AboveFine(NordCapeArmorPerLevel);
            }
        }

        /// <summary>
        /// The external registration is wrapped so that a missing or failing Path of Valheiman API
        /// only produces a warning keyed on the belt name, and plugin setup carries on.
        /// </summary>
        private void RegisterBelt() {
            try {
                PassiveTree.Gear.EquipmentApi.RegisterBelt(BeltName, BeltFoodSlots);
                Logger.LogInfo(string.Format("{0}: {1} food slots in the Path of Valheiman belt", BeltName, BeltFoodSlots));
            } catch (Exception e) {
                WarnOnce(BeltName, "belt food slots not registered: " + e.Message);
            }
        }

        /// <summary>
        /// Needs _blockSplash to exist already; if it does not, the call does nothing and a later
        /// call can still build the geyser. Once _geyser is set, further calls return at once.
        /// </summary>
        private void EnsureGeyser(ZNetScene scene) {
            if (_geyser != null || _blockSplash == null) {
                return;
            }
            _geyser = Object.Instantiate(_blockSplash, Holder().transform, false);
            _geyser.name = GeyserName;
            // Scales by 1/0.6 (about 1.67), the inverse of BlockSplashScale, which the log line
            // calls native size.
            ScaleEffect(_geyser, 1f / BlockSplashScale);
            foreach (ParticleSystem ps in _geyser.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule main = ps.main;
                // Each particle system in the clone launches 1.6 times faster than in the block
                // splash.
                main.startSpeedMultiplier *= 1.6f;
            }
            string sound = AddSound(scene, _geyser, GeyserSound);
            Logger.LogInfo("Created " + GeyserName + ": RtD water burst at native size, sound " + sound);
        }

        /// <summary>
        /// Copies the named sound prefab under parent and returns the name, or returns "missing"
        /// when it is not found, so the caller's log shows which case happened.
        /// </summary>
        private string AddSound(ZNetScene scene, GameObject parent, string name) {
            GameObject source = Find(scene, name);
            if (source == null) {
                WarnOnce(name, "sound not found, skipped");
                return "missing";
            }
            // The list is built before any destroy call. It picks up every ZNetView and
            // ZSyncTransform in the copied child, so the sound carries no network components of
            // its own.
            List<Component> network = CopyChild(source, parent.transform)
                .GetComponentsInChildren<Component>(true)
                .Where(c => c is ZNetView || c is ZSyncTransform)
                .ToList();
            foreach (Component c in network) {
                // DestroyImmediate removes the components straight away, so the template is free
                // of them before it is ever instantiated.
                Object.DestroyImmediate(c);
            }
            return name;
        }

        /// <summary>
        /// The depths effect and feeders are built only on the first call. The registration loop
        /// below runs on every call, so each ObjectDB passed in gets the same instances.
        /// </summary>
        private void EnsureDepthEffects(ObjectDB db) {
            if (_depths == null) {
                _depths = ScriptableObject.CreateInstance<SE_SeaDepths>();
                _depths.name = DepthsName;
                _depths.m_name = "$seashard_depths";
                _depths.m_ttl = DepthsLife;
                _depths.hideFlags = HideFlags.DontUnloadUnusedAsset;
                string drips = DressDepths(db, _depths);
                // The feeders differ in slow, boss slow, count and interval: whirl and shoal use
                // -0.5 and -0.2 for bosses, with shoal repeating every 2 s; puddle uses -0.3;
                // parry has no slow but a count of 2.
                _feeds.Add(MakeFeed(WhirlFeedName, SlowSpeed, SlowBossSpeed, 1, 0f));
                _feeds.Add(MakeFeed(ShoalFeedName, SlowSpeed, SlowBossSpeed, 1, ShoalFeedInterval));
                _feeds.Add(MakeFeed(PuddleFeedName, SlowLightSpeed, SlowBossSpeed, 1, 0f));
                _feeds.Add(MakeFeed(ParryFeedName, 0f, 0f, 2, 0f));
                // P0 prints fractions as whole percentages, so -0.06 shows as about -6% and the
                // whirl feeder as about -50%; a feeder with a positive interval also gets a "per N
                // s" suffix.
                Logger.LogInfo(
                    string.Format("Status {0}: up to {1} stacks, {2:P0} speed each, {3} s after the last hit; ",
                        DepthsName, DepthsStacks, DepthsSlowPerStack, DepthsLife)
                    + string.Format("at {0}: geyser {1} frost x Elemental Magic within {2} m + stagger, then {3} s ",
                        DepthsStacks, GeyserFrost, GeyserRadius, DepthsImmunity)
                    + "without stacks; drips: " + drips + "; feeders: "
                    + string.Join(", ", _feeds.Select(f =>
                        string.Format("{0} ({1:P0}, +{2}", f.name, f.m_speedModifier, f.m_count)
                        + (f.m_interval > 0f ? string.Format(" per {0} s)", f.m_interval) : ")"))));
            }
            // Each effect is added only if no status with the stable hash of its name is already
            // in the database, so repeated calls do not duplicate entries.
            List<StatusEffect> effects = new List<StatusEffect> { _depths };
            foreach (StatusEffect effect in effects.Concat(_feeds)) {
                if (db.GetStatusEffect(effect.name.GetStableHashCode()) == null) {
                    db.m_StatusEffects.Add(effect);
                }
            }
        }

        /// <summary>
        /// Builds one feeder status: the slow goes into m_speedModifier, the boss slow, count and
        /// interval go into their own fields, and the TTL is always FeedSlowLife.
        /// </summary>
        private static SE_DepthsFeed MakeFeed(string name, float slow, float bossSlow, int count, float interval) {
            SE_DepthsFeed feed = ScriptableObject.CreateInstance<SE_DepthsFeed>();
            feed.name = name;
            feed.m_ttl = FeedSlowLife;
            feed.m_speedModifier = slow;
            feed.m_bossSlow = bossSlow;
            feed.m_count = count;
            feed.m_interval = interval;
            feed.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return feed;
        }

        /// <summary>
        /// Takes the Wet status's non-null start-effect prefabs as drips. m_light reuses those
        /// prefabs unchanged, while m_heavy points at HeavyDrips clones. The returned text is only
        /// used in the log.
        /// </summary>
        private string DressDepths(ObjectDB db, SE_SeaDepths depths) {
            StatusEffect wet = db.GetStatusEffect(SEMan.s_statusEffectWet);
            EffectList.EffectData[] drips = wet != null
                ? wet.m_startEffects.m_effectPrefabs.Where(e => e != null && e.m_prefab != null).ToArray()
                : null;
            // Without Wet or any usable drip, m_light and m_heavy are left as they are and the
            // depths effect shows no drips.
            if (drips == null || drips.Length == 0) {
                WarnOnce("wet", "Wet status effects not found, the stacks show no drips");
                return "none";
            }
            depths.m_light = drips.Select(e => CopyEffect(e, e.m_prefab)).ToArray();
            depths.m_heavy = drips.Select(e => CopyEffect(e, HeavyDrips(e.m_prefab))).ToArray();
            return string.Join(", ", drips.Select(e => e.m_prefab.name)) + " (x2.5 from 3 stacks)";
        }

        /// <summary>
        /// Keeps the placement flags and scale of e but swaps in prefab, and always sets the entry
        /// enabled with variant -1, whatever the source held.
        /// </summary>
        private static EffectList.EffectData CopyEffect(EffectList.EffectData e, GameObject prefab) {
            return new EffectList.EffectData {
                m_prefab = prefab,
                m_enabled = true,
                m_variant = -1,
                m_attach = e.m_attach,
                m_follow = e.m_follow,
                m_inheritParentRotation = e.m_inheritParentRotation,
                m_inheritParentScale = e.m_inheritParentScale,
                m_multiplyParentVisualScale = e.m_multiplyParentVisualScale,
                m_randomRotation = e.m_randomRotation,
                m_scale = e.m_scale,
                m_childTransform = e.m_childTransform
            };
        }

        /// <summary>
        /// Returns one clone per source name, so repeated calls and sources that share a name get
        /// the same heavy prefab.
        /// </summary>
        private GameObject HeavyDrips(GameObject source) {
            GameObject heavy;
            if (_heavyDrips.TryGetValue(source.name, out heavy)) {
                return heavy;
            }
            heavy = Object.Instantiate(source, Holder().transform, false);
            heavy.name = source.name + "_SeaShardHeavy";
            foreach (ParticleSystem ps in heavy.GetComponentsInChildren<ParticleSystem>(true)) {
                // Each particle system is passed to TintSea with a light blue colour and a factor
                // of 1.3 before its rates are raised.
                TintSea(ps, new Color(0.35f, 0.62f, 0.82f), 1.3f);
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTimeMultiplier *= 2.5f;
                ParticleSystem.MainModule main = ps.main;
                // The particle cap grows with the emission rate and is rounded up: 1000 becomes
                // 2500, and 7 becomes 18 (17.5 rounded up).
                main.maxParticles = Mathf.CeilToInt(main.maxParticles * 2.5f);
            }
            _heavyDrips[source.name] = heavy;
            // Only clones that carry a ZNetView are registered with the scene, and only if a scene
            // already exists.
            if (ZNetScene.instance != null && heavy.GetComponent<ZNetView>() != null) {
                Register(ZNetScene.instance, heavy);
            }
            return heavy;
        }

        /// <summary>
        /// Spawns the geyser visual at the target and hits every hostile living character within
        /// GeyserRadius of it, which can include the target itself. Frost grows linearly with
        /// skill: skill 0 gives 22.4, skill 50 gives 39.2, and skill 100 or more gives 56.
        /// </summary>
        internal static void Geyser(Character target, Character caster, float skillLevel) {
            Plugin plugin = Instance;
            if (plugin == null || target == null) {
                return;
            }
            Vector3 centre = target.transform.position;
            if (plugin._geyser != null) {
                Object.Instantiate(plugin._geyser, centre, Quaternion.identity);
            }
            float frost = GeyserFrost * Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(skillLevel / 100f));
            List<Character> inRange = new List<Character>();
            Character.GetCharactersInRange(centre, GeyserRadius, inRange);
            foreach (Character c in inRange) {
                if (c == null || c.IsDead() || c == caster) {
                    continue;
                }
                // With a caster, hostility follows BaseAI.IsEnemy. Without one, every non-player,
                // untamed character counts as hostile.
                bool hostile = caster != null ? BaseAI.IsEnemy(caster, c) : !c.IsPlayer() && !c.IsTamed();
                if (!hostile) {
                    continue;
                }
                Vector3 dir = c.transform.position - centre;
                // The push direction is kept flat. A character within about 0.1 m of the centre,
                // such as the target itself, is pushed straight up instead of along a zero vector.
                dir.y = 0f;
                HitData hit = new HitData {
                    m_point = c.GetCenterPoint(),
                    m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.up,
                    m_skill = Skills.SkillType.ElementalMagic,
                    m_skillLevel = skillLevel,
                    m_hitType = caster is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
                    m_blockable = false,
                    m_dodgeable = false,
                    m_ranged = true
                };
                hit.m_damage.m_frost = frost;
                if (caster != null) {
                    hit.SetAttacker(caster);
                }
                c.Damage(hit);
                // Bosses take the frost damage but are never staggered.
                if (!c.IsBoss()) {
                    c.Stagger(hit.m_dir);
                }
            }
        }

        /// <summary>
        /// Sets the flag before scanning, so the method runs only once. It collects every
        /// non-player Character prefab whose frost modifier is not Normal.
        /// </summary>
        private void LogFrostResistance(ZNetScene scene) {
            if (_resistLogged) {
                return;
            }
            _resistLogged = true;
            // SortedDictionary orders the groups by modifier enum value, and the names inside each
            // group are sorted alphabetically when logged.
            SortedDictionary<HitData.DamageModifier, List<string>> byModifier = new SortedDictionary<HitData.DamageModifier, List<string>>();
            foreach (GameObject prefab in scene.m_prefabs) {
                Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character == null || character is Player) {
                    continue;
                }
                HitData.DamageModifier modifier = character.m_damageModifiers.m_frost;
                if (modifier == HitData.DamageModifier.Normal) {
                    continue;
                }
                List<string> names;
                if (!byModifier.TryGetValue(modifier, out names)) {
                    byModifier[modifier] = names = new List<string>();
                }
                names.Add(prefab.name);
            }
            // If no creature has a non-Normal frost modifier, only the prefix is logged.
            Logger.LogInfo("Frost resistance of creatures (others take normal frost damage): "
                + string.Join("; ", byModifier.Select(g =>
                    string.Format("{0} ({1}): {2}", g.Key, g.Value.Count, string.Join(", ", g.Value.OrderBy(n => n))))));
        }

        /// <summary>
        /// Clamps the configured effect intensity to the range 0.5 to 2, so a setting of 3 acts as
        /// 2 and a setting of 0.1 acts as 0.5.
        /// </summary>
        private float Fx {
            get {
                return Mathf.Clamp(_fxIntensity.Value, 0.5f, 2f);
            }
        }
    }
}
