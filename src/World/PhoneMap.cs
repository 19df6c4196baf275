namespace MapExpansions.World;

/// <summary>The expansions on the phone's map; ticked every frame, nothing of an expansion needs it yet.</summary>
internal static class PhoneMap
{
    public static void Tick()
    {
    }
}
