/*
 * Plane geometry in a view's (u,v) frame, in millimetres. FbPoint is a point, FbCurve a straight
 * piece or an arc through a middle point. FbGeometry chains a sketch's segments into curves, turns
 * a loop into a polygon and measures polygons: area, crossings and containment.
 */
namespace JalvoBex.Revit;

/// <summary>A point in a view, in mm.</summary>
internal readonly struct FbPoint
{
    public FbPoint(double u, double v)
    {
        U = u;
        V = v;
    }

    public double U { get; }
    public double V { get; }

    public double DistanceTo(FbPoint other) => Math.Sqrt((other.U - U) * (other.U - U) + (other.V - V) * (other.V - V));

    /// <summary>The point a draft writes as [u, v].</summary>
    public static FbPoint Of(double[] uv) => new FbPoint(uv[0], uv[1]);
}

/// <summary>A straight piece from Start to End, or an arc through Mid when Mid is set.</summary>
internal sealed class FbCurve
{
    public FbPoint Start;
    public FbPoint End;
    public FbPoint? Mid;

    public bool IsArc => Mid != null;

    public FbCurve Reversed() => new FbCurve { Start = End, Mid = Mid, End = Start };

    /// <summary>
    /// The curve sampled from Start to End in n steps, both ends included; a straight piece, or
    /// an arc whose three points lie in a line, gives its two ends.
    /// </summary>
    public List<FbPoint> Points(int n)
    {
        if (!IsArc || !FbGeometry.Circle(Start, Mid.Value, End, out FbPoint c, out double r))
            return new List<FbPoint> { Start, End };
        double a0 = Math.Atan2(Start.V - c.V, Start.U - c.U);
        double Turn(FbPoint p)
        {
            double t = (Math.Atan2(p.V - c.V, p.U - c.U) - a0) % (2 * Math.PI);
            return t < 0 ? t + 2 * Math.PI : t;
        }
        // Counter-clockwise from Start to End when Mid lies on that way round, else clockwise.
        double sweep = Turn(End);
        if (Turn(Mid.Value) > sweep) sweep -= 2 * Math.PI;
        var points = new List<FbPoint> { Start };
        for (int i = 1; i < n; i++)
            points.Add(new FbPoint(c.U + r * Math.Cos(a0 + sweep * i / n), c.V + r * Math.Sin(a0 + sweep * i / n)));
        points.Add(End);
        return points;
    }
}

internal static class FbGeometry
{
    /// <summary>Ends closer than this, in mm, are the same point.</summary>
    public const double Tolerance = 0.01;

    /// <summary>
    /// The segments as curves joined end to start, each turned round if it was drawn the other
    /// way. A circle is a loop on its own, and comes back as two half circles. Null, with the
    /// reason, when a segment is malformed or does not join up.
    /// </summary>
    public static List<FbCurve>? Chain(List<FbSegment>? segments, bool closed, out string reason)
    {
        reason = null;
        if (segments == null || segments.Count == 0)
        {
            reason = "it has no segments";
            return null;
        }
        bool Pair(double[] p) => p is { Length: 2 };
        var curves = new List<FbCurve>();
        for (int i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            if (s?.Type == "circle")
            {
                if (!closed || segments.Count != 1)
                {
                    reason = $"segment {i + 1} is a circle, which must be a loop on its own";
                    return null;
                }
                if (!Pair(s.Center) || !(s.Radius > 0))
                {
                    reason = "the circle needs a \"center\" [x, y] and a \"radius\" above 0";
                    return null;
                }
                var o = FbPoint.Of(s.Center);
                double r = s.Radius.Value;
                FbPoint east = new FbPoint(o.U + r, o.V), west = new FbPoint(o.U - r, o.V);
                return new List<FbCurve>
                {
                    new FbCurve { Start = east, Mid = new FbPoint(o.U, o.V + r), End = west },
                    new FbCurve { Start = west, Mid = new FbPoint(o.U, o.V - r), End = east }
                };
            }
            FbCurve curve = s?.Type switch
            {
                "line" when Pair(s.From) && Pair(s.To) => new FbCurve { Start = FbPoint.Of(s.From), End = FbPoint.Of(s.To) },
                "arc" when Pair(s.From) && Pair(s.Mid) && Pair(s.To) =>
                    new FbCurve { Start = FbPoint.Of(s.From), Mid = FbPoint.Of(s.Mid), End = FbPoint.Of(s.To) },
                _ => null
            };
            if (curve == null)
            {
                reason = $"segment {i + 1} is not a line, arc or circle with its points given as [x, y]";
                return null;
            }
            if (curve.Start.DistanceTo(curve.End) < Tolerance)
            {
                reason = $"segment {i + 1} starts and ends at the same point";
                return null;
            }
            if (curve.IsArc && !Circle(curve.Start, curve.Mid.Value, curve.End, out _, out _))
            {
                reason = $"segment {i + 1} is an arc whose three points lie in a line";
                return null;
            }
            if (curves.Count > 0 && curve.Start.DistanceTo(curves[^1].End) > Tolerance)
            {
                if (curve.End.DistanceTo(curves[^1].End) > Tolerance)
                {
                    reason = $"segment {i + 1} does not start where segment {i} ends";
                    return null;
                }
                curve = curve.Reversed();
            }
            curves.Add(curve);
        }
        if (closed && curves[0].Start.DistanceTo(curves[^1].End) > Tolerance)
        {
            reason = "it is not closed: its last segment does not end where its first starts";
            return null;
        }
        return curves;
    }

