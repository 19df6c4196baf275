#nullable disable

using UnityEngine;
using UnityEngine.AI;

namespace MapExpansions.World;

/// <summary>
/// A NavMesh obstacle around whatever an addition puts on the ground, so an
/// NPC walks around it instead of through it. The box is made of the bounds
/// of the copy's colliders, or of its renderers where it has no colliders.
/// </summary>
internal static class Obstacles
{
    /// <summary>
    /// Minimum world height, in metres, for a copy to get an obstacle. It is compared against the
    /// local box height times the copy's lossy Y scale.
    /// </summary>
    private const float MinHeight = 0.25f;

    /// <summary>
    /// Whether a copy is wanted an obstacle: explicitly wanted or skipped, or
    /// by default when it puts something onto the ground - an added copy or
    /// one with its own model or prefab. Copies of things already standing in
    /// the expansion - a wall recess, a flag - carry neither and default to
    /// none.
    /// </summary>
    internal static bool Wanted(CopyDefinition d) =>
        d.Obstacle ?? (d.Added || !string.IsNullOrEmpty(d.Model) || !string.IsNullOrEmpty(d.Prefab));

    /// <summary>
    /// Gives a copy the obstacle it is wanted or takes back the one it has.
    /// </summary>
    internal static bool Apply(MainCopies.Built built, string what)
    {
        // A copy that is not standing yet gets no obstacle now and returns false.
        var handle = built.Handle;

        if (handle == null)
        {
            Core.Log.Msg($"obstacles: {what} has nothing in the world yet; its obstacle follows when it stands");
            return false;
        }

        // Remove always returns false, so the result is true only when an obstacle was fitted.
        return Wanted(built.Def)
            ? Fit(handle.gameObject, what)
            : Remove(handle.gameObject, what);
    }

    /// <summary>
    /// Carves an obstacle box around the copy and its children, or leaves none
    /// when there is no geometry to speak of or it is too low to stand in the
    /// way. The box is the bounds of the colliders or renderers in the copy's
    /// own coordinates, so it wraps what is visible rather than the object's pivot.
    /// </summary>
    internal static bool Fit(GameObject go, string what)
    {
        if (!LocalBounds(go.transform, out var box, out var from))
        {
            Core.Log.Warning($"obstacles: {what} has neither collider nor renderer; NPCs walk through it");
            return Remove(go, what);
        }

        // The box is in local units, so it is scaled to world height first. A 0.5 box at Y scale
        // 0.4 is 0.2 m high, which is below 0.25, so it gets no obstacle.
        if (box.size.y * go.transform.lossyScale.y < MinHeight)
        {
            Core.Log.Msg($"obstacles: {what} is {box.size.y * go.transform.lossyScale.y:0.00} m high and is walked over; no obstacle");
            return Remove(go, what);
        }

        var obstacle = go.GetComponent<NavMeshObstacle>();
        if (obstacle == null)
        {
            obstacle = go.AddComponent<NavMeshObstacle>();
        }

        obstacle.shape = NavMeshObstacleShape.Box;
        // NavMeshObstacle center and size are in the object's local space, which is the space
        // LocalBounds returns.
        obstacle.center = box.center;
        obstacle.size = box.size;
        // Carve, so the NavMesh itself is shaped around the item.
        obstacle.carving = true;
        // Carving waits until the obstacle stops moving, so the NavMesh is not recut every frame
        // while it is moved.
        obstacle.carveOnlyStationary = true;
        obstacle.enabled = true;
        Core.Log.Msg(
            $"obstacles: {what} carves a box of {Vector3.Scale(box.size, go.transform.lossyScale)} m around its {from} at {go.transform.TransformPoint(box.center)}");
        return true;
    }

    /// <summary>
    /// Removes the obstacle from the object, if it has one. Returns false either way.
    /// </summary>
    internal static bool Remove(GameObject go, string what)
    {
        var existing = go.GetComponent<NavMeshObstacle>();
        if (existing == null)
        {
            return false;
        }

        // Destroy is deferred to the end of the frame, so GetComponent in the same frame still
        // finds this component.
        UnityEngine.Object.Destroy(existing);
        Core.Log.Msg($"obstacles: {what} no longer carves the NavMesh");
        // This returns false even after removing, so Apply and Fit report true only for a fitted
        // obstacle.
        return false;
    }

    /// <summary>
    /// The box around whatever the copy puts on the ground, in its own coordinates:
    /// the colliders first, and only where none of them counts, the renderers.
    /// </summary>
    private static bool LocalBounds(Transform root, out Bounds box, out string from)
    {
        box = default;
        Bounds merged = new();
        // The first point seeds the bounds with zero size. Encapsulating into the default bounds
        // would also take in the local origin.
        bool any = false;

        void Add(Vector3 world)
        {
            var local = root.InverseTransformPoint(world);
            if (!any)
            {
                merged = new Bounds(local, Vector3.zero);
            }
            else
            {
                merged.Encapsulate(local);
            }

            any = true;
        }

        void Corners(Transform t, Bounds local)
        {
            var c = local.center;
            var e = local.extents;
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on X, Y and Z; i = 5 gives (+x, -y, +z). Each
                // corner goes through the child's transform, so rotated children still widen the
                // root-aligned box correctly.
                Add(t.TransformPoint(c + new Vector3(
                    (i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y,
                    (i & 4) == 0 ? -e.z : e.z)));
            }
        }

        void WorldCorners(Bounds world)
        {
            var c = world.center;
            var e = world.extents;
            for (var i = 0; i < 8; i++)
            {
                // These bounds are already axis-aligned in world space. Only their corners are
                // brought into root space.
                Add(c + new Vector3(
                    (i & 1) == 0 ? -e.x : e.x,
                    (i & 2) == 0 ? -e.y : e.y,
                    (i & 4) == 0 ? -e.z : e.z));
            }
        }

        // Box and mesh colliders describe what is solid; a terrain span is the
        // ground or a cliff the player climbs, and a trigger is not an obstacle.
        from = "colliders";
        foreach (var collider in root.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || collider.isTrigger || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                collider.TryCast<TerrainCollider>() != null)
            {
                continue;
            }

            var boxCollider = collider.TryCast<BoxCollider>();
            // A mesh collider is only looked up when the collider is not a box.
            var mesh = boxCollider == null ? collider.TryCast<MeshCollider>() : null;
            if (boxCollider != null)
            {
                Corners(collider.transform, new Bounds(boxCollider.center, boxCollider.size));
            }
            else if (mesh != null && mesh.sharedMesh != null)
            {
                Corners(collider.transform, mesh.sharedMesh.bounds);
            }
            else
            {
                // Capsules and the rest: the world bounds are axis-aligned but
                // over the collider itself, not over a loose visual model.
                WorldCorners(collider.bounds);
            }
        }

        // Renderers count only when no collider contributed, so a loose visual never widens a box
        // made from colliders.
        if (!any)
        {
            from = "renderers";
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // A statically batched renderer's filter holds the combined
                // batch mesh, so its world bounds are used instead.
                var filter = renderer.isPartOfStaticBatch ? null : renderer.GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null)
                {
                    Corners(renderer.transform, filter.sharedMesh.bounds);
                }
                else
                {
                    WorldCorners(renderer.bounds);
                }
            }
        }

        box = merged;
        // When false, box stays default and must not be used.
        return any;
    }
}
