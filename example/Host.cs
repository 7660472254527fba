// The start: does the host's part (the game, BepInEx loading the mods, the local player) and runs frames.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Holds one session's state. Boot has to run first, because Spawn and Equip go through
    /// ZNetScene.instance, ObjectDB.instance and Player, and Boot sets all of these up.
    /// </summary>
    public static class Host
    {
        public static Player Player { get; private set; }

        // A fresh session: no patches, no objects, the game and the mods loaded anew.
        public static void Boot(string configDir)
        {
            // With no owner id, UnpatchAll removes every Harmony patch from every owner. Plug-ins
            // booted again therefore patch a clean game instead of stacking onto patches left from
            // an earlier boot.
            new Harmony("host").UnpatchAll();
            EngineLoop.Reset();
            Random.InitState(1);
            Directory.CreateDirectory(configDir);
            // Must come before the plug-ins are added, because each plug-in's constructor builds
            // its .cfg path from Paths.ConfigPath.
            Paths.ConfigPath = configDir;
            var world = new GameObject("_World");
            var zone = world.AddComponent<ZoneSystem>();
            (zone.m_groundHeight, zone.m_waterLevel) = (31f, 30f);
            world.AddComponent<ZNet>();
            var ground = new GameObject("terrain") { layer = LayerMask.NameToLayer("terrain") };
            ground.transform.position = new Vector3(0f, 30f, 0f);
            // The box is centred at height 30 and is 2 high, so its top is at 31. That matches the
            // ground height given to ZoneSystem above and the height at which the player and the
            // CatFish are spawned.
            ground.AddComponent<BoxCollider>().size = new Vector3(4000f, 2f, 4000f);

            // BepInEx adds each plug-in to its manager object in dependency order.
            var mods = new GameObject("BepInEx_Manager");
            // Unity runs Awake as soon as a component is added to an active object. Each plug-in's
            // Awake therefore runs here, and its prefabs and items are registered before the scene
            // and the object database below are woken.
            mods.AddComponent<Jotunn.Main>();
            mods.AddComponent<PathOfValheiman.PovPlugin>();
            mods.AddComponent<RtDOcean.RtDOceanPlugin>();
            mods.AddComponent<SeaShardArsenal.Plugin>();
            Localization.instance.SetupLanguage("English");

            GamePrefabs.Build();
            // Created inactive so that ZNetScene's Awake waits for SetActive(true) below, after
            // m_prefabs is filled. ObjectDB and its item and status effect lists work the same
            // way.
            var scene = Inactive<ZNetScene>("_NetScene");
            scene.m_prefabs = new List<GameObject>(GamePrefabs.Prefabs);
            scene.gameObject.SetActive(true);
            var db = Inactive<ObjectDB>("_ObjectDB");
            (db.m_items, db.m_StatusEffects) = (new List<GameObject>(GamePrefabs.Items), new List<StatusEffect>(GamePrefabs.StatusEffects));
            db.gameObject.SetActive(true);
            new GameObject("_GameCamera").AddComponent<GameCamera>();
            new GameObject("_Hud").AddComponent<Hud>();
            new GameObject("_MessageHud").AddComponent<MessageHud>();

            Player = (Player)Spawn("Player", new Vector3(0f, 31f, 0f));
            (Player.m_maxEitr, Player.m_eitr, Player.m_maxStamina, Player.m_stamina) = (150f, 150f, 150f, 150f);
            Player.SetSkillLevel(Skills.SkillType.ElementalMagic, 50f);
            Player.SetSkillLevel(Skills.SkillType.BloodMagic, 50f);
            Player.SetLookDir(Vector3.forward);
            // The staff takes both hands, so the shield stays in the bag.
            foreach (var item in new[] { "SeaFareCape_RtD", "OceanBelt_RtD", "SeaShardStaff_RtD" }) Equip(item);
            RunFrames(1);
        }

        public static void RunFrames(int count, float dt = 1f / 30f)
        {
            // Each frame advances one step of dt. At the default 1/30, RunFrames(150) covers 150 ×
            // 1/30 = 5 seconds.
            for (var i = 0; i < count; i++) EngineLoop.RunFrame(dt);
        }

        public static Character Spawn(string prefabName, Vector3 position) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefabName), position, Quaternion.identity).GetComponent<Character>();

        public static ItemDrop.ItemData Equip(string itemName)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(itemName);
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            Player.EquipItem(item);
            return item;
        }

        private static T Inactive<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go.AddComponent<T>();
        }
    }
}
