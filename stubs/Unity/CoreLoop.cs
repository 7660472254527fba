// Stand-in for the Unity engine's player loop, time, input, random and layers (plain). Not Unity's code.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The host's handle on the loop: runs frames, starts a new session, presses keys.
    public static class EngineLoop
    {
        internal static readonly HashSet<GameObject> s_objects = new HashSet<GameObject>();
        internal static readonly List<Component> s_live = new List<Component>();
        internal static readonly List<(Object obj, float at)> s_pending = new List<(Object, float)>();
        internal static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
        static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Track(Object o)
        {
            if (s_assets.Count % 4096 == 4095) s_assets.RemoveAll(w => !w.TryGetTarget(out _));
            s_assets.Add(new WeakReference<Object>(o));
        }

        public static void PressKey(KeyCode key) => s_keys.Add(key);

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Both clocks advance by the same step because this stub has no time scale; in Unity,
            // Time.time and deltaTime follow Time.timeScale while unscaledTime does not.
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            s_live.RemoveAll(c => c.m_dead);
            Component[] all = s_live.ToArray();
            foreach (Component c in all)
                if (c.m_on && !c.m_started) { c.m_started = true; Send(c, "Start"); }
            foreach (Component c in all) if (c.m_on && c.m_started) Send(c, "Update");
            foreach (Component c in all) if (c.m_on && c.m_started) Send(c, "LateUpdate");
            for (int round = 0; round < 10; round++)
            {
                var due = s_pending.FindAll(p => p.at <= Time.time);
                if (due.Count == 0) break;
                s_pending.RemoveAll(p => p.at <= Time.time);
                foreach (var p in due) Object.Kill(p.obj);
            }
            s_keys.Clear();
        }

        public static void Reset()
        {
            for (int round = 0; round < 10 && s_objects.Count > 0; round++)
                foreach (GameObject g in new List<GameObject>(s_objects)) Object.Kill(g.transform.root.gameObject);
            foreach (var w in s_assets) if (w.TryGetTarget(out Object o)) o.m_dead = true;
            s_assets.Clear();
            s_objects.Clear();
            s_live.Clear();
            s_pending.Clear();
            s_keys.Clear();
        }

        // Calls a message (a method without parameters of that name, private or not, on the type or a base).
        internal static void Send(Object target, string message)
        {
            Type type = target.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = m;
            }
            if (m == null) return;
            // A message that returns IEnumerator only gets its iterator created by Invoke, so its
            // body never runs here; Unity runs a Start of that kind as a coroutine.
            try { m.Invoke(target, null); }
            // logged and swallowed, as Unity does
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine($"{e.InnerException} (in {type.Name}.{message} of {target.name})");
            }
        }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => EngineLoop.s_keys.Contains(key);
        /// <summary>
        /// Same as GetKeyDown in this stub: a pressed key counts only until the end of the next
        /// RunFrame, which clears s_keys; Unity's GetKey stays true in every frame while the key is
        /// held.
        /// </summary>
        public static bool GetKey(KeyCode key) => EngineLoop.s_keys.Contains(key);
    }

    public enum KeyCode { F10 = 291 }

    public static class Random
    {
        static System.Random s_rng = new System.Random();
        public static void InitState(int seed) => s_rng = new System.Random(seed);
        public static float value => (float)s_rng.NextDouble();
        /// <summary>
        /// NextDouble is always below 1, so maxInclusive itself is never returned, unlike Unity's
        /// float Range, whose maximum is inclusive.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive > minInclusive ? s_rng.Next(minInclusive, maxExclusive) : minInclusive;
    }

    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            string[] n = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "effect", "character",
                "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_net",
                "character_ghost", "hitbox", "character_noenv", "vehicle", "Default_small" };
            n.CopyTo(s_names, 0);
        }

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }
}
