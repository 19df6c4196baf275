using System;
using System.Collections.Generic;
using MapExpansions.Connections;
using MapExpansions.Lifecycle;
using UnityEngine;

namespace MapExpansions.World;

internal static class StateCuts
{
    private static readonly HashSet<nint> RenderersInUse = [];
    /// <summary>
    /// Keyed by native pointer. CollidersInUse holds every box a lease recorded, and CutOff holds
    /// only those that were enabled when cut, so HoldsOff is true just for boxes this class
    /// switched off.
    /// </summary>
    private static readonly HashSet<nint> CollidersInUse = [];
    private static readonly HashSet<nint> CutOff = [];

    internal static bool HoldsOff(nint collider) => CutOff.Contains(collider);
    internal static bool HoldsRendererOff(nint renderer) => RenderersInUse.Contains(renderer);
    // Collider parents can carry scale, and a parented slab would multiply it in.
    private static GameObject IndependentFrame(BuiltExpansion owner, Transform source, string name)
    {
        var frame = new GameObject(name) { layer = source.gameObject.layer };
        frame.transform.SetParent(owner.Root.transform, false);
        frame.transform.SetPositionAndRotation(source.position, source.rotation);
        frame.transform.localScale = source.lossyScale;
        return frame;
    }

    private static bool Overlap(BoxCollider source, Bounds area, out Vector3 lo, out Vector3 hi)
    {
        var local = source.transform;
        // The area's eight world corners go into the box's local space, and their bounding box is
        // clipped to the box's own extents. Example: a box centred at the origin with size
        // (4,2,4), against an area spanning local x 1 to 3, gives lo.x 1 and hi.x 2.
        var corners = new Vector3[8];
        for (int mask = 0; mask < 8; mask++)
        {
            corners[mask] = local.InverseTransformPoint(new Vector3(
                (mask & 1) == 0 ? area.min.x : area.max.x,
                (mask & 2) == 0 ? area.min.y : area.max.y,
                (mask & 4) == 0 ? area.min.z : area.max.z));
        }

        var cardinal = new Bounds(corners[0], Vector3.zero);
        for (int i = 1; i < 8; i++) cardinal.Encapsulate(corners[i]);

        var a = source.center - source.size * 0.5f;
        var b = source.center + source.size * 0.5f;
        lo = Vector3.Max(a, cardinal.min);
        hi = Vector3.Min(b, cardinal.max);
        // Every axis needs more than 1e-4 of overlap, so a box that only touches the area counts
        // as outside.
        return hi.x - lo.x > 1e-4f && hi.y - lo.y > 1e-4f && hi.z - lo.z > 1e-4f;
    }

