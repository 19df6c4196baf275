/*
 * Declarative descriptions of a world state and the objects it copies, moves and adds. A
 * WorldStateDefinition gathers object rules, copies, moves, property extensions, navigation and
 * weather-cover volumes, and an optional embedded layer. A CopyDefinition describes one placed
 * copy taken from a template, resource, model or prefab, and builds its boxes through chained
 * Panel and Block calls. Clone gives a copy whose lists can be edited without touching the source.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MapExpansions.Lifecycle;
using UnityEngine;

namespace MapExpansions;

public sealed class WorldStateDefinition
{
    public string Id { get; set; }
    public List<ObjectRule> Rules { get; } = new();
    public List<CopyDefinition> Copies { get; } = new();
    public List<ObjectMoveDefinition> Moves { get; } = new();
    public List<PropertyExtensionDefinition> PropertyExtensions { get; } = new();

    public Bounds? NavigationBounds { get; set; }

    public List<Vector3> NavigationProbes { get; } = new();

    public List<Bounds> NavigationExistingFloor { get; } = new();

    public List<string> NavigationAgents { get; } = new();

    public List<Bounds> WeatherCover { get; } = new();

    public LayerSource Layer { get; set; }

    /// <summary>
    /// Records the layer's assembly and resource name and returns the same instance, so the call
    /// can be chained after construction.
    /// </summary>
    public WorldStateDefinition UseLayer(Assembly assembly, string resourceName)
    {
        Layer = new LayerSource { Assembly = assembly, ResourceName = resourceName };
        return this;
    }
}

public sealed class CopyDefinition
{
    public string Id { get; set; }

    public string Template { get; set; }

    public string Resource { get; set; }

    public string ResourceRoot { get; set; }
    public string Model { get; set; }

    public string Prefab { get; set; }

    /// <summary>
    /// Null leaves the obstacle choice unset, which is distinct from false.
    /// </summary>
    public bool? Obstacle { get; set; }

    public ModelCollider Collider { get; set; } = ModelCollider.Mesh;

    public bool VisualOnly { get; set; }

    public bool? LightsOn { get; set; }

    public float? LightRange { get; set; }
    public float? LightIntensity { get; set; }

    public string LightSwitch { get; set; }
    public string Frame { get; set; }
    public LocalPoint At { get; set; }

    public string Onto { get; set; }

    public Vector3 OntoOffset { get; set; }

    public Vector3 OntoRotation { get; set; }

    public bool IndependentMesh { get; set; }
    public Vector3 Tilt { get; set; }

    public float Scale { get; set; } = 1f;

    public bool OwnMesh { get; set; } = true;

    /// <summary>
    /// Both lists have a private setter so that Clone can swap in fresh lists; outside code can
    /// only fill them.
    /// </summary>
    public List<string> Exclude { get; private set; } = new();

    public List<BoxDefinition> Boxes { get; private set; } = new();

    public WorldSide TemplateSide { get; set; }

    public CopyDefinition()
    {
    }

    internal CopyDefinition Clone()
    {
        // MemberwiseClone alone would share Exclude and Boxes with the source. Both are rebuilt,
        // and each box is cloned, so edits to either copy's lists or boxes stay separate. All
        // other members, including Added, are copied as they are.
        var copy = (CopyDefinition)MemberwiseClone();
        copy.Exclude = new List<string>(Exclude);
        copy.Boxes = Boxes.Select(b => b.Clone()).ToList();
        return copy;
    }

    public CopyDefinition(string id, string template, string frame, LocalPoint at)
    {
        Id = id;
        Template = template;
        Frame = frame;
        At = at;
    }

    /// <summary>
    /// OfModel and OfPrefab set only the id, their source and the position; every other member
    /// keeps its default, such as a mesh collider and a scale of 1.
    /// </summary>
    public static CopyDefinition OfModel(string id, string file, LocalPoint at,
        ModelCollider collider = ModelCollider.Mesh)
    {
        return new CopyDefinition { Id = id, Model = file, At = at, Collider = collider };
    }

    public static CopyDefinition OfPrefab(string id, string itemId, LocalPoint at)
    {
        return new CopyDefinition { Id = id, Prefab = itemId, At = at };
    }

    public static CopyDefinition OnObject(string id, string template, string frame,
        string onto, Vector3 offset = default,
        Vector3 rotation = default)
    {
        return new CopyDefinition
        {
            Id = id, Template = template, Frame = frame, Onto = onto,
            OntoOffset = offset, OntoRotation = rotation
        };
    }

    public CopyDefinition Panel(Vector3 min, Vector3 max, string material, string id = null)
    {
        return AddBox(BoxKind.Panel, min, max, material, id);
    }

    public CopyDefinition Block(Vector3 min, Vector3 max, string id = null)
    {
        return AddBox(BoxKind.Block, min, max, null, id);
    }

    /// <summary>
    /// Shared by Panel and Block. Min and max are taken per axis, so min (2, 0, 5) and max (0, 3,
    /// 1) give a box from (0, 0, 1) to (2, 3, 5). Without an id, the index passed to
    /// LayerMerge.BoxId is the count of boxes of the same kind already added. The first panel gets
    /// 0 and the second 1, however many blocks lie between them. An explicit id is used as given.
    /// </summary>
    private CopyDefinition AddBox(BoxKind kind, Vector3 min, Vector3 max, string material, string id)
    {
        var box = new Bounds();
        box.SetMinMax(Vector3.Min(min, max), Vector3.Max(min, max));
        Boxes.Add(new BoxDefinition
        {
            Id = string.IsNullOrEmpty(id) ? LayerMerge.BoxId(kind.ToString(), Boxes.Count(x => x.Kind == kind)) : id, Kind = kind,
            Box = box, Material = material
        });
        // Returns this so calls chain, as in copy.Panel(...).Block(...).
        return this;
    }

    /// <summary>
    /// Lazy filters over Boxes, so each enumeration also sees boxes added after the property was
    /// read.
    /// </summary>
    public IEnumerable<BoxDefinition> Panels => Boxes.Where(b => b.Kind == BoxKind.Panel);
    public IEnumerable<BoxDefinition> Blocks => Boxes.Where(b => b.Kind == BoxKind.Block);

    internal bool Added { get; set; }

    /// <summary>
    /// Describes where the copy comes from, by priority: a non-empty Resource comes first, then
    /// Model, then Prefab, otherwise the quoted Template. With both Model 'a.obj' and a Prefab set,
    /// the result is model 'a.obj'.
    /// </summary>
    internal string Source => string.IsNullOrEmpty(Resource)
        ? string.IsNullOrEmpty(Model)
            ? string.IsNullOrEmpty(Prefab)
                ? $"'{Template}'"
                : $"prefab '{Prefab}'"
            : $"model '{Model}'"
        : $"resource '{Resource}'";
}

public sealed class BoxDefinition
{
    public string Id { get; set; }
    public BoxKind Kind { get; set; }
    public Bounds Box { get; set; }
    public string Material { get; set; }
    public float TileMetres { get; set; }

    /// <summary>
    /// Every member is a string, enum, struct or float, so a memberwise copy is fully independent
    /// of the source.
    /// </summary>
    internal BoxDefinition Clone()
    {
        return (BoxDefinition)MemberwiseClone();
    }
}

public sealed class ObjectMoveDefinition
{
    public string Id { get; set; }
    public string Path { get; set; }
    public Vector3 Offset { get; set; }

    /// <summary>A missing object is skipped.</summary>
    public bool Optional { get; set; }
}
