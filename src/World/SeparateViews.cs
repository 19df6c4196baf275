using MapExpansions.Lifecycle;
using UnityEngine;

namespace MapExpansions.World;

/// <summary>
/// A patch built in place of a main-world renderer stands below its expansion, not below the
/// renderer's object, so the game switching that object on or off would not reach it. Each frame
/// the patch is shown exactly while the object of the renderer it stands in for is active.
/// </summary>
internal static class SeparateViews
{
    private static readonly List<(BuiltExpansion Owner, MeshRenderer Source, MeshRenderer Made)> Made = new();

    internal static void NoteMade(BuiltExpansion owner, MeshRenderer source, MeshRenderer made)
    {
        Made.Add((owner, source, made));
    }

    public static void Tick()
    {
        // Patches destroyed meanwhile, with their state or expansion, are forgotten.
        Made.RemoveAll(m => m.Made == null);
        foreach (var (_, source, made) in Made)
        {
            var shown = source != null && source.gameObject.activeInHierarchy;
            if (made.gameObject.activeSelf != shown)
                made.gameObject.SetActive(shown);
        }
    }

    internal static void Clear() => Made.Clear();
}
