using UnityEngine;

namespace MapExpansions.Connections;

// A box with an arbitrary rotation, with overlap tests against axis-aligned bounds and triangles.
internal readonly struct OrientedBox
{
    public readonly Vector3 Center;
    public readonly Quaternion Rotation;
    public readonly Vector3 Half;
    /// <summary>
    /// These are the box's unit axes, rotated once here so the tests don't rotate per call.
    /// </summary>
    private readonly Vector3 _ax, _ay, _az;

    public OrientedBox(Vector3 center, Quaternion rotation, Vector3 half)
    {
        Center = center;
        Rotation = rotation;
        Half = half;
        _ax = rotation * Vector3.right;
        _ay = rotation * Vector3.up;
        _az = rotation * Vector3.forward;
    }

    // Along a segment between two points: width across it, the bottom only up to bottom and the top up to
    // top. Yawed free so a road at any angle gets a box along itself.
    public static OrientedBox Along(Vector3 a, Vector3 b, float width, float bottom, float top)
    {
        var span = b - a;
        var flat = new Vector3(span.x, 0, span.z);
        // A vertical or zero-length segment keeps the identity rotation and gets length 0.
        var rot = flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat) : Quaternion.identity;
        var length = flat.magnitude;
        var midHeight = (bottom + top) * 0.5f;
        // The rise between the ends is added on top. With a.y 0, b.y 4, bottom -1 and top 3: mid
        // 1, half 2 + 2 = 4, centre y 3, so the box spans -1 to 7, i.e. a.y+bottom to b.y+top.
        var halfHeight = (top - bottom) * 0.5f + Mathf.Abs(span.y) * 0.5f;
        return new OrientedBox((a + b) * 0.5f + Vector3.up * midHeight, rot,
            new Vector3(width * 0.5f, halfHeight, length * 0.5f));
    }

    public Bounds WorldBounds
    {
        get
        {
            // Each world extent sums the three halves weighted by the axes' components. At 45° yaw
            // with half x and z of 1, the x extent is about 1.41.
            var ex = new Vector3(
                Mathf.Abs(_ax.x) * Half.x + Mathf.Abs(_ay.x) * Half.y + Mathf.Abs(_az.x) * Half.z,
                Mathf.Abs(_ax.y) * Half.x + Mathf.Abs(_ay.y) * Half.y + Mathf.Abs(_az.y) * Half.z,
                Mathf.Abs(_ax.z) * Half.x + Mathf.Abs(_ay.z) * Half.y + Mathf.Abs(_az.z) * Half.z);
            return new Bounds(Center, ex * 2f);
        }
    }

    public bool Contains(Vector3 p, float margin = 0f)
    {
        var d = p - Center;
        return Mathf.Abs(Vector3.Dot(d, _ax)) <= Half.x + margin
            && Mathf.Abs(Vector3.Dot(d, _ay)) <= Half.y + margin
            && Mathf.Abs(Vector3.Dot(d, _az)) <= Half.z + margin;
    }

    // Separating axis test over the three axes of this box, after a quick check of the world bounds.
    public bool Intersects(Bounds b)
    {
        // Overlapping world bounds already rule out the other box's own axes. Edge cross-product
        // axes are not tested, so a box that only nearly touches near an edge counts as
        // overlapping.
        if (!WorldBounds.Intersects(b)) return false;
        var t = b.center - Center;
        var e = b.extents;
        var axes = new[] { _ax, _ay, _az };
        var half = new[] { Half.x, Half.y, Half.z };
        for (var i = 0; i < 3; i++)
        {
            var axis = axes[i];
            var reach = Mathf.Abs(axis.x) * e.x + Mathf.Abs(axis.y) * e.y + Mathf.Abs(axis.z) * e.z;
            if (Mathf.Abs(Vector3.Dot(t, axis)) > half[i] + reach) return false;
        }
        return true;
    }

    // Triangle against the box, by separating axes: the box's axes, the triangle's normal and the
    // cross products of both sets of edges.
    public bool Intersects(Vector3 a, Vector3 b, Vector3 c)
    {
        // In local coordinates the box is axis-aligned and centred at the origin.
        var d = Local(a);
        var e = Local(b);
        var f = Local(c);
        float hx = Half.x, hy = Half.y, hz = Half.z;
        // These are the box's three face axes against the triangle's extent on each.
        if (Mathf.Max(d.x, Mathf.Max(e.x, f.x)) < -hx || Mathf.Min(d.x, Mathf.Min(e.x, f.x)) > hx) return false;
        if (Mathf.Max(d.y, Mathf.Max(e.y, f.y)) < -hy || Mathf.Min(d.y, Mathf.Min(e.y, f.y)) > hy) return false;
        if (Mathf.Max(d.z, Mathf.Max(e.z, f.z)) < -hz || Mathf.Min(d.z, Mathf.Min(e.z, f.z)) > hz) return false;

        var e0 = e - d;
        var e1 = f - e;
        var e2 = d - f;
        var n = Vector3.Cross(e0, e1);
        var r = hx * Mathf.Abs(n.x) + hy * Mathf.Abs(n.y) + hz * Mathf.Abs(n.z);
        // A degenerate triangle gives a zero normal and r of 0, so this test never separates it.
        if (Mathf.Abs(Vector3.Dot(n, d)) > r) return false;

        var edges = new[] { e0, e1, e2 };
        foreach (var u in new[] { Vector3.right, Vector3.up, Vector3.forward })
        {
            foreach (var ej in edges)
            {
                var axis = Vector3.Cross(u, ej);
                // An edge parallel to a box axis gives no usable axis.
                if (axis.sqrMagnitude < 1e-10f) continue;
                float p0 = Vector3.Dot(d, axis), p1 = Vector3.Dot(e, axis), p2 = Vector3.Dot(f, axis);
                var rr = hx * Mathf.Abs(axis.x) + hy * Mathf.Abs(axis.y) + hz * Mathf.Abs(axis.z);
                if (Mathf.Max(p0, Mathf.Max(p1, p2)) < -rr || Mathf.Min(p0, Mathf.Min(p1, p2)) > rr) return false;
            }
        }
        return true;
    }

    private Vector3 Local(Vector3 p)
    {
        var d = p - Center;
        return new Vector3(Vector3.Dot(d, _ax), Vector3.Dot(d, _ay), Vector3.Dot(d, _az));
    }

    /// <summary>
    /// Yaw is shown in whole degrees.
    /// </summary>
    public override string ToString() => $"box at {Center} half {Half} yaw {Rotation.eulerAngles.y:0}";
}
