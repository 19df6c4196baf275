/*
 * Removes the volume of a set of oriented boxes from triangles and builds the remainder into a new
 * renderer beside a source renderer. Callers construct a patch with the boxes and a submesh count,
 * feed each source triangle through Add, then call Build once. Add clips each triangle against
 * every box face in turn: the parts outside a face are kept, and the part inside goes on to the
 * next face. Whatever is still inside after all six faces lies in the box and is dropped.
 * Surviving polygons are fanned into triangles with unshared vertices. Build turns these into a
 * mesh and adds the renderer to the source's LOD levels, with a teardown step that takes it out
 * again.
 */
using System.Collections.Generic;
using MapExpansions.Connections;
using MapExpansions.Lifecycle;
using UnityEngine;
using UnityEngine.Rendering;

namespace MapExpansions.World;

/// <summary>Cuts triangles against convex boxes.</summary>
internal sealed class MeshPatch
{
    /// <summary>One vertex with everything a patch keeps of it.</summary>
    internal struct V
    {
        /// <summary>
        /// Position, normal, first UV, second UV and colour, all carried through clipping so that
        /// new vertices are interpolated like the originals.
        /// </summary>
        public Vector3 P, N;
        public Vector2 U, L;
        public Color C;
        public V(Vector3 p, Vector3 n, Vector2 u, Vector2 l, Color c) { P = p; N = n; U = u; L = l; C = c; }
        /// <summary>
        /// The interpolated normal is renormalized, because a lerp between two unit vectors is
        /// shorter than unit length.
        /// </summary>
        public static V Lerp(V a, V b, float t) => new(Vector3.Lerp(a.P, b.P, t), Vector3.Lerp(a.N, b.N, t).normalized,
            Vector2.Lerp(a.U, b.U, t), Vector2.Lerp(a.L, b.L, t), Color.Lerp(a.C, b.C, t));
    }

    private readonly IReadOnlyList<OrientedBox> _boxes;
    private readonly List<Vector3> _pos = new(), _nrm = new();
    private readonly List<Vector2> _uv = new(), _uv2 = new();
    private readonly List<Color> _col = new();
    private readonly List<List<int>> _subs = new();
    /// <summary>
    /// Emit stops at this many triangles, which is 180000 vertices because no vertex is shared.
    /// </summary>
    private const int MaxPieces = 60000;
    public int Submeshes => _subs.Count;                      // one to a material
    public IReadOnlyList<Vector3> Positions => _pos;
    public IReadOnlyList<int> Indices(int sub) => _subs[sub]; // for tests
    /// <summary>
    /// Counts calls to Add, including triangles that end up fully removed.
    /// </summary>
    public int Cut { get; private set; }    // triangles met
    public int Pieces { get; private set; } // triangles left
    public bool Capped { get; private set; }
    /// <summary>
    /// Add squares this value before comparing it, so a piece is skipped when its cross-product
    /// length is below 1e-6, meaning an area under 5e-7.
    /// </summary>
    private const float MinArea2 = 1e-6f;

    public MeshPatch(IReadOnlyList<OrientedBox> boxes, int submeshes)
    {
        _boxes = boxes;
        // Every submesh list exists from the start, so Emit can index any sub below submeshes.
        for (int i = 0; i < submeshes; i++) _subs.Add(new List<int>());
    }

