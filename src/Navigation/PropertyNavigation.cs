using MapExpansions.Source;
using UnityEngine;
using UnityEngine.AI;

namespace MapExpansions.Navigation;

/// <summary>
/// NPC navigation for a world state's volume: baked at runtime from the expansion's own geometry and
/// the floor boxes the state names, and joined to the surrounding NavMesh by a seam at each doorway
/// probe. The bake stands until its StateBake is disposed.
/// </summary>
internal static class PropertyNavigation
{
    /// <summary>A seam runs this far to either side of its probe, across the nearest side of the volume.</summary>
    private const float SeamReach = 1f;
    private const float SeamWidth = 1f;

    internal sealed class StateBake : IDisposable
    {
        internal string Owner;
        internal readonly List<NavMeshDataInstance> Instances = [];
        internal readonly List<NavMeshData> Data = [];
        internal readonly List<NavLinks.Lease> Seams = [];

        public void Dispose()
        {
            // Seams first, so no link is left pointing at a mesh that is gone.
            foreach (var seam in Seams) seam.Dispose();
            foreach (var instance in Instances) instance.Remove();
            foreach (var data in Data) if (data != null) UnityEngine.Object.Destroy(data);
            if (Instances.Count + Seams.Count > 0)
                Core.Log.Msg($"navigation: '{Owner}' removed {Instances.Count} baked meshes and {Seams.Count} doorway seams");
            Seams.Clear(); Instances.Clear(); Data.Clear();
        }
    }

    /// <summary>
    /// Bakes the volume for the named agent types (the default one when none is named) and adds the
    /// seams. Throws on any failure, with what was already added taken back.
    /// </summary>
    internal static StateBake BakeState(string owner, Bounds walkable, List<Vector3> probes, Transform root,
        List<string> agents, List<Bounds> existingFloor)
    {
        var bake = new StateBake { Owner = owner };
        try
        {
            var ids = AgentTypes(agents);
            var sources = new Il2CppSystem.Collections.Generic.List<NavMeshBuildSource>();
            // The expansion's own solids; main-world floor in the volume comes from the floor boxes.
            NavMeshBuilder.CollectSources(root, ~0, NavMeshCollectGeometry.PhysicsColliders, 0, new Il2CppSystem.Collections.Generic.List<NavMeshBuildMarkup>(), sources);
            foreach (var floor in existingFloor)
                sources.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Box, size = floor.size, area = 0,
                    transform = Matrix4x4.TRS(floor.center, Quaternion.identity, Vector3.one)
                });
            foreach (var id in ids)
            {
                var data = NavMeshBuilder.BuildNavMeshData(NavMesh.GetSettingsByID(id), sources, walkable, Vector3.zero, Quaternion.identity)
                    ?? throw new InvalidOperationException($"navigation: '{owner}' bake failed for agent {NavMesh.GetSettingsNameFromID(id)}");
                bake.Data.Add(data);
                var instance = NavMesh.AddNavMeshData(data);
                if (!instance.valid)
                    throw new InvalidOperationException($"navigation: '{owner}' baked mesh for agent {NavMesh.GetSettingsNameFromID(id)} could not be added");
                bake.Instances.Add(instance);
            }
            foreach (var probe in probes)
            {
                var (a, b) = Seam(walkable, probe);
                bake.Seams.Add(NavLinks.AddOwned(a, b, SeamWidth, ids));
            }
            Core.Log.Msg($"navigation: '{owner}' baked {ids.Count} agent types over {walkable.size} from {sources.Count} sources, {bake.Seams.Count} doorway seams");
            return bake;
        }
        catch
        {
            bake.Dispose();
            throw;
        }
    }

    // The named agent types' ids; with no names, the first one set up (Unity's default agent type).
    private static List<int> AgentTypes(List<string> names)
    {
        var known = Enumerable.Range(0, NavMesh.GetSettingsCount()).Select(i => NavMesh.GetSettingsByIndex(i).agentTypeID).ToList();
        if (known.Count == 0) throw new InvalidOperationException("navigation: no agent types are set up");
        return names.Count == 0 ? [known[0]] : names.Select(n => known.FindIndex(id => NavMesh.GetSettingsNameFromID(id) == n) is var i and >= 0
            ? known[i] : throw new InvalidOperationException($"navigation: no agent type '{n}'")).ToList();
    }

    /// <summary>
    /// The seam through a probe, at right angles to the side of the volume nearest to it, from inside
    /// to outside. Example: a volume spanning x -5..5 and z -10..10 and a probe at (4, 0, 0) give a
    /// seam from (3, 0, 0) to (5, 0, 0).
    /// </summary>
    private static (Vector3, Vector3) Seam(Bounds volume, Vector3 probe)
    {
        var d = probe - volume.center;
        var n = volume.extents.x - Mathf.Abs(d.x) < volume.extents.z - Mathf.Abs(d.z)
            ? new Vector3(d.x < 0 ? -1 : 1, 0, 0)
            : new Vector3(0, 0, d.z < 0 ? -1 : 1);
        return (probe - n * SeamReach, probe + n * SeamReach);
    }
}