    // False when the box does not reach the cut area.
    private static bool SubtractBox(BoxCollider source, Bounds area, Lease lease)
    {
        var t = source.transform;

        void Slab(Vector3 a, Vector3 z)
        {
            var size = z - a;
            if (size.x <= 1e-4f || size.y <= 1e-4f || size.z <= 1e-4f) return;
            // The child collider: its scale may not touch the slab's sizes.
            var go = IndependentFrame(lease.Owner, t, "MapExpansions state cut slab");
            // Listed in the lease before the collider is set up, so disposal destroys the slab
            // even if a later step throws.
            lease.Objects.Add(go);
            var nc = go.AddComponent<BoxCollider>();
            // Example: a=(0,0,0) and z=(2,1,4) give centre (1,0.5,2) and size (2,1,4) in the box's
            // local units.
            nc.center = (a + z) * 0.5f;
            nc.size = size;
            nc.sharedMaterial = source.sharedMaterial;
            nc.contactOffset = source.contactOffset;
        }

        var min = source.center - source.size * 0.5f;
        var max = source.center + source.size * 0.5f;
        // The overlap test runs before the rotation check, so a rotated box away from the area is
        // left alone instead of throwing.
        if (!Overlap(source, area, out var lo, out var hi))
            return false;
        // Slabs are cut along the box's local axes, which only line up with the
        // area's world axes when the box is cardinally rotated.
        foreach (var axis in new[] { t.right, t.up, t.forward })
        {
            // Each axis is a unit vector, so a largest component near 1 means it lies along a
            // world axis. A 45° turn gives about 0.707 and throws.
            var m = Mathf.Max(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
            if (m < 1 - 1e-4f)
                throw new System.InvalidOperationException(
                    $"state cut box '{MeshCarver.Path(t)}' is not cardinally rotated and lies in the cut area");
        }

        // Removal restores main-world collider state. Recording a box that does
        // not overlap the area would make disposal undo an object this pack never
        // moved: the lease owns state changes, not neighbouring authored boxes.
        lease.Colliders.Add((source, source.enabled, null, false));
        CollidersInUse.Add(source.Pointer);
        if (source.enabled) StateCuts.CutOff.Add(source.Pointer);

        foreach (var box in BoxDifference.Subtract(
            new BoxDifference.Box(min.x, min.y, min.z, max.x, max.y, max.z),
            new BoxDifference.Box(lo.x, lo.y, lo.z, hi.x, hi.y, hi.z)))
        {
            Slab(new Vector3(box.MinX, box.MinY, box.MinZ),
                 new Vector3(box.MaxX, box.MaxY, box.MaxZ));
        }
        // Disabled only once its replacement slabs exist.
        source.enabled = false;
        return true;
    }

    /// <summary>
    /// Cuts the rule's area out of the main-world objects it selects: box colliders become slabs around
    /// the area and mesh colliders get a carved mesh; with Cut, renderers are drawn by a carved patch in
    /// their place. Triggers, colliders another lease holds and colliders off in vanilla (off and in no
    /// collider group) are left alone. Every collider taken goes into detachedKeepAlive, so its
    /// collider group cannot switch it back on. A throw hands back what was already cut.
    /// </summary>
    internal static Lease Apply(BuiltExpansion owner, SceneIndex index, ObjectRule rule, HashSet<nint> detachedKeepAlive)
    {
        var what = $"'{owner.Id}' cut '{rule.Key}'";
        var main = index?.Of(WorldSide.Main, owner) ?? throw new InvalidOperationException($"{what}: cutting needs a main-world index");
        var area = rule.Area;
        var boxes = new[] { new OrientedBox(area.center, Quaternion.identity, area.extents) };
        var grouped = ColliderKeepAlive.GroupMembers();
        var lease = new Lease { Owner = owner };
        int slabbed = 0, carved = 0, patched = 0;
        try
        {
            foreach (var collider in main.Colliders)
            {
                if (collider == null || collider.isTrigger || !collider.gameObject.activeInHierarchy || CollidersInUse.Contains(collider.Pointer) ||
                    (!collider.enabled && !grouped.Contains(collider.Pointer)) || !ObjectRules.Selected(collider.transform, rule)) continue;
                if (collider.TryCast<BoxCollider>() is { } box) { if (!SubtractBox(box, area, lease)) continue; slabbed++; }
                // A carved collider leaves its group below, so like the slabs it stands at any distance.
                else if (collider.TryCast<MeshCollider>() is { } mesh && mesh.sharedMesh != null) { var whole = mesh.sharedMesh; if (!CarveCollider(mesh, boxes, lease)) continue; carved++; mesh.enabled |= mesh.sharedMesh != whole; }
                else continue;
                detachedKeepAlive.Add(collider.Pointer);
            }
            if (rule.Effect == ObjectEffect.Cut)
                foreach (var renderer in main.Renderers)
                {
                    var source = renderer == null ? null : renderer.TryCast<MeshRenderer>();
                    if (source == null || !source.enabled || !source.gameObject.activeInHierarchy || RenderersInUse.Contains(source.Pointer) ||
                        !source.bounds.Intersects(area) || !ObjectRules.Selected(source.transform, rule)) continue;
                    if (Patch(source, boxes, lease)) patched++;
                }
        }
        catch
        {
            lease.Dispose();
            throw;
        }
        Core.Log.Msg($"state cut: {what} {rule.Effect} over {area.min}..{area.max}: {slabbed} boxes into slabs, {carved} mesh colliders carved, {patched} renderers patched");
        return lease;
    }

    /// <summary>
    /// Cuts the boxes out of every main-world collider and mesh renderer reaching into them, as a tunnel's interior is
    /// kept clear for as long as its expansion stands: box colliders become slabs around the boxes they reach into, mesh
    /// colliders get a carved mesh. The lease goes with the expansion's teardown. Triggers, pieces another lease holds and
    /// colliders off in vanilla are left alone. Returns the colliders now off: boxes made slabs and meshes left with nothing.
    /// </summary>
    internal static HashSet<nint> Hollow(BuiltExpansion owner, SceneIndex index, OrientedBox[] boxes, string what)
    {
        var main = index.Of(WorldSide.Main, owner);
        var grouped = ColliderKeepAlive.GroupMembers();
        var lease = new Lease { Owner = owner };
        owner.OnTeardown.Add(lease.Dispose);
        var off = new HashSet<nint>();
        int slabbed = 0, carved = 0, patched = 0;
        foreach (var collider in main.Colliders)
        {
            if (collider == null || collider.isTrigger || !collider.gameObject.activeInHierarchy || CollidersInUse.Contains(collider.Pointer) ||
                (!collider.enabled && !grouped.Contains(collider.Pointer)))
                continue;
            if (collider.TryCast<BoxCollider>() is { } box)
            {
                // Like a mesh's, a box's reach is taken from its own size; it is cut by what the boxes it reaches into span.
                var bt = box.transform;
                var extent = new OrientedBox(bt.TransformPoint(box.center), bt.rotation, Vector3.Scale(box.size * 0.5f, bt.lossyScale)).WorldBounds;
                var into = boxes.Where(x => x.Intersects(extent)).Select(x => x.WorldBounds).ToList();
                if (into.Count == 0)
                    continue;
                var area = into[0];
                foreach (var b in into) area.Encapsulate(b);
                if (SubtractBox(box, area, lease)) { slabbed++; off.Add(box.Pointer); }
                continue;
            }
            var mesh = collider.TryCast<MeshCollider>();
            if (mesh == null || mesh.sharedMesh == null)
                continue;
            // A collider switched off by its group's distance has no bounds, so its mesh's are taken into the world.
            var t = mesh.transform;
            var reach = new OrientedBox(t.TransformPoint(mesh.sharedMesh.bounds.center), t.rotation, Vector3.Scale(mesh.sharedMesh.bounds.extents, t.lossyScale)).WorldBounds;
            var whole = mesh.sharedMesh;
            if (!boxes.Any(box => box.Intersects(reach)) || !CarveCollider(mesh, boxes, lease))
                continue;
            carved++;
            // A carved collider takes a mesh of its own; one left with nothing keeps the whole mesh and is off.
            if (mesh.sharedMesh == whole) off.Add(mesh.Pointer);
        }
        foreach (var renderer in main.Renderers)
        {
            var source = renderer == null ? null : renderer.TryCast<MeshRenderer>();
            if (source != null && source.enabled && source.gameObject.activeInHierarchy && !RenderersInUse.Contains(source.Pointer) &&
                boxes.Any(box => box.Intersects(source.bounds)) && Patch(source, boxes, lease)) patched++;
        }
        Core.Log.Msg($"tunnel: {what} interior of {boxes.Length} boxes cut out of the main world: {slabbed} boxes into slabs, {carved} mesh colliders carved ({off.Count - slabbed} left with nothing), {patched} renderers patched");
        return off;
    }

    // The triangles of a mesh's first submeshes in world space, less the boxes; touched counts those reaching into them.
    private static MeshPatch Carve(Mesh mesh, Transform t, OrientedBox[] boxes, int submeshes, out int touched)
    {
        var patch = new MeshPatch(boxes, submeshes);
        var v = mesh.vertices; var n = mesh.normals; var uv = mesh.uv; var uv2 = mesh.uv2; var colors = mesh.colors;
        patch.HasUv2 = uv2.Length == v.Length; patch.HasColors = colors.Length == v.Length;
        var world = new MeshPatch.V[v.Length];
        for (int i = 0; i < v.Length; i++)
            world[i] = new MeshPatch.V(t.TransformPoint(v[i]), i < n.Length ? t.TransformDirection(n[i]) : Vector3.up,
                i < uv.Length ? uv[i] : Vector2.zero, patch.HasUv2 ? uv2[i] : Vector2.zero, patch.HasColors ? colors[i] : Color.white);
        touched = 0;
        for (int s = 0; s < submeshes; s++)
        {
            var tris = mesh.GetTriangles(s);
            for (int k = 0; k + 2 < tris.Length; k += 3)
            {
                MeshPatch.V a = world[tris[k]], b = world[tris[k + 1]], c = world[tris[k + 2]];
                foreach (var box in boxes) if (box.Intersects(a.P, b.P, c.P)) { touched++; break; }
                patch.Add(s, a, b, c);
            }
        }
        return patch;
    }

    // A carved patch drawn in the renderer's place, which is switched off; false when the area misses its triangles.
    private static bool Patch(MeshRenderer source, OrientedBox[] boxes, Lease lease)
    {
        var name = "MapExpansions state cut " + source.name;
        // A batched renderer draws from the scene's combined mesh, so its own part is taken out first.
        var batched = source.isPartOfStaticBatch;
        var mesh = batched ? MeshCarver.Carve(source, name) : source.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null) return false;
        try
        {
            var materials = source.sharedMaterials;
            var used = new Material[Math.Min(materials.Length, mesh.subMeshCount)];
            for (int i = 0; i < used.Length; i++) used[i] = materials[i];
            var patch = Carve(mesh, source.transform, boxes, used.Length, out var touched);
            if (touched == 0) return false;
            if (patch.Capped) Core.Log.Warning($"state cut: '{MeshCarver.Path(source.transform)}' has more triangles than a patch keeps; part of it is not drawn");
            var teardown = lease.Owner.OnTeardown;
            var before = teardown.Count;
            var made = patch.Build(source, used, lease.Owner, name);
            if (made != null)
            {
                lease.Objects.Add(made.gameObject);
                lease.Assets.Add(made.GetComponent<MeshFilter>().sharedMesh);
                // Build files the LOD-group undo with the expansion's teardown; it goes with the cut instead.
                lease.Undo.AddRange(teardown.Skip(before));
                teardown.RemoveRange(before, teardown.Count - before);
            }
            lease.Renderers.Add((source, source.enabled));
            RenderersInUse.Add(source.Pointer);
            source.enabled = false;
            return true;
        }
        finally
        {
            if (batched) UnityEngine.Object.Destroy(mesh);
        }
    }