    /// <summary>Cuts the boxes out of a triangle and keeps what is left in submesh sub.</summary>
    public void Add(int sub, V a, V b, V c)
    {
        Cut++;
        // Starts with the whole triangle as the only piece; each box can turn one piece into
        // several.
        var pieces = new List<List<V>> { new() { a, b, c } };
        foreach (var box in _boxes)
        {
            var keep = new List<List<V>>();
            foreach (var poly in pieces)
            {
                // A piece that misses the box goes through untouched and is not split.
                if (!Hits(poly, box)) { keep.Add(poly); continue; }
                var rest = poly;
                foreach (var (normal, d) in Faces(box))
                {
                    Split(rest, normal, d, out var outside, out var inside);
                    // Each slice outside one face is disjoint from the later slices, because only
                    // the inside remainder is cut further.
                    if (outside.Count >= 3) keep.Add(outside);
                    rest = inside;
                    // Once the remainder is degenerate nothing is left inside the box, so the
                    // remaining faces are skipped.
                    if (rest.Count < 3) break;
                }
            }
            pieces = keep;
            // Every piece was inside some box, so the triangle is removed completely and nothing
            // is emitted.
            if (pieces.Count == 0) return;
        }
        foreach (var poly in pieces)
            for (int k = 1; k + 1 < poly.Count; k++)
            {
                // Once the cap is reached, the rest of this triangle and any later ones are not
                // emitted, and Capped records that.
                if (Pieces >= MaxPieces) { Capped = true; return; }
                if (Vector3.Cross(poly[k].P - poly[0].P, poly[k + 1].P - poly[0].P).sqrMagnitude < MinArea2 * MinArea2)
                    continue; // a split can leave slivers Unity refuses to index; nothing is lost
                Emit(sub, poly[0], poly[k], poly[k + 1]);
            }

    }
    // Whether any triangle of the polygon's fan touches the box.
    private static bool Hits(List<V> poly, OrientedBox box)
    {
        for (int k = 1; k + 1 < poly.Count; k++)
            if (box.Intersects(poly[0].P, poly[k].P, poly[k + 1].P)) return true;
        return false;
    }

    /// <summary>
    /// Yields the six face planes as (outward normal, offset), where a point p is outside a face
    /// when Dot(normal, p) &gt; offset. For example, an x axis with centre x=2 and half 1 gives
    /// (right, 3) and (-right, -1), which are the planes x=3 and x=1.
    /// </summary>
    private static IEnumerable<(Vector3, float)> Faces(OrientedBox box)
    {
        var axes = new[] { box.Rotation * Vector3.right, box.Rotation * Vector3.up, box.Rotation * Vector3.forward };
        var half = new[] { box.Half.x, box.Half.y, box.Half.z };
        for (int i = 0; i < 3; i++)
        {
            float c = Vector3.Dot(axes[i], box.Center);
            yield return (axes[i], c + half[i]);
            yield return (-axes[i], -c + half[i]);
        }
    }

    /// <summary>
    /// Clips one polygon against one plane, keeping vertex order in both halves. A vertex on the
    /// plane goes to both lists, and an edge that crosses the plane adds the same interpolated
    /// vertex to both.
    /// </summary>
    private static void Split(List<V> poly, Vector3 normal, float d,
        out List<V> outside, out List<V> inside)
    {
        outside = new List<V>(poly.Count + 1);
        inside = new List<V>(poly.Count + 1);
        for (int k = 0; k < poly.Count; k++)
        {
            V a = poly[k], b = poly[(k + 1) % poly.Count];
            float da = Vector3.Dot(normal, a.P) - d, db = Vector3.Dot(normal, b.P) - d;
            if (da >= 0) outside.Add(a);
            if (da <= 0) inside.Add(a);
            if ((da > 0 && db < 0) || (da < 0 && db > 0))
            {
                // t is the fraction of the way from a to b where the edge meets the plane; for
                // example, da=1 and db=-3 give t=0.25.
                V m = V.Lerp(a, b, da / (da - db));
                outside.Add(m); inside.Add(m);
            }
        }
    }

    private void Emit(int sub, V a, V b, V c)
    {
        var list = _subs[sub];
        // Each triangle gets three new vertices, and the index list just points at them in order.
        foreach (var v in new[] { a, b, c })
        {
            list.Add(_pos.Count); _pos.Add(v.P); _nrm.Add(v.N); _uv.Add(v.U); _uv2.Add(v.L); _col.Add(v.C);
        }
        Pieces++;
    }

    /// <summary>Whether the vertex colours are written to the mesh.
    /// Tangents are derived, never copied.</summary>
    public bool HasColors { get; set; }

    /// <summary>Whether the second UV set is written to the mesh.</summary>
    public bool HasUv2 { get; set; }

