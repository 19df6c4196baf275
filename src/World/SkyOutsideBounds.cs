namespace MapExpansions.World;

/// <summary>The sky past the game's bounds; ticked every frame, nothing of an expansion needs it yet.</summary>
internal static class SkyOutsideBounds
{
    public static void Tick()
    {
    }
}
