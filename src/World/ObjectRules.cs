using MapExpansions.Lifecycle;
using UnityEngine;

namespace MapExpansions.World;

/// <summary>
/// The generic rules of a world state: Hide switches off the renderers of the objects a rule selects,
/// Remove their renderers and colliders. Instanced objects among them are also held out of the
/// instanced draw. What a rule switched off is kept per expansion and rule key until Revert puts it
/// back.
/// </summary>
internal static class ObjectRules
{
    private sealed class Applied
    {
        internal readonly List<(Renderer Renderer, nint Pointer, bool WasEnabled)> Renderers = [];
        internal readonly List<(Collider Collider, nint Pointer, bool WasEnabled)> Colliders = [];
        internal InstancedObjects.Holding Held;
    }

    private static readonly Dictionary<(string Expansion, string Rule), Applied> Rules = [];
    /// <summary>
    /// How many rules hold each component off, by native pointer. Only components that were on when a
    /// rule took them count, so a component off in vanilla never reads as held.
    /// </summary>
    private static readonly Dictionary<nint, int> Off = [];

    internal static bool CanRevert(ObjectEffect effect) => effect is ObjectEffect.Hide or ObjectEffect.Remove;

    internal static bool HoldsOff(nint pointer) => Off.ContainsKey(pointer);

    /// <summary>A material already loaded in the game, by name; null when none is.</summary>
    internal static Material LoadedMaterial(string name) => string.IsNullOrEmpty(name) ? null
        : Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m != null && m.name == name);

    /// <summary>
    /// Applies the rule to the main-world renderers and colliders it selects: by name and parent (an
    /// object selects everything below it), and with an Area only those reaching into it, found
    /// through the shared snapshot. Colliders switched off are added to detachedKeepAlive so their
    /// collider groups cannot switch them back on. The record is kept before anything changes, so a
    /// throw leaves Revert a record of what was done.
    /// </summary>
    internal static void ApplyState(BuiltExpansion b, SceneIndex index, ObjectRule rule, HashSet<nint> detachedKeepAlive,
        SceneIndex.AreaSnapshot snapshot)
    {
        var what = $"'{b.Id}' rule '{rule.Key}'";
        if (index == null) throw new InvalidOperationException($"{what}: object rules need a scene index");
        var hasArea = rule.Area.size != Vector3.zero;
        if (!hasArea && string.IsNullOrEmpty(rule.Name) && string.IsNullOrEmpty(rule.Parent)) throw new InvalidOperationException($"{what}: an object rule needs a name, a parent or an area");
        var main = index.Of(WorldSide.Main, b);
        var candidates = hasArea
            ? (snapshot ?? new SceneIndex.AreaSnapshot(main)).In(rule.Area)
            : main.Renderers.Concat<Component>(main.Colliders);
        // A record left from an earlier world is forgotten without touching anything.
        if (Rules.Remove((b.Id, rule.Key), out var stale)) Forget(stale);
        var applied = Rules[(b.Id, rule.Key)] = new Applied();
        var instanced = new List<Vector3>();
        foreach (var item in candidates.Where(c => c != null && Selected(c.transform, rule)).ToList())
        {
            // What another rule holds off counts as on, and this rule holds it too.
            if (item.TryCast<Renderer>() is { } renderer)
            {
                var on = renderer.enabled || HoldsOff(renderer.Pointer);
                applied.Renderers.Add((renderer, renderer.Pointer, on));
                if (on) Hold(renderer.Pointer);
                renderer.enabled = false;
                if (InstancedObjects.IsInstanced(renderer)) instanced.Add(renderer.transform.position);
            }
            // The ground is never taken away.
            else if (rule.Effect == ObjectEffect.Remove && item.TryCast<Collider>() is { } collider && collider.TryCast<TerrainCollider>() == null)
            {
                var on = collider.enabled || HoldsOff(collider.Pointer);
                applied.Colliders.Add((collider, collider.Pointer, on));
                if (on) Hold(collider.Pointer);
                collider.enabled = false;
                detachedKeepAlive.Add(collider.Pointer);
            }
        }
        if (instanced.Count > 0) applied.Held = InstancedObjects.Hold(instanced, what);
        Core.Log.Msg($"object rules: {what} {rule.Effect}: {applied.Renderers.Count} renderers ({instanced.Count} instanced) and {applied.Colliders.Count} colliders switched off");
    }

    internal static int AppliedTargets(string expansionId, ObjectRule rule) =>
        Rules.TryGetValue((expansionId, rule.Key), out var applied) ? applied.Renderers.Count + applied.Colliders.Count : 0;

    /// <summary>
    /// Puts back what the rule switched off, newest first, except what another rule still holds off, and
    /// returns how many components came back; -1 when the rule was never applied.
    /// </summary>
    internal static int Revert(BuiltExpansion b, ObjectRule rule)
    {
        if (!Rules.Remove((b.Id, rule.Key), out var applied)) return -1;
        Forget(applied);
        InstancedObjects.Release(applied.Held);
        var back = 0;
        for (var i = applied.Colliders.Count - 1; i >= 0; i--)
            if (applied.Colliders[i].Collider != null && !HoldsOff(applied.Colliders[i].Pointer)) { applied.Colliders[i].Collider.enabled = applied.Colliders[i].WasEnabled; back++; }
        for (var i = applied.Renderers.Count - 1; i >= 0; i--)
            if (applied.Renderers[i].Renderer != null && !HoldsOff(applied.Renderers[i].Pointer)) { applied.Renderers[i].Renderer.enabled = applied.Renderers[i].WasEnabled; back++; }
        Core.Log.Msg($"object rules: '{b.Id}' rule '{rule.Key}' reverted, {back} of {applied.Renderers.Count + applied.Colliders.Count} components back");
        return back;
    }

    /// <summary>Whether the rule's name and parent select the object or one of its ancestors.</summary>
    internal static bool Selected(Transform t, ObjectRule rule)
    {
        for (; t != null; t = t.parent)
            if (SceneIndex.Matches(t, rule.Name ?? "", rule.Parent)) return true;
        return false;
    }

    private static void Hold(nint pointer) => Off[pointer] = Off.GetValueOrDefault(pointer) + 1;

    private static void Forget(Applied applied)
    {
        foreach (var pointer in applied.Renderers.Where(r => r.WasEnabled).Select(r => r.Pointer)
            .Concat(applied.Colliders.Where(c => c.WasEnabled).Select(c => c.Pointer)))
            if (Off.TryGetValue(pointer, out var n) && n > 1) Off[pointer] = n - 1; else Off.Remove(pointer);
    }
}
