namespace MapExpansions.World;

/// <summary>What is left of a box once another box is taken out of it, as boxes that do not overlap.</summary>
internal static class BoxDifference
{
    internal readonly record struct Box(float MinX, float MinY, float MinZ, float MaxX, float MaxY, float MaxZ);

    /// <summary>
    /// Up to six boxes: the full-width slabs below and above the hole, then the x sides between them,
    /// then the z sides within the hole's x span. Example: outer 0..4 on every axis and hole 1..3 on
    /// every axis give y 0..1 and 3..4 over the whole box, x 0..1 and 3..4 at y 1..3, and z 0..1 and
    /// 3..4 at x and y 1..3. A hole that misses the box leaves the box whole.
    /// </summary>
    internal static IEnumerable<Box> Subtract(Box outer, Box hole)
    {
        float x0 = Math.Max(outer.MinX, hole.MinX), x1 = Math.Min(outer.MaxX, hole.MaxX);
        float y0 = Math.Max(outer.MinY, hole.MinY), y1 = Math.Min(outer.MaxY, hole.MaxY);
        float z0 = Math.Max(outer.MinZ, hole.MinZ), z1 = Math.Min(outer.MaxZ, hole.MaxZ);
        if (x0 >= x1 || y0 >= y1 || z0 >= z1) { yield return outer; yield break; }
        if (outer.MinY < y0) yield return outer with { MaxY = y0 };
        if (y1 < outer.MaxY) yield return outer with { MinY = y1 };
        if (outer.MinX < x0) yield return new Box(outer.MinX, y0, outer.MinZ, x0, y1, outer.MaxZ);
        if (x1 < outer.MaxX) yield return new Box(x1, y0, outer.MinZ, outer.MaxX, y1, outer.MaxZ);
        if (outer.MinZ < z0) yield return new Box(x0, y0, outer.MinZ, x1, y1, z0);
        if (z1 < outer.MaxZ) yield return new Box(x0, y0, z1, x1, y1, outer.MaxZ);
    }
}