    // The collider's mesh with the area carved out, in its own space; a collider left with nothing is switched off.
    private static bool CarveCollider(MeshCollider source, OrientedBox[] boxes, Lease lease)
    {
        var t = source.transform;
        var patch = Carve(source.sharedMesh, t, boxes, source.sharedMesh.subMeshCount, out var touched);
        if (touched == 0) return false;
        lease.Colliders.Add((source, source.enabled, source.sharedMesh, source.convex));
        CollidersInUse.Add(source.Pointer);
        if (patch.Pieces == 0)
        {
            if (source.enabled) CutOff.Add(source.Pointer);
            source.enabled = false;
            return true;
        }
        var mesh = lease.Owner.Own(new Mesh { name = "MapExpansions state cut " + source.name });
        lease.Assets.Add(mesh);
        if (patch.Positions.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = patch.Positions.Select(p => t.InverseTransformPoint(p)).ToArray();
        mesh.SetTriangles(Enumerable.Range(0, patch.Submeshes).SelectMany(s => patch.Indices(s)).ToArray(), 0, false);
        mesh.RecalculateBounds();
        // A carved mesh is open, so it cannot stay convex.
        source.convex = false;
        source.sharedMesh = mesh;
        return true;
    }

    // Clears the indexes without restoring any objects.
    internal static void Reset()
    {
        RenderersInUse.Clear();
        CollidersInUse.Clear();
        CutOff.Clear();
    }

    internal sealed class Lease : IDisposable
    {
        internal readonly List<(Renderer Renderer, bool WasEnabled)> Renderers = [];
        internal readonly List<(Collider Collider, bool WasEnabled, Mesh SharedMesh, bool Convex)> Colliders = [];
        internal readonly List<GameObject> Objects = [];
        internal readonly List<UnityEngine.Object> Assets = [];
        internal readonly List<Action> Undo = [];

        internal BuiltExpansion Owner;
        internal string Signature;

        public void Dispose()
        {
            foreach (var undo in Undo)
            {
                // Each undo runs on its own, so one failure does not stop the rest.
                try { undo(); }
                catch (Exception e) { Core.Log.Warning("state cut: taking a replacement out of its LOD group failed: " + e.Message); }
            }
            Undo.Clear();

            foreach (var go in Objects)
                if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
            Objects.Clear();
            foreach (var (renderer, wasEnabled) in Renderers)
                // A destroyed renderer's pointer goes too, so no later component at that address reads as held.
                if (renderer is not null) { RenderersInUse.Remove(renderer.Pointer); if (renderer != null) renderer.enabled = wasEnabled; }
            Renderers.Clear();
            foreach (var (collider, wasEnabled, sharedMesh, convex) in Colliders)
            {
                if (collider is null) continue;
                // The pointer outlives the UnityEngine handle: a leftover pointer
                // lets a new collider read as disabled, or Unity may hand that
                // address to another component. It goes even for a destroyed collider.
                CollidersInUse.Remove(collider.Pointer); CutOff.Remove(collider.Pointer);
                if (collider == null) continue;
                if (collider.TryCast<MeshCollider>() is { } mc) { mc.sharedMesh = sharedMesh; mc.convex = convex; }
                collider.enabled = wasEnabled;
            }
            Colliders.Clear();
            foreach (var asset in Assets)
                if (asset != null) { Owner.Owned.Remove(asset); UnityEngine.Object.Destroy(asset); }
            Assets.Clear();
            // Pushes transform changes to the physics engine so queries later in the same frame
            // see the restored state.
            Physics.SyncTransforms();
        }
    }
}
