using System.Collections.Generic;
using MapExpansions.Lifecycle;
using UnityEngine;

namespace MapExpansions.Connections;

// A connection road's route as one line: a Catmull-Rom curve through its control points,
// sampled about every half metre. On the ends, and where a built leg meets a drive-over one,
// the neighbouring control is not used: the end point itself or the mirror of the inner
// control stands in for it, so the two styles don't bend each other.
internal sealed class RouteCurve
{
    public const float Step = 0.5f;

    public readonly List<Vector3> Points = new();
    public readonly List<float> Distance = new();
    public readonly List<RouteStyle> Style = new();
    public readonly List<float> RoadWidth = new();
    public readonly List<float> MedianWidth = new();
    public readonly List<int> Leg = new();
    /// <summary>
    /// There is one entry per control point. The sample lists above all share one index per sample.
    /// </summary>
    public readonly Vector3[] Controls;
    public readonly RouteStyle[] Styles;
    public float MaxRoadWidth { get; private set; }
    private readonly float[] _roadWidths;
    private readonly float[] _medianWidths;

    public RouteCurve(ConnectionDefinition def, Frame frame)
    {
        int n = def.Route.Count;
        Controls = new Vector3[n];
        Styles = new RouteStyle[n];
        _roadWidths = new float[n];
        _medianWidths = new float[n];
        for (int i = 0; i < n; i++)
        {
            var p = def.Route[i];
            Controls[i] = frame.Resolve(p.Point);
            Styles[i] = p.Style;
            // A width of zero or less takes the connection's default.
            _roadWidths[i] = p.RoadWidth > 0f ? p.RoadWidth : def.RoadWidth;
            _medianWidths[i] = Mathf.Max(0f, p.MedianWidth);
            MaxRoadWidth = Mathf.Max(MaxRoadWidth, _roadWidths[i]);
        }

        Build();
    }

    private void Build()
    {
        int n = Controls.Length;
        float dist = 0f;
        // The first sample is always the first control, at distance 0 on leg 0.
        var last = Controls[0];
        Add(Controls[0], 0f, 0, 0f);
        for (int s = 0; s < n - 1; s++)
        {
            var p1 = Controls[s];
            var p2 = Controls[s + 1];
            // At a style change the neighbour is mirrored, e.g. p1 (0,0,0) and p2 (10,0,0) give p0
            // (-10,0,0), so the other style's control can't bend this segment.
            var p0 = s == 0 ? p1 : Joined(s - 1, s) ? Controls[s - 1] : 2f * p1 - p2;
            var p3 = s + 2 >= n ? p2 : Joined(s, s + 1) ? Controls[s + 2] : 2f * p2 - p1;

            float span = Vector3.Distance(p1, p2);
            // The curve is evaluated every quarter metre (a 10 m span gives 40 steps). Samples
            // under 0.5 m from the last kept one are dropped, except the segment's last, so each
            // control's end is always sampled.
            int steps = Mathf.Max(1, Mathf.CeilToInt(span / (Step * 0.5f)));
            // Sampling never bows out above the two control points of a segment
            float minY = Mathf.Min(p1.y, p2.y), maxY = Mathf.Max(p1.y, p2.y);
            for (int i = 1; i <= steps; i++)
            {
                float t = (float)i / steps;
                var p = CatmullRom(p0, p1, p2, p3, t);
                p.y = Mathf.Clamp(p.y, minY, maxY);
                float step = Vector3.Distance(p, last);
                if (step < Step && i < steps) continue;
                dist += step;
                last = p;
                Add(p, dist, s, t);
            }
        }
    }

    // Every style but the first one is built; a built leg and a drive-over one are not joined.
    private static bool Built(RouteStyle style) => style != RouteStyle.DriveOver;
    private bool Joined(int a, int b) => Built(Styles[a]) == Built(Styles[b]);

    private void Add(Vector3 p, float d, int leg, float t)
    {
        Points.Add(p);
        Distance.Add(d);
        Leg.Add(leg);
        Style.Add(Styles[Mathf.Min(leg, Styles.Length - 1)]);
        int next = Mathf.Min(leg + 1, Controls.Length - 1);
        // Widths ease between control values with a flat start and end. At t 0.5 they are exactly
        // halfway.
        float e = Mathf.SmoothStep(0, 1, t);
        RoadWidth.Add(Mathf.Lerp(_roadWidths[leg], _roadWidths[next], e));
        MedianWidth.Add(Mathf.Lerp(_medianWidths[leg], _medianWidths[next], e));
    }

