using MapExpansions.Connections;
using MapExpansions.Source;
using MapExpansions.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace MapExpansions.Lifecycle;

/// <summary>
/// Places every registered expansion into the Main scene once it is initialized: a root at its frame
/// with the captured content, the copies, pay phones, realtor listings, connections, weather cover
/// and nav seams; then reserves the networked slots of the world states and applies the pending
/// selections. When Main unloads, everything is taken out again.
/// </summary>
internal static class BuildPipeline
{
    private static readonly List<BuiltExpansion> Built = new();

    /// <summary>The owner label of the copies a definition declares itself.</summary>
    private const string DefinitionOwner = "definition";

    internal static IReadOnlyList<BuiltExpansion> All => Built;

    /// <summary>The scene index of the Main world; null until something is built.</summary>
    internal static SceneIndex Index { get; private set; }

    internal static BuiltExpansion Get(string id) => Built.FirstOrDefault(b => b.Id == id);

    /// <summary>
    /// Builds each registered expansion that is not rejected and not built yet, so a second call, also
    /// one in the middle of a game load, builds only what is missing.
    /// </summary>
    internal static void OnMainInitialized()
    {
        var missing = Registry.Definitions
            .Where(d => Registry.GetState(d.Id) != ExpansionState.Rejected && Get(d.Id) == null).ToList();
        if (missing.Count == 0)
            return;
        Index = new SceneIndex();
        var added = new List<BuiltExpansion>();
        foreach (var def in missing)
        {
            var b = Place(def);
            if (b == null)
                continue;
            Built.Add(b);
            added.Add(b);
        }
        Core.Log.Msg($"build: {added.Count}/{missing.Count} expansions placed, {Built.Count} stand in the world, {WeatherCover.AreaCount} weather cover areas, {NavLinks.Count} nav seams");
        if (added.Count == 0)
            return;
        // The networked copies of every state get their slots before any state is applied.
        foreach (var b in added)
            WorldStates.ReserveNetworkParts(b);
        WorldStates.ApplyPending();
    }

    /// <summary>
    /// Builds one expansion. A failure takes out what it had built and leaves the expansion unbuilt.
    /// </summary>
    private static BuiltExpansion Place(ExpansionDefinition def)
    {
        var root = new GameObject("MapExpansions." + def.Id);
        SceneManager.MoveGameObjectToScene(root, SceneManager.GetSceneByName("Main"));
        var b = new BuiltExpansion(def, root, new Frame(def.At));
        root.transform.SetPositionAndRotation(b.Frame.Position, b.Frame.Rotation);
        try
        {
            // The states take their layer sections before anything of them is reserved or applied.
            Layers.Load(def);
            PlaceContent(b);
            // The curves come before anything is handed to the other systems, so a bad route fails
            // with nothing to take back there.
            foreach (var c in def.Connections)
                b.Connections.Add(new BuiltConnection(c, b.Frame));
            MainCopies.Build(b, def.Copies, DefinitionOwner, DefinitionOwner);
            // The properties and roads can still throw, so they come before anything is handed to systems that
            // only the Main teardown clears; what they did themselves the expansion's teardown takes back.
            var placed = def.Properties.Where(property => Properties.Place(b, property)).ToList();
            foreach (var c in b.Connections)
                RoadSurface.Build(b, c, Index);
            PayPhones.Build(b);
            // A property stands in Main before the realtor offers it; one that cannot be placed is not offered.
            foreach (var property in placed.Where(p => p.SoldByRealtor))
                RealtorListings.Add(def.Id, property);
            foreach (var c in b.Connections)
            {
                SlopeAssist.Add(c);
                // Collider groups within a road width of the route stay on, so cars on it never
                // meet switched-off ground however far the player is.
                ColliderKeepAlive.KeepNear(c.Curve.Points, c.Curve.MaxRoadWidth, $"'{def.Id}' connection {c.Name}");
            }
            WeatherCover.Add(b);
            Seams(b);
        }
        catch (Exception e)
        {
            Core.Log.Error($"build: '{def.Id}' could not be placed; it stays out of the world: {e}");
            foreach (var p in MainCopies.All.Where(p => p.Expansion == b).ToList())
                MainCopies.Revert(p);
            root.SetActive(false);
            Dispose(b);
            // At once, so no lookup later in this frame finds its property copies.
            Object.DestroyImmediate(root);
            return null;
        }
        Core.Log.Msg($"build: '{def.Id}' placed at {b.Frame.Position} yaw {b.Frame.Yaw:0}, {b.Connections.Count} connections");
        return b;
    }

