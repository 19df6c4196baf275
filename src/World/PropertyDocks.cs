/*
 * Adds copies of another property's loading dock, with its parking lot, to a game property, and
 * takes them out again. PropertyDocks.Add clones the template dock under an inactive holder and
 * gives the clone and its parking lot stable guids. It then places the clone, deepens its
 * down-facing decals onto the terrain and appends it as the property's last dock slot, returning a
 * PropertyDockLease. Removal runs in a set order: PropertyDocks.CheckRemovalOrder and
 * PropertyDockLease.CheckRemovable throw before anything changes, then Remove takes the dock out
 * of the slots, releases its guids and destroys the clone.
 */
using Il2CppFishNet;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MapExpansions.World;

/// <summary>
/// Record of one added dock: the property it went into, the cloned dock and parking lot, the
/// clone's root and the slot index. Attached is true only while the dock sits in the property's
/// LoadingDocks array.
/// </summary>
internal sealed class PropertyDockLease
{
    internal Il2CppScheduleOne.Property.Property Property;
    internal LoadingDock Dock;
    internal Il2CppScheduleOne.Map.ParkingLot Parking;
    internal GameObject Root;
    internal int Index;
    internal bool Attached;

    /// <summary>
    /// Throws on the first reason the dock cannot go: the dock is in use, a parking spot holds a
    /// vehicle, an unfinished delivery names this property and slot, or retained delivery history
    /// names them. Deliveries and receipts are matched by property code and slot number, not by
    /// object, so a leftover one would go on naming a slot that no longer holds this dock.
    /// </summary>
    internal void CheckRemovable()
    {
        if (Dock != null && Dock.IsInUse) { throw new InvalidOperationException($"property '{Property.PropertyCode}' dock {Index} is occupied"); }
        if (Parking?.ParkingSpots != null)
        {
            var spots = Parking.ParkingSpots.GetEnumerator();
            while (spots.MoveNext()) { var spot = spots.Current; if (spot != null && spot.OccupantVehicle != null) { throw new InvalidOperationException($"property '{Property.PropertyCode}' dock {Index} has a parked vehicle"); } }
        }
        // A missing DeliveryManager or delivery list skips these checks rather than failing.
        var delivery = NetworkSingleton<DeliveryManager>.Instance;
        if (delivery?.Deliveries != null)
        {
            var deliveries = delivery.Deliveries.GetEnumerator();
            // Completed deliveries are ignored; only unfinished ones block removal.
            while (deliveries.MoveNext()) { var d = deliveries.Current; if (d != null && d.DestinationCode == Property.PropertyCode && d.LoadingDockIndex == Index && d.Status != EDeliveryStatus.Completed) { throw new InvalidOperationException($"property '{Property.PropertyCode}' dock {Index} is referenced by delivery '{d.DeliveryID}'"); } }
        }
        if (delivery?.DisplayedDeliveryHistory != null)
        {
            var receipts = delivery.DisplayedDeliveryHistory.GetEnumerator();
            while (receipts.MoveNext()) { var r = receipts.Current; if (r != null && r.DestinationCode == Property.PropertyCode && r.LoadingDockIndex == Index) { throw new InvalidOperationException($"property '{Property.PropertyCode}' dock {Index} is referenced by retained delivery history"); } }
        }
    }

    /// <summary>
    /// Hands both guids back to GuidLeases without touching the objects; Remove and the extension
    /// lease's ReleaseGuids both call it.
    /// </summary>
    internal void ReleaseGuids()
    {
        GuidLeases.Release(Dock, $"dock {Index}");
        GuidLeases.Release(Parking, $"dock {Index} parking");
    }

    /// <summary>
    /// Takes the dock out of the property's slots, gives its guids back and destroys its root. A retry after a
    /// throw skips what is already undone.
    /// </summary>
    internal void Remove()
    {
        // Add sets Attached only after the append, so a dock whose Add threw earlier leaves the
        // slot array untouched here.
        if (Attached)
        {
            // Matched by native pointer; other slots, null ones too, keep their place.
            Property.LoadingDocks = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<LoadingDock>(Property.LoadingDocks.Where(d => d is null || d.Pointer != Dock.Pointer).ToArray());
            Attached = false;
        }
        ReleaseGuids();
        // Deactivating first stops the clone at once, since Destroy only takes effect at the end
        // of the frame.
        if (Root != null) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); }
        Core.Log.Msg($"property dock: '{Property.PropertyCode}' dock {Index} removed");
    }
}

