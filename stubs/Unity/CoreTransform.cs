// Stand-in for the Unity engine's Transform (plain). Not Unity's code.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        Vector3 m_lp, m_ls = Vector3.one;
        Quaternion m_lr = Quaternion.identity;

        /// <summary>
        /// Read-only in this stub; Unity's parent also has a setter, which works like SetParent
        /// with worldPositionStays true.
        /// </summary>
        public Transform parent => m_parent;
        public Transform root => m_parent is null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => m_lp; set => m_lp = value; }
        public Quaternion localRotation { get => m_lr; set => m_lr = value; }
        public Vector3 localScale { get => m_ls; set => m_ls = value; }

        public Vector3 position
        {
            get => m_parent is null ? m_lp : m_parent.TransformPoint(m_lp);
            set => m_lp = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? m_lr : m_parent.rotation * m_lr;
            set => m_lr = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent is null ? m_ls : Vector3.Scale(m_parent.lossyScale, m_ls);
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = m_lp + m_lr * Vector3.Scale(m_ls, position);
            return m_parent is null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_parent is null ? position : m_parent.InverseTransformPoint(position);
            return Div(Quaternion.Inverse(m_lr) * (p - m_lp), m_ls);
        }

        static Vector3 Div(Vector3 a, Vector3 b) =>
            new Vector3(b.x != 0f ? a.x / b.x : 0f, b.y != 0f ? a.y / b.y : 0f, b.z != 0f ? a.z / b.z : 0f);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.m_dead) p = null;
            if (ReferenceEquals(p, m_parent)) return;
            for (Transform t = p; t is not null; t = t.m_parent) if (ReferenceEquals(t, this)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            GameObject.Rehang(gameObject, () =>
            {
                Link(p);
                if (!worldPositionStays) return;
                position = pos;
                rotation = rot;
                m_ls = p is null ? scale : Div(scale, p.lossyScale);
            });
        }

        // Bookkeeping of the parent and child lists only.
        internal void Link(Transform p)
        {
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
        }

        internal void CopyLocal(Transform from)
        {
            m_lp = from.m_lp;
            m_lr = from.m_lr;
            m_ls = from.m_ls;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.m_children) if (c.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
    }
}