    // Centripetal Catmull-Rom as a pyramid of interpolations: the curve passes through
    // the middle span's two points.
    private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        // Knot spacing is the square root of the distance. The 0.01 floor keeps divisions nonzero
        // where points coincide, as p0 == p1 does at the start.
        static float Knot(float k, Vector3 a, Vector3 b) => k + Mathf.Max(0.01f, Mathf.Sqrt(Vector3.Distance(a, b)));
        float t0 = 0;
        float t1 = Knot(t0, p0, p1);
        float t2 = Knot(t1, p1, p2);
        float t3 = Knot(t2, p2, p3);
        // This maps t from [0,1] into the middle span's knot interval [t1, t2].
        float t01 = Mathf.Lerp(t1, t2, t);
        var a1 = (t1 - t01) / (t1 - t0) * p0 + (t01 - t0) / (t1 - t0) * p1;
        var a2 = (t2 - t01) / (t2 - t1) * p1 + (t01 - t1) / (t2 - t1) * p2;
        var a3 = (t3 - t01) / (t3 - t2) * p2 + (t01 - t2) / (t3 - t2) * p3;
        var b1 = (t2 - t01) / (t2 - t0) * a1 + (t01 - t0) / (t2 - t0) * a2;
        var b2 = (t3 - t01) / (t3 - t1) * a2 + (t01 - t1) / (t3 - t1) * a3;
        return (t2 - t01) / (t2 - t1) * b1 + (t01 - t1) / (t2 - t1) * b2;
    }

    public Vector3 Forward(int i)
    {
        // planar direction of travel, over one sample either side;
        // where the style changes, only the built side is used
        int lo = Mathf.Max(0, i - 1);
        int hi = Mathf.Min(Count - 1, i + 1);
        // At a built/drive-over boundary, the neighbour on the other style is left out.
        if (i > 0 && i < Count - 1 && Built(Style[i]) != Built(Style[i + 1]))
        {
            if (Built(Style[i + 1])) lo = i; else hi = i;
        }
        var f = Points[hi] - Points[lo];
        f.y = 0f;
        // Coincident samples fall back to world forward.
        return f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
    }

    /// <summary>
    /// In Unity's left-handed axes, up × forward points to the right.
    /// </summary>
    public Vector3 Right(int i) => Vector3.Cross(Vector3.up, Forward(i));

    /// <summary>
    /// The search relies on Distance never decreasing. It returns the nearest sample, and a tie
    /// goes to the later one.
    /// </summary>
    public int IndexAt(float distance)
    {
        if (distance <= 0f) return 0;
        if (distance >= Length) return Count - 1;
        int lo = 0, hi = Count - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (Distance[mid] < distance) lo = mid; else hi = mid;
        }
        return distance - Distance[lo] < Distance[hi] - distance ? lo : hi;
    }

    public Vector3 PointAt(float distance)
    {
        if (distance <= 0f) return Points[0];
        if (distance >= Length) return Points[Count - 1];
        int i = IndexAt(distance);
        // j is the sample on the other side of the distance from i.
        int j = Distance[i] < distance ? Mathf.Min(Count - 1, i + 1) : Mathf.Max(0, i - 1);
        float span = Distance[j] - Distance[i];
        return Mathf.Abs(span) < 1e-5f ? Points[i] : Vector3.Lerp(Points[i], Points[j], (distance - Distance[i]) / span);
    }

    public float Length => Distance.Count > 0 ? Distance[^1] : 0f;
    public int Count => Points.Count;

    // Arc length where control point `control` lies on the curve: where the segment before
    // it ends, and the curve's end past the last one
    public float DistanceOfControl(int control)
    {
        if (control <= 0) return 0f;
        // The last sample of the previous leg is that segment's end, which is the control point
        // itself.
        for (int i = Count - 1; i >= 0; i--)
            if (Leg[i] == control - 1) return Distance[i];
        return Length;
    }

    // Stretches of one style in order along the curve, cut where the style changes
    public List<(RouteStyle Style, float From, float To)> Stretches()
    {
        var result = new List<(RouteStyle, float, float)>();
        // A style change is cut at the sample before it, so neighbouring stretches share that
        // distance.
        var current = Style[0];
        float from = 0f;
        for (int i = 1; i < Count; i++)
        {
            if (Style[i] == current) continue;
            result.Add((current, from, Distance[i - 1]));
            current = Style[i];
            from = Distance[i - 1];
        }
        result.Add((current, from, Length));
        return result;
    }

    // The nearest sample's arc length, and how far across the direction of travel the
    // point lies, right counted positive
    public float Project(Vector3 world, out float sideways)
    {
        // This is a linear scan over every sample. The result is a sample's distance, not
        // interpolated, so it is only as fine as the spacing.
        int best = 0;
        float bestSq = float.MaxValue;
        for (int i = 0; i < Count; i++)
        {
            float sq = (Points[i] - world).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = i; }
        }
        sideways = Vector3.Dot(world - Points[best], Right(best));
        return Distance[best];
    }
}
