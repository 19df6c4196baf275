using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace MapExpansions.World;

/// <summary>
/// Carves a statically batched renderer's part out of the scene's combined batch mesh into a mesh of
/// its own, in the renderer's own space.
/// </summary>
internal static class MeshCarver
{
    /// <summary>
    /// The selected submeshes of a batched renderer (from its first submesh, one per material) as a new
    /// mesh with only the vertices they use, one submesh per material slot in the same order. Batched
    /// vertices lie in the batch root's space, or in world space without a root; the new mesh is in the
    /// renderer's local space, so a child at local identity draws it where the renderer drew its part.
    /// Null when nothing can be taken: no readable mesh, or a submesh range outside it.
    /// </summary>
    internal static Mesh Carve(MeshRenderer source, string name)
    {
        var batch = source.GetComponent<MeshFilter>()?.sharedMesh;
        int first = source.subMeshStartIndex, count = source.sharedMaterials.Length;
        if (batch == null || !batch.isReadable || count == 0 || first < 0 || first + count > batch.subMeshCount)
            return null;
        var root = source.staticBatchRootTransform;
        var toLocal = source.transform.worldToLocalMatrix * (root != null ? root.localToWorldMatrix : Matrix4x4.identity);
        // Normals go through the inverse transpose, so they stay upright under a non-uniform scale.
        var toLocalNormal = toLocal.inverse.transpose;
        // Each used batch vertex gets the next index of the new mesh, in the order the triangles meet it.
        var map = new Dictionary<int, int>();
        var used = new List<int>();
        var subs = new List<int[]>();
        for (var s = 0; s < count; s++)
        {
            int[] tris = batch.GetTriangles(first + s);
            for (var k = 0; k < tris.Length; k++)
            {
                if (!map.TryGetValue(tris[k], out var v))
                {
                    map[tris[k]] = v = used.Count;
                    used.Add(tris[k]);
                }
                tris[k] = v;
            }
            subs.Add(tris);
        }
        if (used.Count == 0)
            return null;
        Vector3[] pos = batch.vertices, nrm = batch.normals;
        Vector4[] tan = batch.tangents;
        Vector2[] uv = batch.uv, uv2 = batch.uv2;
        Color[] col = batch.colors;
        var mesh = new Mesh { name = name };
        if (used.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = used.Select(i => toLocal.MultiplyPoint3x4(pos[i])).ToArray();
        // A channel the batch does not carry (an empty array) is left out.
        if (nrm.Length == pos.Length) mesh.normals = used.Select(i => toLocalNormal.MultiplyVector(nrm[i]).normalized).ToArray();
        if (tan.Length == pos.Length)
            mesh.tangents = used.Select(i =>
            {
                var t = toLocal.MultiplyVector(tan[i]).normalized;
                return new Vector4(t.x, t.y, t.z, tan[i].w);
            }).ToArray();
        if (uv.Length == pos.Length) mesh.uv = used.Select(i => uv[i]).ToArray();
        if (uv2.Length == pos.Length) mesh.uv2 = used.Select(i => uv2[i]).ToArray();
        if (col.Length == pos.Length) mesh.colors = used.Select(i => col[i]).ToArray();
        mesh.subMeshCount = subs.Count;
        for (var s = 0; s < subs.Count; s++)
            mesh.SetTriangles(subs[s], s, false);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>The names from the scene root down to <paramref name="t"/>, joined by '/', for messages.</summary>
    internal static string Path(Transform t)
    {
        var path = t.name;
        for (var p = t.parent; p != null; p = p.parent)
            path = p.name + "/" + path;
        return path;
    }
}
