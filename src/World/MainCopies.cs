using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppFishNet.Observing;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Building.Doors;
using Il2CppScheduleOne.Dragging;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.Property;
using MapExpansions.Lifecycle;
using MapExpansions.Source;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace MapExpansions.World;

/// <summary>
/// Copies of world objects, rebuilt inside a built expansion at the poses its definitions store. A copy
/// without networked objects of its own stays a local object below the "Copies" holder; its templates
/// wait below the inactive "Copy Templates" holder. Networked parts are registered as spawnable prefabs,
/// spawned by the host and bound on clients as they arrive, then settled against the main world
/// (doors, obstacles, static batches and light-probe anchors) by <see cref="SettlePart"/>.
/// </summary>
internal static class MainCopies
{
    internal static readonly List<Placed> All = new();
    static readonly List<Part> Parts = new();
    static readonly Dictionary<nint, Dictionary<Vector3Int, Transform>> AnchorCells = new();
    static float _nextFind;
    static object? _spawnRoutine;
    static HashSet<nint>? _groupMembers;
    static int _groupFrame = -1;

    const float AnchorCell = 0.5f;

    /// <summary>One entry per copied networked object.</summary>
    internal sealed class Part
    {
        public string Key;
        public string Expansion;
        public string Owner;
        public string CopyId;
        public GameObject Template;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public NetworkObject? Instance;
        /// <summary>The copy whose obstacle setting applies to this part once it stands.</summary>
        public CopyDefinition? ObstacleOf;
        /// <summary>Maps the copy's world space back into the main world's.</summary>
        public Matrix4x4 ToMain;
        /// <summary>The holder of the part's light-probe anchors; null for copies not taken from the main world.</summary>
        public Transform? Anchors;
        /// <summary>No scene source: a prefab placed fresh, settling only reports where it stands.</summary>
        public bool Fresh;
        public bool Independent;
    }

    /// <summary>What <see cref="Build"/> returns: the built definition, its move, the local copy (null when networked
    /// as a whole) and its networked parts.</summary>
    internal sealed class Built
    {
        public CopyDefinition Def;
        public Matrix4x4 Move;
        public GameObject? Local;
        public readonly List<Part> Parts = new();
        public readonly List<ToggleableLight> ZoneLights = new();
        public readonly List<Object> Assets = new();
        /// <summary>The local copy's transform, or its first networked part's once that stands.</summary>
        public Transform? Handle => Local != null ? Local.transform : Parts.Count > 0 && Parts[0].Instance != null ? Parts[0].Instance!.transform : null;
    }

    /// <summary>A copy currently standing, with the expansion and layer it belongs to; <see cref="ApplyOne"/>
    /// and <see cref="Revert"/> keep it.</summary>
    internal sealed class Placed
    {
        public BuiltExpansion Expansion;
        public string LayerOwner;
        public Built Built;
        public string? StateSignature;
    }

    /// <summary>
    /// Rebuilds one placed copy from its current definition: the old copy is reverted and applied again.
    /// </summary>
    internal static Placed? Rebuild(Placed p, string why)
    {
        var b = p.Expansion;
        var d = p.Built.Def;
        var owner = Layers.OwnerLabel(p.LayerOwner);
        // The old copy is reverted before the new one is applied, so its draggable GUIDs are free
        // again when the new one claims them.
        Revert(p);
        var again = ApplyOne(b, d, owner, p.LayerOwner);
        if (again == null)
            Core.Log.Error($"copies: rebuild ({why}) of '{b.Id}' '{d.Id}' failed; the copy is missing until the world is rebuilt");
        // ReplaceCopy receives null when the rebuild failed.
        WorldStates.ReplaceCopy(p, again);
        return again;
    }

    /// <summary>The main-world objects the given copies take from, looked up once, and the lamps the
    /// access zones switch unless every copy is visual only.</summary>
    internal static MainLookup LookupFor(IReadOnlyCollection<CopyDefinition> defs) => new()
    {
        Found = FindInMain(MainNames(defs)),
        ZoneLights = defs.All(d => d.VisualOnly) ? new() : ZoneLightsOfMain(),
    };

    internal sealed class MainLookup
    {
        public Dictionary<string, Transform?> Found = null!;
        public HashSet<int> ZoneLights = null!;
        readonly Dictionary<string, GameObject?> _resources = new(StringComparer.Ordinal);

        public GameObject? Resource(string path)
        {
            if (!_resources.TryGetValue(path, out var r))
                _resources[path] = r = Resources.Load<GameObject>(path);
            return r;
        }
    }

    public static List<Built> Build(BuiltExpansion b, IReadOnlyList<CopyDefinition> defs, string owner,
        string layerOwner)
    {
        var built = new List<Built>();
        if (defs.Count == 0)
            return built;
        var list = defs.ToList();
        var lookup = LookupFor(list);
        var (templates, holder) = Holders(b);
        foreach (var d in list)
        {
            try
            {
                var local = BuildOne(b, d, owner, lookup, templates, holder);
                if (local != null)
                {
                    if (local.Local != null)
                        Obstacles.Apply(local, $"'{b.Id}' {owner} '{d.Id}'");
                    built.Add(local);
                    All.Add(new Placed { Expansion = b, LayerOwner = layerOwner, Built = local });
                }
            }
            catch (Exception e)
            {
                Core.Log.Error($"copies: '{b.Id}' {owner} copy '{d.Id}' of {d.Source} failed: {e}");
            }
        }
        Core.Log.Msg($"copies: '{b.Id}' {owner}: {built.Count}/{defs.Count} copies built, {built.Sum(x => x.Parts.Count)} networked parts");
        // Only one spawn routine runs at a time, and it handles every pending part, not just this
        // build's.
        if (Parts.Count > 0 && _spawnRoutine == null)
            _spawnRoutine = MelonCoroutines.Start(SpawnWhenNetworked());
        return built;
    }

