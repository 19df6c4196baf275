/*
 * Clears terrain details inside a rule's area on matching main-world terrains and returns a lease
 * that puts them back. Apply projects the area onto the XZ plane, clears each overlapping terrain
 * through DetailLayers and records each result. Leases that finish are kept in Active so Reset can
 * undo them all, newest first.
 */
using System;
using System.Collections.Generic;
using MapExpansions.Lifecycle;
using UnityEngine;

namespace MapExpansions.World;

// Clears terrain details (grass and other vegetation) on the main-world
// terrains under a replacement's area; the lease puts them back.
internal static class StateDetails
{
    private static readonly List<Lease> Active = [];

    internal static Lease Apply(
        BuiltExpansion b,
        SceneIndex index,
        ObjectRule rule,
        string owner)
    {
        // Unity's Vector3 equality is approximate, so only a near-zero area on every axis is
        // refused; a flat area with width and depth passes.
        if (index is null || rule.Area.size == Vector3.zero)
            throw new InvalidOperationException($"{owner}: clearing details needs a scene index and an area");
        var part = index.Of(WorldSide.Main, b)
            ?? throw new InvalidOperationException($"{owner}: clearing details has no main-world index");

        var bounds = rule.Area;
        // Height is dropped: bounds (0,5,10)..(20,8,30) give x 0..20 and world z 10..30.
        var area = Rect.MinMaxRect(bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z);
        var lease = new Lease { Owner = owner };
        var hit = 0;
        try
        {
            foreach (var terrain in part.Terrains)
            {
                if (terrain == null || terrain.terrainData == null) continue;
                if (!SceneIndex.Matches(terrain.transform, rule.Name ?? "", rule.Parent)) continue;
                var p = terrain.transform.position;
                var size = terrain.terrainData.size;
                // A terrain extends from its position towards +x and +z, so one at (100,0,0) sized
                // 50 by 50 covers x 100..150.
                var footprint = Rect.MinMaxRect(p.x, p.z, p.x + size.x, p.z + size.z);
                if (!area.Overlaps(footprint)) continue;
                hit++;

                var cleared = DetailLayers.Clear(terrain, area, out var why);
                if (cleared == null)
                    throw new InvalidOperationException($"{owner}: clearing details on '{terrain.name}' failed: {why}");
                lease.Cleared.Add(cleared);
                Core.Log.Msg($"terrain details: {owner}: {cleared.Tufts} tufts cleared on '{terrain.name}' ({why})");
            }
        }
        catch
        {
            // Partial clears come back.
            lease.Dispose();
            throw;
        }

        // The lease is empty here and never joins Active.
        if (hit == 0)
            throw new InvalidOperationException($"{owner}: no main terrain named '{rule.Name}' lies under the area");

        Active.Add(lease);
        return lease;
    }

    internal static void Reset()
    {
        // Newest first: leases are undone in reverse of the order they were taken.
        for (var i = Active.Count - 1; i >= 0; i--)
        {
            // Dispose takes its own lease off Active, and walking down from the end keeps the
            // remaining indices valid as the list shrinks.
            var lease = Active[i];
            try { lease.Dispose(); }
            catch (Exception e) { Core.Log.Warning(e.Message); }
        }
        Active.Clear();
    }

    internal sealed class Lease : IDisposable
    {
        internal string Owner;
        internal readonly List<DetailLayers.Cleared> Cleared = [];

        public void Dispose()
        {
            var failed = new List<string>();
            // Each entry is dropped whether or not it came back, so a second Dispose does not
            // retry it; failures go out in one throw after every terrain is tried.
            for (var i = Cleared.Count - 1; i >= 0; i--)
            {
                var c = Cleared[i];
                if (DetailLayers.Restore(c, out var why))
                    Core.Log.Msg($"terrain details: {Owner}: {c.Tufts} tufts back on '{c.TerrainName}'");
                else
                    failed.Add($"'{c.TerrainName}': {why}");
                Cleared.RemoveAt(i);
            }
            // Taken off the active list either way: an unrestorable terrain must
            // not pin Active forever.
            Active.Remove(this);
            if (failed.Count > 0)
                throw new InvalidOperationException($"terrain details: {Owner}: not all tufts came back ({string.Join("; ", failed)})");
        }
    }
}
