using System.Text.Json.Nodes;
using MelonLoader;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppFishNet;
using MapExpansions.Lifecycle.Replication;
using MapExpansions.Navigation;
using MapExpansions.World;
using Il2CppScheduleOne.Persistence.Loaders;
using UnityEngine;
using UnityEngine.AI;

namespace MapExpansions.Lifecycle;

/// <summary>
/// Applies a resolved, whole-expansion state transition. The transition requires the expansion and selected state only; save
/// loading runs a short consistency check. Copies, rule effects, moves, property extensions and navigation bakes of a state
/// are built together. A later failure removes the candidate, restores the previous state when that removal succeeds, and
/// otherwise leaves the expansion in an explicit broken retryable state. Property effects apply before property-object data
/// loads, so each state can have its own fixtures, surfaces and declared permanent dock slot. A dock that is unsafe to remove
/// fails before destructive action. The world-state event fires only after successful application. Weather cover is removed
/// with the state and added again when a state is populated. Removed solids keep their colliders until navigation is rebuilt.
/// </summary>
internal static class WorldStates
{
    /// <summary>
    /// A null value is an explicit dormant selection.
    /// </summary>
    private static readonly Dictionary<string, string> Selections = new(StringComparer.Ordinal);
    /// <summary>
    /// This may hold a record marked broken after a failed removal or rebuild.
    /// </summary>
    private static readonly Dictionary<string, Applied> Active = new(StringComparer.Ordinal);
    /// <summary>
    /// Any entry here blocks saving and stops property loading.
    /// </summary>
    private static readonly Dictionary<string, string> Failures = new(StringComparer.Ordinal);
    private static readonly Dictionary<(string, string), WorldStateDefinition> Definitions = [];
    /// <summary>
    /// Each expansion is logged once until Teardown.
    /// </summary>
    private static readonly HashSet<string> UnplacedDormantLogged = new(StringComparer.Ordinal);

    // Expansion id -> the copy scopes reserved at load for the networked copies of its states. A layer can change a networked
    // copy while the world is running; a copy whose scope was not reserved gets no slot and native networking misaligns.
    private static readonly Dictionary<string, HashSet<string>> ReservedScopes = new(StringComparer.Ordinal);

    internal static string Desired(string id) =>
        Selections.TryGetValue(id, out var state) ? state : null;

    /// <summary>
    /// This is true only when the expansion is built, nothing has failed, and either the desired
    /// state stands unbroken or, with no desired state, nothing is active.
    /// </summary>
    internal static bool IsApplied(string id) =>
        BuildPipeline.Get(id) != null && !Failures.ContainsKey(id) &&
        (Desired(id) != null
            ? (Active.TryGetValue(id, out var active) && !active.Broken && active.State.Id == Desired(id))
            : !Active.ContainsKey(id));

    internal static WorldStateDefinition Definition(string id, string stateId)
    {
        return stateId != null && Definitions.TryGetValue((id, stateId), out var state) ? state : null;
    }

    internal static string ActiveState(string id)
    {
        // A broken record reports null, the same as dormant.
        return Active.TryGetValue(id, out var applied) && !applied.Broken ? applied.State.Id : null;
    }

    /// <summary>
    /// Resolves every validated state of a definition with its layer section, runs the state checks on the result and stores
    /// the states that pass. A state section merges into the record's section of that state, so an expansion keeps one
    /// section per state. A state that resolves but breaks the rules of a state keeps its previous form, and its section is
    /// kept raw in the record. Returns how many states were kept that way.
    /// </summary>
    internal static int Reresolve(ExpansionDefinition def, JsonNode root, Layers.State record, string why, bool live = false)
    {
        var sections = Layers.StateSectionIds(root).ToList();
        if (def.WorldStates.Count == 0)
        {
            if (sections.Count > 0)
                Core.Log.Warning($"layer ({why}): '{def.Id}' has sections for states {string.Join(", ", sections)} but no world states; they are left out");
            return 0;
        }
        var known = new HashSet<string>(
            def.WorldStates.Where(s => s != null).Select(s => s.Id), StringComparer.Ordinal);
        foreach (var orphan in sections.Where(x => !known.Contains(x)))
        {
            Core.Log.Warning($"layer ({why}): '{def.Id}' has a section for state '{orphan}', which the expansion does not have; it stays in the layer unused");
            if (record != null)
                record.RawStates[orphan] = Layers.CloneSection(Layers.StateSection(root, orphan));
        }
        // This is shared across all states of this call, so a dock must keep one permanent slot in
        // every state.
        var permanentDocks = new Dictionary<(string Extension, string Dock), (string Code, int Index)>();
        var resolved = 0;
        var kept = 0;
        foreach (var source in def.WorldStates)
        {
            if (source == null)
                continue;
            if (!Definitions.TryGetValue((def.Id, source.Id), out var previous))
            {
                Core.Log.Warning($"layer ({why}): '{def.Id}' state '{source.Id}' did not pass validation; its section is not read");
                continue;
            }
            var section = Layers.StateSection(root, source.Id);
            // The record's contributions for this state are dropped before resolving. They come
            // back from scratch only when the state passes; otherwise only the raw section is
            // stored.
            if (record != null)
                Layers.ForgetState(record, source.Id);
            // Resolution writes into scratch, so a state that fails its checks merges nothing
            // partial into the record.
            var scratch = new Layers.State();
            var problems = new List<string>();
            WorldStateDefinition state = null;
            try
            {
                state = Layers.ResolveState(def, source, section, scratch);
                CheckState(def, state, problems, permanentDocks);
            }
            catch (Exception exception)
            {
                problems.Add(exception.Message);
            }
            if (problems.Count > 0)
            {
                kept++;
                Core.Log.Error($"layer ({why}): '{def.Id}' state '{source.Id}' with its layer section breaks the rules of a state, so it keeps its previous form: {string.Join("; ", problems)}");
                if (section != null && record != null)
                    record.RawStates[source.Id] = Layers.CloneSection(section);
                continue;
            }
            // A state change in the running world can bring a networked copy the other peers do not have a slot for.
            // Check the change before it lands.
            if (live)
                WarnNetworkChange(def.Id, state);
            // A failing state keeps the definition stored earlier, because only a passing state
            // replaces it.
            Definitions[(def.Id, source.Id)] = state;
            if (record != null)
                Layers.Merge(record, scratch);
            // States without a layer section are still re-resolved and stored, but they are not
            // counted here.
            if (section != null)
                resolved++;
        }
        if (resolved > 0 || kept > 0 || sections.Count > 0)
            Core.Log.Msg($"layer ({why}): '{def.Id}' states resolved, {resolved} with a layer section, {kept} kept their previous form");
        // Restate turns a non-zero count into a failed result.
        return kept;
    }