    static HashSet<string> MainNames(IEnumerable<CopyDefinition> defs)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var d in defs)
        {
            // Only main-side templates need the main-scene lookup. A named frame's first segment
            // is looked up with them, since the frame resolves from the same lookup.
            if (d.TemplateSide != WorldSide.Main || string.IsNullOrEmpty(d.Template))
                continue;
            names.Add(FirstSegment(d.Template));
            if (!string.IsNullOrEmpty(d.Frame))
                names.Add(FirstSegment(d.Frame));
        }
        return names;
    }

    /// <summary>
    /// The inactive "Copy Templates" holder; it and its sibling "Copies" root are created on first use.
    /// </summary>
    internal static Transform TemplateHolder(BuiltExpansion b) => Holders(b).templates;

    static (Transform templates, Transform holder) Holders(BuiltExpansion b)
    {
        // Find looks only at the root's direct children.
        var templates = b.Root.transform.Find("Copy Templates")?.gameObject;
        if (templates == null)
        {
            templates = new GameObject("Copy Templates");
            // The holder is inactive, so everything below it stays inactive in the hierarchy.
            templates.SetActive(false);
            templates.transform.SetParent(b.Root.transform, false);
        }
        var holder = b.Root.transform.Find("Copies")?.gameObject;
        if (holder == null)
        {
            holder = new GameObject("Copies");
            holder.transform.SetParent(b.Root.transform, false);
        }
        return (templates.transform, holder.transform);
    }

    /// <summary>
    /// Builds and records one copy outside <see cref="Build"/>. A world-state copy gets its state key scope,
    /// and is rejected when one of its boxes was not built.
    /// </summary>
    internal static Placed? ApplyOne(BuiltExpansion b, CopyDefinition d, string owner, string layerOwner, MainLookup? lookup = null)
    {
        if (b?.Root == null)
        {
            Core.Log.Error($"copies: apply '{d?.Id}': the expansion is not built");
            return null;
        }
        var (templates, holder) = Holders(b);
        Built? built;
        try
        {
            // Only "state:" layers get a key scope derived from the definition. Their part keys
            // and draggable GUIDs therefore stay the same across rebuilds.
            var keyScope = layerOwner.StartsWith("state:", StringComparison.Ordinal) ? StateKeyScope(d) : null;
            built = BuildOne(b, d, owner, lookup ?? LookupFor(new[] { d }), templates, holder, keyScope);
        }
        catch (Exception e) { Core.Log.Error($"copies: apply '{b.Id}' {owner} '{d.Id}' failed: {e}"); return null; }
        if (built == null)
            return null;
        if (built.Local != null)
            Obstacles.Apply(built, $"'{b.Id}' {owner} '{d.Id}'");
        var p = new Placed { Expansion = b, LayerOwner = layerOwner, Built = built };
        if (layerOwner.StartsWith("state:", StringComparison.Ordinal))
        {
            // A state copy stands only with every box built: a panel needs its material, a
            // collider box its BoxCollider. Without a local copy, no box can be found.
            foreach (var box in d.Boxes)
            {
                var t = built.Local?.transform.Find(BoxName(box));
                var standing = t != null && (box.Kind == BoxKind.Panel
                    ? t.GetComponent<MeshRenderer>()?.sharedMaterial != null
                    : t.GetComponent<BoxCollider>() != null);
                if (!standing)
                {
                    Core.Log.Error($"copies: apply '{b.Id}' {owner} '{d.Id}' required {box.Kind} '{box.Id}' was not built; state copy rejected, see original box error above");
                    // Revert takes the parts already in the shared list out again; the copy was
                    // never added to All.
                    Revert(p);
                    return null;
                }
            }
        }
        All.Add(p);
        if (built.Parts.Count > 0 && _spawnRoutine == null)
            _spawnRoutine = MelonCoroutines.Start(SpawnWhenNetworked());
        Core.Log.Msg($"copies: apply '{b.Id}' {owner} '{d.Id}': built, {built.Parts.Count} networked parts");
        return p;
    }

    /// <summary>Gone from the world: the local copy, the networked parts and every list entry.</summary>
    internal static void Revert(Placed p)
    {
        if (p == null) return;
        var d = p.Built.Def;
        int despawned = 0, untouched = 0;
        foreach (var part in p.Built.Parts)
        {
            // The part leaves the shared list first, so neither Tick nor the spawn routine can
            // bind or spawn it again.
            Parts.Remove(part);
            if (part.Instance == null) continue;
            try
            {
                // Only the host despawns. A client leaves a spawned part to the host's despawn,
                // and an instance never spawned is destroyed locally.
                if (InstanceFinder.IsServer && part.Instance.IsSpawned)
                    InstanceFinder.ServerManager.Despawn(part.Instance.gameObject);
                else if (part.Instance.IsSpawned)
                    untouched++;
                else
                    Object.Destroy(part.Instance.gameObject);
                despawned++;
            }
            catch (Exception e)
            {
                Core.Log.Error($"copies: revert '{p.Expansion.Id}' {p.LayerOwner} '{d.Id}': removing part '{part.Key}' failed: {e}");
            }
            // The instance is cleared even when removal threw, so the entry holds no stale
            // instance.
            part.Instance = null;
        }
        int released = 0;
        if (p.Built.Local != null)
        {
            // Draggable GUID leases are given back before the copy is destroyed, so a rebuild can
            // claim the same GUIDs.
            foreach (var draggable in p.Built.Local.GetComponentsInChildren<SceneDraggable>(true))
                GuidLeases.Release(draggable, $"copy '{d.Id}' draggable '{draggable.name}'");
            released = StaticBatches.Release(p.Built.Local.transform);
            // Destroy takes effect at the end of the frame; switching the copy off first hides it
            // at once.
            p.Built.Local.SetActive(false);
            Object.Destroy(p.Built.Local);
        }
        p.Built.Local = null;
        All.Remove(p);
        int assetCount = p.Built.Assets.Count;
        // Assets are destroyed only for copies without networked parts. Otherwise the registered
        // part templates may still draw them, so they stay until teardown.
        if (p.Built.Parts.Count == 0)
            ReleaseAssets(p.Expansion, p.Built.Assets);
        else if (assetCount > 0)
            Core.Log.Msg($"copies: revert '{p.Expansion.Id}' {p.LayerOwner} '{d.Id}': {assetCount} assets stay until teardown; the registered part templates may still draw them");
        Core.Log.Msg($"copies: revert '{p.Expansion.Id}' {p.LayerOwner} '{d.Id}': taken out, {despawned} networked parts removed ({untouched} left to the host's despawn), {released} batch parts released, {assetCount - p.Built.Assets.Count} assets released");
    }

    /// <summary>Drops an expansion's ownership of released copy assets and destroys them.</summary>
    static void ReleaseAssets(BuiltExpansion b, List<Object> assets)
    {
        foreach (var a in assets)
        {
            b.Owned.Remove(a);
            if (a != null)
                Object.Destroy(a);
        }
        assets.Clear();
    }

    static Built? BuildOne(BuiltExpansion b, CopyDefinition d, string owner, MainLookup lookup, Transform templates, Transform holder,
        string? keyScope = null, bool reserve = false)
    {
        var assets = new List<Object>();
        // The count of parts before the build shows whether BuildCopy registered parts before it
        // threw. If it did, the assets are kept, because the registered templates may use them.
        var partsBefore = Parts.Count;
        try
        {
            var built = BuildCopy(b, d, owner, lookup, templates, holder, assets, keyScope, reserve);
            if (built != null)
                built.Assets.AddRange(assets);
            else
                ReleaseAssets(b, assets);
            return built;
        }
        catch
        {
            if (Parts.Count == partsBefore)
                ReleaseAssets(b, assets);
            else
                Core.Log.Warning($"copies: '{b.Id}' {owner} '{d.Id}' failed after registering networked parts; its {assets.Count} assets stay until teardown");
            throw;
        }
    }

    static Built? BuildCopy(BuiltExpansion b, CopyDefinition d, string owner, MainLookup lookup, Transform templates, Transform holder,
        List<Object> assets, string? keyScope, bool reserve)
    {
        var hasModel = !string.IsNullOrEmpty(d.Model);
        var hasPrefab = !string.IsNullOrEmpty(d.Prefab);
        var hasResource = !string.IsNullOrEmpty(d.Resource);
        if (string.IsNullOrEmpty(d.Id) || (!hasModel && !hasPrefab && !hasResource && string.IsNullOrEmpty(d.Template)))
        {
            Core.Log.Error($"copies: '{b.Id}' {owner} has a copy without id or template ('{d.Id}', '{d.Template}'); it is not built");
            return null;
        }
        // A prefab wins over model, resource and template, whichever of those are also set.
        if (hasPrefab)
            return BuildPrefab(b, d, owner);
        // Resource copies must be visual only. Anything else throws, and callers log it as a
        // failed copy.
        if (hasResource && !d.VisualOnly)
            throw new InvalidOperationException("resource copies require VisualOnly=true");
        // A global copy takes its template from the main scene: it has no model and no resource,
        // and is on the main side. Only global copies get probe anchors.
        var global = !hasModel && !hasResource && d.TemplateSide == WorldSide.Main;
        var side = hasModel ? "the expansion's models" : global ? "the main world" : "the expansion";
        var resource = hasResource ? lookup.Resource(d.Resource) : null;
        var resourceRoot = resource == null ? null
            : string.IsNullOrEmpty(d.ResourceRoot) ? resource.transform : resource.transform.Find(d.ResourceRoot);
        var template = hasResource
            ? resourceRoot
            : hasModel ? Models.Template(b, d.Model, d.Collider, templates)
            : global ? Resolve(lookup.Found, d.Template)
            : FindInExpansion(b, d.Template);
        if (template == null)
        {
            Core.Log.Error($"copies: '{b.Id}' {owner} copy '{d.Id}': {d.Source} is not in {side}; it is not built");
            return null;
        }
        // Model copies always use the template as their frame, even when a frame is named.
        var frame = string.IsNullOrEmpty(d.Frame) || hasModel ? template
            : hasResource ? template.Find(d.Frame)
            : global ? Resolve(lookup.Found, d.Frame)
            : FindInExpansion(b, d.Frame);
        if (frame == null)
        {
            Core.Log.Error($"copies: '{b.Id}' {owner} copy '{d.Id}': frame '{d.Frame}' is not in {side}; it is not built");
            return null;
        }
        // Reservation only concerns networked objects. A copy without any comes back empty, and
        // Reserve does not count it.
        if (reserve && template.GetComponentInChildren<NetworkObject>(true) == null)
            return new Built { Def = d };
        var at = At(b, d, owner);
        if (at == null)
            return null;
        // The move carries the source frame onto the target pose. The frame is taken without
        // scale, so the stored scale reaches the copy unchanged. Example: a frame at (10, 0, 0)
        // with no rotation and a target at (2, 0, 5) at scale 1 give a shift by (-8, 0, 5), so a
        // template piece at (10, 1, 0) lands at (2, 1, 5).
        var srcFrame = Matrix4x4.TRS(frame.position, frame.rotation, Vector3.one);
        var move = at.Value * srcFrame.inverse;       // the scale stays with the copy's own scale
        var workMove = move * template.localToWorldMatrix;
        // The inverse of the move maps a point of the copy back to where the same point stands in
        // the main world. Probe anchors and networked parts rely on it.
        var toMain = move.inverse;
        var anchorHolder = global ? AnchorHolder(b) : null;
        var built = new Built { Def = d, Move = move };
        // With an Onto target, that expansion object's renderers are also anchored to the main
        // world, through this copy's inverse move and under the same holder as the copy's own
        // anchors.
        if (global && !string.IsNullOrEmpty(d.Onto))
        {
            var under = FindInExpansion(b, d.Onto);
            var (anchored, cells) = AnchorProbes(anchorHolder!, under!.gameObject, toMain);
            if (anchored > 0)
                Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}': {anchored} renderers of '{d.Onto}' take their light probes in the main world at {cells} points");
        }

        // The copy is instantiated below the inactive templates holder, so it stays inactive in
        // the hierarchy while it is prepared.
        var go = Object.Instantiate(template.gameObject, templates);
        // Unity appends "(Clone)" to an instance's name; the copy takes the source's name instead.
        go.name = template.name;
        try
        {
            // Colliders, renderers and networked objects are paired with the source by index, so
            // waking has to run before anything changes the copy's components. Exclude, the visual
            // strip and Trim all come later.
            WakeColliders(b, d, owner, template, go);
            WakeRenderers(b, d, owner, template, go);
            // Only clients wake the original's unspawned parts; the host skips this.
            if (d.VisualOnly && !InstanceFinder.IsServer)
                WakeUnspawned(b, d, owner, template, go);
            if (d.LightsOn is { } on)
                foreach (var lamp in go.GetComponentsInChildren<ToggleableLight>(true))
                    lamp.isOn = on;
            // The capture runs before the copy is stripped, excluded or trimmed.
            var switched = string.IsNullOrEmpty(d.LightSwitch) ? null : SwitchedLamps.Capture(go);
            if (d.VisualOnly)
                SourceCapture.StripVisual(go);
            if (d.LightsOn is { } lightsOn)
            {
                var natives = go.GetComponentsInChildren<Light>(true);
                // A copy asked to be lit needs at least one native light. Asking for off with none
                // is allowed.
                if (lightsOn && natives.Length == 0)
                    throw new InvalidOperationException($"copy '{d.Id}' requests lighting but contains no native Light");
                foreach (var light in natives)
                    light.enabled = lightsOn;
                Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}': {natives.Length} native lights {(lightsOn ? "on" : "off")}");
            }
            // This block runs when either a range or an intensity is set.
            if ((d.LightRange ?? d.LightIntensity) is { })
            {
                var natives = go.GetComponentsInChildren<Light>(true);
                if (natives.Length == 0)
                    throw new InvalidOperationException($"copy '{d.Id}' sets light range or intensity but contains no native Light");
                foreach (var light in natives)
                {
                    if (d.LightRange is { } range) light.range = range;
                    if (d.LightIntensity is { } intensity) light.intensity = intensity;
                }
                Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}': {natives.Length} native lights, range {d.LightRange?.ToString() ?? "kept"}, intensity {d.LightIntensity?.ToString() ?? "kept"}");
            }
            if (d.IndependentMesh)
                IndependentCopies.Extract(b, template, go, d.OwnMesh, assets);
            // Reserved copies are reverted straight away, so their lamps are not set to follow a
            // switch.
            if (switched != null && !reserve)
                SwitchedLamps.Follow($"'{b.Id}' {owner} '{d.Id}'", b.Id, owner, go, d.LightSwitch!, switched);
            if (!d.VisualOnly)
                LocalSwitches(b, d, owner, go);
            if (!d.VisualOnly)
                Draggables(b, d, owner, keyScope, go);
        }
        catch
        {
            // DestroyImmediate removes the half-built copy before the exception leaves. BuildOne
            // then decides what happens to its assets.
            Object.DestroyImmediate(go);
            throw;
        }
        // The pose is set only after preparation. workMove is the move applied to the template's
        // world matrix, so the copy takes the position, rotation and lossy scale the template
        // would have after the move.
        go.transform.SetPositionAndRotation(workMove.GetColumn(3), workMove.rotation);
        go.transform.localScale = workMove.lossyScale;
        if (!d.VisualOnly)
            HoldWhileSourceOff(b, d, owner, template, go);

        // Lamps of the source that an access zone switches are followed by their copies.
        var sourceLights = template.GetComponentsInChildren<ToggleableLight>(true);
        // Lamps pair with the source by index too. That holds only because Trim and the boxes come
        // after this. With unequal counts, no lamp of the copy is paired at all.
        var copyLights = go.GetComponentsInChildren<ToggleableLight>(true);
        if (!d.VisualOnly && sourceLights.Length == copyLights.Length)
        {
            for (var i = 0; i < sourceLights.Length; i++)
                if (sourceLights[i] != null && lookup.ZoneLights.Contains(sourceLights[i].GetInstanceID()))
                    built.ZoneLights.Add(copyLights[i]);
        }
        else if (!d.VisualOnly)
            Core.Log.Error($"copies: '{b.Id}' {owner} '{d.Id}': {copyLights.Length} lamps in the copy against {sourceLights.Length} in {d.Source}; no lamp of it follows opening hours");

        Trim(b, d, owner, go);
        AddPanels(b, d, owner, go, move, assets);
        built.ZoneLights.RemoveAll(l => l == null);

        // Each outermost networked object becomes a registered prefab of its own, spawned by the host
        // at the pose it has in the copy.
        var partsNetworked = go.GetComponentsInChildren<NetworkObject>(true);
        // Only the outermost network objects become parts; nested ones travel inside their outer
        // part.
        var networked = partsNetworked.Where(n => n != null && !HasNetworkedAncestor(n, go.transform)).ToList();
        for (var k = 0; k < networked.Count; k++)
        {
            var np = networked[k];
            // The key is built only from names and the part's index, so building the same copy
            // again gives the same keys. Example: owner "Layer A" and copy "shop" in expansion
            // "docks" give "copy:docks/layer-a/shop/1" for the second part. State copies put their
            // key scope in place of owner and id.
            var key = $"copy:{b.Id}/{keyScope ?? KeyOf(owner) + "/" + d.Id}/{k}";
            var t = np.transform;
            // The pose is read while the part is still below the copy, so it is the part's pose
            // after the move.
            var part = new Part { Key = key, Expansion = b.Id, Owner = owner, CopyId = d.Id, Template = np.gameObject,
                Position = t.position, Rotation = t.rotation, Scale = t.lossyScale, ToMain = toMain, Anchors = anchorHolder,
                Independent = d.IndependentMesh };
            t.SetParent(templates, true);           // the part keeps its world pose below the inactive templates
            var nested = SpawnablePrefabs.Detach(np);
            SpawnablePrefabs.OpenObserver(np.GetComponent<NetworkObserver>());
            // A part that fails to register is dropped, but k still advances, so the keys of later
            // parts do not shift.
            if (!SpawnablePrefabs.Register(key, np, "copies"))
            {
                Object.Destroy(np.gameObject);
                continue;
            }
            Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}' networked part '{np.name}' ({nested} nested) stands at {part.Position}");
            built.Parts.Add(part);
            Parts.Add(part);
        }

        // When the copy's root is its outermost network object, the root itself was moved under the
        // templates and registered. There is then no local copy, and it never joins the Copies
        // holder. Only in this case does the part carry the copy's obstacle setting.
        if (networked.Count == 1 && networked[0].gameObject == go)
        {
            Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}' is networked as a whole");
            if (built.Parts.Count == 1)
                built.Parts[0].ObstacleOf = d;
            return built;
        }

        // Until this point the copy sits inactive below the templates. Moving it under the active
        // holder and switching it on is what wakes its components.
        go.transform.SetParent(holder, true);
        go.SetActive(true);

        var (shared, roots, _) = StaticBatches.Follow(go.transform, move, $"{owner} {d.Id}", d.IndependentMesh);
        int anchors, probeCells;
        if (anchorHolder == null)
            (anchors, probeCells) = (0, 0);
        else
            (anchors, probeCells) = AnchorProbes(anchorHolder, go, toMain);
        built.Local = go;
        Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}' from {d.Source} stands at {go.transform.position}, {go.GetComponentsInChildren<Renderer>(true).Length} renderers, {shared} batched over {roots} roots, {anchors} take their light probes at {probeCells} points of the main world, {built.ZoneLights.Count} lamps follow opening hours");
        return built;
    }

    /// <summary>
    /// The copy's target pose: the stored point below the expansion root, or the named frame's pose plus
    /// the stored offset, scaled by the copy's scale. A missing frame logs its error and returns null.
    /// </summary>
    static Matrix4x4? At(BuiltExpansion b, CopyDefinition d, string owner)
    {
        if (string.IsNullOrEmpty(d.Onto))
            return Matrix4x4.TRS(b.Root.transform.TransformPoint(d.At.Position),
                AtRotation(b, d), Vector3.one * d.Scale);
        var frame = FindInExpansion(b, d.Onto);
        if (frame == null)
        {
            Core.Log.Error($"copies: '{b.Id}' {owner} copy '{d.Id}': '{d.Onto}' is not in the expansion; it is not built");
            return null;
        }
        return Matrix4x4.TRS(frame.position, frame.rotation, Vector3.one) *
               Matrix4x4.TRS(d.OntoOffset, Quaternion.Euler(d.OntoRotation), Vector3.one * d.Scale);
    }

    /// <summary>A copy of a loaded game prefab with a network object on its root, placed like any other
    /// copy and spawned fresh by the host.</summary>
    static Built? BuildPrefab(BuiltExpansion b, CopyDefinition d, string owner)
    {
        var prefab = GamePrefabs.Template(d.Prefab);
        if (prefab == null)
        {
            Core.Log.Error($"copies: '{b.Id}' {owner} copy '{d.Id}': prefab '{d.Prefab}' is not available; it is not built");
            return null;
        }
        if (prefab.GetComponent<NetworkObject>() == null)
        {
            Core.Log.Error($"copies: '{b.Id}' {owner} copy '{d.Id}': prefab '{d.Prefab}' has no network object on its root; it is not built");
            return null;
        }
        var at = At(b, d, owner);
        if (at == null) return null;
        var pose = prefab.transform;
        var srcFrame = Matrix4x4.TRS(pose.position, pose.rotation, Vector3.one);
        // The move cancels the prefab's own pose, so the part stands exactly at the target pose,
        // with the prefab's local scale times the copy's scale. Example: a target at (3, 0, 4)
        // with scale 2 and a prefab scale of 1 puts the part at (3, 0, 4) with scale 2.
        var move = at.Value * srcFrame.inverse;
        var workMove = move * Matrix4x4.TRS(pose.position, pose.rotation, pose.localScale);
        // Fresh with an identity ToMain: settling this part stops after doors and obstacle and
        // only reports where it stands.
        var part = new Part { Key = $"prefab:{b.Id}/{KeyOf(owner)}/{d.Id}", Expansion = b.Id, Owner = owner, CopyId = d.Id, Template = prefab,
            Position = workMove.GetColumn(3), Rotation = workMove.rotation, Scale = workMove.lossyScale,
            ToMain = Matrix4x4.identity, Fresh = true, ObstacleOf = d };
        var built = new Built { Def = d, Move = move };
        built.Parts.Add(part);
        Parts.Add(part);
        Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}' is prefab '{d.Prefab}' ('{prefab.name}'), to stand at {part.Position}");
        return built;
    }

    /// <summary>The copy's boxes: visible panels and invisible box colliders.</summary>
    static void AddPanels(BuiltExpansion b, CopyDefinition d, string owner, GameObject go, Matrix4x4 move, List<Object> assets)
    {
        foreach (var box in d.Boxes)
            AddBox(b, d, owner, go.transform, move, box, assets);
    }

    internal static string BoxName(BoxDefinition box) => $"MapExpansions.{box.Kind}.{box.Id}";

    internal static GameObject? AddBox(BuiltExpansion b, CopyDefinition d, string owner,
        Transform copy, Matrix4x4 move, BoxDefinition box, List<Object> assets)
    {
        var panel = box.Box;
        GameObject go;
        if (box.Kind == BoxKind.Panel)
        {
            var material = ObjectRules.LoadedMaterial(box.Material);
            if (material == null)
            {
                Core.Log.Error($"copies: '{b.Id}' {owner} '{d.Id}' panel '{box.Id}': no loaded material '{box.Material}'; the panel at {panel.center} is left out");
                return null;
            }
            // A cube drawn in the given material, without a collider of its own.
            go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.layer = copy.gameObject.layer;
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
            if (box.TileMetres > 0)
            {
                var filter = go.GetComponent<MeshFilter>();
                var tiled = TiledCube(b, filter.sharedMesh, panel, box.TileMetres, box.Id);
                filter.sharedMesh = tiled;
                assets.Add(tiled);
            }
        }
        else
        {
            go = new GameObject();
            go.AddComponent<BoxCollider>();
        }
        go.name = BoxName(box);
        go.transform.SetPositionAndRotation(move.MultiplyPoint3x4(panel.center), move.rotation);
        go.transform.localScale = Vector3.Scale(panel.size, move.lossyScale);
        go.transform.SetParent(copy, true);
        Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}': {box.Kind.ToString().ToLowerInvariant()} '{box.Id}' of {panel.size}{(box.Kind == BoxKind.Panel ? " in '" + box.Material + "'" : "")} stands at {go.transform.position}");
        return go;
    }

    /// <summary>A cube with box projection: each face covers <paramref name="tile"/> metres, so a texture
    /// image keeps that size on walls, ceiling and floor alike instead of being stretched.</summary>
    static Mesh TiledCube(BuiltExpansion b, Mesh cube, Bounds bounds, float tile, string id)
    {
        var src = cube.vertices;
        var normals = cube.normals;
        var uv = new Vector2[src.Length];
        for (var i = 0; i < src.Length; i++)
        {
            // Unity's cube has its vertices at ±0.5, so scaling by the size and adding the centre
            // gives metres in panel space.
            var p = Vector3.Scale(src[i], bounds.size) + bounds.center;     // panel space, metres from the origin
            var n = normals[i];
            var ax = Mathf.Abs(n.x);
            var ay = Mathf.Abs(n.y);
            var az = Mathf.Abs(n.z);
            // The dominant axis of the normal picks the projection; on ties x wins over y, and y
            // over z. With a 2 m tile, a face 4 m across and centred at the origin runs from -1 to
            // 1: the image repeats twice.
            uv[i] = (ax >= ay && ax >= az ? new Vector2(p.z, p.y)           // projected along the face normal
                   : ay >= az ? new Vector2(p.x, p.z) : new Vector2(p.x, p.y)) / tile;
        }
        var mesh = new Mesh
        {
            name = "MapExpansions.Panel." + id,
            vertices = src,
            normals = normals,
            tangents = cube.tangents,
            uv = uv,
            triangles = cube.triangles,
        };
        mesh.RecalculateBounds();
        // The cube's tangents follow its own uv, not the projected one.
        mesh.RecalculateTangents();
        b.Own(mesh);
        return mesh;
    }

    static Transform AnchorHolder(BuiltExpansion b)
    {
        var t = b.Root.transform.Find("Probe Anchors");
        if (t != null)
            return t;
        t = new GameObject("Probe Anchors").transform;
        t.SetParent(b.Root.transform, false);
        return t;
    }

    /// <summary>
    /// Gives each renderer that uses light probes and has no anchor yet an anchor placed from the main
    /// world's point of view, one per 0.5 m cell shared under the holder. Inactive renderers have no
    /// bounds and are measured at their pivot. Returns the renderers anchored and the cells they use.
    /// </summary>
    static (int anchored, int cells) AnchorProbes(Transform holder, GameObject go, Matrix4x4 toMain)
    {
        // Cells are kept per holder, so every copy anchored to one holder shares one anchor object
        // per cell.
        if (!AnchorCells.TryGetValue(holder.Pointer, out var cells))
            AnchorCells[holder.Pointer] = cells = new Dictionary<Vector3Int, Transform>();
        int anchored = 0, inactive = 0;
        var used = new HashSet<Vector3Int>();
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers that already have an anchor are skipped, so a second pass over the same
            // copy keeps the first anchors.
            if (r == null || r.lightProbeUsage == LightProbeUsage.Off || r.probeAnchor != null)
                continue;
            Vector3 at;
            if (r.gameObject.activeInHierarchy)
                at = r.bounds.center;
            else
            {
                at = r.transform.position;
                inactive++;
            }
            // Cells are measured in main-world space. Example: a point mapped to (1.2, 0.3, -0.1)
            // divides to (2.4, 0.6, -0.2) and floors to cell (2, 0, -1).
            var cell = Vector3Int.FloorToInt(toMain.MultiplyPoint3x4(at) / AnchorCell);
            // A cached anchor that has since been destroyed compares equal to null and is made
            // anew.
            if (!cells.TryGetValue(cell, out var anchor) || anchor == null)
            {
                anchor = new GameObject("Probe Anchor").transform;
                anchor.SetParent(holder, false);
                // The position is set in world space after parenting, so the anchor stands at the
                // cell centre in the main world whatever the holder's pose. For cell (2, 0, -1)
                // that centre is (1.25, 0.25, -0.25).
                anchor.position = ((Vector3)cell + Vector3.one * 0.5f) * AnchorCell;
                cells[cell] = anchor;
            }
            r.probeAnchor = anchor;
            used.Add(cell);
            anchored++;
        }
        if (inactive > 0)
            Core.Log.Msg($"copies: {inactive} inactive renderers below '{go.name}' take their light probes from their pivot, not their bounds");
        return (anchored, used.Count);
    }

    /// <summary>Reserves the prefab slots of world-state copies: each copy with networked objects is built
    /// once under its state key scope and taken down again, so its networked parts stay registered.</summary>
    internal static int Reserve(BuiltExpansion b, IReadOnlyList<CopyDefinition> defs)
    {
        if (defs.Count == 0)
            return 0;
        var list = defs.ToList();
        var lookup = LookupFor(list);
        var (templates, holder) = Holders(b);
        int slots = 0, groups = 0;
        foreach (var d in list)
        {
            Built? built;
            try
            {
                built = BuildOne(b, d, "states", lookup, templates, holder, StateKeyScope(d), true);
            }
            catch (Exception e)
            {
                Core.Log.Error($"copies: '{b.Id}' reserving the networked parts of state copy '{d.Id}' failed: {e}");
                continue;
            }
            if (built == null)
                Core.Log.Error($"copies: '{b.Id}' state copy '{d.Id}' could not be built; its networked parts have no reserved slot");
            else if (built.Parts.Count != 0 || built.Local != null)
            {
                slots += built.Parts.Count;
                groups++;
                // Revert removes the parts from the shared list and destroys the copy, but makes
                // no call to unregister them, so their registrations stay.
                Revert(new Placed { Expansion = b, LayerOwner = "reserve", Built = built });
            }
        }
        Core.Log.Msg($"copies: '{b.Id}' reserved {slots} prefab slots for the networked parts of {groups} of {defs.Count} world-state copies");
        return slots;
    }

    static string KeyOf(string owner)
    {
        // Example: "Layer A!" becomes "layer-a-", then "layer-a" after the trim.
        var filtered = owner.Select(c => char.IsLetterOrDigit(c) || c == '-' ? char.ToLowerInvariant(c) : '-');
        return new string(filtered.ToArray()).Trim('-');
    }

    /// <summary>
    /// Switches on, in the copy only, the colliders the original has off because an object rule, a state
    /// cut or a kept-alive collider group holds them off; colliders off in vanilla stay off.
    /// </summary>
    static void WakeColliders(BuiltExpansion b, CopyDefinition d, string owner, Transform src, GameObject go)
    {
        var sources = src.GetComponentsInChildren<Collider>(true);
        var copies = go.GetComponentsInChildren<Collider>(true);
        // Pairing by index needs equal counts; on a mismatch nothing is woken.
        if (sources.Length != copies.Length)
        {
            Core.Log.Warning($"copies: '{b.Id}' {owner} '{d.Id}': {sources.Length} colliders on the original, {copies.Length} on the copy; colliders the original has off stay off");
            return;
        }
        HashSet<nint>? group = null;
        int off = 0, grouped = 0, ruled = 0, cut = 0;
        for (var i = 0; i < sources.Length; i++)
        {
            if (sources[i] == null || copies[i] == null || copies[i].enabled)
                continue;
            off++;
            var pointer = sources[i].Pointer;
            // The reasons are checked in order: rule, cut, collider group. Group members are
            // fetched only once a collider is off for neither of the first two reasons.
            if (ObjectRules.HoldsOff(pointer))
                ruled++;
            else if (StateCuts.HoldsOff(pointer))
                cut++;
            else
            {
                group ??= GroupMembersThisFrame();
                // A collider off for none of these reasons is off in vanilla and stays off.
                if (!group.Contains(pointer))
                    continue;
                grouped++;
            }
            copies[i].enabled = true;                            // on the copy only; the source is left as the game made it
        }
        var woken = grouped + ruled + cut;
        Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}': {sources.Length} colliders, {off} off on the original, {woken} switched on in the copy (collider group {grouped}, rule {ruled}, cut {cut}), {off - woken} off in vanilla stay off");
    }

    static HashSet<nint> GroupMembersThisFrame()
    {
        // Cached for one frame, so building many copies in one frame asks for the group members
        // once.
        if (_groupMembers == null || _groupFrame != Time.frameCount)
        {
            _groupMembers = ColliderKeepAlive.GroupMembers();
            _groupFrame = Time.frameCount;
        }
        return _groupMembers;
    }

    /// <summary>
    /// Switches on, in the copy only, the renderers the original has off because an object rule or a
    /// state cut holds them off; renderers off in vanilla stay off.
    /// </summary>
    static void WakeRenderers(BuiltExpansion b, CopyDefinition d, string owner, Transform src, GameObject go)
    {
        var sources = src.GetComponentsInChildren<Renderer>(true);
        var copies = go.GetComponentsInChildren<Renderer>(true);
        if (sources.Length != copies.Length)
        {
            Core.Log.Warning($"copies: '{b.Id}' {owner} '{d.Id}': {sources.Length} renderers on the original, {copies.Length} on the copy; renderers a rule or cut holds off on the original stay off");
            return;
        }
        int off = 0, ruled = 0, cut = 0;
        for (var i = 0; i < sources.Length; i++)
        {
            if (sources[i] == null || copies[i] == null || copies[i].enabled)
                continue;
            off++;
            var pointer = sources[i].Pointer;
            if (ObjectRules.HoldsOff(pointer))
                ruled++;
            else if (StateCuts.HoldsRendererOff(pointer))
                cut++;
            else
                continue;
            copies[i].enabled = true;                            // on the copy only; the source is left as the game made it
        }
        if (off > 0)
            Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}': {sources.Length} renderers, {off} off on the original, {ruled + cut} switched on in the copy (rule {ruled}, cut {cut}), {off - ruled - cut} off in vanilla stay off");
    }

    /// <summary>
    /// On a client, networked objects of the original that are inactive and not spawned yet are switched
    /// on in the copy.
    /// </summary>
    static void WakeUnspawned(BuiltExpansion b, CopyDefinition d, string owner, Transform src, GameObject go)
    {
        var sources = src.GetComponentsInChildren<NetworkObject>(true);
        var copies = go.GetComponentsInChildren<NetworkObject>(true);
        if (sources.Length == 0)
            return;
        if (sources.Length != copies.Length)
        {
            Core.Log.Warning($"copies: '{b.Id}' {owner} '{d.Id}': {copies.Length} networked objects in the copy against {sources.Length} in the original; parts the client has not spawned yet stay as they are");
            return;
        }
        int woke = 0;
        for (var i = 0; i < sources.Length; i++)
        {
            var n = sources[i];
            if (n == null || n.IsSpawned || n.gameObject.activeSelf || copies[i] == null)
                continue;
            copies[i].gameObject.SetActive(true);
            woke++;
        }
        if (woke > 0)
            Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}': {woke} parts of the original wait for their spawn on this client; switched on in the copy");
    }

    static bool HasNetworkedAncestor(NetworkObject n, Transform top)
    {
        // The walk stops above top, so top itself counts as an ancestor. For the copy's root the
        // loop is empty, and the root is outermost.
        for (var t = n.transform.parent; t != null && t != top.parent; t = t.parent)
            if (t.GetComponent<NetworkObject>() != null)
                return true;
        return false;
    }

    /// <summary>The modular switch of a copy's standing networked part; null before one stands.</summary>
    internal static ModularSwitch? SwitchOfCopy(string expansion, string copyId)
    {
        foreach (var p in Parts)
        {
            if (p.Instance == null || p.Expansion != expansion || p.CopyId != copyId)
                continue;
            var s = p.Instance.GetComponentInChildren<ModularSwitch>(true);
            if (s != null)
                return s;
        }
        return null;
    }

    /// <summary>One stable scope per state instance, so states do not interfere with one another and
    /// repeated rebuilds reuse the same keys.</summary>
    internal static string StateKeyScope(CopyDefinition d)
        => "states/" + KeyOf(d.Id) + "/" + StableHash(Lifecycle.WorldStateSignatures.Of(d));

    /// <summary>FNV-1a, stable across processes.</summary>
    static string StableHash(string text)
    {
        // string.GetHashCode is randomised per process in .NET, hence a hash of its own. It hashes
        // UTF-16 chars, and the result is always 16 lowercase hex digits.
        const ulong OffsetBasis = 14695981039346656037ul;
        const ulong Prime = 1099511628211ul;
        var h = OffsetBasis;
        foreach (var c in text)
        {
            h ^= c;
            h *= Prime;
        }
        return h.ToString("x16");
    }

    /// <summary>The copy's placed rotation: the root's rotation, the stored yaw and the stored tilt.</summary>
    static Quaternion AtRotation(BuiltExpansion b, CopyDefinition d)
        => b.Root.transform.rotation * Quaternion.Euler(0f, d.At.Yaw, 0f) * Quaternion.Euler(d.Tilt);

    /// <summary>A copy's pose into its definition, in both modes: relative to the expansion root, or to a
    /// named frame. The yaw goes to <see cref="CopyDefinition.At"/>, the rest into the tilt; the scale is
    /// stored as given.</summary>
    internal static bool SetFramePose(BuiltExpansion b, CopyDefinition d, Vector3 pos, Quaternion rot, float scale)
    {
        if (string.IsNullOrEmpty(d.Onto))
        {
            var local = Quaternion.Inverse(b.Root.transform.rotation) * rot;
            // The yaw is the root-relative euler y, kept in [0, 360).
            var yaw = Mathf.Repeat(local.eulerAngles.y, 360f);
            d.At = new LocalPoint(b.Root.transform.InverseTransformPoint(pos), yaw);
            var tilt = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * local;
            // Whatever rotation is left after the yaw is the tilt. Under 0.01° it is stored as
            // zero.
            d.Tilt = Quaternion.Angle(tilt, Quaternion.identity) < 0.01f ? Vector3.zero : tilt.eulerAngles;
        }
        else
        {
            var f = FindInExpansion(b, d.Onto);
            if (f == null)
            {
                Core.Log.Error($"copies: '{b.Id}' '{d.Id}': '{d.Onto}' is gone; the pose is not written into the definition");
                return false;
            }
            d.OntoOffset = Quaternion.Inverse(f.rotation) * (pos - f.position);
            // In frame mode the whole rotation goes into OntoRotation, with no yaw split.
            d.OntoRotation = (Quaternion.Inverse(f.rotation) * rot).eulerAngles;
        }
        d.Scale = scale;
        return true;
    }

    /// <summary>
    /// Shifts every part of a copy by <paramref name="delta"/> and writes the move into the onto offset or
    /// the stored point; the copy's move matrix takes it too.
    /// </summary>
    internal static void Shift(Placed p, Vector3 delta)
    {
        var d = p.Built.Def;
        var b = p.Expansion;
        if (string.IsNullOrEmpty(d.Onto))
            d.At = new LocalPoint(d.At.Position + b.Root.transform.InverseTransformVector(delta), d.At.Yaw);
        else
        {
            var parent = FindInExpansion(b, d.Onto);
            if (parent == null)
            {
                Core.Log.Error($"copies: '{b.Id}' {p.LayerOwner} '{d.Id}': '{d.Onto}' is gone; the move is not written into the definition");
                return;
            }
            d.OntoOffset += Quaternion.Inverse(parent.rotation) * delta;
        }
        if (p.Built.Local != null)
            p.Built.Local.transform.position += delta;
        // The shift is applied after the old move, so Move matches the copy's new place.
        p.Built.Move = Matrix4x4.Translate(delta) * p.Built.Move;
        foreach (var part in p.Built.Parts)
        {
            // The stored position moves too, so Tick's 0.5 u match and the host's spawn both use
            // the new pose.
            part.Position += delta;
            if (part.Instance != null)
                part.Instance.transform.position += delta;
        }
    }

    /// <summary>
    /// A main-scene object by path: the first segment is looked up by name in the Main scene, the rest
    /// below it.
    /// </summary>
    public static Transform? FindMain(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;
        return Resolve(FindInMain(new HashSet<string>(StringComparer.Ordinal) { FirstSegment(path) }), path);
    }

    /// <summary>An object of the expansion by path; the copies and their templates are not searched.</summary>
    public static Transform? FindInExpansion(BuiltExpansion b, string path)
    {
        if (b.Root == null || string.IsNullOrEmpty(path))
            return null;
        var first = FirstSegment(path);
        // Explicit stack, children pushed in reverse: the first match in depth-first child order wins.
        var stack = new Stack<Transform>();
        stack.Push(b.Root.transform);
        while (stack.Count > 0)
        {
            var t = stack.Pop();
            // The root itself never matches.
            if (t != b.Root.transform && t.name == first)
            {
                var rest = path.IndexOf('/');
                // If the rest of the path is not below this match, the search goes on to the next
                // object of that name.
                var hit = rest < 0 ? t : t.Find(path[(rest + 1)..]);
                if (hit != null)
                    return hit;
            }
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                var child = t.GetChild(i);
                // Only the root's own Copies and Copy Templates children are skipped.
                if (t == b.Root.transform && (child.name == "Copies" || child.name == "Copy Templates")) continue;
                stack.Push(child);
            }
        }
        return null;
    }

    static Transform? Resolve(Dictionary<string, Transform?> found, string path)
    {
        if (!found.TryGetValue(FirstSegment(path), out var root) || root == null)
            return null;
        var rest = path.IndexOf('/');
        return rest < 0 ? root : root.Find(path[(rest + 1)..]);
    }

    static string FirstSegment(string path)
    {
        var s = path.IndexOf('/');
        return s < 0 ? path : path[..s];
    }

    /// <summary>
    /// Main-scene objects found by earlier lookups, by name; reused while they still stand in the Main scene.
    /// </summary>
    static readonly Dictionary<string, Transform?> FoundInMain = new(StringComparer.Ordinal);

    /// <summary>The first object in scene order for each name; names not bound by an earlier lookup are
    /// searched in one depth-first pass over the Main scene, skipping the expansions' own roots.</summary>
    static Dictionary<string, Transform?> FindInMain(HashSet<string> names)
    {
        var found = new Dictionary<string, Transform?>(StringComparer.Ordinal);
        var scene = SceneManager.GetSceneByName("Main");
        if (!scene.IsValid())
        {
            Core.Log.Error("copies: the main scene is not loaded; no main-world object can be copied");
            return found;
        }
        // Valid hits rebind; dead or cross-scene entries fall through and are rescanned.
        foreach (var name in names)
        {
            // A cached hit is reused only while it still exists, keeps its name and lies in the
            // currently loaded Main scene.
            if (FoundInMain.TryGetValue(name, out var cached) && cached != null && cached.name == name
                && cached.gameObject.scene.handle == scene.handle)
                found[name] = cached;
        }
        if (found.Count == names.Count)
            return found;
        var stack = new Stack<Transform>();
        // Roots are pushed in reverse so the pops come in scene order. Roots named
        // "MapExpansions." are left out, so expansion objects never count as main-world ones.
        foreach (var root in scene.GetRootGameObjects().Reverse())
            if (root != null && !root.name.StartsWith("MapExpansions.", StringComparison.Ordinal))
                stack.Push(root.transform);
        int visited = 0;
        // The scan stops as soon as every name is found.
        while (stack.Count > 0 && found.Count < names.Count)
        {
            var t = stack.Pop();
            visited++;
            var n = t.name;
            if (names.Contains(n) && !found.ContainsKey(n))
                found[n] = FoundInMain[n] = t;
            for (int i = t.childCount - 1; i >= 0; i--)
                stack.Push(t.GetChild(i));
        }
        foreach (var n in names.Where(n => !found.ContainsKey(n)))
            Core.Log.Error($"copies: no object '{n}' in the main scene ({visited} objects searched)");
        return found;
    }

    /// <summary>The instance ids of every lamp the main world's access zones switch.</summary>
    static HashSet<int> ZoneLightsOfMain()
    {
        var ids = new HashSet<int>();
        int zones = 0;
        foreach (var z in Object.FindObjectsOfType<AccessZone>(true))
        {
            if (z == null || z.Lights == null)
                continue;
            zones++;
            foreach (var l in z.Lights)
                if (l != null)
                    ids.Add(l.GetInstanceID());
        }
        if (zones == 0)
            Core.Log.Warning("copies: the main world has no access zone; no copied lamp follows opening hours");
        return ids;
    }

    /// <summary>Removes the excluded children and, unless the copy keeps its own mesh, the template's own
    /// colliders, renderer and mesh filter.</summary>
    static void Trim(BuiltExpansion b, CopyDefinition d, string owner, GameObject go)
    {
        LeaveOut(go.transform, d.Exclude, $"copies: '{b.Id}' {owner} copy '{d.Id}'", d.Template);
        if (d.OwnMesh)
            return;
        int removed = 0;
        // Only the root's own components go; its children keep theirs.
        foreach (var col in go.GetComponents<Collider>()) { Object.DestroyImmediate(col); removed++; }
        var renderer = go.GetComponent<Renderer>();
        if (renderer != null) { Object.DestroyImmediate(renderer); removed++; }
        var filter = go.GetComponent<MeshFilter>();
        if (filter != null) { Object.DestroyImmediate(filter); removed++; }
        Core.Log.Msg($"copies: '{b.Id}' {owner} copy '{d.Id}' leaves the template's own mesh behind ({removed} components)");
    }

    /// <summary>Destroys the children of a copy at the given slash paths; a path that names nothing is warned about.</summary>
    internal static void LeaveOut(Transform copy, IEnumerable<string> paths, string what, string template)
    {
        foreach (var path in paths)
        {
            var t = string.IsNullOrEmpty(path) ? null : copy.Find(path);
            if (t == null)
                Core.Log.Warning($"{what}: '{path}' to leave out is not below '{template}'");
            else
                Object.DestroyImmediate(t.gameObject);
        }
    }

    /// <summary>
    /// The copy's modular switches control only lamps and switches inside the copy; persistent listeners
    /// aimed outside it are switched off.
    /// </summary>
    static void LocalSwitches(BuiltExpansion b, CopyDefinition d, string owner, GameObject go)
    {
        foreach (var sw in go.GetComponentsInChildren<ModularSwitch>(true))
        {
            int cut = 0, unlinked = 0;
            if (sw.LightsToControl is { } lights)
            {
                var own = new List<ToggleableLight>();
                foreach (var l in lights)
                {
                    if (l != null && l.transform.IsChildOf(go.transform)) own.Add(l);
                    else cut++;
                }
                if (cut > 0)
                    sw.LightsToControl = new Il2CppReferenceArray<ToggleableLight>(own.ToArray());
            }
            else sw.LightsToControl = new Il2CppReferenceArray<ToggleableLight>(0);
            if (sw.SwitchesToSyncWith is { } peers)
                for (var i = peers.Count - 1; i >= 0; i--)
                    if (peers[i] == null || !peers[i].transform.IsChildOf(go.transform))
                    {
                        peers.RemoveAt(i);
                        unlinked++;
                    }
            var named = new List<string>();
            named.AddRange(OutsideListenersOff(sw.switchedOn, go.transform, "on"));
            named.AddRange(OutsideListenersOff(sw.switchedOff, go.transform, "off"));
            Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}': switch '{sw.name}' lets go of {cut} lamps, {unlinked} linked switches and {named.Count} saved listeners outside the copy{(named.Count > 0 ? " (" + string.Join(", ", named) + ")" : "")}");
        }
    }

    /// <summary>
    /// Scene draggables in the copy get a stable GUID derived from the expansion, the copy's key scope and
    /// their index, checked to be free first.
    /// </summary>
    static void Draggables(BuiltExpansion b, CopyDefinition d, string owner, string? keyScope, GameObject go)
    {
        var ds = go.GetComponentsInChildren<SceneDraggable>(true);
        for (var i = 0; i < ds.Length; i++)
        {
            // The same expansion, scope and index always give the same GUID. The index follows
            // hierarchy order, so reordering draggables changes their GUIDs.
            var guid = Places.StableGuid(b.Id, "draggable", $"{keyScope ?? KeyOf(owner) + "/" + d.Id}/{i}");
            GuidLeases.RequireFree(new Il2CppSystem.Guid(guid.ToString()), $"copy '{d.Id}' draggable '{ds[i].name}'");
            ds[i].BakedGUID = guid.ToString();
            Core.Log.Msg($"copies: '{b.Id}' {owner} '{d.Id}': draggable '{ds[i].name}' gets GUID {guid}");
        }
    }

    /// <summary>
    /// While the source's root is inactive, the copy's moving rigidbodies are held kinematic; they are
    /// released once the root is active again.
    /// </summary>
    static void HoldWhileSourceOff(BuiltExpansion b, CopyDefinition d, string owner, Transform src, GameObject go)
    {
        var root = src.root.gameObject;
        if (root.activeInHierarchy) return;
        var held = new List<Rigidbody>();
        foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true))
            if (!rb.isKinematic)
            {
                rb.isKinematic = true;
                held.Add(rb);
            }
        if (held.Count == 0)
            return;
        var label = $"'{b.Id}' {owner} '{d.Id}'";
        Core.Log.Msg($"copies: {label}: {held.Count} rigidbodies held in place while '{root.name}' is off (a joining player is still in the intro)");
        MelonCoroutines.Start(ReleaseWhenOn(label, root, held));
    }

    static System.Collections.IEnumerator ReleaseWhenOn(string label, GameObject root, List<Rigidbody> bodies)
    {
        while (root != null && !root.activeInHierarchy) yield return null;
        if (root == null) { Core.Log.Msg($"copies: {label}: the scene closed while its rigidbodies were held"); yield break; }
        int released = 0;
        foreach (var rb in bodies)
        {
            if (rb == null) continue;
            rb.isKinematic = false;
            rb.WakeUp();
            released++;
        }
        Core.Log.Msg($"copies: {label}: '{root.name}' is on, {released} of {bodies.Count} held rigidbodies move again");
    }

    /// <summary>
    /// Switches off the persistent listeners of an event whose target is missing or lies outside
    /// <paramref name="root"/>, and returns what each of them would have called.
    /// </summary>
    static List<string> OutsideListenersOff(UnityEvent? evt, Transform root, string which)
    {
        var named = new List<string>();
        if (evt == null)
            return named;
        // Only persistent listeners are seen; listeners added at runtime are untouched.
        var count = evt.GetPersistentEventCount();
        for (var i = 0; i < count; i++)
        {
            var target = evt.GetPersistentTarget(i);
            Transform? tr = null;
            if (target != null)
            {
                // A target is a component or a game object; either resolves to a transform.
                var comp = target.TryCast<Component>();
                if (comp != null) tr = comp.transform;
                else
                {
                    var go = target.TryCast<GameObject>();
                    if (go != null) tr = go.transform;
                }
            }
            if (tr == null || !tr.IsChildOf(root))
            {
                // Listeners are switched off, not removed, so the indexes stay valid during the
                // loop.
                evt.SetPersistentListenerState(i, UnityEventCallState.Off);
                named.Add($"{which} {(target != null ? target.name : "missing target")}.{evt.GetPersistentMethodName(i)}");
            }
        }
        return named;
    }

    /// <summary>Doors of a networked part are unlocked when their property is owned.</summary>
    static void UnlockOwnedDoors(Part p)
    {
        var doors = p.Instance!.GetComponentsInChildren<PropertyDoorController>(true);
        foreach (var door in doors)
        {
            var property = door.Property;
            if (property == null)
            {
                Core.Log.Warning($"copies: networked part '{p.Key}': door '{door.name}' has no property; it opens from inside only");
                continue;
            }
            // Doors whose property is not owned are left as they are; nothing here locks a door.
            if (!property.IsOwned)
            {
                Core.Log.Msg($"copies: networked part '{p.Key}': door '{door.name}' stays locked until '{property.PropertyCode}' is bought");
                continue;
            }
            door.Unlock();
            Core.Log.Msg($"copies: networked part '{p.Key}': door '{door.name}' unlocked, '{property.PropertyCode}' is owned");
        }
    }

    /// <summary>
    /// Waits up to three minutes for the network; on the host, spawns every networked part that does not
    /// stand yet at its stored pose. Clients receive the parts from the host.
    /// </summary>
    static System.Collections.IEnumerator SpawnWhenNetworked()
    {
        var w = System.Diagnostics.Stopwatch.StartNew();
        // Start runs the routine up to its first yield; yielding first lets the caller store the token before it is cleared.
        yield return null;
        while (!InstanceFinder.IsServer && !InstanceFinder.IsClient)
        {
            if (w.Elapsed.TotalMinutes > 3)
            {
                Core.Log.Error("copies: the network did not start within 3 minutes; no networked part is spawned");
                _spawnRoutine = null;
                yield break;
            }
            yield return null;
        }
        // Cleared once the network is up, so a later build can start a new routine for parts added
        // after it.
        _spawnRoutine = null;
        if (!InstanceFinder.IsServer)
        {
            Core.Log.Msg($"copies: client; {Parts.Count} networked parts arrive from the host");
            yield break;
        }
        int spawned = 0, settled = 0;
        // This works on a snapshot, so parts added or removed meanwhile do not disturb the loop.
        foreach (var p in Parts.ToList())
        {
            if (p.Instance != null)
            {
                settled++;
                continue;
            }
            try
            {
                var go = Object.Instantiate(p.Template, p.Position, p.Rotation);
                go.name = p.Template.name;
                // The instance is a root, so its local scale equals the lossy scale stored for the
                // part.
                go.transform.localScale = p.Scale;
                // The part is switched on explicitly, whatever the template's own active flag.
                go.SetActive(true);
                var n = go.GetComponent<NetworkObject>();
                InstanceFinder.ServerManager.Spawn(n);
                SpawnablePrefabs.RebuildObservers(n);
                p.Instance = n;
                SettlePart(p);
                spawned++;
            }
            catch (Exception e) { Core.Log.Error($"copies: spawning '{p.Key}' failed: {e}"); }
        }
        Core.Log.Msg($"copies: host spawned {spawned}/{Parts.Count - settled} new networked parts, {settled} already stand");
    }

    /// <summary>Once a second, binds each networked part without an instance to a spawned object of the
    /// same prefab standing within 0.5 u of its stored position.</summary>
    public static void Tick()
    {
        if (Parts.Count == 0 || Time.unscaledTime < _nextFind)
            return;
        // Unscaled time keeps the search going at a paused time scale.
        _nextFind = Time.unscaledTime + 1f;
        List<Part>? pending = null;
        foreach (var p in Parts)
        {
            if (p.Instance == null)
                (pending ??= new()).Add(p);
        }
        if (pending == null)
            return;
        var spawned = InstanceFinder.ClientManager?.Objects?.Spawned;
        if (spawned == null)
            return;
        foreach (var kv in spawned)
        {
            var n = kv.Value;
            if (n == null)
                continue;
            foreach (var p in pending)
            {
                // Once bound, a part is passed over; the first matching object in the spawned list
                // wins.
                if (p.Instance != null)
                    continue;
                var src = p.Template.GetComponent<NetworkObject>();
                // A match needs the same prefab id as the template's own network object.
                if (src == null || n.PrefabId != src.PrefabId)
                    continue;
                // 0.25 is 0.5 squared: the object must stand within 0.5 u of the stored position.
                if ((n.transform.position - p.Position).sqrMagnitude > 0.25f)
                    continue;
                p.Instance = n;
                Core.Log.Msg($"copies: networked part '{p.Key}' arrived at {n.transform.position}");
                SettlePart(p);
            }
        }
    }

    /// <summary>
    /// Settles a standing networked part: owned doors, its obstacle, the static batches that follow it and
    /// its light-probe anchors in the main world.
    /// </summary>
    static void SettlePart(Part p)
    {
        UnlockOwnedDoors(p);
        if (p.ObstacleOf != null)
        {
            var what = $"networked part '{p.Key}'";
            if (Obstacles.Wanted(p.ObstacleOf))
                Obstacles.Fit(p.Instance!.gameObject, what);
            else
                Obstacles.Remove(p.Instance!.gameObject, what);
        }
        if (p.Fresh)
        {
            Core.Log.Msg($"copies: prefab '{p.Key}' stands at {p.Instance!.transform.position}");
            return;
        }
        // The inverse of ToMain is the copy's move again.
        var (shared, roots, foreign) = StaticBatches.Follow(p.Instance!.transform, p.ToMain.inverse, p.Key, p.Independent);
        if (shared + foreign > 0)
            Core.Log.Msg($"copies: networked part '{p.Key}': {shared} batched renderers draw where the part stands, over {roots} roots; {foreign} had their root in the part");
        if (p.Anchors == null)
        {
            Core.Log.Warning($"copies: networked part '{p.Key}' has no probe anchors; it lights like the open air");
            return;
        }
        var (anchored, cells) = AnchorProbes(p.Anchors, p.Instance.gameObject, p.ToMain);
        Core.Log.Msg($"copies: networked part '{p.Key}': {anchored} renderers take their light probes at {cells} points of the main world");
    }

    /// <summary>
    /// Where a copy's frame stands: the stored point below the expansion root, or the named frame plus the
    /// stored offset; false when that frame is gone.
    /// </summary>
    internal static bool FramePose(BuiltExpansion b, CopyDefinition d, out Vector3 pos, out Quaternion rot)
    {
        if (string.IsNullOrEmpty(d.Onto))
        {
            pos = b.Root.transform.TransformPoint(d.At.Position);
            rot = AtRotation(b, d);
            return true;
        }
        var f = FindInExpansion(b, d.Onto);
        if (f == null)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            return false;
        }
        pos = f.position + f.rotation * d.OntoOffset;
        rot = f.rotation * Quaternion.Euler(d.OntoRotation);
        return true;
    }

    public static void Clear()
    {
        All.Clear();
        Parts.Clear();
        AnchorCells.Clear();
        Models.Clear();
        // Resetting this lets the next Tick search at once.
        _nextFind = 0f;
    }
}
