namespace MapExpansions.World;

/// <summary>The expansions' properties in the running world; ticked every frame, nothing of an expansion needs it yet.</summary>
internal static class Properties
{
    public static void Tick()
    {
    }
}
