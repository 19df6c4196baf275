using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Dragging;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Tiles;
using MapExpansions.Lifecycle;
using UnityEngine;
using Object = UnityEngine.Object;
using Property = Il2CppScheduleOne.Property.Property;

namespace MapExpansions.World;

/// <summary>The expansions' properties in the running world: each a copy of a standing game property, placed at the build.</summary>
internal static class Properties
{
    public static void Tick()
    {
    }

    /// <summary>
    /// Places a copy of the standing property whose code is the definition's Template at its Root, with its own
    /// code, name, price and capacity, unowned and under stable GUIDs given back at teardown. False, with an
    /// error, when no such property stands; a GUID clash throws.
    /// </summary>
    internal static bool Place(BuiltExpansion b, PropertyDefinition d)
    {
        var template = Object.FindObjectsOfType<Property>(true).FirstOrDefault(p => p != null && p.PropertyCode == d.Template);
        if (template == null)
        {
            Core.Log.Error($"property: '{b.Id}' property '{d.Code}': no property '{d.Template}' stands to copy; it is left out and not listed");
            return false;
        }
        // Cloned below an inactive holder, so the copy's parts wake only once they carry their own GUIDs.
        var holder = new GameObject("MapExpansions.PropertyHolder");
        holder.SetActive(false);
        try
        {
            var copy = Object.Instantiate(template, holder.transform);
            copy.name = $"MapExpansions.{b.Id}.{d.Id}.Property";
            MainCopies.LeaveOut(copy.transform, d.Exclude, $"property: '{b.Id}' property '{d.Code}'", d.Template);
            (copy.PropertyCode, copy.PropertyName, copy.IsOwned) = (d.Code, d.Name, false);
            // Null keeps the template's value.
            if (d.Price.HasValue) copy.Price = d.Price.Value;
            if (d.EmployeeCapacity.HasValue) copy.EmployeeCapacity = d.EmployeeCapacity.Value;
            var leased = new List<(Component part, string what)>();
            string Lease(Component c, string kind)
            {
                var guid = Places.StableGuid(b.Id, "property-" + kind, $"{d.Id}/{leased.Count}").ToString();
                var what = $"property '{d.Code}' {kind} '{c.name}'";
                GuidLeases.RequireFree(new Il2CppSystem.Guid(guid), what);
                leased.Add((c, what));
                return guid;
            }
            foreach (var grid in copy.GetComponentsInChildren<Grid>(true)) grid._guid = Lease(grid, "grid");
            foreach (var surface in copy.GetComponentsInChildren<Surface>(true)) surface.BakedGUID = Lease(surface, "surface");
            foreach (var dock in copy.GetComponentsInChildren<LoadingDock>(true)) dock.BakedGUID = Lease(dock, "dock");
            foreach (var lot in copy.GetComponentsInChildren<ParkingLot>(true)) lot.BakedGUID = Lease(lot, "parking");
            foreach (var draggable in copy.GetComponentsInChildren<SceneDraggable>(true)) draggable.BakedGUID = Lease(draggable, "draggable");
            b.OnTeardown.Add(() =>
            {
                foreach (var (part, what) in leased) GuidLeases.Release(part, what);
                Core.Log.Msg($"property: '{b.Id}' property '{d.Code}' taken out");
            });
            // The root stands at the frame, so the local pose is the definition's Root.
            copy.transform.SetParent(b.Root.transform, false);
            copy.transform.localPosition = d.Root.Position;
            copy.transform.localRotation = Quaternion.Euler(0f, d.Root.Yaw, 0f);
            if (d.Mirrored)
                copy.transform.localScale = Vector3.Scale(copy.transform.localScale, new Vector3(-1f, 1f, 1f));
            Core.Log.Msg($"property: '{b.Id}' places '{d.Code}' (\"{copy.PropertyName}\", price {copy.Price}, {copy.EmployeeCapacity} employees) copied from '{d.Template}' at {copy.transform.position}{(d.Mirrored ? " mirrored" : "")}, {leased.Count} GUIDs");
        }
        // At once, so a copy left in it by a GUID clash is not found by a later lookup.
        finally { Object.DestroyImmediate(holder); }
        return true;
    }
}
