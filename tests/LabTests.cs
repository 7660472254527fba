/*
 * Drives the effect lab through BepInEx config entries. Picking a layer in the Effect lab section
 * loads that layer's values, and edits are stored in the layer's own section. A rebuild follows
 * after a short delay, F10 previews the picked layer, and older presets are reset. Entry binds
 * with a default, so for a key the plugin already bound it returns that same entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using SeaShardArsenal;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LabTests
    {
        static ConfigEntry<T> Entry<T>(string section, string key) => Plugin.Instance.Config.Bind(section, key, default(T));

        [Fact]
        public void PickingALayerLoadsItEditingStoresItAndRebuildsAfterThreeTenthsOfASecond()
        {
            World.Boot();
            var before = World.Live("SeaPoisonStaff_hit(Clone)");
            // Choosing Hit2 copies its stored values into the lab's own entries: part WaterRing
            // and size 1.6.
            Entry<LabLayer>("Effect lab", "Layer").Value = LabLayer.Hit2;
            Assert.Equal(FxPart.WaterRing, Entry<FxPart>("Effect lab", "Part").Value);
            Assert.Equal(1.6f, Entry<float>("Effect lab", "Size").Value);
            // Writing the lab's opacity changes only Lab Hit 2; Lab Hit 1 stays at 1.
            Entry<float>("Effect lab", "Opacity").Value = 2.5f;
            Assert.Equal(2.5f, Entry<float>("Lab Hit 2", "Opacity").Value);
            Assert.Equal(1f, Entry<float>("Lab Hit 1", "Opacity").Value);
            // The rebuild has not run after 8 frames but has after 10. It spawns exactly one new
            // hit effect.
            Assert.DoesNotContain("Effect lab rebuilt", World.Log(() => Host.RunFrames(8)));
            Assert.Contains("Effect lab rebuilt - hit: WaterBurst + WaterRing + WaterSpray", World.Log(() => Host.RunFrames(2)));
            Assert.Single(World.Live("SeaPoisonStaff_hit(Clone)").Except(before));
        }

        [Fact]
        public void ThePreviewKeyReplaysTheShotLaunchHitOrWhirlpoolOfThePickedLayer()
        {
            World.Boot();
            foreach (var (layer, spawn) in new[] { (LabLayer.Trail1, "SeaShard_lab_preview"), (LabLayer.Launch3, "SeaPoisonStaff_release(Clone)"),
                (LabLayer.Hit1, "SeaPoisonStaff_hit(Clone)"), (LabLayer.Whirlpool2, "SeaShard_lab_preview") })
            {
                Entry<LabLayer>("Effect lab", "Layer").Value = layer;
                // Twelve frames pass the rebuild delay, so the one new object counted after F10
                // comes from the preview.
                Host.RunFrames(12);
                var before = World.Live(spawn);
                EngineLoop.PressKey(KeyCode.F10);
                Host.RunFrames(12);
                Assert.Single(World.Live(spawn).Except(before));
            }
        }

        [Fact]
        public void AnOlderPresetIsResetToTheModsLayersOnce()
        {
            // A preset of 0 counts as older, so its saved Lab Hit 2 opacity of 5 is reset to 0.6.
            // A preset already at 3 keeps the 5. Either way the preset ends at 3.
            foreach (var (preset, kept) in new[] { (0, 0.6f), (3, 5f) })
            {
                World.Boot(d => File.WriteAllText(World.ConfigFile(d), $"[Lab]\nPreset = {preset}\n\n[Lab Hit 2]\nOpacity = 5\n"));
                Assert.Equal(kept, Entry<float>("Lab Hit 2", "Opacity").Value);
                Assert.Equal(3, Entry<int>("Lab", "Preset").Value);
            }
        }

        [Fact]
        public void EveryLabLayerEditsItsOwnLayerAndPreviewsItsKind()
        {
            World.Boot();
            var edited = typeof(Plugin).GetProperty("EditedLayer", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (LabLayer layer in Enum.GetValues(typeof(LabLayer)))
            {
                var name = layer.ToString();
                Entry<LabLayer>("Effect lab", "Layer").Value = layer;
                var fx = edited.GetValue(Plugin.Instance);
                // Layer names end in one digit, so Hit2 must read "Hit 2". The kind drops that
                // digit and turns Trail into Shot, so Trail1 previews as Shot.
                Assert.Equal(name.Insert(name.Length - 1, " "), fx.GetType().GetField("Name").GetValue(fx));
                var kind = name.TrimEnd('1', '2', '3', '4').Replace("Trail", "Shot");
                Assert.Equal(kind, World.Call("KindOf", layer).ToString());
            }
        }
    }
}
