// Stand-in for Unity's physics module: colliders (box, mesh; the terrain collider is in
// Terrain.cs), Rigidbody, PhysicMaterial and Physics.Raycast against the enabled colliders in the world.
// There is no simulation: bodies keep their velocity, nothing moves by itself.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }
    public enum ForceMode { Force = 0, Acceleration = 5 }

    public class PhysicMaterial : Object
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public float contactOffset { get; set; } = 0.01f;

        internal bool Live => enabled && gameObject.activeInHierarchy;

        /// <summary>World AABB; empty while the collider is disabled or its object inactive.</summary>
        public Bounds bounds => Live ? WorldBounds() : default;

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>The first entry of the ray (unit direction) into this collider within max; a ray starting inside misses.</summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float max, out float t) { t = 0; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal override Bounds WorldBounds() => Mesh.ToWorld(new Bounds(center, size), transform.localToWorldMatrix);

        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t)
        {
            // In local space the ray keeps its parameter: local point(t) = lo + t * ld.
            Vector3 lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformVector(d);
            Vector3 min = center - size * 0.5f, max3 = center + size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity; int axis = -1;
            for (int a = 0; a < 3; a++)
            {
                float oa = lo[a], da = ld[a];
                if (Mathf.Abs(da) < 1e-12f)
                {
                    if (oa < min[a] || oa > max3[a]) { t = 0; return false; }
                    continue;
                }
                float t0 = (min[a] - oa) / da, t1 = (max3[a] - oa) / da;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter) { enter = t0; axis = a; }
                exit = Mathf.Min(exit, t1);
            }
            t = enter;
            return axis >= 0 && enter <= exit && enter >= 0 && enter <= max;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds WorldBounds() => sharedMesh == null ? base.WorldBounds() : Mesh.ToWorld(sharedMesh.bounds, transform.localToWorldMatrix);

        /// <summary>Front faces only (Cross(b - a, c - a) against the ray), as physics queries skip back faces.</summary>
        internal override bool Cast(Vector3 o, Vector3 d, float max, out float t)
        {
            t = float.PositiveInfinity;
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
                    if (th >= 0 && th < t) t = th;
                }
            return t <= max;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>Bodies here never sleep, so there is nothing to wake.</summary>
        public void WakeUp() { }

        /// <summary>Changes the velocity as one physics step of the force would; kinematic bodies ignore forces.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            velocity += mode switch
            {
                ForceMode.Force => force * dt,
                ForceMode.Acceleration => force * dt,
                _ => force,
            };
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>Queries read the transforms as they are, so there is never anything pending to push.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit over every enabled collider on an active object whose layer is in the mask.</summary>
        private static bool Cast(Vector3 origin, Vector3 direction, float max, int mask, QueryTriggerInteraction q)
        {
            if (direction.sqrMagnitude < 1e-12f) return false;
            var d = direction.normalized;
            bool triggers = q == QueryTriggerInteraction.UseGlobal;
            float best = max; bool any = false;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (c == null || !c.Live || (mask & (1 << c.gameObject.layer)) == 0 || (c.isTrigger && !triggers)) continue;
                if (c.Cast(origin, d, best, out var t) && t <= best) { best = t; any = true; }
            }
            return any;
        }
    }
}