/// <summary>
/// Loading docks carried by an expansion.
/// </summary>
internal static class PropertyDocks
{
    // Extra depth a fitted decal reaches past the sampled ground on either side.
    private const float MarkingMargin = 0.05f;

    // Terrain is sampled on a grid this coarse across the decal.
    private const float MarkingSample = 0.25f;

    /// <summary>
    /// Reports problems as messages instead of throwing; an empty sequence means the definition
    /// passed. A null definition yields one message and stops. Each placement point with a
    /// non-finite coordinate or yaw adds its own message, and absent optional points are skipped.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<string> Validate(PropertyDockDefinition def)
    {
        if (def == null) { yield return "dock definition is null"; yield break; }
        if (string.IsNullOrWhiteSpace(def.Id) || string.IsNullOrWhiteSpace(def.TemplatePropertyCode)) { yield return "dock needs an id and template property code"; }
        if (def.Index < 0 || def.TemplateDockIndex < 0) { yield return "dock indices must be nonnegative"; }
        foreach (var p in new LocalPoint?[] { def.At, def.Entry, def.Exit, def.HiddenVehicleAccess })
        {
            if (p != null && (!float.IsFinite(p.Value.Position.x) || !float.IsFinite(p.Value.Position.y) || !float.IsFinite(p.Value.Position.z) || !float.IsFinite(p.Value.Yaw))) { yield return "dock placement contains a non-finite coordinate"; }
        }
    }

    /// <summary>
    /// A position at the origin with zero yaw counts as no placement, so Add refuses a dock placed
    /// exactly there.
    /// </summary>
    internal static bool HasPlacement(PropertyDockDefinition def) => def.At.Position != Vector3.zero || def.At.Yaw != 0;

    /// <summary>
    /// Copies the template property's dock with its parking lot, places it at the definition's point and puts it
    /// into the property's next free slot, which must be the definition's permanent index. A throw takes the
    /// partial dock back out first.
    /// </summary>
    internal static PropertyDockLease Add(string expansion, PropertyExtensionDefinition ext, PropertyDockDefinition def, Il2CppScheduleOne.Property.Property prop)
    {
        var label = ext.Id + "/" + def.Id;
        if (!HasPlacement(def)) { throw new InvalidOperationException($"property dock: '{label}' has no placement (At) yet"); }
        // Inactive properties are searched too; the first one with the template code is used.
        var template = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Property.Property>(true).FirstOrDefault(p => p != null && p.PropertyCode == def.TemplatePropertyCode);
        // An index past the template's dock array, or an empty slot, gives null and the throw
        // below.
        var source = template?.LoadingDocks != null && def.TemplateDockIndex < template.LoadingDocks.Length ? template.LoadingDocks[def.TemplateDockIndex] : null;
        if (source == null) { throw new InvalidOperationException($"property dock: '{label}' template property '{def.TemplatePropertyCode}' has no dock {def.TemplateDockIndex}"); }
        // Deliveries name docks by slot, so a dock only ever goes on the end, at its permanent index.
        var docks = prop.LoadingDocks?.ToArray() ?? Array.Empty<LoadingDock>();
        // Example: a property with two docks accepts only Index 2; Index 1 or 3 throws before
        // anything is created.
        if (def.Index != docks.Length) { throw new InvalidOperationException($"property dock: '{label}' slot {def.Index} is not the next free slot of '{prop.PropertyCode}' ({docks.Length})"); }
        // Both guids come from Places.StableGuid with the expansion, a kind tag and the label, and
        // are checked with GuidLeases before any object exists, so a clash throws with nothing to
        // undo.
        var dockGuid = new Il2CppSystem.Guid(Places.StableGuid(expansion, "dock", label).ToString());
        var parkingGuid = new Il2CppSystem.Guid(Places.StableGuid(expansion, "dock-parking", label).ToString());
        GuidLeases.RequireFree(dockGuid, $"dock '{label}'");
        GuidLeases.RequireFree(parkingGuid, $"dock '{label}' parking");
        // Made before cloning so the catch below can hand it to Remove whichever step failed.
        var lease = new PropertyDockLease { Property = prop, Index = def.Index };
        // Cloned below an inactive holder, so the copy's Awake runs only once its own guids are set and not
        // with the template's.
        var holder = new GameObject("MapExpansions.DockHolder");
        holder.SetActive(false);
        // On a throw, Remove undoes whatever was done so far. The finally destroys the holder on
        // both paths: after success the clone has already left it, and after a throw Remove has
        // destroyed the clone.
        try
        {
            lease.Root = UnityEngine.Object.Instantiate(source.gameObject, holder.transform);
            lease.Root.name = $"MapExpansions.{expansion}.{label}.Dock";
            lease.Dock = lease.Root.GetComponent<LoadingDock>();
            // The include-inactive search is needed because everything below the inactive holder
            // is inactive.
            lease.Parking = lease.Root.GetComponentInChildren<Il2CppScheduleOne.Map.ParkingLot>(true);
            if (lease.Parking == null) { throw new InvalidOperationException($"property dock: '{label}' template dock has no parking lot below it"); }
            lease.Dock.BakedGUID = dockGuid.ToString();
            lease.Parking.BakedGUID = parkingGuid.ToString();
            // The pose is set in world space, and the reparenting below keeps it.
            lease.Root.transform.SetPositionAndRotation(def.At.Position, Quaternion.Euler(0, def.At.Yaw, 0));
            OverridePoint(lease.Parking.EntryPoint, def.Entry);
            OverridePoint(lease.Parking.ExitPoint, def.Exit);
            OverridePoint(lease.Parking.HiddenVehicleAccessPoint, def.HiddenVehicleAccess);
            // Runs after placement because the decals are fitted to the terrain under their final
            // world position.
            FitMarkingsToGround(lease.Root, label);
            // Reparenting takes the clone out of the inactive holder, so it wakes here if the
            // property is active, with its own guids already set.
            lease.Root.transform.SetParent(prop.transform, true);
            prop.LoadingDocks = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<LoadingDock>(docks.Append(lease.Dock).ToArray());
            lease.Attached = true;
        }
        catch { lease.Remove(); throw; }
        finally { UnityEngine.Object.Destroy(holder); }
        Core.Log.Msg($"property dock: '{label}' copied from '{def.TemplatePropertyCode}' dock {def.TemplateDockIndex} into '{prop.PropertyCode}' slot {def.Index} at {def.At.Position}");
        return lease;
    }