    // A networked copy of a state needs a slot reserved at load for its scope; warn about each one whose scope was not reserved.
    private static void WarnNetworkChange(string id, WorldStateDefinition next)
    {
        ReservedScopes.TryGetValue(id, out var reserved);
        foreach (var copy in next.Copies)
        {
            if (copy.VisualOnly || !string.IsNullOrEmpty(copy.Prefab))
                continue;
            // Before ReserveNetworkParts has run for this expansion, reserved is null and every
            // networked copy warns. This only warns; it never blocks the change.
            if (reserved != null && reserved.Contains(MainCopies.StateKeyScope(copy)))
                continue;
            Core.Log.Warning($"world state: '{id}/{next.Id}' networked copy '{copy.Id}' changed while the world stands; in co-op every peer needs the same layer and a new world build before its parts match");
        }
    }

    /// <summary>
    /// Makes a new layer take effect for the states of a built expansion. The states are re-resolved from the layer; a dormant
    /// expansion only keeps the new forms until a state is applied, while an applied state is rebuilt through Reapply.
    /// Returns false, with a message, when the layer cannot be read, the rebuild fails or a state kept its previous form.
    /// </summary>
    internal static bool Restate(string id, string json, string from, string why, out string error)
    {
        error = null;
        var expansion = BuildPipeline.Get(id);
        if (expansion == null)
        {
            error = $"world state ({why}): '{id}' is not built";
            Core.Log.Error(error);
            return false;
        }
        var root = Layers.Parse(expansion.Definition, json, from);
        if (root == null)
        {
            error = $"world state ({why}): the layer of '{id}' from {from} cannot be read; the states stay as they are";
            Core.Log.Error(error);
            return false;
        }
        var kept = Reresolve(expansion.Definition, root, Layers.StateOf(id), why, true);
        var message = kept > 0 ? $"{kept} states kept their previous form, see the error above" : null;
        // A broken record still counts as present here and is rebuilt through Reapply.
        if (!Active.ContainsKey(id))
        {
            Core.Log.Msg($"world state ({why}): '{id}' is dormant; the new forms are built when a state is applied");
            error = message;
            // This succeeds only when every state took its new form.
            return message == null;
        }
        if (!Reapply(id, why, out error))
            return false;
        error = message;
        return message == null;
    }

    /// <summary>
    /// Resolves and checks every world state of a definition at load and stores the states that resolve. A dock keeps its
    /// permanent slot across all states. Returns the list of problems.
    /// </summary>
    internal static IEnumerable<string> Validate(ExpansionDefinition def)
    {
        var errors = new List<string>();
        // This error is reported but does not stop the states from being resolved.
        if (def.WorldStates.Count > 0 && def.HasSource)
            errors.Add("switchable world states require Source=null");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var permanentDocks = new Dictionary<(string Extension, string Dock), (string Code, int Index)>();
        foreach (var source in def.WorldStates)
        {
            // For a repeated id, the first occurrence is still resolved and only the later ones
            // are skipped.
            if (source == null || string.IsNullOrWhiteSpace(source.Id) || !ids.Add(source.Id))
            {
                errors.Add("world state has a missing or repeated id");
                continue;
            }
            try
            {
                // With no section and no record, the state is resolved from the definition alone.
                var state = Layers.ResolveState(def, source, null, null);
                CheckState(def, state, errors, permanentDocks);
                // The state is stored even when its checks add errors. Only an exception during
                // resolution keeps it out.
                Definitions[(def.Id, state.Id)] = state;
            }
            catch (Exception exception)
            {
                errors.Add($"state '{source.Id}' cannot be resolved: {exception.Message}");
            }
        }
        return errors;
    }

