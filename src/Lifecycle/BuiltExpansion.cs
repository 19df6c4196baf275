using MapExpansions.Connections;
using MapExpansions.Source;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MapExpansions.Lifecycle;

/// <summary>
/// One expansion placed in the Main scene: its root, where it stands, what it was built from and
/// everything it owns until teardown.
/// </summary>
internal sealed class BuiltExpansion
{
    public string Id { get; }
    public ExpansionDefinition Definition { get; }

    /// <summary>A root of the Main scene named "MapExpansions.&lt;id&gt;", standing at the frame.</summary>
    public GameObject Root { get; }
    public Frame Frame { get; }

    /// <summary>The captured scene the content came from; null for an expansion without a source.</summary>
    public CapturedSource Source { get; internal set; }

    /// <summary>The placed copy of the captured scene's root, below Root.</summary>
    public GameObject Content { get; internal set; }

    public List<BuiltConnection> Connections { get; } = new();

    /// <summary>Runtime assets destroyed at teardown, after the teardown actions ran.</summary>
    public List<Object> Owned { get; } = new();

    public List<Action> OnTeardown { get; } = new();

    public BuiltExpansion(ExpansionDefinition definition, GameObject root, Frame frame)
    {
        Id = definition.Id;
        Definition = definition;
        Root = root;
        Frame = frame;
    }

    public T Own<T>(T asset) where T : Object
    {
        Owned.Add(asset);
        return asset;
    }
}

/// <summary>
/// The placement of an expansion: its local space stands at Position, turned by Yaw degrees about
/// the vertical axis.
/// </summary>
internal sealed class Frame
{
    public readonly Vector3 Position;
    public readonly float Yaw;
    public readonly Quaternion Rotation;

    public Frame(Vector3 position, float yaw)
    {
        Position = position;
        Yaw = yaw;
        Rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    public Frame(LocalPoint at) : this(at.Position, at.Yaw)
    {
    }

    public Vector3 Resolve(Vector3 local) => Position + Rotation * local;

    /// <summary>A local x/z point (Vector2.y is local z) as world x/z.</summary>
    public Vector2 ToWorldXZ(Vector2 local)
    {
        var p = Resolve(new Vector3(local.x, 0f, local.y));
        return new Vector2(p.x, p.z);
    }

    /// <summary>
    /// The world x/z rectangle around a local one; with a yaw it encloses the four turned corners.
    /// </summary>
    public Rect ToWorld(Rect local)
    {
        var a = ToWorldXZ(local.min);
        var b = ToWorldXZ(local.max);
        var c = ToWorldXZ(new Vector2(local.xMin, local.yMax));
        var d = ToWorldXZ(new Vector2(local.xMax, local.yMin));
        return Rect.MinMaxRect(
            Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)),
            Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)));
    }
}
