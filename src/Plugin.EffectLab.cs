/*
 * Builds the effect lab for the shot, trail, launch, hit and whirlpool visuals. Each layer's
 * values are stored in hidden config sections, and a shared set of visible editor fields mirrors
 * whichever layer is picked. Edits flow from the editor fields to the stored layer, which marks
 * that effect dirty. Update then waits LabRebuildDelay of unscaled time after the last change
 * before rebuilding the dirty looks from copied game particle emitters, and can then play a
 * preview. BindFxConfig must run before Update, because Update reads entries that it binds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeaShardArsenal;

public sealed partial class Plugin : BaseUnityPlugin
{
        void BindFxConfig()
        {
            _fxIntensity = Config.Bind(
                "Visuals",
                "Effects intensity",
                1f,
                new ConfigDescription(
                    "Density and opacity of the block curtain, the whirlpool's water column and its foam ring: 0.5 = subtle, 2 = twice as strong. "
                        + "The shot, trail, launch, impact and whirlpool are set in the Effect lab section. Read at game start.",
                    new AcceptableValueRange<float>(0.5f, 2f)));

            // The order of these adds, and of the Concat into _layers below, must match the
            // LabLayer enum. EditedLayer indexes _layers by the enum's integer value, and KindOf
            // compares enum values by range.
            _shotLayers.Add(BindLayer("Shot", 1, FxPart.SerpentOrb, "6FC6E0FF", 1f, 0f, 0f, 0f, 0f));
            _shotLayers.Add(BindLayer("Shot", 2, FxPart.FoamMist, "A0EADFFF", 1.2f, 0.35f, 25f, 0.3f, 0.1f));
            _shotLayers.Add(BindLayer("Shot", 3, FxPart.WaterSpray, "B8E6F2FF", 1f, 0.12f, 20f, 0.35f, 0.6f));
            _shotLayers.Add(BindLayer("Shot", 4, FxPart.Glints, "D6F4FAFF", 0.7f, 0.1f, 10f, 0.3f, 0.2f));
            _trailLayers.Add(BindLayer("Trail", 1, FxPart.FoamMist, "78E0D1FF", 2.5f, 0.5f, 60f, 0.25f, 0.15f));
            _trailLayers.Add(BindLayer("Trail", 2, FxPart.WaterSpray, "B8E6F2FF", 1f, 0.08f, 30f, 0.5f, 0.3f));
            _launchLayers.Add(BindLayer("Launch", 1, FxPart.FoamMist, "78E0D1FF", 3f, 0.6f, 4f, 0.35f, 1.4f));
            _launchLayers.Add(BindLayer("Launch", 2, FxPart.WaterSpray, "B8E6F2FF", 0.9f, 0.12f, 14f, 0.35f, 5f));
            _launchLayers.Add(BindLayer("Launch", 3, FxPart.WaterRing, "78E0D1FF", 0.6f, 1.2f, 1f, 0.5f, 0f));
            _hitLayers.Add(BindLayer("Hit", 1, FxPart.WaterBurst, "9FDCEBFF", 1f, 0f, 0f, 0f, 0f));
            _hitLayers.Add(BindLayer("Hit", 2, FxPart.WaterRing, "78E0D1FF", 0.6f, 1.6f, 1f, 0.4f, 0f));
            _hitLayers.Add(BindLayer("Hit", 3, FxPart.WaterSpray, "B8E6F2FF", 1f, 0.12f, 18f, 0.5f, 5f));
            _whirlLayers.Add(BindLayer("Whirlpool", 1, FxPart.FoamMist, "A0EADFFF", 2.3f, 1.2f, 80f, 1.7f, 3.2f));
            _whirlLayers.Add(BindLayer("Whirlpool", 2, FxPart.SpinningWater, "78C8E0FF", 0.8f, 0f, 30f, 1.5f, 2.5f));
            _whirlLayers.Add(BindLayer("Whirlpool", 3, FxPart.WaterPatches, "78E0D1FF", 0.6f, 2.2f, 14f, 1.5f, 1.2f));
            _layers.AddRange(_shotLayers.Concat(_trailLayers).Concat(_launchLayers).Concat(_hitLayers).Concat(_whirlLayers));

            // The entries from here to the preview key are bound through Visible or Field, so each
            // one gets the next lower Order and they appear in this sequence.
            _editLayer = Config.Bind(
                LabSection,
                "Layer",
                LabLayer.Shot1,
                Visible(
                    "Which layer the fields below show and change: Shot 1-4 fly with the shot, Trail 1-2 stay behind it, "
                        + "Launch 1-3 at the staff head, Hit 1-3 where it hits, Whirlpool 1-3 in the whirlpool. Picking a layer plays its effect."));
            // Part, Colour, Opacity, Size, Amount, Life and Speed are proxies rather than stored
            // values. LoadEditor fills them from the picked layer, and StoreEditor writes them
            // back.
            _editPart = Config.Bind(
                LabSection,
                "Part",
                FxPart.None,
                Field("What the layer shows (None = nothing). The solid SerpentOrb (the water orb) only works on the shot."));
            _editColour = Config.Bind(LabSection, "Colour", Color.white, Field("Colour of the part."));
            _editOpacity = Config.Bind(
                LabSection,
                "Opacity",
                1f,
                Field(
                    "Multiplies the part's own opacity (1 = original, 2 = twice as opaque). For solid models: glow strength.",
                    new AcceptableValueRange<float>(0f, 6f)));
            _editSize = Config.Bind(
                LabSection,
                "Size",
                0f,
                Field(
                    "Particle size in metres; for solid models, their scale. 0 = as in the original part.",
                    new AcceptableValueRange<float>(0f, 8f)));
            _editAmount = Config.Bind(
                LabSection,
                "Amount",
                0f,
                Field(
                    "Particles per second on the shot, trail and whirlpool; per burst on the launch and impact. 0 = as in the original part.",
                    new AcceptableValueRange<float>(0f, 300f)));
            _editLife = Config.Bind(
                LabSection,
                "Life",
                0f,
                Field(
                    "How long each particle lives, in seconds. 0 = as in the original part.",
                    new AcceptableValueRange<float>(0f, 6f)));
            _editSpeed = Config.Bind(
                LabSection,
                "Speed",
                0f,
                Field(
                    "Particle speed in m/s: how far a burst flies; on the whirlpool, how fast it runs out or in. 0 = as in the original part.",
                    new AcceptableValueRange<float>(0f, 20f)));
            _launchLight = Config.Bind(
                LabSection,
                "Launch light",
                1.6f,
                Visible("Brightness of the short teal light at the staff head (0 = none).", new AcceptableValueRange<float>(0f, 4f)));
            _hitLight = Config.Bind(
                LabSection,
                "Hit light",
                1.4f,
                Visible("Brightness of the short teal light where the shot hits (0 = none).", new AcceptableValueRange<float>(0f, 4f)));
            _spiralDirection = Config.Bind(
                LabSection,
                "Whirlpool spiral",
                SpiralDirection.Inward,
                Visible("Inward = the whirlpool layers are born at its edge and drawn to its centre; Outward = born at the centre and carried to the edge; Still = spread over the whole whirlpool, only turning."));
            _spiralTurn = Config.Bind(
                LabSection,
                "Whirlpool turn speed",
                2.4f,
                Visible(
                    "How fast the whirlpool layers circle its centre, in radians per second (6.3 = one turn a second).",
                    new AcceptableValueRange<float>(0f, 8f)));
            _previewOnChange = Config.Bind(
                LabSection,
                "Preview on change",
                true,
                Visible("Play the edited effect in front of you after every change: the shot flies where you look (no damage, no eitr), the whirlpool opens where you aim."));
            _previewKey = Config.Bind(
                LabSection,
                "Preview key",
                new KeyboardShortcut(KeyCode.F10),
                Visible("Plays the effect of the selected layer again."));

            // _labEntries now holds every stored layer entry, added in BindLayer, plus these four
            // settings. It is exactly the set that a newer preset resets.
            _labEntries.AddRange(new ConfigEntryBase[] { _launchLight, _hitLight, _spiralDirection, _spiralTurn });
            var presetEntry = Config.Bind(
                "Lab",
                "Preset",
                0,
                new ConfigDescription(
                    "Set by the mod: the effect set your lab values come from. A newer set from the mod replaces them once.",
                    null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            // When the saved preset number is older than LabPreset, every lab entry returns to its
            // default once and the number is bumped. This runs before LoadEditor, so the editor
            // shows the reset values. It also runs before the change handlers below are attached,
            // so the reset neither marks effects dirty nor requests a preview.
            if (presetEntry.Value < LabPreset)
            {
                foreach (var entry in _labEntries)
                {
                    entry.BoxedValue = entry.DefaultValue;
                }
                presetEntry.Value = LabPreset;
                Logger.LogInfo($"Effect lab: set {LabPreset} from the mod applied");
            }
            LoadEditor();
            // Switching layer refills the editor fields and plays that layer's kind of effect.
            // RequestPreview sets the delay before it plays.
            _editLayer.SettingChanged += (_, __) =>
            {
                LoadEditor();
                RequestPreview(KindOf(_editLayer.Value));
            };
            _launchLight.SettingChanged += (_, __) => MarkLab(PreviewKind.Launch);
            _hitLight.SettingChanged += (_, __) => MarkLab(PreviewKind.Hit);
            _spiralDirection.SettingChanged += (_, __) => MarkLab(PreviewKind.Whirlpool);
            _spiralTurn.SettingChanged += (_, __) => MarkLab(PreviewKind.Whirlpool);
            // An edit to an editor field reaches StoreEditor, which writes the stored "Lab <slot>
            // <n>" entries. Those changes come back through this handler and mark the matching
            // effect dirty. Trail sections map to Shot because BuildShotLook builds the trail as
            // well.
            Config.SettingChanged += (_, args) =>
            {
                var key = args.ChangedSetting.Definition;
                switch (key.Section)
                {
                    case LabSection when EditorKeys.Contains(key.Key):
                        StoreEditor();
                        break;
                    case string section when section.StartsWith("Lab Shot") || section.StartsWith("Lab Trail"):
                        MarkLab(PreviewKind.Shot);
                        break;
                    case string section when section.StartsWith("Lab Launch"):
                        MarkLab(PreviewKind.Launch);
                        break;
                    case string section when section.StartsWith("Lab Hit"):
                        MarkLab(PreviewKind.Hit);
                        break;
                    case string section when section.StartsWith("Lab Whirlpool"):
                        MarkLab(PreviewKind.Whirlpool);
                        break;
                }
            };
        }

        /// <summary>
        /// Each call hands out the current _order and then lowers it, so later bindings get smaller
        /// Order values.
        /// </summary>
        ConfigDescription Visible(string description, AcceptableValueBase range = null) =>
            new(description, range, new ConfigurationManagerAttributes { Order = _order-- });

        /// <summary>
        /// Same as Visible, plus a sentence naming the Layer setting and no default button. A
        /// default would refer to the proxy rather than to the picked layer.
        /// </summary>
        ConfigDescription Field(string description, AcceptableValueBase range = null) =>
            new(
                description + " Changes the layer picked in Layer.",
                range,
                new ConfigurationManagerAttributes { Order = _order--, HideDefaultButton = true });

        /// <summary>
        /// Binds the seven values of one layer under the section "Lab {slot} {index}", for example
        /// "Lab Hit 2", hidden from the configuration manager. The arguments become the defaults.
        /// </summary>
        FxLayer BindLayer(
            string slot, int index, FxPart part, string rgba, float opacity, float size, float amount, float life, float speed)
        {
            ConfigDescription Hidden() => new(
                "Stored lab layer; edit it in the Effect lab section.",
                null,
                new ConfigurationManagerAttributes { Browsable = false });

            var section = $"Lab {slot} {index}";
            var layer = new FxLayer
            {
                Name = $"{slot} {index}",
                Part = Config.Bind(section, "Part", part, Hidden()),
                Colour = Config.Bind(section, "Colour", Hex(rgba), Hidden()),
                Opacity = Config.Bind(section, "Opacity", opacity, Hidden()),
                Size = Config.Bind(section, "Size", size, Hidden()),
                Amount = Config.Bind(section, "Amount", amount, Hidden()),
                Life = Config.Bind(section, "Life", life, Hidden()),
                Speed = Config.Bind(section, "Speed", speed, Hidden())
            };
            // These are registered so that a preset upgrade in BindFxConfig resets them.
            _labEntries.AddRange(
                new ConfigEntryBase[] { layer.Part, layer.Colour, layer.Opacity, layer.Size, layer.Amount, layer.Life, layer.Speed });
            return layer;
        }

        /// <summary>
        /// Prefixes "#" so that an eight-digit string such as "6FC6E0FF" parses as RGBA. The
        /// success flag is not checked.
        /// </summary>
        static Color Hex(string rgba)
        {
            ColorUtility.TryParseHtmlString("#" + rgba, out var colour);
            return colour;
        }

        /// <summary>
        /// The clamp keeps any out-of-range enum value from indexing past the 15 layers.
        /// </summary>
        FxLayer EditedLayer => _layers[Mathf.Clamp((int)_editLayer.Value, 0, _layers.Count - 1)];

        /// <summary>
        /// Relies on enum order: every value up to Trail2 is a shot preview, then the Launch
        /// values, then the Hit values, and anything after Hit3 is the whirlpool.
        /// </summary>
        static PreviewKind KindOf(LabLayer layer) =>
            layer switch
            {
                <= LabLayer.Trail2 => PreviewKind.Shot,
                <= LabLayer.Launch3 => PreviewKind.Launch,
                <= LabLayer.Hit3 => PreviewKind.Hit,
                _ => PreviewKind.Whirlpool
            };

        void LoadEditor()
        {
            var layer = EditedLayer;
            // _syncing makes StoreEditor ignore the change events these assignments can raise.
            // Without it, loading a layer would write half-loaded editor values back into it.
            _syncing = true;
            try
            {
                _editPart.Value = layer.Part.Value;
                _editColour.Value = layer.Colour.Value;
                _editOpacity.Value = layer.Opacity.Value;
                _editSize.Value = layer.Size.Value;
                _editAmount.Value = layer.Amount.Value;
                _editLife.Value = layer.Life.Value;
                _editSpeed.Value = layer.Speed.Value;
            }
            finally
            {
                // Reset in finally so that an exception cannot leave StoreEditor disabled.
                _syncing = false;
            }
        }

        void StoreEditor()
        {
            // Skips writes while LoadEditor is copying a layer into the editor fields.
            if (_syncing)
            {
                return;
            }
            // Writes back all seven fields, not only the one that changed. Entries whose value is
            // unchanged stay as they are.
            var layer = EditedLayer;
            layer.Part.Value = _editPart.Value;
            layer.Colour.Value = _editColour.Value;
            layer.Opacity.Value = _editOpacity.Value;
            layer.Size.Value = _editSize.Value;
            layer.Amount.Value = _editAmount.Value;
            layer.Life.Value = _editLife.Value;
            layer.Speed.Value = _editSpeed.Value;
        }

        /// <summary>
        /// Flags accumulate until RebuildLab clears them, so several kinds can be rebuilt together.
        /// Only the most recent kind is remembered for the preview. Stamping _labChanged restarts
        /// the rebuild delay on every change.
        /// </summary>
        void MarkLab(PreviewKind kind)
        {
            _shotDirty |= kind == PreviewKind.Shot;
            _releaseDirty |= kind == PreviewKind.Launch;
            _hitDirty |= kind == PreviewKind.Hit;
            _vortexDirty |= kind == PreviewKind.Whirlpool;
            _changedKind = kind;
            _labChanged = Time.unscaledTime;
        }

        void RequestPreview(PreviewKind kind)
        {
            _previewKind = kind;
            // Uses unscaled time so that the delay still runs out when the game's time scale is
            // changed.
            _previewAt = Time.unscaledTime + LabRebuildDelay;
        }

        void Update()
        {
            if (_previewKey.Value.IsDown())
            {
                RequestPreview(KindOf(_editLayer.Value));
            }
            // Debounce: the rebuild runs only once LabRebuildDelay has passed since the last
            // MarkLab. A value of -1 means nothing is pending.
            if (_labChanged >= 0f && Time.unscaledTime - _labChanged >= LabRebuildDelay)
            {
                _labChanged = -1f;
                RebuildLab();
            }
            // A preview waits while a rebuild is pending, so it never plays a look that is about
            // to be replaced. The kind is cleared before Preview so each request plays once.
            if (_previewKind != PreviewKind.None && _labChanged < 0f && Time.unscaledTime >= _previewAt)
            {
                var kind = _previewKind;
                _previewKind = PreviewKind.None;
                Preview(kind);
            }
            // Checked every frame until _resistLogged is set, and only once a local player and the
            // scene exist.
            if (!_resistLogged && Player.m_localPlayer != null && ZNetScene.instance != null)
            {
                LogFrostResistance(ZNetScene.instance);
            }
        }

        void RebuildLab()
        {
            var scene = ZNetScene.instance;
            // Without a scene the flags stay set, but _labChanged is already -1. The dirty looks
            // are rebuilt on the next change that arrives while a scene exists.
            if (scene == null)
            {
                return;
            }
            var results = new List<string>();
            if (_shotDirty)
            {
                results.Add("shot: " + BuildShotLook(scene));
            }
            if (_releaseDirty)
            {
                results.Add("launch: " + BuildReleaseLook(scene));
            }
            if (_hitDirty)
            {
                results.Add("hit: " + BuildHitLook(scene));
            }
            if (_vortexDirty)
            {
                results.Add("whirlpool: " + BuildVortex(scene));
            }
            _shotDirty = _releaseDirty = _hitDirty = _vortexDirty = false;
            Logger.LogInfo("Effect lab rebuilt - " + string.Join("; ", results));
            if (_previewOnChange.Value)
            {
                RequestPreview(_changedKind);
                _previewAt = Time.unscaledTime;
            }
        }

        static Transform FreshContainer(Transform parent, string name)
        {
            // DestroyImmediate removes the old container at once. A Find in the same frame
            // therefore cannot pick it up again, and two containers with one name never coexist.
            var existing = parent.Find(name);
            if (existing != null)
            {
                Object.DestroyImmediate(existing.gameObject);
            }
            var container = new GameObject(name);
            container.transform.SetParent(parent, false);
            return container.transform;
        }

        /// <summary>
        /// Puts a new "sea_visual" object in place of the projectile's visual. The game's original
        /// visual, kept as _orbBody, moves under it with its world pose kept. Its scale is recorded
        /// after the move as the base for the Size multiplier.
        /// </summary>
        void PrepareShotVisual(Projectile projectile)
        {
            var visual = new GameObject("sea_visual");
            visual.transform.SetParent(projectile.transform, false);
            if (projectile.m_visual != null)
            {
                _orbBody = projectile.m_visual;
                _orbBody.transform.SetParent(visual.transform, true);
                _orbScale = _orbBody.transform.localScale;
            }
            projectile.m_visual = visual;
            _shotVisual = visual.transform;
        }

        string BuildShotLook(ZNetScene scene)
        {
            if (_shotVisual == null)
            {
                return "no projectile";
            }
            // The orb shows only if some shot layer uses SerpentOrb, and the first such layer sets
            // its colour, glow and scale. For example, Size 1.5 gives 1.5 times the recorded
            // scale, while 0 leaves it unchanged.
            if (_orbBody != null)
            {
                var solid = _shotLayers.FirstOrDefault(l => l.Part.Value == FxPart.SerpentOrb);
                _orbBody.SetActive(solid != null);
                if (solid != null)
                {
                    PaintSolid(_orbBody, solid.Colour.Value, solid.Opacity.Value);
                    _orbBody.transform.localScale = _orbScale * (solid.Size.Value > 0f ? solid.Size.Value : 1f);
                }
            }
            var look = FreshContainer(_shotVisual, "look");
            var trail = FreshContainer(_shotVisual, "trail");
            // Shot layers are built in Core mode under "look" and trail layers in Trail mode under
            // "trail". Both containers are rebuilt from scratch on each call.
            return Describe(_shotLayers.Select(l => BuildLayer(scene, l, look, FxMode.Core, 0f))
                .Concat(_trailLayers.Select(l => BuildLayer(scene, l, trail, FxMode.Trail, 0f))));
        }

        string BuildReleaseLook(ZNetScene scene)
        {
            if (_release == null)
            {
                return "no launch effect";
            }
            var look = FreshContainer(_release.transform, "look");
            var results = _launchLayers.Select(l => BuildLayer(scene, l, look, FxMode.Launch, 0f)).ToList();
            // A light of 0 adds no flash. The value is printed with one optional decimal, so 1.6
            // shows as "light 1.6" and 2 as "light 2".
            if (_launchLight.Value > 0f)
            {
                AddFlash(scene, look, _launchLight.Value, 4f);
                results.Add($"light {_launchLight.Value:0.#}");
            }
            return Describe(results);
        }

        string BuildHitLook(ZNetScene scene)
        {
            if (_hitVisual == null)
            {
                return "no impact effect";
            }
            var look = FreshContainer(_hitVisual.transform, "look");
            var results = _hitLayers.Select(l => BuildLayer(scene, l, look, FxMode.Hit, 0f)).ToList();
            if (_hitLight.Value > 0f)
            {
                AddFlash(scene, look, _hitLight.Value, 3.5f);
                results.Add($"light {_hitLight.Value:0.#}");
            }
            return Describe(results);
        }

        string BuildVortex(ZNetScene scene)
        {
            // The whirlpool needs an Aoe component, whose m_radius is passed to every layer to
            // size the spiral.
            var area = _whirlpool != null ? _whirlpool.GetComponent<Aoe>() : null;
            if (area == null)
            {
                return "no whirlpool";
            }
            var vortex = FreshContainer(_whirlpool.transform, "vortex");
            // The vortex container sits 0.15 m above the whirlpool's origin.
            vortex.localPosition = new Vector3(0f, 0.15f, 0f);
            var results = _whirlLayers.Select(l => BuildLayer(scene, l, vortex, FxMode.Spiral, area.m_radius)).ToList();
            results.Add($"{_spiralDirection.Value}, {_spiralTurn.Value:0.#} rad/s");
            return Describe(results);
        }

        /// <summary>
        /// Drops null and empty entries from the parts. For example, "FoamMist", null and
        /// "WaterSpray" give "FoamMist + WaterSpray"; if nothing is left the result is "empty".
        /// </summary>
        static string Describe(IEnumerable<string> parts)
        {
            var label = string.Join(" + ", parts.Where(p => !string.IsNullOrEmpty(p)));
            return label.Length > 0 ? label : "empty";
        }

        /// <summary>
        /// Returns a label for the rebuild log. It is null for None or an unknown part, which
        /// Describe then drops.
        /// </summary>
        string BuildLayer(ZNetScene scene, FxLayer layer, Transform parent, FxMode mode, float radius)
        {
            var part = layer.Part.Value;
            if (part == FxPart.None)
            {
                return null;
            }
            // The solid orb is not built here because BuildShotLook handles it. This method only
            // reports it, or reports that it is unusable outside the shot.
            if (SolidParts.Contains(part))
            {
                if (mode != FxMode.Core)
                {
                    return $"{layer.Name}: {part} only works on the shot";
                }
                return "SerpentOrb";
            }
            if (!PartSources.TryGetValue(part, out var source))
            {
                return null;
            }
            var prefab = Find(scene, source.Prefab);
            // A source with no Child uses the prefab root as the emitter; otherwise the named
            // child is looked up.
            var emitter = source.Child == null ? (prefab != null ? prefab.transform : null) : FindChild(prefab, source.Child);
            if (emitter == null || emitter.GetComponent<ParticleSystem>() == null)
            {
                // The warning is keyed per part, so a missing source is logged once while the
                // label repeats on every rebuild.
                WarnOnce("lab-" + part, $"{source.Prefab}/{source.Child} not found, the {part} part is unavailable");
                return $"{part} missing";
            }
            var copy = CopyParticles(emitter.gameObject, parent, layer.Name);
            // In Core mode the copy keeps the emitter's offset and rotation inside its prefab.
            // This overrides the zero pose that CopyParticles sets.
            if (mode == FxMode.Core)
            {
                copy.transform.localPosition = emitter.localPosition;
                copy.transform.localRotation = emitter.localRotation;
            }
            var particles = copy.GetComponent<ParticleSystem>();
            WhitenMaterials(copy.GetComponent<ParticleSystemRenderer>());
            ShapeLayer(particles, layer, mode, radius);
            return part.ToString();
        }

        GameObject CopyParticles(GameObject source, Transform parent, string name)
        {
            // The copy is made under Holder() first and is only moved under the target parent
            // after it has been stripped.
            var copy = Instantiate(source, Holder().transform, false);
            // The children are listed with ToList before the loop because destroying them while
            // walking the transform would change the sequence being walked.
            foreach (var child in copy.transform.Cast<Transform>().ToList())
            {
                Object.DestroyImmediate(child.gameObject);
            }
            // Scripts are removed first. Then every remaining component except the Transform,
            // ParticleSystem and ParticleSystemRenderer goes, from the last component back,
            // skipping null entries.
            foreach (var behaviour in copy.GetComponents<MonoBehaviour>().Reverse())
            {
                Object.DestroyImmediate(behaviour);
            }
            foreach (var component in copy.GetComponents<Component>().Reverse())
            {
                if (component != null && component is not Transform and not ParticleSystem and not ParticleSystemRenderer)
                {
                    Object.DestroyImmediate(component);
                }
            }
            // The copy is named after the layer, for example "Shot 2", and reset to the parent's
            // origin with unit scale.
            copy.name = name;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            return copy;
        }

        static void WhitenMaterials(ParticleSystemRenderer renderer)
        {
            if (renderer == null)
            {
                return;
            }
            // sharedMaterials returns an array, so the edited array has to be assigned back at the
            // end.
            var materials = renderer.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null)
                {
                    continue;
                }
                // Each material is cloned so that changing its tint never touches the material
                // shared with the source prefab.
                materials[i] = new Material(materials[i]);
                // Sets whichever tint properties the shader has to white while keeping the
                // original alpha. This removes the source's tint and keeps its transparency.
                foreach (var property in new[] { "_Color", "_TintColor" })
                {
                    if (materials[i].HasProperty(property))
                    {
                        var colour = Color.white;
                        colour.a = materials[i].GetColor(property).a;
                        materials[i].SetColor(property, colour);
                    }
                }
            }
            renderer.sharedMaterials = materials;
        }
}
