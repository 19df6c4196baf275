/*
 * Holds what one scene capture collects: identifying key and scene name, root object, nav mesh
 * data with its placement, road nodes and links, characters, and pay phones.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MapExpansions.Source;

internal sealed class CapturedSource
{
    public string Key;
    public string SceneName;
    public GameObject Root;
    public readonly List<NavSource> NavMeshes = new();
    public readonly List<Vector3> RoadNodes = new();
    public readonly List<(int, int, bool)> RoadLinks = new();
    public readonly List<SourceCharacter> Characters = new();
    public readonly List<SourcePayPhone> PayPhones = new();
}

internal sealed class SourcePayPhone
{
    public int[] Indices;
    public string Path;
}

/// <summary>
/// Keeps the baked NavMeshData together with its agent type and the position and rotation at which
/// it is placed.
/// </summary>
internal sealed class NavSource
{
    public NavMeshData Data;
    public int AgentTypeId;
    public string Name;
    public Vector3 Position;
    public Quaternion Rotation;
}
