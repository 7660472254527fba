// Stand-in for the Unity engine's object model (plain: no rendering). Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public partial class Object
    {
        static int s_nextId;
        int m_id = ++s_nextId;
        string m_name = "";
        internal bool m_dead, m_dying;

        public Object()
        {
            if (this is not GameObject && this is not Component) EngineLoop.Track(this);
        }

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o) => o is null || o.m_dead;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_dead;
        public override int GetHashCode() => m_id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) EngineLoop.s_pending.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => Kill(obj);
        /// <summary>
        /// Does nothing in this stub; Unity moves the object into a scene kept across scene loads,
        /// while EngineLoop.Reset here destroys every object regardless.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void Kill(Object o)
        {
            if (IsNull(o) || o.m_dying) return;
            switch (o)
            {
                case GameObject g:
                    g.m_dying = true;
                    foreach (Transform c in g.transform.m_children.ToArray()) Kill(c.gameObject);
                    for (int i = g.m_comps.Count - 1; i >= 0; i--) g.m_comps[i].Die();
                    g.transform.Link(null);
                    g.m_dead = true;
                    EngineLoop.s_objects.Remove(g);
                    break;
                // Destroying a Transform is silently ignored here; Unity also keeps the Transform
                // but logs an error.
                case Transform: break;
                case Component c:
                    c.Die();
                    c.m_go?.m_comps.Remove(c);
                    break;
                default: o.m_dead = true; break;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Neither Awake nor OnEnable is sent to the new instance in this stub, while Unity calls
        /// both when it creates a ScriptableObject.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class Component : Object
    {
        internal GameObject m_go;
        internal bool m_awake, m_on, m_started;

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.transform;
        public override string name { get => m_go != null ? m_go.name : base.name; set { if (m_go != null) m_go.name = value; else base.name = value; } }
        internal virtual bool IsEnabled => true;

        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // Awake once, then OnEnable, when the component is active in the hierarchy.
        internal void Wake()
        {
            if (m_dead || !m_go.activeInHierarchy) return;
            if (!m_awake) { m_awake = true; EngineLoop.Send(this, "Awake"); }
            if (!m_dead && !m_on && IsEnabled && m_go.activeInHierarchy) { m_on = true; EngineLoop.Send(this, "OnEnable"); }
        }

        internal void Sleep()
        {
            if (!m_on) return;
            m_on = false;
            EngineLoop.Send(this, "OnDisable");
        }

        internal void Die()
        {
            if (m_dead || m_dying) return;
            m_dying = true;
            Sleep();
            if (m_awake) EngineLoop.Send(this, "OnDestroy");
            m_dead = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_dead || m_go == null || !m_go.activeInHierarchy) return;
                if (value) Wake(); else Sleep();
            }
        }

        internal override bool IsEnabled => m_enabled;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_comps = new List<Component>();
        internal bool m_active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            EngineLoop.s_objects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => !m_dead && m_active && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active != value) Rehang(this, () => m_active = value);
        }

        // Runs a change of the hierarchy, then wakes or puts to sleep what it switched on or off.
        internal static void Rehang(GameObject g, Action change)
        {
            var all = new List<GameObject>();
            Collect(g, all);
            var was = all.ConvertAll(x => x.activeInHierarchy);
            change();
            for (int i = 0; i < all.Count; i++)
            {
                bool now = all[i].activeInHierarchy;
                if (now == was[i]) continue;
                foreach (Component c in all[i].m_comps.ToArray())
                    if (now) c.Wake(); else c.Sleep();
            }
        }

        static void Collect(GameObject g, List<GameObject> all)
        {
            all.Add(g);
            foreach (Transform c in g.transform.m_children) Collect(c.gameObject, all);
        }

        internal void Attach(Component c)
        {
            c.m_go = this;
            m_comps.Add(c);
            EngineLoop.s_live.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_dead) return null;
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (r.m_Type0 != null && !r.m_Type0.IsAbstract && GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            c.Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_comps) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_comps) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (Component c in m_comps) if (c is T t) r.Add(t);
            return r.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Gather(this, r, includeInactive);
            return r.ToArray();
        }

        static void Gather<T>(GameObject g, List<T> r, bool all)
        {
            if (!all && !g.activeInHierarchy) return;
            foreach (Component c in g.m_comps) if (c is T t) r.Add(t);
            foreach (Transform c in g.transform.m_children) Gather(c.gameObject, r, all);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] r = GetComponentsInChildren<T>(includeInactive);
            return r.Length > 0 ? r[0] : default;
        }
    }
}
