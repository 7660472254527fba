// Stand-in for the Unity engine's Object.Instantiate (copies serialized fields). Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, null, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, position, rotation);

        static Object Clone(Object original, Transform parent, bool stays, Vector3? pos, Quaternion rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src is null) return CloneAsset(original);
            if (parent is not null && parent.m_dead) parent = null;

            var map = new Dictionary<Object, Object>();
            GameObject dst = Build(src, map);
            dst.name = src.name + "(Clone)";
            Transform st = src.transform, dt = dst.transform;
            Vector3 wp = st.position, ws = st.lossyScale;
            Quaternion wr = st.rotation;
            dt.Link(parent);
            if (pos.HasValue) dt.SetPositionAndRotation(pos.Value, rot);
            else if (stays)
            {
                dt.SetPositionAndRotation(wp, wr);
                Vector3 ps = parent is null ? Vector3.one : parent.lossyScale;
                dt.localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
            }

            foreach (var pair in map)
            {
                if (pair.Key is not Component from || from is Transform) continue;
                CopyFields(from, pair.Value, map, 0);
                if (from is Behaviour b) ((Behaviour)pair.Value).m_enabled = b.m_enabled;
            }
            if (dst.activeInHierarchy)
                foreach (Component c in dst.GetComponentsInChildren<Component>()) c.Wake();
            return original is GameObject ? dst : map[original];
        }

        // Copies the hierarchy without running any message yet.
        static GameObject Build(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, m_active = src.m_active };
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.CopyLocal(src.transform);
            foreach (Component c in src.m_comps)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                g.Attach(n);
                map[c] = n;
            }
            foreach (Transform c in src.transform.m_children) Build(c.gameObject, map).transform.Link(g.transform);
            return g;
        }

        // assets cloned are status effects (made with a parameterless constructor)
        static Object CloneAsset(Object o)
        {
            // The copy gets no Awake or OnEnable message in this stub, while Unity sends both to a
            // ScriptableObject it makes with Instantiate.
            var n = (Object)Activator.CreateInstance(o.GetType(), true);
            CopyFields(o, n, null, 0);
            n.name = o.name + "(Clone)";
            return n;
        }

        static readonly object Skip = new object();

        static bool Serialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType) &&
            (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        static bool Core(Type t) => t == typeof(object) || t == typeof(ValueType) || t == typeof(Object) ||
            t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject);

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = from.GetType(); t != null && !Core(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f)) continue;
                    object v = CopyValue(f.GetValue(from), map, depth);
                    if (v != Skip) f.SetValue(to, v);
                }
        }

        // Objects remapped into the copy (else shared); serializable classes, structs, arrays and lists copied deep;
        // anything else is Skip (the field keeps its initialiser).
        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            if (Plain(t) || v is string) return v;
            if (depth > 10 || v is Delegate) return Skip;
            if (v is Array a)
            {
                if (a.Rank != 1) return Skip;
                if (Plain(t.GetElementType())) return a.Clone();
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Element(a.GetValue(i), map, depth), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) l.Add(Element(e, map, depth));
                return l;
            }
            if (t.IsValueType)
            {
                // A struct value is kept whole here whether or not it is marked [Serializable],
                // including its non-serialized fields; Unity copies a custom struct field on
                // Instantiate only if the struct is [Serializable].
                CopyFields(v, v, map, depth + 1);
                return v;
            }
            if (!t.IsDefined(typeof(SerializableAttribute), false) || t.Namespace?.StartsWith("System") == true) return Skip;
            object c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, c, map, depth + 1);
            return c;
        }

        static readonly Dictionary<Type, bool> s_plain = new Dictionary<Type, bool>();

        // Primitives, enums and structs made only of such: copied by value as they are.
        static bool Plain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (!t.IsValueType) return false;
            if (s_plain.TryGetValue(t, out bool p)) return p;
            s_plain[t] = false;
            p = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) p &= Plain(f.FieldType);
            return s_plain[t] = p;
        }

        static object Element(object e, Dictionary<Object, Object> map, int depth)
        {
            object c = CopyValue(e, map, depth + 1);
            return c == Skip ? e : c;
        }
    }
}