    /// <summary>
    /// Throws, before anything changes, when removing exactly these docks would leave a dock of the same
    /// property in a higher slot than a removed one.
    /// </summary>
    internal static void CheckRemovalOrder(IEnumerable<PropertyDockLease> docks)
    {
        // Only attached leases with a property count; the live slot arrays are read, so this must
        // run before any of these docks is removed.
        var leaving = docks.Where(d => d.Attached && d.Property != null).ToList();
        foreach (var d in leaving)
        {
            var slots = d.Property.LoadingDocks;
            // Remove filters a dock out of the array, so every higher dock would move down one
            // slot and change the index deliveries use for it. Example: with docks in slots 0, 1
            // and 2, removing the leases of 1 and 2 together passes, while removing only 1 throws
            // because slot 2 stays.
            for (var i = d.Index + 1; slots != null && i < slots.Length; i++)
            {
                // Empty slots and docks that leave in the same call, matched by native pointer, do
                // not block.
                if (slots[i] is null || leaving.Any(l => l.Dock is not null && l.Dock.Pointer == slots[i].Pointer)) { continue; }
                throw new InvalidOperationException($"property '{d.Property.PropertyCode}' dock {d.Index} cannot go while dock {i} above it stays");
            }
        }
    }

    /// <summary>
    /// Deepens each downward decal of a cloned marking so its projection box reaches the
    /// terrain beneath it, moving the pivot so the box grows toward the ground on both ends.
    /// A decal that does not project down is left alone.
    /// </summary>
    private static void FitMarkingsToGround(GameObject copy, string label)
    {
        // Include-inactive is needed because the clone is still below the inactive holder when
        // this runs.
        var markings = copy.GetComponentsInChildren<DecalProjector>(true);
        if (markings.Length == 0) { Core.Log.Warning($"property dock: '{label}' has no decal marking; nothing fitted to the ground"); return; }
        var terrains = Terrain.activeTerrains;
        foreach (var marking in markings)
        {
            var t = marking.transform;
            // A projector casts along its local forward axis; a dot product of at least 0.9 with
            // straight down allows a tilt of about 26 degrees.
            if (Vector3.Dot(t.forward, Vector3.down) < 0.9f) { Core.Log.Msg($"property dock: '{label}' decal '{t.name}' does not project down; left as it is"); continue; }
            var size = marking.size;
            var pivot = marking.pivot;
            // Near and far are the box's end faces along forward, so for a down-facing decal
            // nearHeight is its top and farHeight its bottom, taken on the pivot's centre line.
            var nearHeight = (t.position + t.forward * (pivot.z - size.z * 0.5f)).y;
            var farHeight = (t.position + t.forward * (pivot.z + size.z * 0.5f)).y;
            // About one step per 0.25 m on each side, clamped to between 1 and 64 steps; the loops
            // include both ends, so a 3 m wide decal gets 12 steps and 13 columns.
            var samplesX = Mathf.Clamp(Mathf.CeilToInt(size.x / MarkingSample), 1, 64);
            var samplesY = Mathf.Clamp(Mathf.CeilToInt(size.y / MarkingSample), 1, 64);
            var highest = float.MinValue; var lowest = float.MaxValue; var unmapped = 0;
            for (var y = 0; y <= samplesY; y++) for (var x = 0; x <= samplesX; x++)
            {
                // Sample points lie on the decal's local z = 0 plane, spread across its width and
                // height around the pivot.
                var local = new Vector3(pivot.x + size.x * ((float)x / samplesX - 0.5f), pivot.y + size.y * ((float)y / samplesY - 0.5f), 0);
                var world = t.position + t.rotation * local;
                float? ground = null;
                // The first terrain whose horizontal rectangle holds the point gives the height;
                // SampleHeight is relative to the terrain, so its origin's y is added.
                foreach (var terrain in terrains)
                {
                    if (terrain == null || terrain.terrainData == null) { continue; }
                    var origin = terrain.transform.position;
                    var extent = terrain.terrainData.size;
                    if (world.x < origin.x || world.z < origin.z || world.x > origin.x + extent.x || world.z > origin.z + extent.z) { continue; }
                    ground = terrain.SampleHeight(world) + origin.y;
                    break;
                }
                if (ground == null) { unmapped++; continue; }
                if (ground.Value > highest) { highest = ground.Value; }
                if (ground.Value < lowest) { lowest = ground.Value; }
            }
            if (highest == float.MinValue) { Core.Log.Warning($"property dock: '{label}' decal '{t.name}' stands over no terrain; left as it is"); continue; }
            if (unmapped > 0) { Core.Log.Warning($"property dock: '{label}' decal '{t.name}' has {unmapped} samples over no terrain; fitted to the rest"); }
            // Example: a decal pointing straight down at height 10, with depth 1 and pivot z 0,
            // has faces at 10.5 and 9.5. Ground from 9.0 to 10.8 gives toFloor 0.35 and toSurface
            // 0.55, so the depth becomes 1.9 and pivot z becomes 0.1, putting the faces at 10.85
            // and 8.95.
            var toFloor = Mathf.Max(0f, highest + MarkingMargin - nearHeight);
            var toSurface = Mathf.Max(0f, farHeight - (lowest - MarkingMargin));
            if (toFloor <= 0 && toSurface <= 0) { Core.Log.Msg($"property dock: '{label}' decal '{t.name}' already holds the ground ({lowest:F2}..{highest:F2})"); continue; }
            marking.size = new Vector3(size.x, size.y, size.z + toFloor + toSurface);
            // Shifting the pivot by half the difference grows the far end by toSurface and the
            // near end by toFloor, rather than both ends evenly.
            marking.pivot = new Vector3(pivot.x, pivot.y, pivot.z + (toSurface - toFloor) * 0.5f);
            Core.Log.Msg($"property dock: '{label}' decal '{t.name}' deepened from {size.z:F2} m to {marking.size.z:F2} m for ground {lowest:F2}..{highest:F2}");
        }
    }

    /// <summary>
    /// Sets a parking point's world pose from an optional override. No override leaves the
    /// template's point as it is, while an override with no point to move throws.
    /// </summary>
    private static void OverridePoint(UnityEngine.Transform target, LocalPoint? point)
    {
        if (!point.HasValue) { return; }
        if (target == null) { throw new InvalidOperationException("loading dock override has no template point"); }
        target.SetPositionAndRotation(point.Value.Position, Quaternion.Euler(0, point.Value.Yaw, 0));
    }
}
