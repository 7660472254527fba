// Stand-in for Jotunn's managers and entities (prefabs, items, translations). Not Jotunn's code.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        readonly List<GameObject> _prefabs = new();

        public static PrefabManager Instance { get; private set; } = new();

        // Raised once the game's ZNetScene holds its prefabs and those mods added.
        public static event Action OnPrefabsRegistered;

        public void AddPrefab(GameObject prefab)
        {
            if (prefab != null && !_prefabs.Contains(prefab))
            {
                _prefabs.Add(prefab);
            }
        }

        public GameObject GetPrefab(string name)
        {
            GameObject own = Custom().FirstOrDefault(p => p.name == name);
            return own != null ? own : ZNetScene.instance?.GetPrefab(name);
        }

        // Prefabs mods added, then the prefabs of their items.
        IEnumerable<GameObject> Custom() =>
            _prefabs.Concat(ItemManager.Instance.Items.Select(i => i.ItemPrefab)).Where(p => p != null);

        internal static void Reset()
        {
            Instance = new PrefabManager();
            OnPrefabsRegistered = null;
        }

        internal static void SceneAwake(ZNetScene __instance)
        {
            Dictionary<int, GameObject> named = NamedPrefabs(__instance);
            foreach (GameObject prefab in Instance.Custom())
            {
                if (!__instance.m_prefabs.Contains(prefab))
                {
                    __instance.m_prefabs.Add(prefab);
                }
                named.TryAdd(prefab.name.GetStableHashCode(), prefab);
            }
            OnPrefabsRegistered?.Invoke();
        }
    }

    public class ItemManager
    {
        internal readonly List<CustomItem> Items = new();

        public static ItemManager Instance { get; private set; } = new();

        // Raised once ObjectDB holds its items and those mods added.
        public static event Action OnItemsRegistered;

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || Items.Contains(customItem))
            {
                return false;
            }
            Items.Add(customItem);
            return true;
        }

        internal static void Reset()
        {
            Instance = new ItemManager();
            OnItemsRegistered = null;
        }

        internal static void DbAwake(ObjectDB __instance)
        {
            foreach (CustomItem item in Instance.Items)
            {
                if (!__instance.m_items.Contains(item.ItemPrefab))
                {
                    __instance.m_items.Add(item.ItemPrefab);
                }
            }
            OnItemsRegistered?.Invoke();
        }
    }

    public class LocalizationManager
    {
        readonly CustomLocalization _localization = new();

        public static LocalizationManager Instance { get; private set; } = new();

        public CustomLocalization GetLocalization() => _localization;

        internal static void Reset() => Instance = new LocalizationManager();

        internal static void LanguageSetUp(Localization __instance, string language) =>
            Instance._localization.AddWords(__instance, language);
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            // fixReference is ignored here. In Jotunn a true value has the item's mock references
            // swapped for the game's real assets when the item is registered.
            ItemPrefab = itemPrefab;
        }

        public GameObject ItemPrefab { get; }
    }

    public class CustomLocalization
    {
        // Per language: token (without its '$') -> text.
        readonly Dictionary<string, Dictionary<string, string>> _tokens = new();

        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            if (!_tokens.TryGetValue(language, out var words))
            {
                _tokens[language] = words = new Dictionary<string, string>();
            }
            foreach (var pair in tokenValue)
            {
                words[pair.Key.TrimStart('$')] = pair.Value;
            }
            // The game has this language up already: its words go in now.
            Localization loc = Localization.instance;
            if (loc.GetSelectedLanguage() == language)
            {
                AddWords(loc, language);
            }
        }

        internal void AddWords(Localization loc, string language)
        {
            if (_tokens.TryGetValue(language, out var words))
            {
                foreach (var pair in words)
                {
                    loc.AddWord(pair.Key, pair.Value);
                }
            }
        }
    }
}