    /// <summary>
    /// A copy of the captured scene below the root, with its NavMeshes at the frame and its characters
    /// in their captured looks.
    /// </summary>
    private static void PlaceContent(BuiltExpansion b)
    {
        var def = b.Definition;
        if (!def.HasSource)
            return;
        var source = SourceCapture.Captured(def.Source)
            ?? throw new InvalidOperationException($"source '{def.Source}' was not captured");
        b.Source = source;
        // The copy keeps the captured hierarchy as it is, which the pay phones' child indices rely on.
        var content = Object.Instantiate(source.Root, b.Root.transform, false);
        content.name = source.Root.name;
        content.SetActive(true);
        b.Content = content;
        foreach (var nav in source.NavMeshes)
        {
            var instance = NavMesh.AddNavMeshData(nav.Data, b.Frame.Resolve(nav.Position), b.Frame.Rotation * nav.Rotation);
            if (!instance.valid)
            {
                Core.Log.Error($"build: '{b.Id}' NavMesh '{nav.Name}' could not be added; NPCs do not walk on it");
                continue;
            }
            b.OnTeardown.Add(instance.Remove);
        }
        foreach (var character in source.Characters)
            character.DressPlaced(content);
        Core.Log.Msg($"build: '{b.Id}' content of '{source.SceneName}' placed, {source.NavMeshes.Count} NavMeshes, {source.Characters.Count} characters");
    }

    /// <summary>NavMesh links at the definition's seams, for every agent type of the captured NavMeshes.</summary>
    private static void Seams(BuiltExpansion b)
    {
        var seams = b.Definition.NavSeams;
        if (seams.Count == 0)
            return;
        var agents = b.Source?.NavMeshes.Select(n => n.AgentTypeId).Distinct().ToList() ?? new List<int>();
        if (agents.Count == 0)
        {
            Core.Log.Warning($"build: '{b.Id}' has no captured NavMesh; its {seams.Count} seams are not linked");
            return;
        }
        foreach (var seam in seams)
            NavLinks.Add(b.Frame.Resolve(seam.A), b.Frame.Resolve(seam.B), seam.Width, agents);
    }

    /// <summary>Takes every expansion out of the world and resets the systems that hold its parts.</summary>
    internal static void OnMainUnloaded()
    {
        WorldStates.Teardown();
        // The copies take the models' cache with them.
        MainCopies.Clear();
        PayPhones.Clear();
        RealtorListings.Clear();
        WeatherCover.Clear();
        SlopeAssist.Clear();
        NavLinks.Clear();
        InstancedObjects.ReleaseAll();
        SeparateViews.Clear();
        for (var i = Built.Count - 1; i >= 0; i--)
            Dispose(Built[i]);
        Core.Log.Msg($"build: teardown, {Built.Count} expansions taken out of the world");
        Built.Clear();
        Index = null;
    }

    /// <summary>
    /// The teardown actions run first, last added first, while the owned assets still exist; then the
    /// assets and the root go.
    /// </summary>
    private static void Dispose(BuiltExpansion b)
    {
        for (var i = b.OnTeardown.Count - 1; i >= 0; i--)
        {
            try { b.OnTeardown[i](); }
            catch (Exception e) { Core.Log.Error($"build: '{b.Id}' teardown action failed: {e}"); }
        }
        b.OnTeardown.Clear();
        foreach (var asset in b.Owned)
            if (asset != null)
                Object.Destroy(asset);
        b.Owned.Clear();
        if (b.Root != null)
            Object.Destroy(b.Root);
    }
}
