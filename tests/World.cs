using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using SeaShardArsenal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Starts the plug-in the way the example does, in a config folder of its own.
    internal static class World
    {
        public static string Boot(Action<string> before = null)
        {
            var dir = Path.Combine(Path.GetTempPath(), "seashard-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            before?.Invoke(dir);
            Host.Boot(dir);
            return dir;
        }

        public static ItemDrop.ItemData.SharedData Shared(string item) => ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;

        public static SE_SeaDepths Depths(Character c) => c.GetSEMan().GetStatusEffect(Plugin.DepthsName.GetStableHashCode()) as SE_SeaDepths;

        // Icy Water stacks as its icon shows them ("" at none).
        public static string Stacks(Character c) => Depths(c)?.GetIconText();

        public static string ConfigFile(string dir) => Path.Combine(dir, Plugin.Guid + ".cfg");

        // What the plug-in and the game print while the action runs.
        public static string Log(Action action)
        {
            var before = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try { action(); }
            finally { Console.SetOut(before); }
            return text.ToString();
        }

        // Live objects in the world whose name starts so (spawned effects, previews); templates sit under inactive holders.
        public static List<UnityEngine.GameObject> Live(string prefix) =>
            ((HashSet<UnityEngine.GameObject>)typeof(UnityEngine.EngineLoop).GetField("s_objects", BindingFlags.Static | BindingFlags.NonPublic)
                .GetValue(null)).Where(g => g && g.activeInHierarchy && g.name.StartsWith(prefix)).ToList();

        // The plug-in's own private members, for the rules its features rest on.
        public static object Call(string method, params object[] args) =>
            typeof(Plugin).GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Plugin.Instance, args);

        public static T Get<T>(object target, string field) =>
            (T)(target as Type ?? target.GetType()).GetField(field, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(target is Type ? null : target);
    }
}