    public MeshRenderer Build(MeshRenderer source, Material[] materials, BuiltExpansion owner, string name,
        Transform parent = null)
    {
        // With nothing left, no mesh or object is made and the caller gets null.
        if (Pieces == 0) return null;
        var mesh = owner.Own(new Mesh { name = name });
        // The 16-bit index format cannot address more than 65535 vertices.
        if (_pos.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = _pos.ToArray();
        mesh.normals = _nrm.ToArray();
        mesh.uv = _uv.ToArray();
        if (HasUv2) mesh.uv2 = _uv2.ToArray();
        if (HasColors) mesh.colors = _col.ToArray();
        mesh.subMeshCount = _subs.Count;
        for (int i = 0; i < _subs.Count; i++)
        {
            var tris = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(_subs[i].Count);
            for (int k = 0; k < _subs[i].Count; k++) tris[k] = _subs[i][k];
            // Bounds are not calculated for each submesh; they are recalculated once below.
            mesh.SetTriangles(tris, i, false);
        }
        mesh.RecalculateBounds();
        // Tangents are rebuilt from the positions, normals and UVs set above.
        mesh.RecalculateTangents();

        var go = new GameObject(name) { layer = source.gameObject.layer };
        // World position rides in the verts and must still be right after the
        // batch lease has restored the source.
        go.transform.SetParent(parent ?? owner.Root.transform, true);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(materials);
        mr.shadowCastingMode = source.shadowCastingMode;
        mr.receiveShadows = source.receiveShadows;
        mr.renderingLayerMask = source.renderingLayerMask;
        mr.lightProbeUsage = source.lightProbeUsage;
        // The patch does not take over the source's lightmap index, so a source with an index in
        // this range is only reported.
        if (source.lightmapIndex >= 0 && source.lightmapIndex < 65534)
            Core.Log.Warning($"carve: '{MeshCarver.Path(source.transform)}' is lightmapped (map {source.lightmapIndex}); its patch is lit without the map");
        JoinLod(source, mr, owner);
        SeparateViews.NoteMade(owner, source, mr);
        return mr;
    }

    /// <summary>
    /// Adds made to every LOD level of the nearest parent LODGroup that lists source, matching
    /// renderers by native pointer. It returns the number of levels changed, or 0 when there is no
    /// group or source is in none of its levels.
    /// </summary>
    internal static int JoinLod(MeshRenderer source, MeshRenderer made, BuiltExpansion owner,
        List<System.Action> undo = null)
    {
        var group = source.GetComponentInParent<LODGroup>();
        if (group == null) return 0;
        var lods = group.GetLODs();
        int joined = 0;
        for (int i = 0; i < lods.Length; i++)
        {
            var level = lods[i].renderers;
            if (level == null) continue;
            bool here = false;
            for (int k = 0; k < level.Length; k++)
                if (level[k] != null && level[k].Pointer == source.Pointer) here = true;
            if (!here) continue;
            var extended = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer>(level.Length + 1);
            for (int k = 0; k < level.Length; k++) extended[k] = level[k];
            extended[level.Length] = made;
            // LOD is a struct, so the changed copy has to be written back into the array before
            // SetLODs.
            var one = lods[i];
            one.renderers = extended;
            lods[i] = one;
            joined++;
        }
        if (joined == 0)
        {
            Core.Log.Warning($"carve: '{MeshCarver.Path(source.transform)}' is under the LOD group '{group.name}' but in none of its levels; " +
                $"'{made.name}' is drawn at every distance");
            return 0;
        }
        group.SetLODs(lods);
        // Write-only list: read it back.
        var ptr = made.Pointer;
        int seen = 0;
        foreach (var lod in group.GetLODs())
            if (lod.renderers != null)
                foreach (var r in lod.renderers)
                    if (r != null && r.Pointer == ptr) seen++;
        // A mismatch is only logged; the removal step is registered either way.
        if (seen != joined)
            Core.Log.Warning($"carve: '{made.name}' should be in {joined} LOD levels of '{group.name}' but the group holds it in {seen}; " +
                "it may be drawn at the wrong distances");
        (undo ?? owner.OnTeardown).Add(Restore);
        // Reads the group's current levels and removes the made renderer from each level that
        // holds it, leaving other changes to the group alone.
        void Restore()
        {
            var again = group.GetLODs();
            for (int i = 0; i < again.Length; i++)
            {
                var level = again[i].renderers;
                if (level == null) continue;
                bool there = false;
                for (int k = 0; k < level.Length; k++)
                    if (level[k] != null && level[k].Pointer == ptr) there = true;
                if (!there) continue;
                var kept = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer>(level.Length - 1);
                int j = 0;
                for (int k = 0; k < level.Length; k++) if (level[k] != null && level[k].Pointer != ptr) kept[j++] = level[k];
                var one = again[i];
                one.renderers = kept;
                again[i] = one;
            }
            group.SetLODs(again);
        }
        return joined;
    }
}
