using UnityEngine;
using UnityEngine.SceneManagement;

namespace MapExpansions.Lifecycle;

/// <summary>
/// The objects of each world side: the Main scene without the expansions' own roots, and each
/// expansion's placed content.
/// </summary>
internal sealed class SceneIndex
{
    public Part Main { get; }

    public SceneIndex()
    {
        var scene = SceneManager.GetSceneByName("Main");
        // Roots named "MapExpansions." are the expansions' own, so they never count as main-world objects.
        Main = new Part(scene.IsValid()
            ? scene.GetRootGameObjects().Where(r => r != null && !r.name.StartsWith("MapExpansions.", StringComparison.Ordinal))
            : Enumerable.Empty<GameObject>());
    }

    /// <summary>The main world's part, or the expansion's content; null when that side has nothing placed.</summary>
    public Part Of(WorldSide side, BuiltExpansion b)
    {
        if (side == WorldSide.Main)
            return Main;
        return b?.Content == null ? null : new Part(new[] { b.Content });
    }

    /// <summary>
    /// An empty name matches any object; a non-empty parent must be the name of one of its ancestors.
    /// </summary>
    public static bool Matches(Transform t, string name, string parent)
    {
        if (!string.IsNullOrEmpty(name) && t.name != name)
            return false;
        if (string.IsNullOrEmpty(parent))
            return true;
        for (var p = t.parent; p != null; p = p.parent)
            if (p.name == parent)
                return true;
        return false;
    }

    /// <summary>Every terrain, renderer and collider below the given roots, inactive ones included, in hierarchy order.</summary>
    internal sealed class Part
    {
        public readonly List<Terrain> Terrains = new();
        public readonly List<Renderer> Renderers = new();
        public readonly List<Collider> Colliders = new();

        public Part(IEnumerable<GameObject> roots)
        {
            foreach (var root in roots)
            {
                Terrains.AddRange(root.GetComponentsInChildren<Terrain>(true));
                Renderers.AddRange(root.GetComponentsInChildren<Renderer>(true));
                Colliders.AddRange(root.GetComponentsInChildren<Collider>(true));
            }
        }
    }

    /// <summary>
    /// The world bounds of a part's renderers and colliders, taken once so several area queries need
    /// no rescan. Inactive or switched-off ones have no bounds and are measured at their pivot.
    /// </summary>
    internal sealed class AreaSnapshot
    {
        public readonly List<(Component Item, Bounds Bounds)> Items = new();

        public AreaSnapshot(Part part)
        {
            foreach (var r in part.Renderers)
                if (r != null)
                    Items.Add((r, r.enabled && r.gameObject.activeInHierarchy ? r.bounds : new Bounds(r.transform.position, Vector3.zero)));
            foreach (var c in part.Colliders)
                if (c != null)
                    Items.Add((c, c.enabled && c.gameObject.activeInHierarchy ? c.bounds : new Bounds(c.transform.position, Vector3.zero)));
        }

        /// <summary>The renderers and colliders whose bounds reach into the area.</summary>
        public IEnumerable<Component> In(Bounds area) => Items.Where(x => x.Item != null && x.Bounds.Intersects(area)).Select(x => x.Item);
    }
}
