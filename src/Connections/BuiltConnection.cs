using MapExpansions.Lifecycle;
using UnityEngine;

namespace MapExpansions.Connections;

/// <summary>
/// A connection as placed: its route curve in world space and the interior boxes of its tunnel
/// legs, from the road up to the tunnel's ceiling.
/// </summary>
internal sealed class BuiltConnection
{
    /// <summary>How high a tunnel's interior reaches above the road.</summary>
    internal const float InteriorHeight = 5f;

    /// <summary>A tunnel leg is boxed in pieces this long, so a curved tunnel is followed closely.</summary>
    private const float InteriorStep = 4f;

    public string Name { get; }
    public ConnectionDefinition Definition { get; }
    public RouteCurve Curve { get; }
    public List<OrientedBox> Interior { get; } = new();

    public BuiltConnection(ConnectionDefinition def, Frame frame)
    {
        Name = def.Id;
        Definition = def;
        // The curve needs a first control and a leg to sample.
        if (def.Route.Count < 2)
            throw new InvalidOperationException($"connection '{def.Id}' has {def.Route.Count} route points; it needs at least two");
        Curve = new RouteCurve(def, frame);
        foreach (var (style, from, to) in Curve.Stretches())
        {
            if (style != RouteStyle.Tunnel)
                continue;
            for (var d = from; d < to; d += InteriorStep)
            {
                var end = Mathf.Min(to, d + InteriorStep);
                // The piece is as wide as the road and its median at its middle sample.
                var mid = Curve.IndexAt((d + end) * 0.5f);
                Interior.Add(OrientedBox.Along(Curve.PointAt(d), Curve.PointAt(end),
                    Curve.RoadWidth[mid] + Curve.MedianWidth[mid], 0f, InteriorHeight));
            }
        }
    }
}
