namespace MapExpansions.Lifecycle.Replication;

/// <summary>
/// The co-op side of world-state selections. Every peer selects through the API and applies its own
/// states, so no selection is sent between peers and there is nothing peer-held to drop yet.
/// </summary>
internal static class WorldStateReplication
{
    /// <summary>Called with every reset of the save's selections in the menu.</summary>
    internal static void Reset()
    {
    }
}
