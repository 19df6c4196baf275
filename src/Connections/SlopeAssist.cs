using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using MapExpansions.Lifecycle;
using UnityEngine;

namespace MapExpansions.Connections;

// A car the AI drives on a built connection gets help uphill: gravity along its heading is made up
// for in proportion to its throttle. Cars a player drives get none.
internal static class SlopeAssist
{
    // the points of all built routes, and one box around them for a quick first check
    private const float Reach = 8f;       // how far the route runs around the assisted car
    /// <summary>
    /// The reach limits are used together as "horizontally within 8 m and within 3 m in height".
    /// </summary>
    private const float HeightReach = 3f; // and how far across in height: the segment over and the one under must not count
    private const float MinPull = 0.3f;   // m/s²
    private static readonly List<Vector3> Points = new();
    /// <summary>
    /// Cars are keyed by native pointer and used only to log when a car's state changes.
    /// </summary>
    private static readonly HashSet<nint> Assisted = new();
    private static Bounds _area;
    private static bool _noManagerReported;

    public static void Add(BuiltConnection conn)
    {
        var pts = conn.Curve.Points;
        if (pts.Count == 0)
        {
            Core.Log.Warning("slope assist: " + conn.Name + " has no route points; nothing added");
            return;
        }
        // The first route seeds the bounds at its own first point, so the world origin is not
        // pulled in.
        if (Points.Count == 0) _area = new Bounds(pts[0], Vector3.zero);
        foreach (var p in pts)
        {
            Points.Add(p);
            _area.Encapsulate(p);
        }
        // grown by the reach around the route
        _area.Expand(new Vector3(Reach * 2f, HeightReach * 2f, Reach * 2f));
        Core.Log.Msg($"slope assist: {conn.Name} adds {pts.Count} route points ({Points.Count} in all)");
    }

    public static void Clear()
    {
        Points.Clear();
        Assisted.Clear();
    }

    public static void FixedTick()
    {
        if (Points.Count == 0) return;
        try
        {
            Tick();
        }
        catch (System.Exception ex)
        {
            Core.Log.Error($"slope assist failed and is off until the next build: {ex}");
            // Clearing the points makes FixedTick return early until routes are added again.
            Clear();
        }
    }

    private static void Tick()
    {
        var vm = VehicleManager.Instance;
        if (vm == null || vm.AllVehicles == null)
        {
            // The missing manager is warned about once.
            if (!_noManagerReported)
                Core.Log.Warning("slope assist: no VehicleManager; AI cars get no help on the connections");
            _noManagerReported = true;
            return;
        }
        foreach (var v in vm.AllVehicles)
        {
            if (v == null) continue;
            var key = v.Pointer;
            var status = Assist(v);
            // Log lines only appear when a car starts or stops being helped.
            if (status == null && Assisted.Add(key))
                Core.Log.Msg($"slope assist: AI car '{v.name}' on a connection slope at {v.transform.position}");
            else if (status != null && Assisted.Remove(key))
                Core.Log.Msg($"slope assist: AI car '{v.name}' no longer helped at {v.transform.position}: {status}");
        }
    }

    private static string? Assist(LandVehicle v)    // the reason a car is not helped, null while it is
    {
        var rb = v.Rb;
        if (rb == null)
            return "no rigidbody";
        if (rb.isKinematic)
            return "moved without physics";
        if (v.LocalPlayerIsDriver)
            return "a player drives";
        var agent = v.Agent;
        if (agent == null || !agent.AutoDriving)
            return "not driven by the AI";
        var pos = rb.position;
        // The bounds check is cheap and comes before the scan over every point.
        if (!_area.Contains(pos))
            return "off the connection";
        if (!OnRoute(pos))
            return "off the connection";

        var forward = v.transform.forward;
        // along is negative uphill. Below -0.3 m/s² means steeper than about 1.75° under 9.81 m/s²
        // gravity.
        var along = Vector3.Dot(Physics.gravity, forward);
        if (along > -MinPull)
            return "not uphill";

        float thr = v.currentThrottle;
        // gravity along the slope, scaled by the throttle
        if (thr > 0f)
            rb.AddForce(forward * (-along * Mathf.Min(thr, 1f)), ForceMode.Acceleration);
        return null;
    }

    private static bool OnRoute(Vector3 pos)
    {
        for (int i = 0; i < Points.Count; i++)
        {
            var d = Points[i];
            float dx = d.x - pos.x, dz = d.z - pos.z;
            if (dx * dx + dz * dz < Reach * Reach && Mathf.Abs(d.y - pos.y) < HeightReach)
                return true;
        }
        return false;
    }
}
