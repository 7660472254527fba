/*
 * Covers plugin start-up and the private helpers. It checks the config Awake writes, the Harmony
 * patches owned by Plugin.Guid, and prefab registration surviving a world reload. It also checks
 * the belt's food slots, the craft levels in Path of Valheiman, the translations and the one-time
 * frost resistance log. Finally it checks how an old settings file is adopted and the balance
 * helpers reached through World.Call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using PassiveTree.Gear;
using PassiveTree.Loot;
using SeaShardArsenal;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void AwakeBindsTheSettingsPatchesTheGameAndJoinsJotunnsEvents()
        {
            var dir = World.Boot();
            Assert.Contains("Effects intensity = 1", File.ReadAllText(World.ConfigFile(dir)));
            // Each listed game method must carry a patch owned by the plugin's Harmony id.
            foreach (var m in new[] { (typeof(Character), "Damage"), (typeof(Humanoid), "BlockAttack"), (typeof(Aoe), "Setup"),
                (typeof(Attack), "GetAttackEitr"), (typeof(Humanoid), "StartAttack") })
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(m.Item1, m.Item2)).Owners);
            Assert.NotNull(ZNetScene.instance.GetPrefab("SeaPoisonStaff_projectile"));
            Assert.Equal("$seashard_name_SeaShardStaff_RtD", World.Shared("SeaShardStaff_RtD").m_name);
        }

        [Fact]
        public void ApplyRegistersTheEffectsOnceAndRepointsTheStaffEvenWhenTheWorldReloads()
        {
            World.Boot();
            string[] names = { "SeaPoisonStaff_projectile", "SeaPoisonStaff_puddle", "SeaPoisonStaff_whirlpool", "SeaPoisonStaff_shoal", "SeaShard_parrywave", "SeaShard_geyser" };
            // All six effect prefabs must be found by name and listed in m_prefabs. The staff's
            // primary projectile and secondary spawn must point at the first and third.
            var made = names.Select(ZNetScene.instance.GetPrefab).ToArray();
            Assert.All(made, p => Assert.Contains(p, ZNetScene.instance.m_prefabs));
            var staff = World.Shared("SeaShardStaff_RtD");
            Assert.Same(made[0], staff.m_attack.m_attackProjectile);
            Assert.Same(made[2], staff.m_secondaryAttack.m_spawnOnTrigger);

            // A second scene and object database start from the game's lists alone, as after a
            // world reload. Once active, each name must give the same object made before and
            // appear exactly once, and the staff must still point at the same bolt.
            var scene = Inactive<ZNetScene>();
            scene.m_prefabs = new List<GameObject>(GamePrefabs.Prefabs);
            scene.gameObject.SetActive(true);
            var db = Inactive<ObjectDB>();
            (db.m_items, db.m_StatusEffects) = (new List<GameObject>(GamePrefabs.Items), new List<StatusEffect>(GamePrefabs.StatusEffects));
            db.gameObject.SetActive(true);
            for (var i = 0; i < names.Length; i++)
            {
                Assert.Same(made[i], scene.GetPrefab(names[i]));
                Assert.Single(scene.m_prefabs, p => p.name == names[i]);
            }
            Assert.Same(made[0], World.Shared("SeaShardStaff_RtD").m_attack.m_attackProjectile);
        }

        static T Inactive<T>() where T : Component
        {
            var go = new GameObject("reload");
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        [Fact]
        public void TheBeltHasThreeFoodSlotsInPathOfValheiman()
        {
            World.Boot();
            Assert.Equal(3, EquipmentApi.FoodSlots("OceanBelt_RtD"));
        }

        [Fact]
        public void NamesAndLoreReadInEnglishUkrainianAndRussian()
        {
            World.Boot();
            var staff = World.Shared("SeaShardStaff_RtD");
            foreach (var (lang, name, lore) in new[] { ("English", "Helm of the Depths", "The steering wheel"),
                ("Ukrainian", "Кермо Глибин", "Кермове колесо"), ("Russian", "Штурвал Глубин", "Штурвал драккара") })
            {
                Localization.instance.SetupLanguage(lang);
                // Names carry a color tag in front, and descriptions are checked only by their
                // opening words.
                Assert.Equal("<#20B2AA>" + name, Localization.instance.Localize(staff.m_name));
                Assert.StartsWith(lore, Localization.instance.Localize(staff.m_description));
            }
        }

        [Fact]
        public void PathOfValheimanCountsSeaRelicsAsAshLandsGearWithoutLoweringHigherLevels()
        {
            World.Boot();
            // A level-1 staff takes the AshLands level, a crystal the Ocean level, and with 6 as
            // the second argument the staff reports 8.
            Assert.Equal(BiomeLevels.Of(Heightmap.Biome.AshLands), CraftLevel.Level("SeaShardStaff_RtD", 1));
            Assert.Equal(BiomeLevels.Of(Heightmap.Biome.Ocean), CraftLevel.Level("SeaCrystal_RtD", 1));
            Assert.Equal(8, CraftLevel.Level("SeaShardStaff_RtD", 6));
        }

        [Fact]
        public void FrostResistanceIsLoggedOnceAPlayerIsInTheWorldAndOnlyOnce()
        {
            string log = World.Log(() => World.Boot());
            // Booting logs one summary that counts and names the resistant and weak creatures, and
            // later frames add nothing.
            Assert.Single(Regex.Matches(log, "Frost resistance of creatures"));
            Assert.Contains("Resistant (3): Belzor_RtD, Reptile_RtD, Wolf; Weak (2)", log);
            Assert.DoesNotContain("Frost resistance", World.Log(() => Host.RunFrames(3)));
            // Clearing _resistLogged re-arms the log. It stays silent while no player exists and
            // fires on the first frame after one spawns.
            typeof(Plugin).GetField("_resistLogged", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Plugin.Instance, false);
            Object.DestroyImmediate(Host.Player.gameObject);
            Assert.DoesNotContain("Frost resistance", World.Log(() => Host.RunFrames(3)));
            Host.Spawn("Player", Vector3.zero);
            Assert.Contains("Frost resistance", World.Log(() => Host.RunFrames(1)));
        }

        [Fact]
        public void OldSettingsAreAdoptedOnlyWhenThereIsNoNewFile()
        {
            const string old = "calvetro.seapoisonstafffx.cfg";
            // With only the old calvetro file present, its settings move into the new config and
            // the old file is deleted.
            string dir = null, log = World.Log(() => dir = World.Boot(d => File.WriteAllText(Path.Combine(d, old), "[Visuals]\nEffects intensity = 1.5\n")));
            Assert.Contains("Settings taken over", log);
            Assert.False(File.Exists(Path.Combine(dir, old)));
            Assert.Contains("Effects intensity = 1.5", File.ReadAllText(World.ConfigFile(dir)));
            Assert.Equal(1.5f, World.Get<ConfigEntry<float>>(Plugin.Instance, "_fxIntensity").Value);

            // When both files exist, the new file's 2 wins and the old file is left in place.
            dir = World.Boot(d =>
            {
                File.WriteAllText(Path.Combine(d, old), "[Visuals]\nEffects intensity = 1.5\n");
                File.WriteAllText(World.ConfigFile(d), "[Visuals]\nEffects intensity = 2\n");
            });
            Assert.True(File.Exists(Path.Combine(dir, old)));
            Assert.Equal(2f, World.Get<ConfigEntry<float>>(Plugin.Instance, "_fxIntensity").Value);
        }

        [Fact]
        public void BalanceRoundingSplitAndListParsing()
        {
            // Above raises base values: 48 to 55, 66 to 76 and 132 to 152. AboveFine does the same
            // for small values: 1.5 to 1.73 and 2 to 2.3.
            foreach (var (nord, above) in new[] { (48f, 55f), (66f, 76f), (132f, 152f) }) Assert.Equal(above, World.Call("Above", nord));
            Assert.Equal(1.73f, World.Call("AboveFine", 1.5f));
            Assert.Equal(2.3f, World.Call("AboveFine", 2f));
            // Split shares a total over a mix: 170 with HarpoonMix gives 118 pierce and 52 poison.
            var harpoon = (HitData.DamageTypes)World.Call("Split", 170f, World.Get<HitData.DamageTypes>(typeof(Plugin), "HarpoonMix"));
            Assert.Equal((118f, 52f), (harpoon.m_pierce, harpoon.m_poison));
            // Over 10 with weights 1, 1 and 2, the result is 3 blunt, 3 frost and no slash.
            var halves = (HitData.DamageTypes)World.Call("Split", 10f, new HitData.DamageTypes { m_blunt = 1f, m_frost = 1f, m_slash = 2f });
            Assert.Equal((3f, 3f, 0f), (halves.m_blunt, halves.m_frost, halves.m_slash));
            // ParseList trims entries, drops blanks and repeats, keeps first-seen order and gives
            // an empty list for null.
            Assert.Equal(new[] { "a", "b" }, (List<string>)World.Call("ParseList", " a, ,b,a"));
            Assert.Empty((List<string>)World.Call("ParseList", new object[] { null }));
        }
    }
}
