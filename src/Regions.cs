using System.Collections.Generic;
using UnityEngine;

namespace MapExpansions;

/// <summary>
/// A piece of the expansion's ground: a polygon of local x/z points (Vector2.y is local z).
/// </summary>
public sealed class RegionDefinition
{
    public string Name { get; set; }

    public List<Vector2> Polygon { get; } = new();
}

/// <summary>A flat plate of ground; Rect x is local x and Rect y is local z.</summary>
public sealed class GroundPlateDefinition
{
    public string Name { get; set; }

    public Rect LocalArea { get; set; }
}

/// <summary>
/// A NavMesh link between two local points, where the expansion's captured meshes meet another mesh.
/// </summary>
public sealed class NavSeamDefinition
{
    public Vector3 A { get; set; }
    public Vector3 B { get; set; }

    /// <summary>Defaults to 2 m.</summary>
    public float Width { get; set; } = 2f;
}

/// <summary>
/// The first style is driven over as the ground lies; every other style is built.
/// </summary>
public enum RouteStyle
{
    DriveOver,
    Road,
    Tunnel,
}

/// <summary>One control point of a connection's route, in the expansion's local space.</summary>
public sealed class RoutePoint
{
    public Vector3 Point { get; set; }

    /// <summary>The style of the leg that starts at this point.</summary>
    public RouteStyle Style { get; set; }

    /// <summary>Zero or less takes the connection's road width.</summary>
    public float RoadWidth { get; set; }

    public float MedianWidth { get; set; }

    public RoutePoint()
    {
    }

    public RoutePoint(Vector3 point, RouteStyle style = RouteStyle.DriveOver)
    {
        Point = point;
        Style = style;
    }
}

/// <summary>A road joining the expansion to the world around it.</summary>
public sealed class ConnectionDefinition
{
    public string Id { get; set; }

    public List<RoutePoint> Route { get; } = new();

    /// <summary>Defaults to 8 m.</summary>
    public float RoadWidth { get; set; } = 8f;

    /// <summary>The built legs' road surface; null draws it plain grey.</summary>
    public MaterialRef Road { get; set; }

    /// <summary>The median between the lanes, where the route has one; null draws it plain grey.</summary>
    public MaterialRef Median { get; set; }
}

/// <summary>A material taken from a renderer already in the scene, with a plain colour when none is found.</summary>
public sealed class MaterialRef
{
    public WorldSide Side { get; set; }

    public string Renderer { get; set; }

    public string Parent { get; set; }

    public int Slot { get; set; }

    public float Tiling { get; set; } = 1f;

    public Color Fallback { get; set; } = new(0.45f, 0.45f, 0.45f);

    public override string ToString() =>
        $"renderer '{Renderer}'{(string.IsNullOrEmpty(Parent) ? "" : $" under '{Parent}'")} slot {Slot}";
}
