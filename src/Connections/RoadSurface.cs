using MapExpansions.Lifecycle;
using MapExpansions.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace MapExpansions.Connections;

/// <summary>
/// What a connection's built legs put into the world while the expansion stands: the road surface in the road
/// material with the median in its own, a lamp strip along each tunnel's ceiling, the instanced objects standing on
/// the road taken out of the draw, and the tunnels' interiors cut out of the main world's meshes.
/// </summary>
internal static class RoadSurface
{
    /// <summary>Warm white, glowing at twice its colour.</summary>
    private static readonly Color LampColor = new(1f, 0.8f, 0.5f);
    private const float LampStrength = 2f;
    private const float LampWidth = 0.4f;

    internal static void Build(BuiltExpansion b, BuiltConnection c, SceneIndex index)
    {
        var curve = c.Curve;
        var legs = curve.Stretches().Where(s => s.Style != RouteStyle.DriveOver).ToList();
        if (legs.Count == 0)
            return;
        var what = $"'{b.Id}' connection {c.Name}";
        var road = MaterialResolver.Resolve(c.Definition.Road, $"connection {c.Name} road", b, index);
        var hasMedian = curve.MedianWidth.Any(w => w > 0f);
        var median = hasMedian ? MaterialResolver.Resolve(c.Definition.Median, $"connection {c.Name} median", b, index) : road;
        var mesh = new Strips(2);
        foreach (var (_, from, to) in legs)
        {
            int first = curve.IndexAt(from), last = curve.IndexAt(to);
            // Each half of the road runs from the route's edge to the median's; the median fills the middle.
            mesh.Add(0, curve, first, last, i => (-(curve.RoadWidth[i] + curve.MedianWidth[i]) * 0.5f, -curve.MedianWidth[i] * 0.5f), 0f, road.Tiling, false);
            mesh.Add(0, curve, first, last, i => (curve.MedianWidth[i] * 0.5f, (curve.RoadWidth[i] + curve.MedianWidth[i]) * 0.5f), 0f, road.Tiling, false);
            if (hasMedian)
                mesh.Add(1, curve, first, last, i => (-curve.MedianWidth[i] * 0.5f, curve.MedianWidth[i] * 0.5f), 0f, median.Tiling, false);
        }
        // The road is driven on, so it takes the layer of the renderer its material came from.
        var surface = mesh.Build(b, $"MapExpansions.Road.{c.Name}", new[] { road.Material, median.Material }, road.Layer >= 0 ? road.Layer : 0);
        surface.AddComponent<MeshCollider>().sharedMesh = surface.GetComponent<MeshFilter>().sharedMesh;
        var tunnels = legs.Where(s => s.Style == RouteStyle.Tunnel).ToList();
        if (tunnels.Count > 0)
        {
            var lamps = new Strips(1);
            foreach (var (_, from, to) in tunnels)
                lamps.Add(0, curve, curve.IndexAt(from), curve.IndexAt(to), _ => (-LampWidth * 0.5f, LampWidth * 0.5f), BuiltConnection.InteriorHeight - 0.05f, 1f, true);
            lamps.Build(b, $"MapExpansions.TunnelLamps.{c.Name}", new[] { MaterialResolver.Emissive(LampColor, LampStrength, b) }, 0);
        }
        var hidden = HideOnRoad(b, curve, index, what);
        // The colliders the tunnels' interiors left with nothing leave their groups, so no distance switch turns them on again.
        if (c.Interior.Count > 0)
            ColliderKeepAlive.Detach(StateCuts.Hollow(b, index, c.Interior.ToArray(), what));
        Core.Log.Msg($"road: {what} built over {legs.Sum(s => s.To - s.From):0} m, {tunnels.Count} tunnel legs lit, {hidden} instanced objects off the road");
    }

    /// <summary>The instanced objects standing on a built leg, within the road's width and a tunnel's height of it.</summary>
    private static int HideOnRoad(BuiltExpansion b, RouteCurve curve, SceneIndex index, string what)
    {
        var found = new List<Vector3>();
        foreach (var r in index.Main.Renderers)
        {
            if (r == null || !r.enabled || !InstancedObjects.IsInstanced(r))
                continue;
            var p = r.transform.position;
            var i = curve.IndexAt(curve.Project(p, out var side));
            var offset = p - curve.Points[i];
            var along = Vector3.Dot(offset, curve.Forward(i));
            // Past either end of the route the nearest sample is that end, with the point ahead of it rather than beside it.
            if (curve.Style[i] == RouteStyle.DriveOver || Mathf.Abs(side) > (curve.RoadWidth[i] + curve.MedianWidth[i]) * 0.5f ||
                Mathf.Abs(offset.y) > BuiltConnection.InteriorHeight || i == 0 && along < 0f || i == curve.Count - 1 && along > 0f)
                continue;
            found.Add(p);
            r.enabled = false;
            b.OnTeardown.Add(() => { if (r != null) r.enabled = true; });
        }
        return found.Count == 0 ? 0 : InstancedObjects.Hide(found, b, what);
    }

    /// <summary>Quads across the route between two offsets from its middle, one row per sample, in world space.</summary>
    private sealed class Strips
    {
        private readonly List<Vector3> _v = new();
        private readonly List<Vector2> _uv = new();
        private readonly List<int>[] _subs;
        private Vector3 _normal = Vector3.up;

        public Strips(int submeshes) => _subs = Enumerable.Range(0, submeshes).Select(_ => new List<int>()).ToArray();

        /// <summary>A texture covers tiling metres either way; a downward strip faces the road below it.</summary>
        public void Add(int sub, RouteCurve curve, int first, int last, Func<int, (float Left, float Right)> across, float lift, float tiling, bool down)
        {
            _normal = down ? Vector3.down : Vector3.up;
            for (var i = first; i <= last; i++)
            {
                var (left, right) = across(i);
                var p = curve.Points[i] + Vector3.up * lift;
                var n = _v.Count;
                _v.Add(p + curve.Right(i) * left);
                _v.Add(p + curve.Right(i) * right);
                _uv.Add(new Vector2(left, curve.Distance[i]) / tiling);
                _uv.Add(new Vector2(right, curve.Distance[i]) / tiling);
                if (i == first)
                    continue;
                // Clockwise seen from above faces up: the last row's left, this row's left, this row's right.
                _subs[sub].AddRange(down ? new[] { n - 2, n + 1, n, n - 2, n - 1, n + 1 } : new[] { n - 2, n, n + 1, n - 2, n + 1, n - 1 });
            }
        }

        public GameObject Build(BuiltExpansion b, string name, Material[] materials, int layer)
        {
            var mesh = b.Own(new Mesh { name = name });
            if (_v.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = _v.ToArray();
            mesh.normals = Enumerable.Repeat(_normal, _v.Count).ToArray();
            mesh.uv = _uv.ToArray();
            mesh.subMeshCount = _subs.Length;
            for (var s = 0; s < _subs.Length; s++)
                mesh.SetTriangles(_subs[s].ToArray(), s, false);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            var go = new GameObject(name) { layer = layer };
            // The vertices are in world space, so the object keeps the world's origin below the expansion root.
            go.transform.SetParent(b.Root.transform, true);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return go;
        }
    }
}
