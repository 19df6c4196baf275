using MapExpansions.Lifecycle;
using UnityEngine;

namespace MapExpansions.Connections;

/// <summary>
/// Whether the camera stands inside a connection's tunnel: the weather cover then counts it as under
/// a roof.
/// </summary>
internal static class TunnelShadows
{
    internal static bool CameraInside { get; private set; }

    public static void Tick()
    {
        var inside = Inside();
        if ((inside != null) == CameraInside)
            return;
        CameraInside = inside != null;
        // Logged on each change only; inside holds the connection the camera entered.
        Core.Log.Msg(inside != null ? $"tunnel: camera inside {inside}" : "tunnel: camera out of the tunnels");
    }

    /// <summary>The connection whose interior holds the camera, null when none does.</summary>
    private static string Inside()
    {
        if (BuildPipeline.All.Count == 0)
            return null;
        var cam = Camera.main;
        if (cam == null)
            return null;
        var p = cam.transform.position;
        foreach (var b in BuildPipeline.All)
            foreach (var c in b.Connections)
                foreach (var box in c.Interior)
                    if (box.Contains(p))
                        return $"'{b.Id}' connection {c.Name}";
        return null;
    }
}
