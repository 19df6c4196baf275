using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MapExpansions.Lifecycle;
using UnityEngine;

namespace MapExpansions;

/// <summary>
/// One expansion as a content mod registers it through <see cref="MapExpansionsApi"/>.
/// </summary>
public sealed class ExpansionDefinition
{
    public string Id { get; set; }

    /// <summary>Where the expansion's local space stands in the main world, turned by the yaw.</summary>
    public LocalPoint At { get; set; }

    /// <summary>
    /// The name of the scene captured in the menu whose content is placed at the expansion; null for
    /// an expansion without captured content.
    /// </summary>
    public string Source { get; set; }

    public bool HasSource => !string.IsNullOrEmpty(Source);

    public List<CopyDefinition> Copies { get; } = new();
    public List<WorldStateDefinition> WorldStates { get; } = new();
    public List<ConnectionDefinition> Connections { get; } = new();

    /// <summary>The properties of the expansion; the realtor offers those SoldByRealtor.</summary>
    public List<PropertyDefinition> Properties { get; } = new();

    public List<RegionDefinition> Regions { get; } = new();
    public List<GroundPlateDefinition> GroundPlates { get; } = new();
    public List<NavSeamDefinition> NavSeams { get; } = new();

    /// <summary>
    /// The first layer a world state names with UseLayer. Its assembly also serves the embedded models.
    /// </summary>
    public LayerSource Layer => WorldStates.FirstOrDefault(s => s?.Layer != null)?.Layer;
}

/// <summary>A layer JSON embedded as the manifest resource ResourceName of Assembly.</summary>
public sealed class LayerSource
{
    public Assembly Assembly { get; set; }
    public string ResourceName { get; set; }
}

/// <summary>
/// A rule of a world state on the objects of one world: Name and Parent select them (see
/// SceneIndex.Matches), Area is the world box it acts in.
/// </summary>
public sealed class ObjectRule
{
    public string Id { get; set; }
    public ObjectEffect Effect { get; set; }
    public WorldSide Side { get; set; }
    public Bounds Area { get; set; }
    public string Name { get; set; }
    public string Parent { get; set; }

    /// <summary>The terrain layer a Paint rule paints.</summary>
    public string PaintLayer { get; set; }

    /// <summary>World x/z points (Vector2.y is z) of a painted stroke; empty paints the Area.</summary>
    public List<Vector2> PaintPath { get; } = new();

    public float PaintWidth { get; set; }

    /// <summary>Defaults to full strength.</summary>
    public float PaintStrength { get; set; } = 1f;

    /// <summary>The Id, or the made id when there is none; logs and bookkeeping use it.</summary>
    internal string Key { get; set; }

    /// <summary>The id of a rule without one, made from its content, so it is the same on every resolve.</summary>
    public string MadeId() => WorldStateSignatures.OfRule(this);
}

public enum ObjectEffect
{
    /// <summary>Switches off the renderers of the selected objects.</summary>
    Hide,

    /// <summary>Switches off the renderers and colliders of the selected objects.</summary>
    Remove,

    /// <summary>Cuts the Area out of the selected meshes and box colliders.</summary>
    Cut,

    /// <summary>Cuts the Area out of the selected colliders only.</summary>
    CutCollision,

    /// <summary>Clears the terrain details in the Area.</summary>
    ClearDetails,

    /// <summary>Paints a terrain layer over the Area or along the PaintPath.</summary>
    Paint,
}

/// <summary>The game's own world comes first, so it is the default.</summary>
public enum WorldSide
{
    Main,
    Expansion,
}

public enum ModelCollider
{
    /// <summary>A mesh collider per mesh.</summary>
    Mesh,

    /// <summary>One box collider around the whole model.</summary>
    Box,

    None,
}

/// <summary>A Panel is a visible cube in a material; a Block an invisible box collider.</summary>
public enum BoxKind
{
    Panel,
    Block,
}

public enum PropertySurfaceKind
{
    Wall,
    Roof,
}

public enum PropertySurfaceFace
{
    Front,
    Back,
    Top,
    Bottom,
    Left,
    Right,
}

public enum ShopKind
{
    General,
}
