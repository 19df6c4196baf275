/*
 * Plain data types that describe placed buildings, parking lots, properties, the police station,
 * deal locations, property docks and property extensions. Most positions are LocalPoint values, a
 * position plus a yaw in degrees. Defaults set in initializers, such as the bungalow template or a
 * realtor sale, apply whenever a caller leaves those members out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MapExpansions;

public readonly struct LocalPoint
{
    public readonly Vector3 Position;

    /// <summary>Yaw in degrees.</summary>
    public readonly float Yaw;

    /// <summary>
    /// Yaw defaults to zero; a LocalPoint property that is never set holds the struct default, a
    /// zero position with zero yaw.
    /// </summary>
    public LocalPoint(Vector3 position, float yaw = 0f)
    {
        Position = position;
        Yaw = yaw;
    }

    /// <summary>
    /// Delegates to the vector constructor, so new LocalPoint(1, 2, 3) gives position (1, 2, 3) and
    /// yaw 0.
    /// </summary>
    public LocalPoint(float x, float y, float z, float yaw = 0f) : this(new Vector3(x, y, z), yaw)
    {
    }
}

public sealed class BuildingDefinition
{
    public string Id { get; set; }

    public string Name { get; set; }

    public List<LocalPoint> Doors { get; } = new();

    public List<string> DoorModels { get; } = new();

    public bool Knock { get; set; }

    public BuildingDefinition()
    {
    }

    /// <summary>
    /// The given doors are appended to the list in order; DoorModels stays empty.
    /// </summary>
    public BuildingDefinition(string id, string name, params LocalPoint[] doors)
    {
        Id = id;
        Name = name;
        Doors.AddRange(doors);
    }
}

public sealed class ParkingLotDefinition
{
    public string Id { get; set; }
    public string Name { get; set; }
    public List<LocalPoint> Spots { get; } = new();
    public LocalPoint Entry { get; set; }
}

public sealed class PropertyDefinition
{
    public string Id { get; set; }

    public string Code { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// Null leaves the price or capacity unset, which is distinct from zero.
    /// </summary>
    public float? Price { get; set; }
    public int? EmployeeCapacity { get; set; }
    public string Template { get; set; } = "bungalow";
    public LocalPoint Root { get; set; }
    public bool Mirrored { get; set; }

    public List<string> Exclude { get; } = new();

    public bool SoldByRealtor { get; set; } = true;

    public string RealtorText { get; set; }
}

public sealed class PoliceStationDefinition
{
    public LocalPoint ReleasePoint { get; set; }

    public List<LocalPoint> VehicleSpots { get; } = new();
}

public sealed class DealLocationDefinition
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; } = "";
    public LocalPoint StandPoint { get; set; }

    public string Region { get; set; }
}

public sealed class PropertyDockDefinition
{
    public string Id { get; set; }
    /// <summary>
    /// Index starts at -1 and the template dock index at 0 unless set; Entry, Exit and
    /// HiddenVehicleAccess are nullable, so null marks each as absent.
    /// </summary>
    public int Index { get; set; } = -1;
    public string TemplatePropertyCode { get; set; } = "bungalow";
    public int TemplateDockIndex { get; set; }
    public LocalPoint At { get; set; }
    public LocalPoint? Entry { get; set; }
    public LocalPoint? Exit { get; set; }
    public LocalPoint? HiddenVehicleAccess { get; set; }
}

public sealed class PropertyExtensionDefinition
{
    public string Id { get; set; }

    public string PropertyCode { get; set; }

    public int GridIndex { get; set; }

    /// <summary>
    /// This and the other lists are created empty with the object and cannot be replaced, only
    /// filled.
    /// </summary>
    public List<GridCoordinate> Tiles { get; } = new();

    /// <summary>
    /// Null when no origin is given.
    /// </summary>
    public Vector3? GridOrigin { get; set; }

    public List<PropertySurfaceDefinition> Surfaces { get; } = new();

    public List<PropertyDockDefinition> Docks { get; } = new();

    public List<Bounds> Bounds { get; } = new();

    public List<PropertyFixtureDefinition> Fixtures { get; } = new();
}

/// <summary>A grid coordinate of the area.</summary>
public readonly struct GridCoordinate
{
    public readonly int X;
    public readonly int Y;

    public GridCoordinate(int x, int y)
    {
        X = x;
        Y = y;
    }
}

public sealed class PropertyFixtureDefinition
{
    public string Id { get; set; }

    public string Path { get; set; }

    public List<GridCoordinate> Tiles { get; } = new();
}

public sealed class PropertySurfaceDefinition
{
    public string Id { get; set; }

    public string CopyId { get; set; }
    public string BoxId { get; set; }
    public Bounds Bounds { get; set; }

    /// <summary>
    /// ValidFaces starts out holding Front; a collection initializer on it adds faces to that same
    /// list, so Front stays in it.
    /// </summary>
    public PropertySurfaceKind SurfaceType { get; set; }

    /// <summary>Default is the front.</summary>
    public List<PropertySurfaceFace> ValidFaces { get; } = new() { PropertySurfaceFace.Front };
}
