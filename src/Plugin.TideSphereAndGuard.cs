/*
 * Builds the Tide Sphere item by copying a donor wand's attack, block values, effects and model
 * onto the wand prefab, and by creating a timed status effect that the cast's area applies.
 * ApplySphere needs the prefabs made by EnsureSpherePrefabs, and the wave copy there exists only
 * once _parryWave has been built, so the parry wave has to be set up first. ReleaseTideWave later
 * damages enemies around the bearer and spawns that wave visual. The built objects are kept in
 * plugin fields (_sphereCast, _sphereVisual, _sphereWave, _sphereStatus, _waterGuard) and parked
 * under Holder(), and the flags _spherePatched and _sphereModelBuilt make repeated setup passes
 * skip finished work. The remaining methods are particle and light helpers and the foam curtain
 * that StaffWaterGuard shows on a staff's attach point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeaShardArsenal
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Hits every live enemy within SphereWaveRadius of the bearer once and spawns one wave
        /// visual at the bearer's ground point. The caller's list is used as scratch space. For
        /// example, if SphereWaveDamage were 40, each target would take 20 lightning, 10 frost and
        /// 10 poison.
        /// </summary>
        internal static void ReleaseTideWave(Character bearer, List<Character> targets)
        {
            // Only the bearer's owner applies the wave, so other peers running the same code do
            // not deal it a second time.
            if (Instance == null || bearer == null || !bearer.IsOwner()) return;
            Vector3 centre = bearer.transform.position;
            // Clearing first means targets from an earlier call never carry over into this wave.
            targets.Clear();
            Character.GetCharactersInRange(centre, SphereWaveRadius, targets);
            foreach (Character target in targets)
            {
                // BaseAI.IsEnemy filters out allies and neutral characters, so companions inside
                // the radius are spared.
                if (target == null || target == bearer || target.IsDead() || !BaseAI.IsEnemy(bearer, target)) continue;
                // The push direction is flattened to the ground plane. A target less than 0.1 m
                // away horizontally (squared length 0.01) has no usable direction, so the bearer's
                // facing is used instead.
                Vector3 outward = target.transform.position - centre; outward.y = 0f;
                // The hit cannot be blocked or dodged. Bosses get no knockback, and the hit type
                // follows whether the bearer is a player.
                HitData hit = new HitData
                {
                    m_damage = new HitData.DamageTypes
                    {
                        m_lightning = SphereWaveDamage * 0.5f,
                        m_frost = SphereWaveDamage * 0.25f,
                        m_poison = SphereWaveDamage * 0.25f
                    },
                    m_point = target.GetCenterPoint(),
                    m_dir = outward.sqrMagnitude > 0.01f ? outward.normalized : bearer.transform.forward,
                    m_pushForce = target.IsBoss() ? 0f : ParryPush,
                    m_skill = Skills.SkillType.BloodMagic,
                    m_hitType = bearer.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
                    m_blockable = false, m_dodgeable = false
                };
                // The bearer is recorded as the attacker before Damage, so the target's damage
                // handling sees who caused the hit.
                hit.SetAttacker(bearer);
                target.Damage(hit);
            }
            // The visual is spawned even when no enemy was hit. GroundRing.Surface moves the
            // centre onto the surface, and its out value is not needed here.
            if (Instance._sphereWave != null)
            {
                UnityEngine.Object.Instantiate(Instance._sphereWave, GroundRing.Surface(centre, out _),
                    Quaternion.identity);
            }
        }

        /// <summary>
        /// Purely cosmetic, with no owner check. It does nothing until the splash prefab exists,
        /// and it reads bearer without a null check, so callers must pass a live character.
        /// </summary>
        internal static void TideChargeSplash(Character bearer)
        {
            if (Instance?._blockSplash != null)
            {
                UnityEngine.Object.Instantiate(Instance._blockSplash, bearer.GetCenterPoint(), Quaternion.identity);
            }
        }

        /// <summary>
        /// Each call registers the prefabs with the scene and makes sure the status effect is in
        /// ObjectDB. Rewriting the wand's shared item data happens only on the first call that gets
        /// past the prefab checks.
        /// </summary>
        private void ApplySphere(ObjectDB db, ZNetScene scene)
        {
            ItemDrop wand = db.GetItemPrefab(SphereName)?.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData donor = db.GetItemPrefab(SphereSource)?.GetComponent<ItemDrop>()
                                                   ?.m_itemData.m_shared;
            // The donor must carry an SE_React as its attack status effect. If that, the wand or
            // the donor is missing, setup warns once and stops.
            var reactEffect = donor?.m_attackStatusEffect as SE_React;
            if (wand == null || donor == null || reactEffect == null)
            {
                WarnOnce(SphereName, "Tide Sphere needs the wand and Northern Vengeance's SE_React");
                return;
            }

            EnsureSpherePrefabs(scene, donor);
            // If any of the three prefabs could not be built, nothing is registered and the item
            // stays unchanged for this pass.
            if (_sphereCast == null || _sphereVisual == null || _sphereWave == null)
            {
                return;
            }
            Register(scene, _sphereCast.gameObject);
            Register(scene, _sphereVisual);
            Register(scene, _sphereWave);

            // The status effect is created once and reused. Its lifetime is SphereLifetime. It
            // starts with the donor's first icon, which SphereLook later swaps for the wand's
            // icon. It attaches the scaled _sphereVisual to whoever receives it.
            // DontUnloadUnusedAsset stops Unity from unloading this script-made asset, which no
            // scene object references.
            if (_sphereStatus == null)
            {
                _sphereStatus = ScriptableObject.CreateInstance<TideSphereEffect>();
                _sphereStatus.name = SphereStatusName;
                _sphereStatus.m_name = "$seashard_sphere_se";
                _sphereStatus.m_tooltip = "$seashard_sphere_se_desc";
                _sphereStatus.m_ttl = SphereLifetime;
                _sphereStatus.m_hidden = false;
                _sphereStatus.m_icon = donor.m_icons[0];
                _sphereStatus.hideFlags = HideFlags.DontUnloadUnusedAsset;
                _sphereStatus.m_startEffects = new EffectList
                {
                    m_effectPrefabs = new[]
                    {
                        new EffectList.EffectData
                        {
                            m_prefab = _sphereVisual, m_enabled = true, m_attach = true,
                            m_scale = true, m_variant = -1,
                        },
                    },
                };
            }
            // The check is by stable name hash, so repeated calls never add duplicates. The cast's
            // Aoe names this effect in m_statusEffect, so it has to be findable here.
            if (db.GetStatusEffect(SphereStatusName.GetStableHashCode()) == null)
            {
                db.m_StatusEffects.Add(_sphereStatus);
            }

            // Everything below mutates the wand's shared data in place and runs once per session.
            if (_spherePatched)
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = wand.m_itemData.m_shared;
            shared.m_name = "$seashard_sphere";
            shared.m_description = "$seashard_sphere_desc";
            // The primary attack is the donor's, with its projectile switched to the Tide Sphere
            // cast so casting spreads the sphere effect.
            shared.m_attack = donor.m_attack.Clone();
            shared.m_attack.m_attackProjectile = _sphereCast.gameObject;
            shared.m_secondaryAttack = donor.m_secondaryAttack.Clone();
            shared.m_itemType = donor.m_itemType;
            shared.m_attachOverride = donor.m_attachOverride;
            shared.m_animationState = donor.m_animationState;
            // The skill becomes Blood Magic whatever the donor uses.
            shared.m_skillType = Skills.SkillType.BloodMagic;
            // The wand itself deals no weapon damage. Its effect comes only from the status effect
            // and the wave it releases.
            shared.m_damages = default;
            shared.m_damagesPerLevel = default;
            shared.m_attackForce = donor.m_attackForce;
            shared.m_backstabBonus = donor.m_backstabBonus;
            shared.m_blockable = donor.m_blockable;
            shared.m_dodgeable = donor.m_dodgeable;
            // Block values are the donor's multiplied by NordMargin. Per-level block growth is
            // zeroed, so block power is the same at every quality.
            shared.m_blockPower = donor.m_blockPower * NordMargin;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_timedBlockBonus = donor.m_timedBlockBonus * NordMargin;
            shared.m_deflectionForce = donor.m_deflectionForce * NordMargin;
            shared.m_buildBlockCharges = false;
            shared.m_perfectBlockStatusEffect = donor.m_perfectBlockStatusEffect;
            shared.m_equipStatusEffect = donor.m_equipStatusEffect;
            shared.m_setStatusEffect = donor.m_setStatusEffect;
            // A chance of 1 applies the sphere status on every attack.
            shared.m_attackStatusEffect = _sphereStatus;
            shared.m_attackStatusEffectChance = 1f;
            shared.m_movementModifier = donor.m_movementModifier;
            shared.m_eitrRegenModifier = donor.m_eitrRegenModifier;

            // Hit, block, start, trigger and trail effects are shared with the donor, so the wand
            // looks and sounds like it when used.
            shared.m_hitEffect = donor.m_hitEffect;
            shared.m_hitTerrainEffect = donor.m_hitTerrainEffect;
            shared.m_blockEffect = donor.m_blockEffect;
            shared.m_startEffect = donor.m_startEffect;
            shared.m_triggerEffect = donor.m_triggerEffect;
            shared.m_trailStartEffect = donor.m_trailStartEffect;

            _spherePatched = true;
            Logger.LogInfo($"{SphereName}: Blood Magic, Northern Vengeance cast/costs, {SphereLifetime}s, " +
                           $"{SphereMaxCharges} hits within {SphereChargeDecay}s release r{SphereWaveRadius}m water wave, " +
                           $"{SphereWaveDamage} damage (lightning/frost/poison 50/25/25)");
        }

        /// <summary>
        /// Each prefab is built only while its field is still null. Copies are parented under
        /// Holder() with local transforms kept. A cast copy without an Aoe component leaves
        /// _sphereCast null, which makes ApplySphere stop.
        /// </summary>
        private void EnsureSpherePrefabs(ZNetScene scene, ItemDrop.ItemData.SharedData donor)
        {
            if (_sphereCast == null && donor.m_attack.m_attackProjectile != null)
            {
                GameObject cast = UnityEngine.Object.Instantiate(donor.m_attack.m_attackProjectile, Holder().transform, false);
                cast.name = SphereCastName;
                _sphereCast = cast.GetComponent<Aoe>();
                if (_sphereCast != null)
                {
                    // The area effect applies the Tide Sphere status by name to those it reaches.
                    _sphereCast.m_statusEffect = SphereStatusName;
                }
            }
            if (_sphereVisual == null)
            {
                // The orbiting visual is a recoloured copy of the scene's vfx_FrostOrbs, with
                // TideSphereVisual added to drive it.
                GameObject orbs = Find(scene, "vfx_FrostOrbs");
                if (orbs != null)
                {
                    _sphereVisual = UnityEngine.Object.Instantiate(orbs, Holder().transform, false);
                    _sphereVisual.name = SphereVisualName;
                    TintSphereVisual(_sphereVisual);
                    _sphereVisual.AddComponent<TideSphereVisual>();
                }
                else
                {
                    WarnOnce(SphereVisualName, "Northern Vengeance's orbiting sphere visual not found");
                }
            }
            // The wave visual is made from the parry wave, so it cannot exist before _parryWave
            // has been built.
            if (_sphereWave == null && _parryWave != null)
            {
                _sphereWave = UnityEngine.Object.Instantiate(_parryWave, Holder().transform, false);
                _sphereWave.name = SphereWaveName;
                // Removing the copied Aoe makes the visual harmless. Damage comes only from
                // ReleaseTideWave.
                UnityEngine.Object.DestroyImmediate(_sphereWave.GetComponent<Aoe>());
                // The component is reused if present, or added, so every spawned wave removes
                // itself after ParryWaveLife.
                TimedDestruction timed = _sphereWave.GetComponent<TimedDestruction>() ?? _sphereWave.AddComponent<TimedDestruction>();
                timed.m_timeout = ParryWaveLife;
                timed.m_triggerOnAwake = true;
                // Particles are resized by the radius ratio. For example, SphereWaveRadius 6 with
                // ParryRadius 4 gives 1.5.
                ScaleEffect(_sphereWave, SphereWaveRadius / ParryRadius);
            }
        }

        // ---------------- Tide Sphere -----

        private static void AddSphereTranslations()
        {
            // Registers the four keys used by ApplySphere (item name and description, status name
            // and tooltip) for English, Ukrainian and Russian. The numbers in the texts are
            // written out, so changing SphereMaxCharges or SphereChargeDecay leaves them as they
            // are.
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();

            // AddTranslation takes the language by ref, so a variable is needed and is reassigned
            // for each language.
            string lang = "English";
            localization.AddTranslation(ref lang, new Dictionary<string, string>
            {
                {
                    "seashard_sphere",
                    "<#20B2AA>Tide Sphere"
                },
                {
                    "seashard_sphere_desc",
                    "An ice cage holding a drop of the open sea, kin to Northern Vengeance, hauled up from the deep where Belzor sleeps. Breaking its seal wraps you and your companions nearby in the tide. The sea remembers every blow that reaches you, and on the fifth it answers with a wave that throws your attackers back."
                },
                {
                    "seashard_sphere_se",
                    "<#20B2AA>Tide Sphere"
                },
                {
                    "seashard_sphere_se_desc",
                    "The tide remembers the blows: on the fifth a wave throws the enemies back. Without a blow for 4 s the gathered tide ebbs."
                }
            });

            // The same four keys in Ukrainian.
            lang = "Ukrainian";
            localization.AddTranslation(ref lang, new Dictionary<string, string>
            {
                {
                    "seashard_sphere",
                    "<#20B2AA>Сфера Припливу"
                },
                {
                    "seashard_sphere_desc",
                    "Крижана клітка з краплею відкритого моря всередині, родичка Північної помсти, піднята з глибин, де спить Бельзор. Зламана печатка огортає припливом тебе й побратимів поруч. Море пам'ятає кожен удар, що до вас дотягнувся, і на п'ятому відповідає хвилею, яка відкидає кривдників геть."
                },
                {
                    "seashard_sphere_se",
                    "<#20B2AA>Сфера Припливу"
                },
                {
                    "seashard_sphere_se_desc",
                    "Приплив пам'ятає удари: на п'ятому хвиля відкидає ворогів. Без ударів 4 с зібраний приплив спадає."
                }
            });

            // The same four keys in Russian.
            lang = "Russian";
            localization.AddTranslation(ref lang, new Dictionary<string, string>
            {
                {
                    "seashard_sphere",
                    "<#20B2AA>Сфера Прилива"
                },
                {
                    "seashard_sphere_desc",
                    "Ледяная клетка с каплей открытого моря внутри, родственница Северной мести, поднятая из глубин, где спит Бельзор. Сломанная печать окутывает приливом тебя и соратников рядом. Море помнит каждый удар, что до вас дотянулся, и на пятом отвечает волной, отбрасывающей обидчиков прочь."
                },
                {
                    "seashard_sphere_se",
                    "<#20B2AA>Сфера Прилива"
                },
                {
                    "seashard_sphere_se_desc",
                    "Прилив помнит удары: на пятом волна отбрасывает врагов. Без ударов 4 с собранный прилив спадает."
                }
            });
        }

        /// <summary>
        /// Gives the wand the donor's model by copying the donor's "attach" child over the wand's
        /// own, then swaps the frost texture and the icon. It runs once and returns a status line
        /// for the log; later calls only report "kept".
        /// </summary>
        private string SphereLook(ObjectDB db)
        {
            GameObject wand = db.GetItemPrefab(SphereName);
            ItemDrop donor = db.GetItemPrefab(SphereSource)?.GetComponent<ItemDrop>();
            Transform donorAttach = donor != null ? donor.transform.Find("attach") : null;
            if (wand == null || donorAttach == null)
            {
                return $"{SphereName} model missing";
            }
            if (_sphereModelBuilt)
            {
                return $"{SphereName} kept";
            }

            Transform prefabAttach = wand.transform.Find("attach");
            // The copy is made under Holder(), then moved to the wand with local values kept, and
            // its local transform is set again from the donor.
            GameObject attach = UnityEngine.Object.Instantiate(donorAttach.gameObject, Holder().transform, false);
            attach.name = "attach";
            attach.transform.SetParent(wand.transform, false);
            attach.transform.localPosition = donorAttach.localPosition;
            attach.transform.localRotation = donorAttach.localRotation;
            attach.transform.localScale = donorAttach.localScale;
            if (prefabAttach != null)
            {
                // The old child is removed at once rather than at frame end, so later
                // Find("attach") calls on the wand find only the new model.
                UnityEngine.Object.DestroyImmediate(prefabAttach.gameObject);
            }
            wand.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = donor.m_itemData.m_shared.m_icons;

            // Counts distinct donor materials that were cloned. It stays 0 if none used
            // FrostOrbs_d or loading failed.
            var textured = 0;
            string swapped;
            try
            {
                // The emission texture is loaded only if some FrostOrbs_d material on the copy
                // already has an emission map.
                Texture2D albedo = LoadTexture("sphere_albedo", true);
                Texture2D emission = null;
                bool donorGlows = false;
                foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material != null && material.HasProperty("_MainTex") &&
                            material.GetTexture("_MainTex")?.name == "FrostOrbs_d" &&
                            material.HasProperty("_EmissionMap") && material.GetTexture("_EmissionMap") != null)
                        {
                            donorGlows = true;
                        }
                    }
                }
                if (donorGlows)
                {
                    emission = LoadTexture("sphere_emission", true);
                }

                // Maps each source material to its clone, so a material shared by several
                // renderers is cloned once and counted once. Slots with other textures keep their
                // materials.
                var materials = new Dictionary<Material, Material>();
                foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] slots = renderer.sharedMaterials;
                    for (var i = 0; i < slots.Length; i++)
                    {
                        Material source = slots[i];
                        if (source == null || !source.HasProperty("_MainTex") ||
                            source.GetTexture("_MainTex")?.name != "FrostOrbs_d")
                        {
                            continue;
                        }
                        if (!materials.TryGetValue(source, out Material clone))
                        {
                            // Cloning keeps the donor's shared materials unchanged; only the copy
                            // gets the new textures.
                            clone = new Material(source) { name = source.name + " (Tide Sphere)" };
                            clone.SetTexture("_MainTex", albedo);
                            if (emission != null && clone.HasProperty("_EmissionMap"))
                            {
                                clone.SetTexture("_EmissionMap", emission);
                            }
                            materials.Add(source, clone);
                            textured++;
                        }
                        slots[i] = clone;
                    }
                    // The slot array is assigned back because editing it alone does not reach the
                    // renderer.
                    renderer.sharedMaterials = slots;
                }
            }
            catch (Exception error)
            {
                WarnOnce("sphere_albedo", $"Tide Sphere keeps Northern Vengeance's textures: {error.Message}");
            }

            swapped = SetIcon(wand, "icon_sphere");
            // The status icon follows the wand's new icon, but only if ApplySphere has already
            // created the status effect.
            if (_sphereStatus != null)
            {
                _sphereStatus.m_icon = wand.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
            }
            _sphereModelBuilt = true;
            return $"{SphereName} {SphereSource} model, {textured} material(s), icon {swapped}";
        }

        /// <summary>
        /// Removes the copy's lights, clones every material and recolours it with TideColour and a
        /// dim green-blue emission where those properties exist, then tints all particle systems at
        /// strength 0.4.
        /// </summary>
        private static void TintSphereVisual(GameObject visual)
        {
            StripLights(visual);
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                Material[] slots = renderer.sharedMaterials;
                for (var i = 0; i < slots.Length; i++)
                {
                    Material source = slots[i];
                    if (source == null)
                    {
                        continue;
                    }
                    Material clone = new Material(source) { name = source.name + " (Tide Sphere)" };
                    if (clone.HasProperty("_Color"))
                    {
                        clone.SetColor("_Color", TideColour);
                    }
                    if (clone.HasProperty("_EmissionColor"))
                    {
                        clone.SetColor("_EmissionColor", new Color(0.10f, 0.32f, 0.24f));
                    }
                    slots[i] = clone;
                }
                renderer.sharedMaterials = slots;
            }

            foreach (ParticleSystem particles in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                Tint(particles, TideColour, 0.4f);
            }
        }

        /// <summary>
        /// Multiplies particle start size, start speed and enabled shape radius by factor. At 1.5,
        /// particles start 1.5 times larger and faster and spawn over a 1.5 times wider area. A 3D
        /// start size is scaled on each axis.
        /// </summary>
        private static void ScaleEffect(GameObject effect, float factor)
        {
            foreach (ParticleSystem particles in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                if (main.startSize3D)
                {
                    main.startSizeXMultiplier *= factor;
                    main.startSizeYMultiplier *= factor;
                    main.startSizeZMultiplier *= factor;
                }
                else
                {
                    main.startSizeMultiplier *= factor;
                }
                main.startSpeedMultiplier *= factor;
                ParticleSystem.ShapeModule shape = particles.shape;
                if (shape.enabled)
                {
                    shape.radius *= factor;
                }
            }
        }

        /// <summary>
        /// Destroys every descendant whose name is in names, never the root itself. Matches are
        /// collected into a list first so the hierarchy is not changed mid-enumeration.
        /// </summary>
        private static void RemoveParts(GameObject root, IEnumerable<string> names)
        {
            var skip = new HashSet<string>(names);
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true)
                         .Where(t => t != root.transform && skip.Contains(t.name)).ToList())
            {
                // A match inside an earlier destroyed match is already gone and compares as null,
                // so it is skipped.
                if (transform != null)
                {
                    UnityEngine.Object.DestroyImmediate(transform.gameObject);
                }
            }
        }

        /// <summary>
        /// Removes networking, timed destruction, camera shake and audio components from a copied
        /// hierarchy, leaving a purely visual object.
        /// </summary>
        private static void StripRuntime(GameObject root)
        {
            foreach (Component component in root.GetComponentsInChildren<Component>(true)
                         .Where(c => c is ZNetView || c is ZSyncTransform || c is TimedDestruction ||
                                     c is CamShaker || c is ZSFX || c is AudioSource).ToList())
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        /// <summary>
        /// Removes only camera shakers, leaving every other component in place.
        /// </summary>
        private static void StripShakers(GameObject root)
        {
            foreach (CamShaker shaker in root.GetComponentsInChildren<CamShaker>(true).ToList())
            {
                UnityEngine.Object.DestroyImmediate(shaker);
            }
        }

        /// <summary>
        /// Returns the particle renderer of HeadFxSource to borrow its material. It returns null
        /// and warns once if the renderer or its material is missing, so callers must check the
        /// result.
        /// </summary>
        private ParticleSystemRenderer GlintDonor(ZNetScene scene)
        {
            GameObject headFx = Find(scene, HeadFxSource);
            var renderer = headFx != null ? headFx.GetComponent<ParticleSystemRenderer>() : null;
            if (renderer == null || renderer.sharedMaterial == null)
            {
                WarnOnce("material-glints", $"particle material of {HeadFxSource} not found");
                return null;
            }
            return renderer;
        }

        /// <summary>
        /// Creates an empty child particle system that renders like the donor. It is stopped and
        /// cleared straight away so nothing plays before the caller sets emission and shape. Vertex
        /// streams are copied so the donor's shader gets the data it expects.
        /// </summary>
        private static ParticleSystem MakeParticles(
            Transform parent,
            string name,
            ParticleSystemRenderer donor,
            ParticleSystemRenderMode mode = ParticleSystemRenderMode.Billboard)
        {
            var effect = new GameObject(name);
            effect.transform.SetParent(parent, false);
            ParticleSystem particles = effect.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystemRenderer renderer = effect.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = donor.sharedMaterial;
            renderer.renderMode = mode;
            renderer.alignment = donor.alignment;
            renderer.sortingFudge = donor.sortingFudge;
            renderer.sortMode = donor.sortMode;
            var streams = new List<ParticleSystemVertexStream>();
            donor.GetActiveVertexStreams(streams);
            renderer.SetActiveVertexStreams(streams);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = true;
            main.startDelay = 0f;
            main.gravityModifier = 0f;
            main.scalingMode = ParticleSystemScalingMode.Local;
            // Each particle starts at a random rotation between 0 and 2π radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.1f;
            ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
            color.enabled = true;
            // Alpha fades in to 1 by 15% of life, falls to 0.7 at 60% and to 0 at the end. Colour
            // stays white so the start colour shows through.
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f),
                });
            color.color = gradient;
            return particles;
        }

        /// <summary>
        /// Adds a short-lived light under parent, with a colour 35% of the way from FallbackGlow to
        /// white, faded out over 0.15 s by FlashFade. It adds nothing if no glow source light is
        /// found.
        /// </summary>
        private void AddFlash(ZNetScene scene, Transform parent, float intensity, float range)
        {
            Light glow = GlowSource(scene);
            if (glow == null)
            {
                return;
            }
            GameObject flash = AddLight(parent, "flash", Vector3.zero,
                Color.Lerp(FallbackGlow, Color.white, 0.35f), intensity, range, glow).gameObject;
            flash.AddComponent<FlashFade>().m_duration = 0.15f;
        }

        /// <summary>
        /// Copies the "ring" child of RingSource into burst as a one-shot foam ring. It returns a
        /// log line, or "no ring" when the source is missing.
        /// </summary>
        private string AddSpinRing(ZNetScene scene, GameObject burst, float radius)
        {
            Transform source = FindChild(Find(scene, RingSource), "ring");
            if (source == null)
            {
                return "no ring";
            }
            GameObject spinring = CopyChild(source.gameObject, burst.transform);
            spinring.name = "foam_ring";
            StripRuntime(spinring);
            foreach (ParticleSystem particles in spinring.GetComponentsInChildren<ParticleSystem>(true))
            {
                TintSea(particles, HeadSparkColour, 0.55f * Fx);
                ParticleSystem.MainModule main = particles.main;
                // Exactly one particle is emitted at time 0 and lives 0.75 s. World space keeps it
                // where it spawned while the burst object moves.
                main.loop = false;
                main.startDelay = 0f;
                main.startLifetime = 0.75f;
                main.startSpeed = 0f;
                // Start size is the diameter. Size over lifetime grows from RingWidth to 1 times
                // that, so with radius 3 the ring ends 6 m across.
                main.startSize = radius * 2f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 2;
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.rateOverTime = 0f;
                emission.rateOverDistance = 0f;
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
                ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.EaseInOut(0f, RingWidth, 1f, 1f));
            }
            return $"foam ring to {radius:0.##} m in 0.75 s";
        }

        // ---------------- water guard while blocking with the staff equipped -----

        private string AddWaterGuard(ZNetScene scene, GameObject staff)
        {
            // Builds the shared foam curtain once and attaches a StaffWaterGuard to this staff's
            // attach point, pointing at it. If the attach point or the foam source is missing, it
            // warns once and returns "missing". The returned size text is fixed, not measured.
            Transform attach = staff.transform.Find("attach");
            Transform foam = FindChild(Find(scene, ReleaseSource), "smoke");
            if (attach == null || foam == null)
            {
                WarnOnce("guard", "staff attach point or foam source not found, no water guard while blocking");
                return "missing";
            }

            if (_waterGuard == null)
            {
                var barrier = new GameObject("SeaShard_waterguard");
                barrier.transform.SetParent(Holder().transform, false);

                // The curtain is the release effect's "smoke" child, recoloured and reconfigured
                // by Curtain.
                GameObject curtain = CopyChild(foam.gameObject, barrier.transform);
                curtain.name = "foam";
                foreach (ParticleSystem particles in curtain.GetComponentsInChildren<ParticleSystem>(true))
                {
                    Curtain(particles, HeadSparkColour, 1.4f * Fx, 40f * Fx,
                        Mathf.RoundToInt(50f * Fx),
                        new Vector2(0.6f, 0.9f), new Vector2(0.35f, 0.55f), 0.5f, 0f);
                }

                // Glints are optional: the curtain is still built if the donor material is
                // missing.
                ParticleSystemRenderer donor = GlintDonor(scene);
                if (donor != null)
                {
                    Curtain(MakeParticles(barrier.transform, "glints", donor), CrystalColour,
                        0.7f * Fx, 10f * Fx, Mathf.RoundToInt(16f * Fx),
                        new Vector2(0.5f, 0.8f), new Vector2(0.08f, 0.16f), 0.6f, 0f);
                }

                // Networking, timers, audio and copied lights are stripped from the whole barrier
                // before the single glow light is added.
                StripRuntime(barrier);
                StripLights(barrier);
                Light glow = GlowSource(scene);
                if (glow != null)
                {
                    // The glow is added switched off.
                    AddLight(barrier.transform, "glow", Vector3.zero, FallbackGlow, 0.6f * Fx, 2.5f, glow)
                        .enabled = false;
                }

                _waterGuard = barrier;
            }

            // An existing guard component is reused, so repeated calls do not stack components on
            // one attach point.
            var guard = attach.GetComponent<StaffWaterGuard>();
            if (guard == null)
            {
                guard = attach.gameObject.AddComponent<StaffWaterGuard>();
            }
            guard.m_barrier = _waterGuard;
            guard.m_offset = GuardOffset;
            return "foam curtain 1.6 x 1.7 m while blocking";
        }
    }
}
