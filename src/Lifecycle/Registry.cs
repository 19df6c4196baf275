namespace MapExpansions.Lifecycle;

internal enum ExpansionState
{
    Unknown,
    Registered,
    Rejected,
}

/// <summary>
/// The expansion definitions registered through the API, in registration order. A definition whose
/// world states do not validate stays here as Rejected: it is never built and no state of it can be
/// selected.
/// </summary>
internal static class Registry
{
    private static readonly List<ExpansionDefinition> All = new();
    private static readonly Dictionary<string, ExpansionState> States = new(StringComparer.Ordinal);

    internal static IEnumerable<ExpansionDefinition> Definitions => All;

    internal static ExpansionDefinition GetDefinition(string id) =>
        id == null ? null : All.FirstOrDefault(d => d.Id == id);

    internal static ExpansionState GetState(string id) =>
        id != null && States.TryGetValue(id, out var state) ? state : ExpansionState.Unknown;

    /// <summary>Validates and records a definition; returns false, with the problems logged, when it is rejected.</summary>
    internal static bool Register(ExpansionDefinition def)
    {
        if (string.IsNullOrWhiteSpace(def?.Id))
        {
            Core.Log.Error("register: an expansion definition needs an id; it is not registered");
            return false;
        }
        if (States.ContainsKey(def.Id))
        {
            Core.Log.Error($"register: '{def.Id}' is already registered; the second definition is not registered");
            return false;
        }
        var errors = WorldStates.Validate(def).ToList();
        All.Add(def);
        States[def.Id] = errors.Count == 0 ? ExpansionState.Registered : ExpansionState.Rejected;
        if (errors.Count > 0)
            Core.Log.Error($"register: '{def.Id}' rejected: {string.Join("; ", errors)}");
        else
            Core.Log.Msg($"register: '{def.Id}' registered with {def.WorldStates.Count} world states");
        return errors.Count == 0;
    }
}