    /// <summary>The circle through three points; false when they lie in a line.</summary>
    public static bool Circle(FbPoint a, FbPoint b, FbPoint c, out FbPoint center, out double radius)
    {
        double d = 2 * (a.U * (b.V - c.V) + b.U * (c.V - a.V) + c.U * (a.V - b.V));
        center = default;
        radius = 0;
        if (Math.Abs(d) < 1e-9)
            return false;
        double aa = a.U * a.U + a.V * a.V, bb = b.U * b.U + b.V * b.V, cc = c.U * c.U + c.V * c.V;
        center = new FbPoint((aa * (b.V - c.V) + bb * (c.V - a.V) + cc * (a.V - b.V)) / d,
                             (aa * (c.U - b.U) + bb * (a.U - c.U) + cc * (b.U - a.U)) / d);
        radius = center.DistanceTo(a);
        return true;
    }

    /// <summary>A loop's outline: each curve's start, and points along each arc.</summary>
    public static List<FbPoint> Polygon(List<FbCurve> loop)
        => loop.SelectMany(c => { var p = c.Points(8); return p.Take(p.Count - 1); }).ToList();

    /// <summary>The signed area of a closed polygon: positive when it runs counter-clockwise.</summary>
    public static double Area(List<FbPoint> points)
    {
        double sum = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var q = points[(i + 1) % points.Count];
            sum += p.U * q.V - q.U * p.V;
        }
        return sum / 2;
    }

    /// <summary>Whether two sides of a closed polygon that are not neighbours meet.</summary>
    public static bool CrossesItself(List<FbPoint> points)
    {
        int n = points.Count;
        for (int i = 0; i < n; i++)
            for (int j = i + 2; j < n; j++)
                if (!(i == 0 && j == n - 1) && Meet(points[i], points[i + 1], points[j], points[(j + 1) % n]))
                    return true;
        return false;
    }

    /// <summary>Whether any side of one closed polygon meets any side of the other.</summary>
    public static bool Cross(List<FbPoint> a, List<FbPoint> b)
    {
        for (int i = 0; i < a.Count; i++)
            for (int j = 0; j < b.Count; j++)
                if (Meet(a[i], a[(i + 1) % a.Count], b[j], b[(j + 1) % b.Count]))
                    return true;
        return false;
    }

    /// <summary>Whether a point lies inside a closed polygon (even-odd rule).</summary>
    public static bool Inside(FbPoint p, List<FbPoint> polygon)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            FbPoint a = polygon[i], b = polygon[j];
            if ((a.V > p.V) != (b.V > p.V) && p.U < a.U + (p.V - a.V) * (b.U - a.U) / (b.V - a.V))
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Where two lines cross, each given by a point and its angle in degrees.</summary>
    public static FbPoint Crossing(FbPoint a, double angleA, FbPoint b, double angleB)
    {
        double ua = Math.Cos(angleA * Math.PI / 180), va = Math.Sin(angleA * Math.PI / 180);
        double ub = Math.Cos(angleB * Math.PI / 180), vb = Math.Sin(angleB * Math.PI / 180);
        double det = ua * vb - va * ub;
        // Parallel lines do not cross; the first line's point stands in.
        if (Math.Abs(det) < 1e-12)
            return a;
        double t = ((b.U - a.U) * vb - (b.V - a.V) * ub) / det;
        return new FbPoint(a.U + ua * t, a.V + va * t);
    }

    /// <summary>
    /// The arc, in degrees, an angle of <paramref name="between"/> spans between two lines: from
    /// the first line round to the second, or, when between is the other side's angle, from the
    /// second round to the first.
    /// </summary>
    public static void AngleArc(double first, double second, double between, out double from, out double through)
    {
        double spread = FbPlane.Between(first, second);
        from = Math.Abs(between - spread) <= Math.Abs(180 - spread - between) ? first : second;
        through = between;
    }

    /// <summary>Whether two pieces meet, crossing or touching.</summary>
    static bool Meet(FbPoint p1, FbPoint p2, FbPoint q1, FbPoint q2)
    {
        double d1 = Turn(q1, q2, p1), d2 = Turn(q1, q2, p2), d3 = Turn(p1, p2, q1), d4 = Turn(p1, p2, q2);
        if (d1 * d2 < 0 && d3 * d4 < 0)
            return true;
        return d1 == 0 && On(q1, q2, p1) || d2 == 0 && On(q1, q2, p2) || d3 == 0 && On(p1, p2, q1) || d4 == 0 && On(p1, p2, q2);
    }

    static double Turn(FbPoint a, FbPoint b, FbPoint c) => (b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U);

    static bool On(FbPoint a, FbPoint b, FbPoint p)
        => Math.Min(a.U, b.U) <= p.U && p.U <= Math.Max(a.U, b.U) && Math.Min(a.V, b.V) <= p.V && p.V <= Math.Max(a.V, b.V);
}
