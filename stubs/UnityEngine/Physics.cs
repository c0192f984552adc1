// Stand-in for Unity's physics: Collider, CapsuleCollider, MeshCollider, Rigidbody, LayerMask and the Physics
// queries, worked out from the live colliders' shapes (a capsule exactly, a mesh by its bounding box).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Ignore is defined; Unity also has UseGlobal and Collide.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore }

    public struct LayerMask
    {
        // The layers this stand-in knows by name; the rest are unnamed.
        private static readonly string[] s_names = { "Default", "", "", "", "", "UI", "", "", "character", "piece", "terrain",
            "item", "static_solid", "Default_small", "vehicle" };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int layer = NameToLayer(n); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // Where a ray (direction of length 1) enters and leaves this shape, as distances along it; false when it misses.
        internal virtual bool Span(Vector3 from, Vector3 dir, out float enter, out float exit) { enter = exit = 0f; return false; }

        // Whether the capsule from a to b with radius r overlaps this shape.
        internal virtual bool Touches(Vector3 a, Vector3 b, float r) => false;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        // The capsule along the object's up axis, in the world.
        private void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.localScale;
            for (Transform t = transform.parent; t != null; t = t.parent) s = Vector3.Scale(s, t.localScale);
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(0f, height * Math.Abs(s.y) / 2f - r);
            Vector3 c = transform.TransformPoint(center), up = transform.up * half;
            a = c - up;
            b = c + up;
        }

        internal override bool Touches(Vector3 a, Vector3 b, float r)
        {
            World(out Vector3 p, out Vector3 q, out float own);
            return Physics.SegmentDistance(a, b, p, q) <= r + own;
        }

        // The ray against the side of the capsule and its two end spheres; the nearest and farthest crossings
        // are where it enters and leaves.
        internal override bool Span(Vector3 from, Vector3 dir, out float enter, out float exit)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            List<float> hits = new List<float>();
            Vector3 axis = b - a;
            float length = axis.magnitude;
            if (length > 1e-6f)
            {
                Vector3 u = axis / length, m = from - a;
                Vector3 dp = dir - u * Vector3.Dot(dir, u), mp = m - u * Vector3.Dot(m, u);
                foreach (float t in Roots(Vector3.Dot(dp, dp), 2f * Vector3.Dot(mp, dp), Vector3.Dot(mp, mp) - r * r))
                {
                    float along = Vector3.Dot(m + dir * t, u);
                    if (along >= 0f && along <= length) hits.Add(t);
                }
            }
            foreach (Vector3 c in new[] { a, b })
            {
                Vector3 m = from - c;
                hits.AddRange(Roots(1f, 2f * Vector3.Dot(m, dir), Vector3.Dot(m, m) - r * r));
            }
            enter = exit = 0f;
            if (hits.Count == 0) return false;
            hits.Sort();
            enter = hits[0];
            exit = hits[hits.Count - 1];
            return true;
        }

        private static IEnumerable<float> Roots(float qa, float qb, float qc)
        {
            float disc = qb * qb - 4f * qa * qc;
            if (qa < 1e-9f || disc < 0f) yield break;
            float root = (float)Math.Sqrt(disc);
            yield return (-qb - root) / (2f * qa);
            yield return (-qb + root) / (2f * qa);
        }
    }

    /// <summary>
    /// Rays and capsule overlaps test the world-axis box around the mesh's bounds, not its
    /// triangles as Unity does, so a concave or sloped mesh can report hits in empty corners of its
    /// box where Unity would miss.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        // The mesh's bounds moved into the world, as a box along the world axes.
        private bool Box(out Vector3 min, out Vector3 max)
        {
            min = max = Vector3.zero;
            if (sharedMesh == null) return false;
            Bounds local = sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = transform.TransformPoint(new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z));
                min = i == 0 ? corner : Vector3.Min(min, corner);
                max = i == 0 ? corner : Vector3.Max(max, corner);
            }
            return true;
        }

        internal override bool Span(Vector3 from, Vector3 dir, out float enter, out float exit)
        {
            enter = exit = 0f;
            return Box(out Vector3 min, out Vector3 max) && Physics.Slabs(from, dir, min, max, out enter, out exit);
        }

        // The capsule's segment against the box grown by the radius (a little generous at the box's edges).
        internal override bool Touches(Vector3 a, Vector3 b, float r)
        {
            if (!Box(out Vector3 min, out Vector3 max)) return false;
            Vector3 grow = new Vector3(r, r, r), d = b - a;
            float length = d.magnitude;
            if (length < 1e-6f) d = Vector3.up;
            return Physics.Slabs(a, d / Math.Max(length, 1e-6f), min - grow, max + grow, out float enter, out float exit)
                && exit >= 0f && enter <= length;
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// The velocity is only stored: no simulation step reads it, so unlike Unity the body never
        /// moves by it.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// This is simply the object's position, whereas Unity derives it from the body's center of
        /// mass, which need not sit at the pivot.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
    }

    public struct RaycastHit
    {
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public static bool queriesHitBackfaces { get; set; }

        private static IEnumerable<Collider> Live(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (Object o in Object.s_live.ToArray())
                if (o is Collider c && !c.m_destroyed && c.enabled && c.gameObject.activeInHierarchy
                    && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore))
                    yield return c;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Live(layerMask, queryTriggerInteraction)) if (c.Touches(point0, point1, radius)) found.Add(c);
            return found.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit hit in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || hit.distance < hitInfo.distance) { hitInfo = hit; any = true; }
            return any;
        }

        // A ray starting outside a shape hits where it enters. One starting inside a mesh hits the mesh's back face
        // where it leaves, only with queriesHitBackfaces on; inside a capsule it hits nothing, as in Unity.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits.ToArray();
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                if (!c.Span(origin, dir, out float enter, out float exit) || exit < 0f) continue;
                float at = enter >= 0f ? enter : c is MeshCollider && queriesHitBackfaces ? exit : -1f;
                if (at >= 0f && at <= maxDistance) hits.Add(new RaycastHit { distance = at, point = origin + dir * at, collider = c });
            }
            return hits.ToArray();
        }

        // Where a ray meets a box along the world axes (slab test).
        internal static bool Slabs(Vector3 from, Vector3 dir, Vector3 min, Vector3 max, out float enter, out float exit)
        {
            enter = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            float[] o = { from.x, from.y, from.z }, d = { dir.x, dir.y, dir.z }, lo = { min.x, min.y, min.z }, hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter <= exit;
        }

        // The shortest distance between segments ab and cd.
        internal static float SegmentDistance(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Vector3 u = b - a, v = d - c, w = a - c;
            float uu = Vector3.Dot(u, u), vv = Vector3.Dot(v, v), uv = Vector3.Dot(u, v), uw = Vector3.Dot(u, w), vw = Vector3.Dot(v, w);
            float denom = uu * vv - uv * uv;
            float s = denom > 1e-9f ? Mathf.Clamp01((uv * vw - vv * uw) / denom) : 0f;
            float t = vv > 1e-9f ? Mathf.Clamp01((uv * s + vw) / vv) : 0f;
            s = uu > 1e-9f ? Mathf.Clamp01((uv * t - uw) / uu) : 0f;
            return ((a + u * s) - (c + v * t)).magnitude;
        }
    }
}
