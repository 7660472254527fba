// Stand-in for the Unity engine's physics queries (plain: rays only, no simulation). Not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public abstract Bounds bounds { get; }
        internal abstract bool Hit(Vector3 o, Vector3 d, out float t);

        internal Vector3 Scale => transform.lossyScale;
        internal static float Abs(float f) => Mathf.Abs(f);

        // Ray (unit direction) against a sphere; no hit from inside.
        internal static bool HitSphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), k = m.sqrMagnitude - r * r, disc = b * b - k;
            if (k <= 0f || b > 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get { Vector3 s = Scale; return new Bounds(transform.TransformPoint(center), new Vector3(Abs(size.x * s.x), Abs(size.y * s.y), Abs(size.z * s.z))); }
        }

        // Slab test against the axis-aligned box.
        internal override bool Hit(Vector3 o, Vector3 d, out float t)
        {
            // Unity tests a BoxCollider as a box turned with its transform, but this stub
            // slab-tests the axis-aligned box from bounds, which ignores rotation, so a turned box
            // is hit as if it were not turned.
            Bounds b = bounds;
            float[] lo = { b.min.x, b.min.y, b.min.z }, hi = { b.max.x, b.max.y, b.max.z }, po = { o.x, o.y, o.z }, pd = { d.x, d.y, d.z };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Abs(pd[i]) < 1e-9f)
                {
                    if (po[i] < lo[i] || po[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - po[i]) / pd[i], t2 = (hi[i] - po[i]) / pd[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                if (t2 < far) far = t2;
                if (near > far) return false;
            }
            if (axis < 0 || near < 0f) return false;
            t = near;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        float WorldRadius { get { Vector3 s = Scale; return radius * Mathf.Max(Abs(s.x), Abs(s.y), Abs(s.z)); } }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
        internal override bool Hit(Vector3 o, Vector3 d, out float t) =>
            HitSphere(o, d, transform.TransformPoint(center), WorldRadius, out t);
    }

    // Always upright: a segment along world up, swept by the radius.
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        void Shape(out Vector3 c, out float r, out float half)
        {
            Vector3 s = Scale;
            c = transform.TransformPoint(center);
            r = radius * Mathf.Max(Abs(s.x), Abs(s.z));
            half = Mathf.Max(0f, height * Abs(s.y) * 0.5f - r);
        }

        public override Bounds bounds
        {
            get { Shape(out Vector3 c, out float r, out float half); return new Bounds(c, new Vector3(2f * r, 2f * (half + r), 2f * r)); }
        }

        internal override bool Hit(Vector3 o, Vector3 d, out float t)
        {
            Shape(out Vector3 c, out float r, out float half);
            t = float.PositiveInfinity;
            Vector3 near = new Vector3(c.x, Mathf.Clamp(o.y, c.y - half, c.y + half), c.z);
            if ((o - near).sqrMagnitude <= r * r) return false;
            float ox = o.x - c.x, oz = o.z - c.z, a = d.x * d.x + d.z * d.z, b = ox * d.x + oz * d.z, disc = b * b - a * (ox * ox + oz * oz - r * r);
            if (a > 1e-12f && disc >= 0f)
            {
                float tb = (-b - Mathf.Sqrt(disc)) / a, y = o.y + d.y * tb;
                if (tb >= 0f && y >= c.y - half && y <= c.y + half) t = tb;
            }
            foreach (float end in new[] { -half, half })
                if (HitSphere(o, d, c + Vector3.up * end, r, out float ts) && ts < t) t = ts;
            return t < float.PositiveInfinity;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits;
            foreach (Component c in EngineLoop.s_live)
            {
                if (c is not Collider col || col.m_dead || !col.enabled || (col.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                GameObject g = col.gameObject;
                if ((layerMask & (1 << g.layer)) == 0 || !g.activeInHierarchy) continue;
                if (col.Hit(origin, d, out float t) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, distance = t, collider = col });
            }
            return hits;
        }
    }
}
