/*
 * Sets up the staff's Sea Neck summon and builds the copied effect prefabs the staff uses, once
 * the game's prefabs are registered. Awake binds settings, applies the Harmony patches, adds
 * translations and hooks Apply to Jotunn's prefab and item registration events; Apply then builds
 * each effect once under an inactive holder, registers it with the scene and prepares the Neck
 * prefab. A call runs in two steps. TryNeckCall stores a pending count and a claim deadline in
 * static fields, and Claim runs for each Neck that spawns: it uses up that count, writes the
 * minion keys into the Neck's ZDO and spawns the rest of the batch in a ring around the first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PathOfValheiman;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SeaShardArsenal
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        // ---- Seaneck thrall -------------------------------------------
        // The wand calls Necks itself: the prefab becomes a commandable
        // Path of Valheiman minion, claimed by its caller as it spawns.

        private void PrepareNeck(ZNetScene scene)
        {
            // Runs on every Apply, so it can run more than once. A missing prefab leaves the
            // wand's calls unchanged.
            GameObject neck = scene.GetPrefab(NeckName);
            if (neck == null)
            {
                WarnOnce(NeckName, "summoned Neck not found, the wand's calls stay as RtDOcean made them");
                return;
            }
            // NeckBond works as a marker that the prefab is already set up, so later Apply passes
            // do not tag it or add components twice.
            if (neck.GetComponent<NeckBond>() != null)
            {
                return;
            }

            PassiveTree.Minions.Tag(neck);
            if (neck.GetComponent<PassiveTree.MinionLife>() == null)
            {
                // The Neck needs a MinionLife for Claim to start its timer and for DismissNecks to
                // dismiss it.
                neck.AddComponent<PassiveTree.MinionLife>();
            }
            Tameable tameable = neck.GetComponent<Tameable>();
            if (tameable != null)
            {
                tameable.m_commandable = true;
                // With m_commandable set, Claim can make the Neck follow its caller; the leash
                // distance also limits how far from the player a spawn can land and still be
                // claimed.
                tameable.m_unsummonDistance = NeckLeash;
            }
            neck.AddComponent<NeckBond>();
            Logger.LogInfo(NeckName + ": Path of Valheiman thrall (eitr held "
                + NeckReserve + ", life " + NeckLife + " s, quality " + NeckQuality + ", "
                + "hits x" + NeckPower + ", leash " + NeckLeash + " m)");
        }

        private static void AddNeckTranslations()
        {
            // The dictionary keys are the message tokens without their first character, so the
            // same token matches the key in every language.
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string lang = "English";
            loc.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { MsgNoEitr.Substring(1), "Not enough free eitr to call a Sea Neck (60 per Neck)" },
                { MsgDismissed.Substring(1), "Sea Necks dismissed" }
            });
            lang = "Ukrainian";
            loc.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { MsgNoEitr.Substring(1), "Замало вільного ейтру, щоб покликати Морського Нека (60 на Нека)" },
                { MsgDismissed.Substring(1), "Морських Неків відпущено" }
            });
            lang = "Russian";
            loc.AddTranslation(ref lang, new Dictionary<string, string>
            {
                { MsgNoEitr.Substring(1), "Недостаточно свободного эйтира, чтобы призвать Морского Нека (60 на Нека)" },
                { MsgDismissed.Substring(1), "Морские Неки отпущены" }
            });
        }

        // The wand's call: one Neck per 60 eitr (none with too little eitr).
        // Claiming happens as the prefabs spawn.
        internal static bool TryNeckCall(Player player)
        {
            // Two guards block a call: a lock set by a failed call or a dismiss, and a batch that
            // is still waiting to be claimed inside its window.
            if (Time.time < _neckLockUntil
                || (_pendingNecks > 0 && Time.time < _pendingUntil))
            {
                // just called; reruns and hold-spam do nothing visible
                return false;
            }
            // Whole Necks only: if NeckReserve is 60, then 130 eitr gives 2 Necks and 59 gives 0.
            int count = Mathf.FloorToInt(player.GetEitr() / NeckReserve);
            if (count < 1)
            {
                Hud.instance?.EitrBarEmptyFlash();
                player.Message(MessageHud.MessageType.Center, MsgNoEitr);
                // A failed call locks commands for NeckCommandLock seconds, so a held button does
                // not repeat the flash and the message every frame.
                _neckLockUntil = Time.time + NeckCommandLock;
                return false;
            }
            // A successful call sets no lock, because the pending count and its deadline block
            // reruns until the batch is claimed or the window ends. The ring spawn has not been
            // done yet for this batch.
            _pendingNecks = count;
            _pendingUntil = Time.time + ClaimWindow;
            _batchSpawned = false;
            return true;
        }

        // The wand's dismiss: the Neck aimed at is dismissed; failing an aim,
        // all of the player's Necks are.
        internal static void DismissNecks(Player player)
        {
            // The lock is set before anything else, so even a dismiss that finds no Necks starts
            // the cooldown.
            if (Time.time < _neckLockUntil)
            {
                return;
            }
            _neckLockUntil = Time.time + NeckCommandLock;
            List<Character> necks = OwnNecks(player);
            Character aim = Aimed(necks);
            // A Neck under the crosshair narrows the dismiss to that Neck. With no aim, every Neck
            // of the player is dismissed.
            if (aim != null)
            {
                necks = new List<Character> { aim };
            }
            foreach (Character neck in necks)
            {
                neck.GetComponent<PassiveTree.MinionLife>()?.Dismiss();
            }
            // The message appears only when at least one Neck was dismissed.
            if (necks.Count > 0)
            {
                player.Message(MessageHud.MessageType.TopLeft, MsgDismissed);
            }
        }

        // The player's living Necks.
        private static List<Character> OwnNecks(Player player)
        {
            // Ownership is read from the pt_minion_keeper key that Claim writes, so unclaimed
            // Necks and Necks claimed by other players are left out.
            long me = player.GetPlayerID();
            List<Character> own = new List<Character>();
            foreach (Character character in Character.GetAllCharacters())
            {
                // The name is matched by prefix because spawned instances carry a suffix after the
                // prefab name.
                if (character == null || character.IsDead()
                    || !character.name.StartsWith(NeckName))
                {
                    continue;
                }
                // If the ZNetView or its ZDO is missing, the chain gives null, which never equals
                // the player ID, so the Neck is skipped.
                if (character.GetComponent<ZNetView>()?.GetZDO()
                        ?.GetLong("pt_minion_keeper", 0L) == me)
                {
                    own.Add(character);
                }
            }
            return own;
        }

        // The Neck under the crosshair, or null if none is close to aim at.
        private static Character Aimed(List<Character> necks)
        {
            if (GameCamera.instance == null)
            {
                return null;
            }
            Transform cam = GameCamera.instance.transform;
            Character best = null;
            // Starting the best angle at RecallCone means only Necks inside that cone count. Among
            // those within RecallReach, the one nearest the camera's forward line is chosen.
            float bestAngle = RecallCone;
            foreach (Character neck in necks)
            {
                Vector3 to = neck.GetCenterPoint() - cam.position;
                float angle = Vector3.Angle(cam.forward, to);
                if (to.magnitude <= RecallReach && angle <= bestAngle)
                {
                    bestAngle = angle;
                    best = neck;
                }
            }
            return best;
        }

        // Runs as a Neck spawns; a Neck not called in time and range by the
        // local player is unsummoned.
        internal static void Claim(NeckBond bond)
        {
            ZNetView netView = bond.GetComponent<ZNetView>();
            Player player = Player.m_localPlayer;
            // Only the owner of the ZDO claims, so each spawn is handled by one client and the
            // others return at once.
            if (netView == null || !netView.IsValid() || !netView.IsOwner())
            {
                return;
            }
            ZDO zdo = netView.GetZDO();
            // A nonzero birth time marks a Neck that is already claimed. A claimed Neck that loads
            // again is left as it is, not claimed a second time or unsummoned.
            if (zdo.GetLong("pt_minion_born", 0L) != 0L)
            {
                return; // already claimed
            }
            // A Neck with no pending call, one that spawns after the claim window, or one that
            // lands more than NeckLeash metres from the player is unsummoned for everyone, so
            // stray Necks do not stay.
            if (player == null
                || _pendingNecks <= 0
                || Time.time > _pendingUntil
                || Vector3.Distance(player.transform.position,
                    bond.transform.position) > NeckLeash)
            {
                netView.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon");
                return;
            }
            _pendingNecks--;
            long playerID = player.GetPlayerID();
            // The birth time is stored as network time ticks. Life, starting life, quality,
            // keeper, eitr cost and tamer are all written to the ZDO, where the minion code and
            // OwnNecks read them.
            zdo.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            zdo.Set("pt_minion_life", NeckLife);
            zdo.Set("pt_minion_life0", NeckLife);
            zdo.Set("pt_minion_q", NeckQuality);
            zdo.Set("pt_minion_keeper", playerID);
            zdo.Set("pt_minion_cost", NeckReserve);
            zdo.Set("pt_tamer", playerID);
            // Commanding the Neck with message off makes it follow its caller quietly right away.
            bond.GetComponent<Tameable>()?.Command(player, message: false);
            bond.GetComponent<PassiveTree.MinionLife>()?.Begin();
            // This holds NeckReserve eitr for NeckLife seconds against this Neck's ZDO id, so the
            // eitr counted toward a call stays reserved while the Neck lives.
            PassiveTree.MinionReserve.Hold(zdo.m_uid, NeckReserve, NeckLife, false);
            // Only the first claim of a batch plays the call's sound, because _batchSpawned is
            // still false at that point.
            NeckArrived(bond.transform.position, !_batchSpawned);
            // Later Necks of the batch, and a call for a single Neck, stop here. Only the first
            // claim spawns the ring.
            if (_batchSpawned || _pendingNecks <= 0)
            {
                return;
            }
            // Spawn the rest of the call in a ring around the first.
            _batchSpawned = true;
            GameObject neckPrefab = ZNetScene.instance?.GetPrefab(NeckName);
            for (int i = 0; neckPrefab != null && i < _pendingNecks; i++)
            {
                // The remaining Necks are spaced evenly around a circle, offset by half a step.
                // For two remaining Necks the angles are a quarter turn and three quarters of a
                // turn, each BatchRadius from the first Neck.
                float angle = (i + 0.5f) / _pendingNecks * Mathf.PI * 2f;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f,
                    Mathf.Sin(angle)) * BatchRadius;
                UnityEngine.Object.Instantiate(neckPrefab,
                    bond.transform.position + offset,
                    bond.transform.rotation);
            }
        }

        /// <summary>
        /// Each effect is built only once and kept in a field, but registration is repeated on
        /// every Apply.
        /// </summary>
        private void EnsureNeckFx(ZNetScene scene)
        {
            if (_arrive == null)
            {
                _arrive = MakeArrive(scene);
            }
            if (_arriveSound == null)
            {
                GameObject call = Find(scene, ArriveSoundSource);
                if (call != null)
                {
                    // The sound prefab is copied under the inactive holder and renamed, so the
                    // copy can be registered under its own name.
                    _arriveSound = UnityEngine.Object.Instantiate(call,
                        Holder().transform, false);
                    _arriveSound.name = ArriveSoundName;
                }
            }
            if (_dismissFx == null)
            {
                _dismissFx = MakeDismissFx(scene);
            }
            Register(scene, _arrive);
            Register(scene, _arriveSound);
        }

        /// <summary>
        /// The arrival splash is a copy of the parry splash with no camera shake, sound, droplets
        /// or lights. It is tinted sea-coloured and scaled by ArriveScale.
        /// </summary>
        private GameObject MakeArrive(ZNetScene scene)
        {
            // a copy of the parry splash without its shakers, sounds,
            // droplets and lights
            GameObject source = Find(scene, ParrySplashSource);
            if (source == null)
            {
                return null;
            }
            // Because the copy sits under the inactive holder, its components do not run while it
            // waits as a prefab.
            GameObject arrive = UnityEngine.Object.Instantiate(source,
                Holder().transform, false);
            arrive.name = ArriveName;
            foreach (Component component in arrive.GetComponentsInChildren<Component>(true)
                .Where(c => c is CamShaker || c is ZSFX || c is AudioSource).ToList())
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
            RemoveParts(arrive, new[] { "WaterDroplets" });
            StripLights(arrive);
            TintSea(scene, arrive);
            ScaleEffect(arrive, ArriveScale);
            return arrive;
        }

        // A shrinking water ring where a dismissed Neck leaves.
        private GameObject MakeDismissFx(ZNetScene scene)
        {
            // Made as a bare GameObject holding one water ring that shrinks from size 1 to 0.1
            // over 0.55 s.
            GameObject fx = new GameObject("SeaShard_neckdismiss");
            fx.transform.SetParent(Holder().transform, false);
            GameObject ring = AddWaterRing(scene, fx.transform, 1f, 0.1f, 0.55f, ShoalAlpha);
            if (ring == null)
            {
                // With no ring source, the empty container is destroyed and null is returned.
                // DressNeckDismissal then leaves the Neck's own unsummon effect in place.
                UnityEngine.Object.DestroyImmediate(fx);
                WarnOnce(RingSource, "water ring not found, dismissed Necks just vanish");
                return null;
            }
            // Each spawned instance removes itself after 1.5 s, counted from when it wakes up.
            TimedDestruction timed = fx.AddComponent<TimedDestruction>();
            timed.m_timeout = 1.5f;
            timed.m_triggerOnAwake = true;
            return fx;
        }

        private GameObject AddWaterRing(ZNetScene scene, Transform parent,
            float from, float to, float life, float alpha, float delay = 0f)
        {
            // Returns null when the source prefab or its "ring" child is missing, or when that
            // child has no ParticleSystem.
            Transform source = FindChild(Find(scene, RingSource), "ring");
            if (source == null || source.GetComponent<ParticleSystem>() == null)
            {
                return null;
            }
            GameObject ring = CopyChild(source.gameObject, parent);
            ParticleSystem ps = ring.GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            // Set up as a single non-looping particle that bursts once after the delay and stays
            // in place.
            main.loop = false;
            main.playOnAwake = true;
            main.startDelay = delay;
            main.startLifetime = life;
            // Start size is the larger of the two sizes, and the curve scales from from/max to
            // to/max. With from 1 and to 0.1, the ring starts at size 1 and shrinks to 0.1. With
            // the values swapped it grows instead.
            main.startSize = Mathf.Max(from, to);
            main.startSpeed = 0f;
            main.maxParticles = 1;
            // The alpha argument sets the starting opacity. The gradient below then fades it to
            // zero over the particle's life.
            main.startColor = new Color(SeaFoam.r, SeaFoam.g, SeaFoam.b, alpha);
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            float max = Mathf.Max(from, to);
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, from / max, 1f, to / max));
            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(gradient);
            return ring;
        }

        // The arrival splash at each Neck; the call's sound once per call.
        private static void NeckArrived(Vector3 at, bool firstOfCall)
        {
            // Both effects go through the static Instance, and each is skipped if it was never
            // built. The splash is raised 0.05 above the spawn point.
            if (Instance?._arrive != null)
            {
                UnityEngine.Object.Instantiate(Instance._arrive,
                    at + Vector3.up * 0.05f, Quaternion.identity);
            }
            if (firstOfCall && Instance?._arriveSound != null)
            {
                UnityEngine.Object.Instantiate(Instance._arriveSound,
                    at, Quaternion.identity);
            }
        }

        private void DressNeckDismissal(ZNetScene scene)
        {
            // This replaces the prefab's unsummon effect only when the dismiss ring was built.
            // Both a timed-out Neck and a dismissed one unsummon through this Tameable effect.
            Tameable tameable = scene.GetPrefab(NeckName)?.GetComponent<Tameable>();
            if (tameable != null && _dismissFx != null)
            {
                tameable.m_unSummonEffect = new EffectList
                {
                    m_effectPrefabs = new[]
                    {
                        new EffectList.EffectData { m_prefab = _dismissFx, m_enabled = true, m_variant = -1 }
                    }
                };
            }
        }

        private void Awake()
        {
            // Instance is set first because the static wand and claim methods read the built
            // effects through it.
            Instance = this;
            // This runs before any Bind call, so settings taken over from the older file are the
            // ones the binds read.
            AdoptOldConfig();
            _castSounds = Config.Bind("Sounds", "Cast sounds", "sfx_icestaff_start",
                "Sound effect prefabs played when the staff fires, comma-separated (e.g. sfx_stafforbofahri_cast). Empty keeps the original RtDOcean water cast sound. Read at game start; only affects what you hear.");
            _hitSounds = Config.Bind("Sounds", "Hit sounds", "sfx_jotunwitch_attackball_impact",
                "Sound effect prefabs played where the projectile hits, comma-separated (e.g. sfx_watercastImpact_RtD_new). Empty keeps the original RtDOcean water impact sound. Read at game start; only affects what you hear.");
            _flightSound = Config.Bind("Sounds", "Flight sound", true,
                "Quiet hum while the projectile flies (travel loop of the StaffOrbofAhri orb). Read at game start.");
            _flightVolume = Config.Bind("Sounds", "Flight sound volume", 0.6f,
                new ConfigDescription("Volume of the flight hum relative to the original orb loop. Read at game start.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _glow = Config.Bind("Visuals", "Projectile glow", GlowPreset.Morkhalla,
                "Light carried by the projectile and the staff head: Morkhalla = teal glow of the Morkhalla blob, SeaSerpent = sea-green glow of the RtDOcean serpent orb, SeaCrystal = pale aqua glow of the RtDOcean sea crystal, Guck = swampy glow of a guck sack, Wisp = blue-white glow of a wisp. Read at game start; only affects what you see.");
            _headGlow = Config.Bind("Visuals", "Staff head glow", true,
                "Passive look of the staff head like the game's staves: a sea-teal light and steady halo, a few seafoam motes and slow water droplets. Read at game start.");
            BindSpinConfig();
            BindFxConfig();
            BindIconConfig();
            Harmony.CreateAndPatchAll(typeof(AoeSetupPatch), Guid);
            Harmony.CreateAndPatchAll(typeof(SpinEitrPatch), Guid);
            Harmony.CreateAndPatchAll(typeof(NeckHits), Guid);
            Harmony.CreateAndPatchAll(typeof(ShieldBlockPatch), Guid);
            Harmony.CreateAndPatchAll(typeof(NeckCallPatch), Guid);
            PatchPovTier(new Harmony(Guid + ".povtier"));
            RegisterBelt();
            AddSphereTranslations();
            AddLoreTranslations();
            AddNeckTranslations();
            // Apply is hooked to both registration events and may run more than once, so
            // everything it builds is guarded to be made only once.
            PrefabManager.OnPrefabsRegistered += Apply;
            ItemManager.OnItemsRegistered += Apply;
        }

        // Moves the settings file of the older release into place once.
        private void AdoptOldConfig()
        {
            string oldPath = Path.Combine(Paths.ConfigPath, OldConfigFile);
            // Nothing is moved if the current settings file already exists or the old one is
            // missing. Once moved, the old file is gone, so this happens only once.
            if (File.Exists(Config.ConfigFilePath) || !File.Exists(oldPath))
            {
                return;
            }
            File.Move(oldPath, Config.ConfigFilePath);
            // A reload is needed because the config was loaded before the file was moved into
            // place.
            Config.Reload();
            Logger.LogInfo("Settings taken over from " + OldConfigFile);
        }

        private void Apply()
        {
            // The effect building needs the scene, but staff assignment and relics run even when
            // ZNetScene is not ready.
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                EnsureHitVisual(scene);
                Register(scene, _hitVisual);
                EnsurePuddles(scene);
                Register(scene, _puddle);
                EnsureClones(scene);
                Register(scene, _clone);
                Register(scene, _castPuff);
                Register(scene, _release);
                EnsureWhirlpool(scene);
                Register(scene, _whirlpool);
                EnsureShoal(scene);
                Register(scene, _shoal);
                EnsureParryWave(scene);
                Register(scene, _parryWave);
                EnsureBlockSplash(scene);
                Register(scene, _blockSplash);
                EnsureSpinBurst(scene);
                Register(scene, _spinBurst);
                Register(scene, _ebb);
                EnsureGeyser(scene);
                Register(scene, _geyser);
                // The Neck effects are built before the Neck is prepared, so DressNeckDismissal
                // can find _dismissFx already made.
                EnsureNeckFx(scene);
                PrepareNeck(scene);
                DressNeckDismissal(scene);
                ApplyHarpoonDrops(scene);
            }
            AssignToStaff(scene);
            ApplyRelics(scene);
        }

        // Inactive parent that keeps the made prefabs out of the world.
        private GameObject Holder()
        {
            // Created on first use and kept across scene loads. Because it is inactive, the prefab
            // copies under it stay dormant, while copies instantiated with no parent become
            // active.
            if (_holder == null)
            {
                _holder = new GameObject("SeaShardArsenal_prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            return _holder;
        }

        private void EnsureHitVisual(ZNetScene scene)
        {
            if (_hitVisual != null)
            {
                return;
            }
            GameObject source = Find(scene, WaterSplashEffect);
            if (source == null)
            {
                WarnOnce("staff-hit", "water splash not found, no staff impact visual");
                return;
            }
            GameObject hit = UnityEngine.Object.Instantiate(source, Holder().transform, false);
            hit.name = "SeaPoisonStaff_hit";
            // Removes every direct child of the splash except "ring", leaving the root system and
            // the ring.
            RemoveParts(hit, hit.transform.Cast<Transform>()
                .Where(t => t.name != "ring")
                .Select(t => t.name)
                .ToArray());
            StripLights(hit);
            ScaleEffect(hit, HitCloudScale);
            // Each remaining system is tinted and turned into a single burst with no ongoing
            // emission: one particle for the ring and five for the rest, capped at 8, with short
            // lifetimes.
            foreach (ParticleSystem ps in hit.GetComponentsInChildren<ParticleSystem>(true))
            {
                bool isRing = ps.name == "ring";
                TintSea(ps, HeadSparkColour, 0.75f);
                ParticleSystem.MainModule main = ps.main;
                main.startDelay = 0f;
                main.startLifetime = isRing
                    ? new ParticleSystem.MinMaxCurve(0.4f, 0.65f)
                    : new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
                main.maxParticles = 8;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                emission.rateOverDistance = 0f;
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(isRing ? 1 : 5)) });
            }
            StripShakers(hit);
            _hitVisual = hit;
            string look = BuildHitLook(scene);
            Logger.LogInfo(string.Format("Created {0}: {1} root + ring x{2}, no droplets; lab: {3}; networked: {4}",
                hit.name, WaterSplashEffect, HitCloudScale, look, hit.GetComponent<ZNetView>() != null));
        }

        private void EnsureClones(ZNetScene scene)
        {
            // The cast puff and the release effect are built even when the projectile clone
            // already exists.
            if (_castPuff == null)
            {
                _castPuff = CreateCastPuff(scene);
            }
            if (_release == null)
            {
                _release = CreateReleaseEffect(scene);
                if (_release != null)
                {
                    Logger.LogInfo(ReleaseName + " lab: " + BuildReleaseLook(scene));
                }
            }
            if (_clone != null)
            {
                return;
            }
            GameObject source = Find(scene, SourceProjectile);
            if (source == null)
            {
                WarnOnce(SourceProjectile, "source projectile not found, the staff keeps its original effects");
                return;
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, Holder().transform, false);
            clone.name = CloneName;
            Projectile projectile = clone.GetComponent<Projectile>();
            if (projectile == null)
            {
                WarnOnce("projectile", SourceProjectile + " has no Projectile component");
                UnityEngine.Object.Destroy(clone);
                return;
            }
            // The new hit effects start with the water hit visual, if it was built.
            List<EffectList.EffectData> hitEffects = new List<EffectList.EffectData>();
            if (_hitVisual != null)
            {
                hitEffects.Add(new EffectList.EffectData { m_prefab = _hitVisual, m_enabled = true, m_variant = -1 });
            }
            List<string> sounds = ParseList(_hitSounds.Value);
            // An empty hit-sound setting keeps only the sound effects the source projectile
            // already had. Otherwise the named sound prefabs are used instead of the source's own
            // sounds.
            if (sounds.Count == 0)
            {
                hitEffects.AddRange(projectile.m_hitEffects.m_effectPrefabs.Where(IsSound));
            }
            else
            {
                AddEffects(scene, hitEffects, sounds);
            }
            // The other steps each return a short text, and these are gathered into a single log
            // line.
            projectile.m_hitEffects.m_effectPrefabs = hitEffects.ToArray();
            string visuals = DressInSea(projectile);
            PrepareShotVisual(projectile);
            string look = BuildShotLook(scene);
            string glow = AddGlow(scene, clone);
            string flight = AddFlightSound(scene, clone);
            string splash = AddWaterSplash(scene, clone);
            string spill = AddSpill(projectile);
            _clone = clone;
            Logger.LogInfo("Created " + CloneName + " from " + SourceProjectile + "; visuals: " + visuals
                + "; lab: " + look + "; glow: " + glow + "; flight sound: " + flight
                + "; water splash: " + splash + "; spill: " + spill + "; hit effects: " + Names(hitEffects));
        }

        // Silences the orb's particles and lights and tints its body teal.
        private string DressInSea(Projectile projectile)
        {
            GameObject root = projectile.gameObject;
            StripLights(root);
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                Silence(ps);
            }
            // Only a child named "default" is recoloured and used as the projectile's visual.
            // Without it, lights and particles are still removed.
            Transform body = root.transform.Find("default");
            if (body != null)
            {
                projectile.m_visual = body.gameObject;
                foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] == null)
                        {
                            continue;
                        }
                        // Each material is copied before it is tinted, so the shared material on
                        // the source prefab keeps its colour.
                        materials[i] = new Material(materials[i]);
                        foreach (string property in new[] { "_Color", "_TintColor", "_EmissionColor" })
                        {
                            if (materials[i].HasProperty(property))
                            {
                                Color colour = FallbackGlow;
                                // Only the colour changes. Each property keeps its own alpha.
                                colour.a = materials[i].GetColor(property).a;
                                materials[i].SetColor(property, colour);
                            }
                        }
                    }
                    renderer.sharedMaterials = materials;
                }
            }
            return SourceProjectile + " water orb, teal body, no fire/sparks";
        }

        private Light GlowSource(ZNetScene scene)
        {
            // The light is found once and cached, so the chosen preset is read only the first
            // time.
            if (_glowSource != null)
            {
                return _glowSource;
            }
            // A preset value missing from GlowSources falls back to the Morkhalla source.
            string prefabName = GlowSources.TryGetValue(_glow.Value, out string chosen)
                ? chosen
                : GlowSources[GlowPreset.Morkhalla];
            GameObject source = Find(scene, prefabName);
            _glowSource = source != null
                ? source.GetComponentsInChildren<Light>(true).FirstOrDefault()
                : null;
            if (_glowSource == null)
            {
                WarnOnce(prefabName, "glow source light not found, no glow");
            }
            return _glowSource;
        }

        private string AddGlow(ZNetScene scene, GameObject clone)
        {
            Light source = GlowSource(scene);
            if (source == null)
            {
                return "none";
            }
            // The colour is pulled 65% of the way toward FallbackGlow, intensity is capped at 1.2
            // and range at 3, so no preset can make a very bright or wide glow.
            Light light = AddLight(clone.transform, "glow", Vector3.zero,
                Color.Lerp(source.color, FallbackGlow, 0.65f),
                Mathf.Min(source.intensity, 1.2f),
                Mathf.Min(source.range, 3f), source);
            return string.Format("{0} (rgb {1:0.00},{2:0.00},{3:0.00}, intensity {4:0.0}, range {5:0.0})",
                _glow.Value, light.color.r, light.color.g, light.color.b, light.intensity, light.range);
        }

        private string AddFlightSound(ZNetScene scene, GameObject clone)
        {
            if (!_flightSound.Value)
            {
                return "off";
            }
            Transform source = FindChild(Find(scene, FlightSoundSource), FlightSoundChild);
            if (source == null)
            {
                WarnOnce(FlightSoundChild, "flight sound not found, projectile flies silently");
                return "missing";
            }
            GameObject sound = CopyChild(source.gameObject, clone.transform);
            // The setting is clamped to 0..1 again in code and applied to the minimum and maximum
            // volume of each ZSFX in the copied loop.
            float volume = Mathf.Clamp01(_flightVolume.Value);
            foreach (ZSFX sfx in sound.GetComponentsInChildren<ZSFX>(true))
            {
                sfx.m_minVol *= volume;
                sfx.m_maxVol *= volume;
            }
            return string.Format("{0} x{1:0.00}", FlightSoundChild, volume);
        }

        private string AddWaterSplash(ZNetScene scene, GameObject clone)
        {
            GameObject splash = Find(scene, WaterSplashEffect);
            if (splash == null)
            {
                WarnOnce(WaterSplashEffect, "water splash not found, no splash on water");
                return "missing";
            }
            // The WaterSplash component on the clone gets the unchanged splash prefab as its
            // effect.
            clone.AddComponent<WaterSplash>().m_effect = splash;
            return WaterSplashEffect;
        }

        private GameObject CreateCastPuff(ZNetScene scene)
        {
            GameObject source = Find(scene, CastPuffSource);
            if (source == null)
            {
                WarnOnce(CastPuffSource, "water splash source not found, no splashes on enemies hit by the whirlpool");
                return null;
            }
            GameObject puff = UnityEngine.Object.Instantiate(source, Holder().transform, false);
            puff.name = CastPuffName;
            StripLights(puff);
            // The puff is shrunk to 35% and tinted. Its sound components are removed, so it makes
            // no sound.
            ScaleEffect(puff, 0.35f);
            foreach (ParticleSystem ps in puff.GetComponentsInChildren<ParticleSystem>(true))
            {
                TintSea(ps, HeadSparkColour, 0.5f);
            }
            foreach (ZSFX sfx in puff.GetComponentsInChildren<ZSFX>(true))
            {
                UnityEngine.Object.DestroyImmediate(sfx);
            }
            foreach (AudioSource audio in puff.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(audio);
            }
            return puff;
        }
    }
}