    private static void CheckState(ExpansionDefinition def, WorldStateDefinition state, List<string> errors,
        Dictionary<(string Extension, string Dock), (string Code, int Index)> permanentDocks)
    {
        var ruleKeys = new HashSet<string>();
        foreach (var rule in state.Rules)
        {
            // Cut, CutCollision, ClearDetails and Paint pass even when ObjectRules cannot revert
            // them, because they are undone through their own leases in Remove rather than through
            // ObjectRules.Revert.
            if (!ObjectRules.CanRevert(rule.Effect) &&
                rule.Effect is not (ObjectEffect.Cut or ObjectEffect.CutCollision or ObjectEffect.ClearDetails or ObjectEffect.Paint))
                errors.Add($"state '{state.Id}' uses irreversible rule {rule.Effect}");
            if (rule.Side != WorldSide.Main)
                errors.Add($"state '{state.Id}' rule must select the main world");
            // This assigns Key on the rule itself. A rule without an id gets its made id, and logs
            // and repeat checks use that key.
            rule.Key = string.IsNullOrEmpty(rule.Id) ? rule.MadeId() : rule.Id;
            if (!ruleKeys.Add(rule.Key))
                errors.Add($"state '{state.Id}' repeats rule '{rule.Key}'");
        }
        var copyIds = new HashSet<string>();
        foreach (var copy in state.Copies)
        {
            if (string.IsNullOrEmpty(copy.Id) || !copyIds.Add(copy.Id))
                errors.Add($"state '{state.Id}' has a missing or repeated copy id");
            if (!string.IsNullOrEmpty(copy.Resource) && !copy.VisualOnly)
                errors.Add($"state '{state.Id}' resource copies require VisualOnly=true");
            // A state copy is therefore always either visual-only or built without a prefab.
            if (!string.IsNullOrEmpty(copy.Prefab))
                errors.Add($"state '{state.Id}' prefabs require a network lifecycle and cannot be switched locally");
            if (copy.TemplateSide != WorldSide.Main)
                errors.Add($"state '{state.Id}' copy must use the main world");
        }
        var moveIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var move in state.Moves)
        {
            if (move == null || string.IsNullOrEmpty(move.Id) || !moveIds.Add(move.Id))
                errors.Add($"state '{state.Id}' has a missing or repeated move id");
            else if (string.IsNullOrEmpty(move.Path))
                errors.Add($"state '{state.Id}' move '{move.Id}' needs a path");
        }
        Dictionary<string, IReadOnlyDictionary<string, bool>> templateBoxKinds =
            new(StringComparer.Ordinal);
        // State copies come first, so a state copy shadows a definition copy with the same id.
        // Each box id maps to whether its first box is a Block, and boxes without an id group
        // under the empty id.
        foreach (var copy in state.Copies.Concat(def.Copies))
            if (!string.IsNullOrEmpty(copy.Id) && !templateBoxKinds.ContainsKey(copy.Id))
                templateBoxKinds[copy.Id] = copy.Boxes.GroupBy(x => x.Id ?? "")
                    .ToDictionary(g => g.Key, g => g.First().Kind == BoxKind.Block);
        var extensionIds = new HashSet<string>();
        // Slots are unique per state across all its extensions, so two docks of one state never
        // share a (code, index) pair.
        var permanentSlots = new HashSet<(string Code, int Index)>();
        foreach (var extension in state.PropertyExtensions)
        {
            if (string.IsNullOrEmpty(extension.Id) || !extensionIds.Add(extension.Id) || string.IsNullOrEmpty(extension.PropertyCode))
                errors.Add($"state '{state.Id}' property extension needs unique id and property code");
            if (extension.GridIndex < 0)
                errors.Add($"state '{state.Id}' grid index is negative");
            if (extension.GridOrigin is { } gridOrigin &&
                (!float.IsFinite(gridOrigin.x) || !float.IsFinite(gridOrigin.y) || !float.IsFinite(gridOrigin.z)))
                errors.Add($"state '{state.Id}' extension '{extension.Id}' grid origin is not a finite point");
            if (extension.Tiles.Select(x => (x.X, x.Y)).Distinct().Count() != extension.Tiles.Count)
                errors.Add($"state '{state.Id}' repeats tile coordinates");
            var fixtureIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var fixture in extension.Fixtures)
            {
                if (fixture == null || string.IsNullOrEmpty(fixture.Id) || !fixtureIds.Add(fixture.Id))
                    errors.Add($"state '{state.Id}' extension '{extension.Id}' has a missing or repeated fixture id");
                else if (string.IsNullOrEmpty(fixture.Path))
                    errors.Add($"state '{state.Id}' fixture '{fixture.Id}' needs a path");
                else if (fixture.Tiles.Count == 0 ||
                    fixture.Tiles.Select(x => (x.X, x.Y)).Distinct().Count() != fixture.Tiles.Count)
                    errors.Add($"state '{state.Id}' fixture '{fixture.Id}' needs at least one tile and no repeated coordinate");
            }
            var surfaceIds = new HashSet<string>();
            foreach (var surface in extension.Surfaces)
            {
                if (string.IsNullOrEmpty(surface.Id) || !surfaceIds.Add(surface.Id) || surface.ValidFaces.Count == 0)
                    errors.Add($"state '{state.Id}' surface needs unique id and valid faces");
                if (string.IsNullOrEmpty(surface.CopyId) && !ValidBounds(surface.Bounds))
                    errors.Add($"state '{state.Id}' standalone surface '{surface.Id}' has invalid bounds");
                // A copy-scoped binding is checked against the box kinds of the state's and the definition's copies.
                var bindingError = WorldStatePlan.SurfaceBindingError(surface.Id, surface.CopyId, surface.BoxId, templateBoxKinds);
                if (bindingError != null)
                    errors.Add($"state '{state.Id}' {bindingError}");
            }
            foreach (var bounds in extension.Bounds)
                if (!ValidBounds(bounds))
                    errors.Add($"state '{state.Id}' has invalid property bounds");
            var docks = new HashSet<string>(StringComparer.Ordinal);
            foreach (var dock in extension.Docks)
            {
                foreach (var problem in PropertyDocks.Validate(dock))
                    errors.Add($"state '{state.Id}' property '{extension.PropertyCode}': {problem}");
                // A missing placement is only a warning here. Applying the state fails until it is
                // set.
                if (dock != null && !PropertyDocks.HasPlacement(dock))
                    Core.Log.Warning($"validate: '{def.Id}' state '{state.Id}' dock '{dock.Id}' has no At yet; applying the state fails until it is set");
                // Dock ids are unique within one extension. A null id counts as the empty id.
                if (dock != null && (!docks.Add(dock.Id ?? "") ||
                    !permanentSlots.Add((extension.PropertyCode, dock.Index))))
                    errors.Add($"state '{state.Id}' repeats a dock ID or permanent property slot");
                // Docks without an id take no part in the cross-state slot check.
                if (dock == null || string.IsNullOrEmpty(dock.Id))
                    continue;
                var key = (Extension: extension.Id, Dock: dock.Id);
                var next = (extension.PropertyCode, dock.Index);
                // The first state that declares a dock fixes its (property code, index) for all
                // later states. For example, dock e/d at (P, 2) in one state and (P, 3) in another
                // is an error, and the first slot stays recorded.
                if (permanentDocks.TryGetValue(key, out var recorded) && recorded != next)
                {
                    errors.Add($"state '{state.Id}' changes the permanent slot of dock '{extension.Id}/{dock.Id}'");
                    continue;
                }
                permanentDocks[key] = next;
            }
        }
        if (state.NavigationAgents.Any(string.IsNullOrWhiteSpace) ||
            state.NavigationAgents.Distinct(StringComparer.Ordinal).Count() != state.NavigationAgents.Count)
            errors.Add($"state '{state.Id}' navigation agent names must be non-empty and unique");
        if (state.NavigationAgents.Count > 0 && state.NavigationBounds is null)
            errors.Add($"state '{state.Id}' declares navigation agents without a navigation volume");
        // A navigation volume needs at least two doorway probes.
        if (state.NavigationBounds is { } navigation && (!ValidBounds(navigation) || state.NavigationProbes.Count < 2))
            errors.Add($"state '{state.Id}' navigation needs valid bounds and at least two doorway probes");
        if (state.NavigationExistingFloor.Count > 0 && state.NavigationBounds is null)
            errors.Add($"state '{state.Id}' declares existing floor without a navigation volume");
        else if (state.NavigationExistingFloor.Any(f => !ValidBounds(f) || !f.Intersects(state.NavigationBounds.Value)))
            errors.Add($"state '{state.Id}' existing floor boxes must be valid and lie in the navigation volume");
        if (state.WeatherCover.Any(c => !ValidBounds(c)))
            errors.Add($"state '{state.Id}' weather cover boxes must be valid");
    }

    /// <summary>
    /// Every size must be strictly positive, and a NaN size fails the comparison. An infinite size
    /// passes "&gt; 0", so the IsFinite checks are what reject it.
    /// </summary>
    private static bool ValidBounds(Bounds b) =>
        b.size.x > 0 && b.size.y > 0 && b.size.z > 0 &&
        float.IsFinite(b.center.x) && float.IsFinite(b.center.y) && float.IsFinite(b.center.z) &&
        float.IsFinite(b.size.x) && float.IsFinite(b.size.y) && float.IsFinite(b.size.z);

    // Sync context only. Returns false when the request cannot be represented or built.
    internal static bool TrySet(string id, string stateId, out string error)
    {
        error = null;
        if (Registry.GetDefinition(id) == null || Registry.GetState(id) == ExpansionState.Rejected)
        {
            error = $"expansion '{id}' is unknown or rejected";
            Core.Log.Error(error);
            return false;
        }
        // An empty state id means dormant.
        if (string.IsNullOrEmpty(stateId))
            stateId = null;
        // The state must have been stored by Validate or Reresolve.
        if (stateId != null && !Definitions.ContainsKey((id, stateId)))
        {
            error = $"expansion '{id}' has no state '{stateId}'";
            Core.Log.Error(error);
            return false;
        }
        // A state change from the menu or a peer may arrive before the expansion is built. The selection is then stored
        // and applied once the expansion is placed.
        if (BuildPipeline.Get(id) == null)
        {
            // The selection waits here until ApplyPending or RequireApplied applies it.
            Selections[id] = stateId;
            Core.Log.Msg($"world state: '{id}' selected '{stateId ?? "dormant"}', waiting for world placement");
            return true;
        }
        return Apply(id, stateId, out error);
    }

    // Built copies and property extensions are carried over when the plan keeps them. Cuts carry only when the previous state
    // stands and the next state has a cut with the same signature; the colliders of a carried cut stay held.
    private static Carried PlanCarry(Applied previous, WorldStateDefinition next)
    {
        if (previous == null || next == null)
            return Carried.Nothing;
        var plan = WorldStatePlan.Plan(
            previous.Properties.Select(p => new WorldStatePlan.Extension(p.ExtensionId, p.Signature, p.CarrierCopies, p.Damaged)),
            previous.Copies.Where(c => c.Built.Local != null).Select(c => new WorldStatePlan.Copy(c.Built.Def.Id, c.StateSignature)),
            next.PropertyExtensions.Select(p => new WorldStatePlan.Extension(p.Id, WorldStateSignatures.Of(p), WorldStateSignatures.Carriers(p), false)),
            next.Copies.Select(c => new WorldStatePlan.Copy(c.Id, WorldStateSignatures.Of(c))));
        var carry = new Carried();
        carry.Properties.AddRange(previous.Properties.Where(p => plan.Extensions.Contains(p.ExtensionId)));
        carry.Copies.AddRange(previous.Copies.Where(c => plan.Copies.Contains(c.Built.Def.Id)));
        // Only a standing previous state carries cuts. A broken one has all its cuts removed and
        // rebuilt.
        if (!previous.Broken)
        {
            var remainingCuts = next.Rules.Where(r => r.Effect is ObjectEffect.Cut or ObjectEffect.CutCollision)
                .Select(WorldStateSignatures.OfRule).ToList();
            foreach (var oldCut in previous.Cuts)
            {
                // List.Remove consumes one matching signature per old cut. For example, two old
                // cuts with signature S and one S in the next state carry one cut, and the other
                // is removed.
                if (oldCut.Signature == null || !remainingCuts.Remove(oldCut.Signature))
                    continue;
                carry.Cuts.Add(oldCut);
                foreach (var slot in oldCut.Colliders)
                    if (slot.Collider != null)
                        carry.HeldColliders.Add(slot.Collider.Pointer);
            }
        }
        return carry;
    }

    // Builds every effect of the state into the candidate record, reusing what was carried. The candidate stays marked broken
    // until this succeeds, so a half-built copy, cut or property can be removed again.
    private static void Populate(Applied result, Carried carry)
    {
        var expansion = result.Expansion;
        var state = result.State;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var owner = "state:" + state.Id;
        foreach (var kept in carry.Copies)
        {
            kept.LayerOwner = owner;
            // A carried copy is rebound to the next state's definition of the same id.
            kept.Built.Def = state.Copies.First(c => c.Id == kept.Built.Def.Id);
            result.Copies.Add(kept);
        }
        result.Properties.AddRange(carry.Properties);
        var changed = state.Copies.Where(c => carry.Copies.All(k => k.Built.Def.Id != c.Id)).ToList();
        // The template lookup is built only when something has to be built.
        var templateLookup = changed.Count > 0 ? MainCopies.LookupFor(changed) : null;
        var lookupMilliseconds = stopwatch.ElapsedMilliseconds;
        foreach (var copy in changed)
        {
            var placed = MainCopies.ApplyOne(expansion, copy, $"state '{state.Id}'", owner, templateLookup);
            // A copy that fails to build aborts the whole population, and the caller then removes
            // the candidate.
            if (placed == null)
                throw new InvalidOperationException($"state '{state.Id}' copy '{copy.Id}' was not built; see copy error above");
            placed.StateSignature = WorldStateSignatures.Of(copy);
            result.Copies.Add(placed);
        }
        var copyMilliseconds = stopwatch.ElapsedMilliseconds;
        var detachedKeepAlive = new HashSet<nint>();
        // Carried colliders are recorded as detached in the new record, so removing that record
        // later restores them.
        result.DetachedColliders.UnionWith(carry.HeldColliders);
        var remainingCuts = new List<StateCuts.Lease>(carry.Cuts);
        // One area snapshot of the main scene is shared by the rules of this state.
        var mainSnapshot = state.Rules.Count > 0 && BuildPipeline.Index != null
            ? new SceneIndex.AreaSnapshot(BuildPipeline.Index.Main)
            : null;
        foreach (var rule in state.Rules)
        {
            if (rule.Effect is ObjectEffect.Cut or ObjectEffect.CutCollision)
            {
                var signature = WorldStateSignatures.OfRule(rule);
                // Each carried cut is taken once, so repeated signatures each claim their own
                // lease.
                var carried = remainingCuts.FirstOrDefault(c => c.Signature == signature);
                if (carried != null)
                {
                    remainingCuts.Remove(carried);
                    result.Cuts.Add(carried);
                    continue;
                }
                var cut = StateCuts.Apply(expansion, BuildPipeline.Index, rule, detachedKeepAlive);
                cut.Signature = signature;
                result.Cuts.Add(cut);
                continue;
            }
            if (rule.Effect == ObjectEffect.ClearDetails)
            {
                result.Details.Add(StateDetails.Apply(expansion, BuildPipeline.Index, rule, $"'{expansion.Id}/{state.Id}' rule '{rule.Key}'"));
                continue;
            }
            if (rule.Effect == ObjectEffect.Paint)
            {
                result.Paints.Add(StatePaint.Apply(expansion, BuildPipeline.Index, rule, $"'{expansion.Id}/{state.Id}' rule '{rule.Key}'"));
                continue;
            }
            result.Rules.Add(rule);
            ObjectRules.ApplyState(expansion, BuildPipeline.Index, rule, detachedKeepAlive, mainSnapshot);
            // A generic rule that matches nothing fails the state instead of standing with no
            // effect.
            if (ObjectRules.AppliedTargets(expansion.Id, rule) == 0)
                throw new InvalidOperationException($"state '{state.Id}' rule '{rule.Key}' matched no applicable targets");
        }
        // A removed solid keeps its physical extent until the baked navigation has been rebuilt.
        ColliderKeepAlive.DetachForState(detachedKeepAlive, result.DetachedColliders);

        foreach (var move in state.Moves)
        {
            var lease = ObjectMoves.Apply(expansion.Id + "/" + state.Id, move);
            // A move that returns no lease is not recorded, so removal has nothing to undo for it.
            if (lease != null)
                result.Moves.Add(lease);
        }
        // This pushes the transform changes from moves and rules into physics before the property
        // extensions and the navigation bake run.
        UnityEngine.Physics.SyncTransforms();
        var ruleMilliseconds = stopwatch.ElapsedMilliseconds;
        foreach (var extension in state.PropertyExtensions)
        {
            // A carried extension is already in the record and is not built again.
            if (carry.Properties.Any(k => k.ExtensionId == extension.Id))
                continue;
            result.Properties.Add(PropertyExtensions.Apply(expansion.Id, extension));
        }
        var propertyMilliseconds = stopwatch.ElapsedMilliseconds;
        if (state.NavigationBounds is { } walkable)
        {
            // NPC navigation belongs to the server, so a pure client skips the bake. A listen host is server and client
            // and bakes as the server.
            if (InstanceFinder.IsClient && !InstanceFinder.IsServer)
            {
                Core.Log.Msg($"world state: '{expansion.Id}/{state.Id}' geometry and property effects applied; NPC navigation is server-owned on this client");
            }
            else
            {
                result.Navigation = PropertyNavigation.BakeState(expansion.Id + "/" + state.Id, walkable, state.NavigationProbes,
                    expansion.Root.transform, state.NavigationAgents, state.NavigationExistingFloor);
            }
        }
        // The cover is one box that encloses the navigation volume, every extension bound and
        // every weather cover box. For example, on x a volume spanning -5..5 and a cover box
        // spanning 4..8 give a cover spanning -5..8.
        Bounds? cover = state.NavigationBounds;
        foreach (var extra in state.PropertyExtensions.SelectMany(p => p.Bounds).Concat(state.WeatherCover))
        {
            // With no cover yet, the first box seeds it, and encapsulating a box with itself
            // changes nothing.
            Bounds b = cover ?? extra;
            b.Encapsulate(extra);
            cover = b;
        }
        // A state with no navigation volume, no extension bounds and no cover boxes registers no
        // weather cover.
        if (cover.HasValue)
            WeatherCover.AddState(CoverOwner(expansion, state), cover.Value);
        var navigationMilliseconds = stopwatch.ElapsedMilliseconds;
        // The stopwatch readings are cumulative, so each phase is the difference from the previous
        // reading.
        result.Timing = $"lookup {lookupMilliseconds} ms, {changed.Count} copies {copyMilliseconds - lookupMilliseconds} ms, " +
            $"{state.Rules.Count} rules {ruleMilliseconds - copyMilliseconds} ms, properties {propertyMilliseconds - ruleMilliseconds} ms, " +
            $"navigation {navigationMilliseconds - propertyMilliseconds} ms; kept {carry.Copies.Count} copies, {carry.Cuts.Count} cuts, {carry.Properties.Count} extensions";
    }

    // Reserves networked slots at load for the networked copies of every resolved state, one per copy scope, and remembers
    // the reserved scopes of the expansion.
    internal static void ReserveNetworkParts(BuiltExpansion expansion)
    {
        var copies = new List<CopyDefinition>();
        var scopes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stateDefinition in expansion.Definition.WorldStates)
        {
            // A state that failed validation gets no reserved slot.
            if (stateDefinition == null || !Definitions.TryGetValue((expansion.Id, stateDefinition.Id), out var state))
            {
                Core.Log.Warning($"world state: '{expansion.Id}' state '{stateDefinition?.Id}' is not resolved; its networked copies get no reserved slot");
                continue;
            }
            foreach (var copy in state.Copies)
            {
                // Only the first networked copy of each scope, in definition order, reserves that
                // scope.
                if (!copy.VisualOnly && string.IsNullOrEmpty(copy.Prefab) &&
                    scopes.Add(MainCopies.StateKeyScope(copy)))
                    copies.Add(copy);
            }
        }
        // This is recorded even when empty, so every networked copy added later warns.
        ReservedScopes[expansion.Id] = scopes;
        if (copies.Count == 0)
            return;
        MainCopies.Reserve(expansion, copies);
    }

    // One cover owner per state. A layer that moves an expansion's extension bounds re-resolves each state and calls Reapply,
    // which removes and re-adds the state's cover, so a later change to an extension's bounds takes effect the same way.
    private static string CoverOwner(BuiltExpansion expansion, WorldStateDefinition state) =>
        "'" + expansion.Id + "' world state " + state.Id;

    private static bool Fail(string id, string stateId, Exception cause, out string error)
    {
        error = $"world state '{id}/{stateId ?? "dormant"}' failed: {cause}";
        Failures[id] = error;
        Core.Log.Error(error);
        return false;
    }

    // Tears down only records this module owns and clears the save handler failure if the selection succeeds.
    private static bool Apply(string id, string stateId, out string error, bool force = false)
    {
        error = null;
        Active.TryGetValue(id, out var previous);
        // This is a no-op when nothing would change: dormant to dormant, or a standing record
        // already on the requested state. A broken record never takes this path and is always
        // rebuilt. Of the no-op cases, only the dormant one raises the applied event.
        if (!force &&
            (previous == null ? stateId == null : !previous.Broken && previous.State.Id == stateId))
        {
            Selections[id] = stateId;
            Failures.Remove(id);
            if (stateId == null)
                MapExpansionsApi.RaiseWorldStateApplied(id, null);
            return true;
        }
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var expansion = BuildPipeline.Get(id);
        WorldStateDefinition state = stateId == null ? null : Definitions[(id, stateId)];
        if (state != null && expansion == null)
            return Fail(id, stateId, new InvalidOperationException("the expansion has no placed world"), out error);
        // The carry plan is computed before anything is removed, from the previous record and the
        // target definition.
        var carry = PlanCarry(previous, state);
        try
        {
            if (previous != null)
            {
                // Only a standing previous record is checked. A broken one goes straight to
                // removal.
                if (!previous.Broken)
                    previous.CheckRemovable(carry);
                // This is set before removal starts, so a partial removal is visible as broken.
                // IsApplied and ActiveState then report nothing standing for this expansion.
                previous.Broken = true;
                previous.Remove(carry);
                // Active drops the record only after a full removal. If Remove throws, the record
                // stays registered and marked broken, so the next Apply sees a broken previous,
                // skips the no-op path and tries the removal again. Remove takes each item out of
                // its list only after it was undone, so a retry touches only what is left.
                Active.Remove(id);
            }
        }
        catch (Exception exception)
        {
            // Removal failed before any candidate existed, so there is nothing to recover.
            return Fail(id, stateId, exception, out error);
        }
        var removeMilliseconds = stopwatch.ElapsedMilliseconds;

        Applied applied = null;
        try
        {
            if (state != null)
            {
                // The candidate is registered before population. If TrackCopy is called during the
                // build, it finds this record, and it skips a copy that is already listed.
                applied = new Applied { Expansion = expansion, State = state, Broken = true };
                Active[id] = applied;
                Populate(applied, carry);
                applied.Broken = false;
            }
        }
        catch (Exception exception)
        {
            Fail(id, stateId, exception, out error);
            Recover(id, applied, previous, carry, ref error);
            return false;
        }
        // Selections change only here and on the no-op path. A failed transition keeps the earlier
        // selection, which ApplyPending and RequireApplied retry.
        Selections[id] = stateId;
        Failures.Remove(id);
        Core.Log.Msg($"world state: '{id}' applied '{stateId ?? "dormant"}' in {stopwatch.ElapsedMilliseconds} ms (remove {removeMilliseconds} ms" +
            $"{(applied == null ? "" : ", " + applied.Timing)})");
        MapExpansionsApi.RaiseWorldStateApplied(id, stateId);
        return true;
    }

    private static void Recover(string id, Applied building, Applied previous, Carried carry, ref string error)
    {
        try
        {
            // The candidate is removed with the same carry. Pieces handed over from the previous
            // state are skipped, so they survive to rebuild that state.
            building.Remove(carry);
            Active.Remove(id);
        }
        catch (Exception exception)
        {
            error += $"; cleanup failed, the state stays broken: {exception}";
            Failures[id] = error;
            Core.Log.Error(error);
            return;
        }
        if (previous == null)
            return;
        // The previous state is rebuilt as a new record, marked broken until it stands again.
        var restored = new Applied { Expansion = previous.Expansion, State = previous.State, Broken = true };
        Active[id] = restored;
        try
        {
            // Populate rebinds each carried copy to the previous state's definition of the same id
            // and reuses the carried cuts and extensions.
            Populate(restored, carry);
            restored.Broken = false;
            Core.Log.Warning($"world state: '{id}' restored previous state '{previous.State.Id}' after the failed transition");
        }
        catch (Exception exception)
        {
            error += $"; previous state restoration failed, the state stays broken: {exception}";
            Failures[id] = error;
            Core.Log.Error(error);
        }
    }

    /// <summary>
    /// Rebuilds the applied state of an expansion from its current definition, for a layer change at runtime.
    /// Returns false, with the error, when the expansion has no applied state or the rebuild fails.
    /// </summary>
    internal static bool Reapply(string id, string why, out string error)
    {
        if (!Active.TryGetValue(id, out var applied))
        {
            error = $"world state ({why}): '{id}' has no applied state to rebuild";
            Core.Log.Error(error);
            return false;
        }
        var state = applied.State.Id;
        Core.Log.Msg($"world state ({why}): rebuilding '{id}/{state}' from its current definition");
        // Forcing skips the no-op check. The carry plan still compares against the re-resolved
        // definitions, so parts whose signatures are unchanged are kept.
        return Apply(id, state, out error, true);
    }

    // Adds a copy built for a state's layer owner to the record of that state while it stands.
    internal static void TrackCopy(MainCopies.Placed p)
    {
        var stateId = Layers.StateOfOwner(p?.LayerOwner);
        if (stateId == null)
            return;
        // Broken is not checked here, so a broken record on the same state still takes the copy.
        if (!Active.TryGetValue(p.Expansion.Id, out var applied) || applied.State.Id != stateId)
        {
            Core.Log.Warning($"world state: copy '{p.Built.Def.Id}' of '{p.Expansion.Id}/{stateId}' was built while that state does not stand; a state change does not remove it");
            return;
        }
        if (applied.Copies.Contains(p))
            return;
        // The signature comes from the copy's own definition, so the carry plan can keep it on the
        // next transition.
        p.StateSignature = WorldStateSignatures.Of(p.Built.Def);
        applied.Copies.Add(p);
    }

    internal static void UntrackCopy(MainCopies.Placed p)
    {
        if (Layers.StateOfOwner(p?.LayerOwner) == null)
            return;
        if (Active.TryGetValue(p.Expansion.Id, out var applied))
            applied.Copies.Remove(p);
    }

    internal static void ReplaceCopy(MainCopies.Placed old, MainCopies.Placed now)
    {
        // Swaps the replaced copy in the state's record, or drops it when there is no replacement.
        if (Layers.StateOfOwner(old?.LayerOwner) == null || !Active.TryGetValue(old.Expansion.Id, out var applied))
            return;
        var index = applied.Copies.IndexOf(old);
        if (index < 0)
            return;
        if (now == null)
            applied.Copies.RemoveAt(index);
        else
        {
            // The replacement keeps the old signature, so the carry plan treats it as the same
            // build.
            now.StateSignature = old.StateSignature;
            applied.Copies[index] = now;
        }
    }
    internal static bool ApplyPending()
    {
        var ok = true;
        // The snapshot is needed because Apply writes to Selections. One failure does not stop the
        // rest from being applied.
        foreach (var pair in Selections.ToArray())
            if (!Apply(pair.Key, pair.Value, out _)) ok = false;
        return ok;
    }

    // Property objects belong to expansions, so every selected state must be applied before they load. A selected state
    // without a placed expansion fails the load instead of loading property objects without it.
    private static void RequireApplied()
    {
        // Main initialization runs when any selected expansion is unbuilt, to give it a chance to
        // be placed before the checks below.
        if (Selections.Count > 0 && Selections.Any(x => BuildPipeline.Get(x.Key) == null))
            BuildPipeline.OnMainInitialized();
        foreach (var pair in Selections.ToArray())
        {
            if (IsApplied(pair.Key))
                continue;
            if (BuildPipeline.Get(pair.Key) == null)
            {
                if (pair.Value == null)
                {
                    // A dormant selection without a placed expansion has no property state pending.
                    // Logged for visibility, but does not block the load.
                    if (UnplacedDormantLogged.Add(pair.Key))
                        Core.Log.Warning($"world state: '{pair.Key}' is dormant and has no placed expansion; property objects load without it");
                    continue;
                }
                var missing = $"world state '{pair.Key}/{pair.Value}' has no placed expansion before property objects load";
                Failures[pair.Key] = missing;
                Core.Log.Error(missing);
                throw new InvalidOperationException(missing);
            }
            // An expansion that is built but whose state is not applied gets one attempt here, and
            // a failure stops the load.
            if (!Apply(pair.Key, pair.Value, out var message))
                throw new InvalidOperationException(message);
        }
        // Any recorded failure stops the load, including failures of expansions that were not
        // checked in this loop.
        if (Failures.Count > 0)
            throw new InvalidOperationException(string.Join("; ", Failures.Values));
    }

    internal static void ResetSelections()
    {
        Selections.Clear();
        // Clearing Failures also lifts the save block.
        Failures.Clear();
        WorldStateReplication.Reset();
        Core.Log.Msg("world state: save selections reset in menu");
    }

    /// <summary>
    /// Records are not removed item by item. Each module's leases are dropped with Reset, and
    /// Selections survive for the next placement.
    /// </summary>
    internal static void Teardown()
    {
        foreach (var applied in Active.Values)
        {
            // A navigation failure is logged, and teardown of the other records continues.
            try { applied.Navigation?.Dispose(); }
            catch (Exception exception) { Core.Log.Error($"world state '{applied.Expansion.Id}' navigation teardown failed: {exception}"); }
            WeatherCover.RemoveState(CoverOwner(applied.Expansion, applied.State), false);
            foreach (var property in applied.Properties)
                property.ReleaseGuids();
        }
        Active.Clear();
        UnplacedDormantLogged.Clear();
        StateCuts.Reset();
        StateDetails.Reset();
        StatePaint.Reset();
        ColliderKeepAlive.Reset();
    }

    /// <summary>One applied state. Every list is a bookkeeping record of what the state put in the world.</summary>
    private sealed class Applied
    {
        internal readonly List<ObjectRule> Rules = [];
        internal readonly List<StateCuts.Lease> Cuts = [];
        internal readonly List<StateDetails.Lease> Details = [];
        internal readonly List<StatePaint.Lease> Paints = [];
        internal readonly List<ObjectMoves.Lease> Moves = [];
        internal readonly List<MainCopies.Placed> Copies = [];
        internal readonly List<PropertyExtensionLease> Properties = [];
        internal readonly HashSet<nint> DetachedColliders = [];
        internal string Timing = "";
        internal BuiltExpansion Expansion;
        internal WorldStateDefinition State;
        internal PropertyNavigation.StateBake Navigation;
        internal bool Broken;

        // Checks the property extensions a transition discards, and the order of their docks, before anything is removed.
        internal void CheckRemovable(Carried carry)
        {
            // Only the extensions this transition discards are checked. Carried ones stay in the
            // world.
            var removed = Properties.Where(p => !carry.Properties.Contains(p)).ToList();
            foreach (var property in removed)
                property.CheckRemovable();
            PropertyDocks.CheckRemovalOrder(removed.SelectMany(p => p.Docks));
        }

        internal void Remove(Carried carry)
        {
            var errors = new List<Exception>();
            // Weather cover and navigation go first, then the property effects; a failure there stops the removal
            // before any copy or rule effect is touched.
            try { WeatherCover.RemoveState(CoverOwner(Expansion, State), false); }
            catch (Exception exception) { errors.Add(exception); }
            try { Navigation?.Dispose(); Navigation = null; }
            catch (Exception exception) { errors.Add(exception); }
            // Items are removed in reverse order of addition.
            for (var i = Properties.Count - 1; i >= 0; i--)
            {
                if (carry.Properties.Contains(Properties[i]))
                    continue;
                try
                {
                    Properties[i].Dispose();
                    Properties.RemoveAt(i);
                }
                catch (Exception exception) { errors.Add(exception); }
            }
            // A property failure stops here, before copies, moves or rules are touched.
            if (errors.Count > 0)
                throw new AggregateException($"state '{State.Id}' could not remove its property effects", errors);
            for (var i = Copies.Count - 1; i >= 0; i--)
            {
                if (carry.Copies.Contains(Copies[i]))
                    continue;
                try
                {
                    MainCopies.Revert(Copies[i]);
                    Copies.RemoveAt(i);
                }
                catch (Exception exception) { errors.Add(exception); }
            }
            for (var i = Moves.Count - 1; i >= 0; i--) { try { Moves[i].Dispose(); Moves.RemoveAt(i); } catch (Exception exception) { errors.Add(exception); } }
            for (var i = Details.Count - 1; i >= 0; i--) { try { Details[i].Dispose(); Details.RemoveAt(i); } catch (Exception exception) { errors.Add(exception); } }
            for (var i = Paints.Count - 1; i >= 0; i--) { try { Paints[i].Dispose(); Paints.RemoveAt(i); } catch (Exception exception) { errors.Add(exception); } }
            for (var i = Cuts.Count - 1; i >= 0; i--)
            {
                if (carry.Cuts.Contains(Cuts[i]))
                    continue;
                try
                {
                    Cuts[i].Dispose();
                    Cuts.RemoveAt(i);
                }
                catch (Exception exception) { errors.Add(exception); }
            }
            for (var i = Rules.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (ObjectRules.Revert(Expansion, Rules[i]) < 0)
                        Core.Log.Warning($"world state: '{Expansion.Id}/{State.Id}' rule '{Rules[i].Key}' was not applied; nothing to revert");
                    Rules.RemoveAt(i);
                }
                catch (Exception exception) { errors.Add(exception); }
            }
            // The colliders of carried cuts are taken out here, so Restore leaves them detached
            // for the next state that now owns those cuts.
            DetachedColliders.ExceptWith(carry.HeldColliders);
            try { ColliderKeepAlive.Restore(DetachedColliders); }
            catch (Exception exception) { errors.Add(exception); }
            UnityEngine.Physics.SyncTransforms();
            // Every later step runs despite earlier errors, and all errors surface together.
            if (errors.Count > 0)
                throw new AggregateException($"state '{State.Id}' could not remove all its effects", errors);
        }
    }

    /// <summary>What a transition keeps from the previous state instead of removing and rebuilding it.</summary>
    private sealed class Carried
    {
        /// <summary>
        /// This is shared by every transition that carries nothing, so nothing may ever be added to
        /// its lists.
        /// </summary>
        internal static readonly Carried Nothing = new();
        internal readonly List<PropertyExtensionLease> Properties = [];
        internal readonly List<MainCopies.Placed> Copies = [];
        internal readonly List<StateCuts.Lease> Cuts = [];
        internal readonly HashSet<nint> HeldColliders = [];
    }

    /// <summary>
    /// Every selected state must be applied before property objects load. A failure here stops the load, so property
    /// objects are not loaded without the selected expansion state.
    /// </summary>
    [HarmonyPatch(typeof(PropertyLoader), nameof(PropertyLoader.Load), typeof(string))]
    private static class BeforeLegacyPropertyObjects
    {
        private static void Prefix() => RequireApplied();
    }

    [HarmonyPatch(typeof(PropertyLoader), nameof(PropertyLoader.Load),
        typeof(Il2CppScheduleOne.Persistence.Datas.PropertyData), typeof(string))]
    private static class BeforePropertyObjects
    {
        /// <summary>
        /// Both Load overloads are patched, so either path runs the check.
        /// </summary>
        private static void Prefix() => RequireApplied();
    }

    // A required expansion state build that failed leaves its save handler failing on purpose. Keep the previous save
    // instead of letting it write property objects without the selected expansion.
    [HarmonyPatch(typeof(Il2CppScheduleOne.Persistence.SaveManager), nameof(Il2CppScheduleOne.Persistence.SaveManager.Save), typeof(string))]
    private static class KeepFailedLoadSave
    {
        private static bool Prefix()
        {
            // Returning false from a Harmony prefix skips the game's save, so the data already
            // saved stays as it was.
            if (Failures.Count == 0)
                return true;
            Core.Log.Error("save blocked: required world state failed, preserving existing property object data: " +
                string.Join("; ", Failures.Values));
            return false;
        }
    }
}
