using System.Collections;
using Il2CppScheduleOne.Calling;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.NPCs;
using MapExpansions.Lifecycle;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace MapExpansions.Source;

/// <summary>
/// In the menu, every source scene a registered expansion names is loaded, captured and unloaded again,
/// one after the other. The capture keeps the scene's objects, inactive, below a root of their own that
/// outlives the scene, and notes what the build needs of them: NavMeshes, pay phones and characters.
/// A game load asked for meanwhile waits in the load gate until the capture is done.
/// </summary>
internal static class SourceCapture
{
    private static readonly Dictionary<string, CapturedSource> Sources = new(StringComparer.Ordinal);

    /// <summary>The source scene being loaded for capture; null when none is.</summary>
    private static string _loading;
    private static int _cycle;

    public static bool Busy { get; private set; }

    /// <summary>The captured source scene of that name; null when it was not captured.</summary>
    internal static CapturedSource Captured(string key) => key != null && Sources.TryGetValue(key, out var s) ? s : null;

    public static void OnMenuReady()
    {
        if (Busy)
        {
            Core.Log.Msg("source: a capture is already running");
            return;
        }
        var keys = Registry.Definitions.Where(d => d.HasSource && Registry.GetState(d.Id) != ExpansionState.Rejected)
            .Select(d => d.Source).Distinct(StringComparer.Ordinal).ToList();
        if (keys.Count == 0)
            return;
        Busy = true;
        MelonCoroutines.Start(Capture(keys, Math.Max(1, Core.CaptureCycles.Value)));
    }

    private static IEnumerator Capture(List<string> keys, int cycles)
    {
        for (_cycle = 1; _cycle <= cycles; _cycle++)
            foreach (var key in keys)
            {
                _loading = key;
                var load = Begin(() => SceneManager.LoadSceneAsync(key, LoadSceneMode.Additive), $"loading scene '{key}'");
                if (load == null)
                {
                    Core.Log.Error($"source: scene '{key}' cannot be loaded; expansions on it are not built");
                    _loading = null;
                    continue;
                }
                // The loader's scene hook captures the scene as it arrives, before the load reports done.
                while (!load.isDone) yield return null;
                if (_loading != null)
                    Core.Log.Error($"source: scene '{key}' loaded without being captured");
                _loading = null;
                var unload = Begin(() => SceneManager.UnloadSceneAsync(key), $"unloading scene '{key}'");
                while (unload != null && !unload.isDone) yield return null;
            }
        // Busy is cleared first, so the deferred load that the gate resumes passes it.
        Busy = false;
        Core.Log.Msg($"source: capture done, {Sources.Count} source scenes kept ({cycles} cycles)");
        LoadGate.Release();
    }

    /// <summary>A scene operation started; null, with the error logged, when it cannot start, so the
    /// capture goes on and ends.</summary>
    private static AsyncOperation Begin(Func<AsyncOperation> start, string what)
    {
        try { return start(); }
        catch (Exception e) { Core.Log.Error($"source: {what} failed: {e.Message}"); return null; }
    }

    public static void OnSceneLoaded(string sceneName)
    {
        if (_loading == null || sceneName != _loading)
            return;
        var key = _loading;
        _loading = null;
        try
        {
            Keep(key, SceneManager.GetSceneByName(sceneName));
        }
        catch (Exception e)
        {
            Core.Log.Error($"source: capturing scene '{key}' failed: {e}");
        }
    }

    /// <summary>Moves the scene's roots below an inactive root that outlives the scene, and notes what the
    /// build reads of them. A capture repeated in a later cycle replaces the earlier one.</summary>
    private static void Keep(string key, Scene scene)
    {
        var root = new GameObject("MapExpansions.Source." + key);
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        foreach (var top in scene.GetRootGameObjects())
            top.transform.SetParent(root.transform, true);
        var captured = new CapturedSource { Key = key, SceneName = scene.name, Root = root };
        // The build adds the NavMeshes itself at the expansion's frame, so the surfaces in the kept
        // objects are switched off and never add theirs a second time.
        foreach (var surface in root.GetComponentsInChildren<NavMeshSurface>(true))
        {
            if (surface.navMeshData != null)
                captured.NavMeshes.Add(new NavSource { Data = surface.navMeshData, AgentTypeId = surface.agentTypeID, Name = surface.name,
                    Position = surface.transform.position, Rotation = surface.transform.rotation });
            surface.enabled = false;
        }
        foreach (var phone in root.GetComponentsInChildren<PayPhone>(true))
            captured.PayPhones.Add(PhoneOf(root.transform, phone.transform));
        foreach (var npc in root.GetComponentsInChildren<NPC>(true))
            captured.Characters.Add(SourceCharacter.Of(npc));
        var before = Sources.TryGetValue(key, out var old) ? old : null;
        if (before?.Root != null)
            Object.Destroy(before.Root);
        Sources[key] = captured;
        var counts = $"{root.transform.childCount} roots, {captured.NavMeshes.Count} NavMeshes, {captured.PayPhones.Count} pay phones, {captured.Characters.Count} characters";
        Core.Log.Msg($"source: scene '{key}' captured (cycle {_cycle}): {counts}");
        // Cycles after the first only show whether a capture repeats exactly.
        if (before != null && (before.NavMeshes.Count, before.PayPhones.Count, before.Characters.Count) !=
            (captured.NavMeshes.Count, captured.PayPhones.Count, captured.Characters.Count))
            Core.Log.Warning($"source: scene '{key}' captured differently from the cycle before");
    }

    /// <summary>The phone's child index on each level below the root, and its path of names.</summary>
    private static SourcePayPhone PhoneOf(Transform root, Transform phone)
    {
        var indices = new List<int>();
        var names = new List<string>();
        for (var t = phone; t != root; t = t.parent)
        {
            indices.Insert(0, t.GetSiblingIndex());
            names.Insert(0, t.name);
        }
        return new SourcePayPhone { Indices = indices.ToArray(), Path = string.Join("/", names) };
    }

    /// <summary>
    /// Strips a copy, at once, to what it shows: renderers with their mesh filters (their count and order
    /// kept), LOD groups and lights stay; networked objects, scripts, colliders and everything else go.
    /// </summary>
    internal static void StripVisual(GameObject copy)
    {
        var all = copy.GetComponentsInChildren<Component>(true);
        var removed = 0;
        // Last first, so a component goes before the one it was added after.
        for (var i = all.Length - 1; i >= 0; i--)
        {
            var c = all[i];
            if (c == null || c.TryCast<Transform>() != null || c.TryCast<MeshFilter>() != null || c.TryCast<Renderer>() != null
                || c.TryCast<LODGroup>() != null || c.TryCast<Light>() != null)
                continue;
            Object.DestroyImmediate(c);
            removed++;
        }
        Core.Log.Msg($"source: '{copy.name}' stripped to its visuals, {removed} components removed");
    }
}
