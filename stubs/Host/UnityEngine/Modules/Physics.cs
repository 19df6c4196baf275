// Stand-in for Unity's physics module: colliders (box, sphere, capsule, mesh; the terrain collider is in
// Terrain.cs), Rigidbody, PhysicMaterial, RaycastHit and Physics.Raycast against the enabled colliders in the world.
// There is no simulation: bodies keep their velocity, nothing moves by itself.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        internal bool Live => enabled && gameObject.activeInHierarchy;

        /// <summary>World AABB; empty while the collider is disabled or its object inactive.</summary>
        public Bounds bounds => Live ? WorldBounds() : default;

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>The first entry of the ray (unit direction) into this collider within max; a ray starting inside misses.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal) { t = 0; normal = default; return false; }

        // A local-space normal to world space (rotation and the inverse of the scale).
        internal Vector3 NormalToWorld(Vector3 n)
        {
            var s = transform.lossyScale;
            return (transform.rotation * new Vector3(n.x / s.x, n.y / s.y, n.z / s.z)).normalized;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal override Bounds WorldBounds() => Mesh.ToWorld(new Bounds(center, size), transform.localToWorldMatrix);

        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            // In local space the ray keeps its parameter: local point(t) = lo + t * ld.
            Vector3 lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformVector(d);
            Vector3 min = center - size * 0.5f, max3 = center + size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int a = 0; a < 3; a++)
            {
                float oa = lo[a], da = ld[a];
                if (Mathf.Abs(da) < 1e-12f)
                {
                    if (oa < min[a] || oa > max3[a]) { t = 0; normal = default; return false; }
                    continue;
                }
                float t0 = (min[a] - oa) / da, t1 = (max3[a] - oa) / da, s = -1f;
                if (t0 > t1) { (t0, t1) = (t1, t0); s = 1f; }
                if (t0 > enter) { enter = t0; axis = a; sign = s; }
                exit = Mathf.Min(exit, t1);
            }
            t = enter; normal = default;
            if (axis < 0 || enter > exit || enter < 0 || enter > max) return false;
            var n = Vector3.zero; n[axis] = sign;
            normal = NormalToWorld(n);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius { get { var s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * (2 * WorldRadius));

        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            var c = transform.TransformPoint(center);
            normal = default;
            if (!Physics.RaySphere(o, d, c, WorldRadius, out t) || t > max) return false;
            normal = (o + d * t - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            var axis = Vector3.zero; axis[direction] = 1f;
            float along = Mathf.Abs(s[direction]), across = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            r = radius * across;
            float half = Mathf.Max(height * along * 0.5f - r, 0f);
            var c = transform.TransformPoint(center); var w = (transform.rotation * axis).normalized;
            a = c - w * half; b = c + w * half;
        }

        internal override Bounds WorldBounds()
        {
            Segment(out var a, out var b, out var r);
            var box = new Bounds(a, Vector3.one * (2 * r));
            box.Encapsulate(new Bounds(b, Vector3.one * (2 * r)));
            return box;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            Segment(out var a, out var b, out var r);
            t = float.PositiveInfinity; normal = default;
            // The end spheres and the side, whichever the ray enters first.
            foreach (var c in new[] { a, b })
                if (Physics.RaySphere(o, d, c, r, out var ts) && ts < t) { t = ts; normal = (o + d * ts - c).normalized; }
            var axis = b - a; float len = axis.magnitude;
            if (len > 1e-6f)
            {
                var w = axis / len; var oc = o - a;
                Vector3 dp = d - w * Vector3.Dot(d, w), op = oc - w * Vector3.Dot(oc, w);
                float qa = Vector3.Dot(dp, dp), qb = 2 * Vector3.Dot(dp, op), qc = Vector3.Dot(op, op) - r * r, disc = qb * qb - 4 * qa * qc;
                if (qa > 1e-12f && qc > 0 && disc >= 0)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2 * qa);
                    var p = o + d * tc; float h = Vector3.Dot(p - a, w);
                    if (tc >= 0 && h >= 0 && h <= len && tc < t) { t = tc; normal = (p - (a + w * h)).normalized; }
                }
            }
            return t <= max;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds WorldBounds() => sharedMesh == null ? base.WorldBounds() : Mesh.ToWorld(sharedMesh.bounds, transform.localToWorldMatrix);

        /// <summary>Front faces only (Cross(b - a, c - a) against the ray), as physics queries skip back faces.</summary>
        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = default;
            if (sharedMesh == null) return false;
            Vector3 lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformVector(d);
            var v = sharedMesh.Raw;
            foreach (var tri in sharedMesh.Subs)
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, n = Vector3.Cross(e1, e2);
                    if (Vector3.Dot(n, ld) >= 0) continue;
                    var p = Vector3.Cross(ld, e2); float det = Vector3.Dot(e1, p);
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    var s = lo - a; float u = Vector3.Dot(s, p) / det;
                    if (u < 0 || u > 1) continue;
                    var q = Vector3.Cross(s, e1); float w = Vector3.Dot(ld, q) / det;
                    if (w < 0 || u + w > 1) continue;
                    float th = Vector3.Dot(e2, q) / det;
                    if (th >= 0 && th < t) { t = th; normal = NormalToWorld(n.normalized); }
                }
            return t <= max;
        }
    }

    public class Rigidbody : Component
    {
        private bool _sleeping;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void WakeUp() => _sleeping = false;
        public void Sleep() => _sleeping = true;
        public bool IsSleeping() => _sleeping;

        /// <summary>Changes the velocity as one physics step of the force would; kinematic bodies ignore forces.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            velocity += mode switch
            {
                ForceMode.Force => force * (dt / mass),
                ForceMode.Acceleration => force * dt,
                ForceMode.Impulse => force / mass,
                _ => force,
            };
            _sleeping = false;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }

        /// <summary>Queries read the transforms as they are, so there is never anything pending to push.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction, out hitInfo);

        /// <summary>The nearest hit over every enabled collider on an active object whose layer is in the mask.</summary>
        private static bool Cast(Vector3 origin, Vector3 direction, float max, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            hit = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            var d = direction.normalized;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            float best = max; bool any = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (c == null || !c.Live || (mask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                if (c.Cast(origin, d, best, out var t, out var n) && t <= best)
                {
                    best = t; any = true;
                    hit = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c };
                }
            }
            return any;
        }

        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var oc = o - c; float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r, disc = b * b - cc;
            t = -b - Mathf.Sqrt(Mathf.Max(disc, 0f));
            return cc > 0 && disc >= 0 && t >= 0;
        }
    }
}
