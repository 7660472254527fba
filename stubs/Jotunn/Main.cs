// Stand-in for Jotunn (the plug-in, its Harmony hooks, attributes and small helpers). Not Jotunn's code.
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.26.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        // A fresh session: new managers, no listeners, then the hooks into the game's registration.
        private void Awake()
        {
            PrefabManager.Reset();
            ItemManager.Reset();
            LocalizationManager.Reset();
            var harmony = new Harmony(ModGuid);
            harmony.UnpatchAll(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(typeof(PrefabManager), nameof(PrefabManager.SceneAwake)));
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(typeof(ItemManager), nameof(ItemManager.DbAwake)));
            harmony.Patch(AccessTools.Method(typeof(Localization), nameof(Localization.SetupLanguage)),
                postfix: new HarmonyMethod(typeof(LocalizationManager), nameof(LocalizationManager.LanguageSetUp)));
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersion) { }
    }
}

// Empty: only so the plug-in's usings of these namespaces resolve.
namespace Jotunn.Configs
{
    public class ItemConfig { }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions { }
}
