namespace MapExpansions.World;

/// <summary>The expansions' shops; ticked every frame, nothing of an expansion needs it yet.</summary>
internal static class Shops
{
    public static void Tick()
    {
    }
}
