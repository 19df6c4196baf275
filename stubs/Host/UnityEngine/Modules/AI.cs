// Stand-in for Unity's AI module (UnityEngine.AI): navmesh data as sets of walkable triangles, built from collider or
// mesh sources and added to the world with a pose; sampling the nearest point on it; agent types; runtime links;
// agents that step onto a link at its near end when their destination lies past the far end; obstacles; and the
// NavMeshSurface component (navmesh components package), which adds its data while enabled.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using IlList = Il2CppSystem.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentSlope { get; set; }
    }

    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2 }
    public enum NavMeshCollectGeometry { RenderMeshes = 0, PhysicsColliders = 1 }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
    }

    public struct NavMeshBuildMarkup
    {
    }

    public class NavMeshData : Object
    {
        // Walkable triangles in the data's own space, three corners each, with their area.
        internal readonly List<(Vector3 a, Vector3 b, Vector3 c, int area)> Triangles = new();

        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { AgentTypeID = agentTypeID; }

        internal int AgentTypeID;
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public struct NavMeshDataInstance
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.Data.ContainsKey(id);
        public void Remove() => NavMesh.Data.Remove(id);
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }
        public Vector3 endPosition { get; set; }
        public float costModifier { get; set; }
        public bool bidirectional { get; set; }
        public float width { get; set; }
        public int area { get; set; }
        public int agentTypeID { get; set; }
    }

    public struct NavMeshLinkInstance : IEquatable<NavMeshLinkInstance>
    {
        internal int id;
        public bool valid => id != 0 && NavMesh.Links.ContainsKey(id);
        /// <summary>Takes the link out; harmless for a link already removed.</summary>
        public void Remove() => NavMesh.Links.Remove(id);
        public bool Equals(NavMeshLinkInstance other) => id == other.id;
        public override bool Equals(object obj) => obj is NavMeshLinkInstance o && Equals(o);
        public override int GetHashCode() => id;
    }

    public struct OffMeshLinkData
    {
        public Vector3 startPos { get; internal set; }
        public Vector3 endPos { get; internal set; }
        /// <summary>The link component, or null for a link added with NavMesh.AddLink.</summary>
        public OffMeshLink offMeshLink { get; internal set; }
    }

    public class OffMeshLink : Behaviour
    {
    }

    public static class NavMesh
    {
        internal static readonly Dictionary<int, (NavMeshData data, Matrix4x4 pose)> Data = new();
        internal static readonly Dictionary<int, NavMeshLinkData> Links = new();
        private static readonly List<(NavMeshBuildSettings settings, string name)> Agents = new();
        private static int _next;

        static NavMesh() { Reset(); HostRuntime.OnReset += Reset; }

        internal static void Reset()
        {
            Data.Clear(); Links.Clear(); Agents.Clear();
            Agents.Add((new NavMeshBuildSettings { agentTypeID = 0, agentSlope = 45f }, "Humanoid"));
        }

        // ---- agent types ----
        /// <summary>Host only: adds a named agent type and returns its settings (its id is new).</summary>
        public static NavMeshBuildSettings AddAgentType(string name)
        {
            var s = new NavMeshBuildSettings { agentTypeID = 1000 + (++_next), agentSlope = 45f };
            Agents.Add((s, name));
            return s;
        }

        public static int GetSettingsCount() => Agents.Count;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => Agents[index].settings;
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) =>
            Known(agentTypeID) ? Agents.First(a => a.settings.agentTypeID == agentTypeID).settings : new NavMeshBuildSettings { agentTypeID = -1 };
        public static string GetSettingsNameFromID(int agentTypeID) => Agents.FirstOrDefault(a => a.settings.agentTypeID == agentTypeID).name;
        private static bool Known(int agentTypeID) => Agents.Any(a => a.settings.agentTypeID == agentTypeID);

        // ---- data ----
        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData) =>
            AddNavMeshData(navMeshData, navMeshData.position, navMeshData.rotation);

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData, Vector3 position, Quaternion rotation)
        {
            // A null data gives an invalid, empty instance here, whereas Unity's
            // NavMesh.AddNavMeshData throws ArgumentNullException.
            if (navMeshData == null) return default;
            int id = ++_next;
            Data[id] = (navMeshData, Matrix4x4.TRS(position, rotation, Vector3.one));
            return new NavMeshDataInstance { id = id };
        }

        // ---- links ----
        /// <summary>Fails (an invalid instance) for an unknown agent type.</summary>
        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            if (!Known(link.agentTypeID)) return default;
            int id = ++_next;
            Links[id] = link;
            return new NavMeshLinkInstance { id = id };
        }

        // ---- queries ----
        /// <summary>The nearest point, within maxDistance, on the added data of the filter's agent type and areas.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity) };
            float best = maxDistance; bool found = false;
            foreach (var (data, pose) in Data.Values)
            {
                if (data == null || data.AgentTypeID != filter.agentTypeID) continue;
                foreach (var (a, b, c, area) in data.Triangles)
                {
                    if ((filter.areaMask & (1 << area)) == 0) continue;
                    Vector3 wa = pose.MultiplyPoint3x4(a), wb = pose.MultiplyPoint3x4(b), wc = pose.MultiplyPoint3x4(c);
                    var p = Closest(sourcePosition, wa, wb, wc);
                    float dist = Vector3.Distance(p, sourcePosition);
                    if (dist > best) continue;
                    best = dist; found = true;
                    hit = new NavMeshHit { position = p };
                }
            }
            return found;
        }

        // The point of triangle abc nearest to p (Ericson, Real-Time Collision Detection 5.1.5).
        private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }

    public static class NavMeshBuilder
    {
        /// <summary>
        /// Walkable triangles from the sources (boxes, meshes, terrains; every face whose slope is within the
        /// agent's), clipped to localBounds and stored in the space of (position, rotation).
        /// </summary>
        public static NavMeshData BuildNavMeshData(NavMeshBuildSettings buildSettings, IlList.List<NavMeshBuildSource> sources, Bounds localBounds,
            Vector3 position, Quaternion rotation)
        {
            var data = new NavMeshData(buildSettings.agentTypeID) { position = position, rotation = rotation };
            Fill(data, buildSettings, sources, localBounds);
            return data;
        }

        /// <summary>
        /// Each source face that passes the slope test is kept as walkable just as it is, clipped
        /// only to the bounds. Unity's builder instead voxelises the sources and shrinks the
        /// walkable area by the agent's radius, so baked edges here reach right up to walls and
        /// drops.
        /// </summary>
        private static void Fill(NavMeshData data, NavMeshBuildSettings settings, IlList.List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            data.Triangles.Clear();
            var toData = Matrix4x4.TRS(data.position, data.rotation, Vector3.one).inverse;
            float minUp = Mathf.Cos((settings.agentSlope > 0 ? settings.agentSlope : 45f) * Mathf.Deg2Rad);
            for (int i = 0; i < sources.Count; i++)
            {
                var s = sources[i];
                foreach (var (a, b, c) in Triangles(s))
                {
                    Vector3 da = toData.MultiplyPoint3x4(a), db = toData.MultiplyPoint3x4(b), dc = toData.MultiplyPoint3x4(c);
                    var n = Vector3.Cross(db - da, dc - da).normalized;
                    if (n.y < minUp) continue;
                    var poly = Clip(new List<Vector3> { da, db, dc }, localBounds);
                    for (int k = 2; k < poly.Count; k++) data.Triangles.Add((poly[0], poly[k - 1], poly[k], s.area));
                }
            }
        }

        // The part of a convex polygon inside the box (Sutherland-Hodgman over its six faces).
        private static List<Vector3> Clip(List<Vector3> poly, Bounds box)
        {
            for (int axis = 0; axis < 3 && poly.Count > 2; axis++)
                foreach (var (limit, sign) in new[] { (box.min[axis], 1f), (box.max[axis], -1f) })
                {
                    var kept = new List<Vector3>();
                    for (int i = 0; i < poly.Count; i++)
                    {
                        Vector3 p = poly[i], q = poly[(i + 1) % poly.Count];
                        float dp = (p[axis] - limit) * sign, dq = (q[axis] - limit) * sign;
                        if (dp >= 0) kept.Add(p);
                        if (dp >= 0 != dq >= 0) kept.Add(p + (q - p) * (dp / (dp - dq)));
                    }
                    poly = kept;
                }
            return poly;
        }

        // World-space triangles of one source, in the clockwise front-face order.
        private static IEnumerable<(Vector3, Vector3, Vector3)> Triangles(NavMeshBuildSource s)
        {
            var m = s.transform;
            switch (s.shape)
            {
                case NavMeshBuildSourceShape.Box:
                    var cube = Mesh.Cube();
                    var box = m * Matrix4x4.TRS(Vector3.zero, Quaternion.identity, s.size);
                    foreach (var t in MeshTriangles(cube, box)) yield return t;
                    break;
                case NavMeshBuildSourceShape.Mesh when s.sourceObject is Mesh mesh:
                    foreach (var t in MeshTriangles(mesh, m)) yield return t;
                    break;
                case NavMeshBuildSourceShape.Terrain when s.sourceObject is TerrainData td:
                    // At most 128 cells a side; the corners come from the heightfield.
                    int cells = Mathf.Min(td.heightmapResolution - 1, 128);
                    Vector3 P(int x, int z) => m.MultiplyPoint3x4(new Vector3(td.size.x * x / cells, td.GetInterpolatedHeight((float)x / cells, (float)z / cells), td.size.z * z / cells));
                    for (int z = 0; z < cells; z++)
                        for (int x = 0; x < cells; x++)
                        {
                            yield return (P(x, z), P(x, z + 1), P(x + 1, z + 1));
                            yield return (P(x, z), P(x + 1, z + 1), P(x + 1, z));
                        }
                    break;
            }
        }

        private static IEnumerable<(Vector3, Vector3, Vector3)> MeshTriangles(Mesh mesh, Matrix4x4 m)
        {
            var v = mesh.Raw;
            foreach (var t in mesh.Subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                    yield return (m.MultiplyPoint3x4(v[t[i]]), m.MultiplyPoint3x4(v[t[i + 1]]), m.MultiplyPoint3x4(v[t[i + 2]]));
        }

        /// <summary>Sources from the enabled colliders (or mesh renderers) on active objects under root whose layer is in the mask.</summary>
        public static void CollectSources(Transform root, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
            IlList.List<NavMeshBuildMarkup> markups, IlList.List<NavMeshBuildSource> results) =>
            Collect(root != null ? root.GetComponentsInChildren<Component>(false) : Object.FindObjectsOfType<Component>(), null,
                includedLayerMask, geometry, defaultArea, results);

        /// <summary>
        /// CollectSources passes neither its markups nor any bounds, so markups never change what
        /// is gathered. Unity uses them to override the area of marked objects and their children,
        /// or to leave them out.
        /// </summary>
        private static void Collect(IEnumerable<Component> all, Bounds? within, int mask, NavMeshCollectGeometry geometry, int area,
            IlList.List<NavMeshBuildSource> results)
        {
            results.Clear();
            foreach (var c in all)
            {
                if (c == null || (mask & (1 << c.gameObject.layer)) == 0) continue;
                var src = new NavMeshBuildSource { area = area, transform = c.transform.localToWorldMatrix };
                Bounds world;
                // Only box, mesh and terrain colliders give a source; sphere, capsule and other
                // colliders are passed over. Unity also collects sphere and capsule colliders.
                if (geometry == NavMeshCollectGeometry.PhysicsColliders && c is Collider col && col.Live && !col.isTrigger)
                {
                    world = col.bounds;
                    if (col is BoxCollider box) { src.shape = NavMeshBuildSourceShape.Box; src.size = box.size; src.transform = src.transform * Matrix4x4.TRS(box.center, Quaternion.identity, Vector3.one); }
                    else if (col is MeshCollider mc && mc.sharedMesh != null) { src.shape = NavMeshBuildSourceShape.Mesh; src.sourceObject = mc.sharedMesh; }
                    else if (col is TerrainCollider tc && tc.terrainData != null)
                    { src.shape = NavMeshBuildSourceShape.Terrain; src.sourceObject = tc.terrainData; src.transform = Matrix4x4.TRS(c.transform.position, Quaternion.identity, Vector3.one); }
                    else continue;
                }
                else if (geometry == NavMeshCollectGeometry.RenderMeshes && c is MeshFilter f && f.sharedMesh != null && f.GetComponent<MeshRenderer>() is { } r && r.isVisible)
                { world = r.bounds; src.shape = NavMeshBuildSourceShape.Mesh; src.sourceObject = f.sharedMesh; }
                else if (geometry == NavMeshCollectGeometry.RenderMeshes && c is Terrain t && t.enabled && t.terrainData != null)
                { world = t.GetComponent<TerrainCollider>()?.bounds ?? new Bounds(t.GetPosition() + t.terrainData.size * 0.5f, t.terrainData.size); src.shape = NavMeshBuildSourceShape.Terrain; src.sourceObject = t.terrainData; src.transform = Matrix4x4.TRS(t.GetPosition(), Quaternion.identity, Vector3.one); }
                else continue;
                if (within is { } w && !w.Intersects(world)) continue;
                results.Add(src);
            }
        }
    }

    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }

    /// <summary>Kept as set; carving does not change what NavMesh.SamplePosition finds here.</summary>
    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }

    public class NavMeshAgent : Behaviour
    {
        private Vector3? _destination;
        private (Vector3 start, Vector3 end)? _link;

        public int agentTypeID { get; set; }
        public float baseOffset { get; set; }
        public float speed { get; set; } = 3.5f;
        public float radius { get; set; } = 0.5f;

        /// <summary>The agent's point on the mesh: its transform less baseOffset.</summary>
        public Vector3 nextPosition => transform.position - Vector3.up * baseOffset;
        public Vector3 destination { get => _destination ?? nextPosition; set => _destination = value; }
        /// <summary>
        /// Only records the target and reports isOnNavMesh. Nothing here moves the agent toward it
        /// or across a link. Unity steers an enabled agent on the NavMesh along a computed path
        /// every frame, and by default crosses links itself.
        /// </summary>
        public bool SetDestination(Vector3 target) { _destination = target; return isOnNavMesh; }

        public bool isOnNavMesh => enabled && NavMesh.SamplePosition(nextPosition, out _, Mathf.Max(radius, 0.1f), new NavMeshQueryFilter { agentTypeID = agentTypeID, areaMask = -1 });

        /// <summary>
        /// On a link once it stands at one end (within half the link's width, at least its radius) while its
        /// destination lies nearer the other end; it stays on it until CompleteOffMeshLink.
        /// </summary>
        public bool isOnOffMeshLink
        {
            get
            {
                if (!enabled || !_destination.HasValue) return false;
                if (_link != null) return true;
                var at = nextPosition; var dest = _destination.Value;
                bool Enter(Vector3 a, Vector3 b, float width, bool both)
                {
                    float reach = Mathf.Max(width * 0.5f, radius);
                    foreach (var (s, e) in both ? new[] { (a, b), (b, a) } : new[] { (a, b) })
                        if (Vector3.Distance(at, s) <= reach && Vector3.Distance(e, dest) < Vector3.Distance(s, dest)) { _link = (s, e); return true; }
                    return false;
                }
                foreach (var l in NavMesh.Links.Values)
                    if (l.agentTypeID == agentTypeID && Enter(l.startPosition, l.endPosition, l.width, l.bidirectional)) return true;
                return false;
            }
        }

        /// <summary>The link being crossed, start and end in the direction of travel.</summary>
        public OffMeshLinkData currentOffMeshLinkData => isOnOffMeshLink && _link is { } l
            ? new OffMeshLinkData { startPos = l.start, endPos = l.end }
            : default;

        /// <summary>Puts the agent at the link's far end, on the mesh.</summary>
        public void CompleteOffMeshLink()
        {
            if (_link is not { } l) return;
            transform.position = l.end + Vector3.up * baseOffset;
            _link = null;
        }
    }

    /// <summary>Adds its data at its own pose while enabled on an active object; BuildNavMesh bakes what lies under it.</summary>
    public class NavMeshSurface : MonoBehaviour
    {
        [NonSerialized] private NavMeshDataInstance _instance;

        public int agentTypeID { get; set; }
        public NavMeshData navMeshData { get; set; }
        public NavMeshCollectGeometry useGeometry { get; set; } = NavMeshCollectGeometry.RenderMeshes;

        private void OnEnable() => AddData();
        private void OnDisable() => RemoveData();

        public void AddData()
        {
            if (!_instance.valid && navMeshData != null) _instance = NavMesh.AddNavMeshData(navMeshData, transform.position, transform.rotation);
        }

        public void RemoveData() { _instance.Remove(); _instance = default; }

        /// <summary>Bakes the colliders or meshes under this object (by useGeometry) into new data and adds it if enabled.</summary>
        public void BuildNavMesh()
        {
            var sources = new IlList.List<NavMeshBuildSource>();
            // Always gathers from this object and its children. Unity's NavMeshSurface picks the
            // scope with its collectObjects setting, which by default takes the whole scene.
            NavMeshBuilder.CollectSources(transform, -1, useGeometry, 0, new IlList.List<NavMeshBuildMarkup>(), sources);
            var data = NavMeshBuilder.BuildNavMeshData(NavMesh.GetSettingsByID(agentTypeID), sources, new Bounds(Vector3.zero, Vector3.one * 1e6f),
                transform.position, transform.rotation);
            data.name = name;
            RemoveData();
            navMeshData = data;
            if (isActiveAndEnabled) AddData();
        }
    }
}
