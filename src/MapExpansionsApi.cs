using MapExpansions.Lifecycle;

namespace MapExpansions;

/// <summary>What a content mod calls: register its expansions, select their world states and hear when one is applied.</summary>
public static class MapExpansionsApi
{
    /// <summary>
    /// Raised with the expansion id and the state id (null for dormant) once a selection stands in the world.
    /// </summary>
    public static event Action<string, string> WorldStateApplied;

    /// <summary>
    /// Registers an expansion to be built in every Main world. Returns false when it is rejected: a
    /// missing or repeated id, or world states that do not validate; the reasons are logged.
    /// </summary>
    public static bool Register(ExpansionDefinition definition) => Registry.Register(definition);

    /// <summary>
    /// Selects a world state of a registered expansion; a null or empty state id makes it dormant. A
    /// selection made before the expansion is built waits until it is placed. Call it from the game's
    /// main thread. Returns false, with the error, for an unknown or rejected expansion, an unknown state
    /// or a failed transition.
    /// </summary>
    public static bool SelectWorldState(string expansionId, string stateId, out string error) =>
        WorldStates.TrySet(expansionId, stateId, out error);

    /// <summary>Each subscriber is called on its own; its exception is logged and stays out of the state machinery.</summary>
    internal static void RaiseWorldStateApplied(string id, string stateId)
    {
        foreach (var handler in WorldStateApplied?.GetInvocationList() ?? [])
        {
            try { ((Action<string, string>)handler)(id, stateId); }
            catch (Exception e) { Core.Log.Error($"api: a WorldStateApplied subscriber failed for '{id}/{stateId ?? "dormant"}': {e}"); }
        }
    }
}
