/*
 * Plane geometry for the 2D figures: outline shapes (circles, capsules, ribbons along a spine,
 * radial loops), clipping against lines, and the clean-up a Revit outline needs (close points,
 * spikes, simplifying, untangling). Loops are lists of points with the closing edge implied.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvoBex.Revit;

internal static class Geo
{
    public static double Rad(double degrees) => degrees * Math.PI / 180;
    public static double Clamp(double v, double lo, double hi) => Math.Max(lo, Math.Min(hi, v));

    // ---------- measures ----------

    // Positive for an anticlockwise loop.
    public static double SignedArea(IList<V2> loop)
    {
        double a = 0;
        for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            a += loop[j].X * loop[i].Y - loop[i].X * loop[j].Y;
        return a / 2;
    }

    public static List<V2> Anticlockwise(List<V2> loop)
    {
        if (SignedArea(loop) >= 0) return loop;
        var reversed = new List<V2>(loop);
        reversed.Reverse();
        return reversed;
    }

    // No points give an empty box: min above max.
    public static void Bounds(IEnumerable<V2> points, out V2 min, out V2 max)
    {
        double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity;
        double x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
        foreach (var p in points)
        {
            x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
            x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
        }
        min = new V2(x0, y0);
        max = new V2(x1, y1);
    }

    // Even-odd point in loop.
    public static bool Inside(IList<V2> loop, V2 p)
    {
        bool inside = false;
        for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
        {
            var a = loop[i];
            var b = loop[j];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    // A point drawn evenly over the loop, or the fallback when a hundred draws all miss it.
    public static V2 RandomInside(Rng rng, IList<V2> loop, V2 fallback)
    {
        Bounds(loop, out var min, out var max);
        for (int i = 0; i < 100; i++)
        {
            var p = new V2(rng.R(min.X, max.X), rng.R(min.Y, max.Y));
            if (Inside(loop, p)) return p;
        }
        return fallback;
    }

    // ---------- shapes ----------

    public static List<V2> Circle(V2 c, double r, int n) => Ellipse(c, r, r, 0, n);

    // n points round an ellipse turned by an angle.
    public static List<V2> Ellipse(V2 c, double rx, double ry, double turn, int n) =>
        Enumerable.Range(0, n).Select(i => 2 * Math.PI * i / n)
            .Select(a => c + new V2(rx * Math.Cos(a), ry * Math.Sin(a)).Rotate(turn)).ToList();

    // n segments of a circle from one angle to another.
    public static List<V2> Arc(V2 c, double r, double from, double to, int n) =>
        Enumerable.Range(0, n + 1).Select(i => c + V2.Polar(r, from + (to - from) * i / n)).ToList();

    public static List<V2> Rect(double x0, double y0, double x1, double y1) =>
        new() { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };

    // A w by h box about a centre, each corner an arc of n segments; square with no radius.
    public static List<V2> RoundedRect(V2 c, double w, double h, double r, int n)
    {
        if (r <= 0) return Rect(c.X - w / 2, c.Y - h / 2, c.X + w / 2, c.Y + h / 2);
        r = Math.Min(r, Math.Min(w, h) / 2);
        double dx = w / 2 - r, dy = h / 2 - r;
        var pts = new List<V2>();
        var corners = new[] { new V2(dx, -dy), new V2(dx, dy), new V2(-dx, dy), new V2(-dx, -dy) };
        for (int k = 0; k < 4; k++)
            pts.AddRange(Arc(c + corners[k], r, (k - 1) * Math.PI / 2, k * Math.PI / 2, n));
        return pts;
    }

    // A round-ended limb from a (radius ra) to b (radius rb): n + 1 points round the cap at a,
    // then n + 1 round the cap at b, anticlockwise.
    public static List<V2> Capsule(V2 a, double ra, V2 b, double rb, int n)
    {
        double dir = (b - a).Angle;
        var pts = Arc(a, ra, dir + Math.PI / 2, dir + 3 * Math.PI / 2, n);
        pts.AddRange(Arc(b, rb, dir - Math.PI / 2, dir + Math.PI / 2, n));
        return pts;
    }

    // A loop whose radius at each angle is given, sampled at n angles from a start angle.
    public static List<V2> Radial(V2 c, int n, Func<double, double> radius, double start = 0) =>
        Enumerable.Range(0, n).Select(i => start + 2 * Math.PI * i / n)
            .Select(a => c + V2.Polar(radius(a), a)).ToList();

    // A spine of n segments leaving a point in a direction, turning evenly by bend radians over
    // its length.
    public static List<V2> Bend(V2 start, double dir, double length, double bend, int n)
    {
        var pts = new List<V2> { start };
        double step = length / n;
        for (int i = 0; i < n; i++)
        {
            dir += bend / n;
            pts.Add(pts[i] + V2.Polar(step, dir - bend / n / 2));
        }
        return pts;
    }

    // An outline round a spine, its half-width given at each share t of the way along.
    public static List<V2> Ribbon(List<V2> spine, Func<double, double> halfWidth)
    {
        int n = spine.Count;
        var left = new List<V2>();
        var right = new List<V2>();
        for (int i = 0; i < n; i++)
        {
            var fwd = (i < n - 1 ? spine[i + 1] - spine[i] : spine[i] - spine[i - 1]).Unit;
            double h = halfWidth((double)i / (n - 1));
            left.Add(spine[i] + fwd.Perp * h);
            right.Add(spine[i] - fwd.Perp * h);
        }
        right.Reverse();
        return Dedupe(left.Concat(right).ToList(), true, 1e-6);
    }

    // A leaf blade along a spine, widest at a share of its length and pointed at both ends.
    public static List<V2> Leaf(List<V2> spine, double width, double widest) =>
        Ribbon(spine, t => width / 2 * (t < widest
            ? Math.Sin(Math.PI / 2 * t / widest)
            : Math.Cos(Math.PI / 2 * (t - widest) / (1 - widest))));

    // A function round the circle that rises from 0 at the cusps to 1 in the middle of each of
    // count lobes, the lobes' widths varied by jitter.
    public static Func<double, double> Scallops(Rng rng, int count, double jitter)
    {
        var cusps = new double[count + 1];
        double start = rng.R(0, 2 * Math.PI), at = 0;
        for (int i = 0; i < count; i++) { cusps[i] = at; at += 1 + jitter * rng.Wiggle(); }
        for (int i = 0; i < count; i++) cusps[i] *= 2 * Math.PI / at;
        cusps[count] = 2 * Math.PI;
        return a =>
        {
            double u = ((a - start) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
            int k = Math.Max(0, Array.FindLastIndex(cusps, c => c <= u));
            k = Math.Min(k, count - 1);
            return Math.Sqrt(Math.Max(0, Math.Sin(Math.PI * (u - cusps[k]) / (cusps[k + 1] - cusps[k]))));
        };
    }

    // A smooth function round the circle between -1 and 1: waves of whole frequencies from
    // lowest to highest, so it meets itself after a full turn.
    public static Func<double, double> Wobble(Rng rng, int lowest, int highest)
    {
        var waves = Enumerable.Range(lowest, highest - lowest + 1)
            .Select(k => (K: k, Size: rng.R(0.3, 1), Phase: rng.R(0, 2 * Math.PI))).ToList();
        double total = waves.Sum(w => w.Size);
        return a => waves.Sum(w => w.Size * Math.Sin(w.K * a + w.Phase)) / total;
    }

    // Rounded through its points: amount steps of a Catmull-Rom curve per segment.
    public static List<V2> Smooth(this List<V2> pts, bool closed = true, int amount = 4)
    {
        int n = pts.Count;
        if (n < 3) return new List<V2>(pts);
        V2 P(int i) => closed ? pts[(i % n + n) % n] : pts[Math.Max(0, Math.Min(n - 1, i))];
        var result = new List<V2>();
        int segments = closed ? n : n - 1;
        for (int i = 0; i < segments; i++)
        {
            V2 p0 = P(i - 1), p1 = P(i), p2 = P(i + 1), p3 = P(i + 2);
            for (int s = 0; s < amount; s++)
            {
                double t = (double)s / amount, t2 = t * t, t3 = t2 * t;
                result.Add((p1 * 2 + (p2 - p0) * t + (p0 * 2 - p1 * 5 + p2 * 4 - p3) * t2
                            + (p1 * 3 - p0 - p2 * 3 + p3) * t3) * 0.5);
            }
        }
        if (!closed) result.Add(pts[n - 1]);
        return result;
    }

    // The middle joint of two segments of lengths l1 and l2 that run from a to a target, bent
    // toward the side the hint points to; a target out of reach is reached toward.
    public static V2 Reach(V2 a, V2 target, double l1, double l2, V2 hint)
    {
        var u = (target - a).Unit;
        double d = Clamp((target - a).Length, Math.Abs(l1 - l2), l1 + l2);
        double along = d > 0 ? (l1 * l1 - l2 * l2 + d * d) / (2 * d) : 0;
        double h = Math.Sqrt(Math.Max(0, l1 * l1 - along * along));
        var side = u.Perp.Dot(hint) < 0 ? -u.Perp : u.Perp;
        return a + u * along + side * h;
    }

    // ---------- clipping ----------

    // The part of a loop where p·normal <= limit.
    private static List<V2> Clip(List<V2> loop, V2 normal, double limit)
    {
        var result = new List<V2>();
        for (int i = 0; i < loop.Count; i++)
        {
            var a = loop[i];
            var b = loop[(i + 1) % loop.Count];
            double da = a.Dot(normal) - limit, db = b.Dot(normal) - limit;
            if (da <= 0) result.Add(a);
            if ((da < 0 && db > 0) || (da > 0 && db < 0)) result.Add(V2.Lerp(a, b, da / (da - db)));
        }
        return result;
    }

    // The part of a loop between two heights.
    public static List<V2> ClipY(this List<V2> loop, double y0, double y1) =>
        Clip(Clip(loop, new V2(0, 1), y1), new V2(0, -1), -y0);

    public static List<V2> ClipX(List<V2> loop, double x0, double x1) =>
        Clip(Clip(loop, new V2(1, 0), x1), new V2(-1, 0), -x0);

    // The part of a loop behind a line: where p·direction <= limit.
    public static List<V2> ClipBehind(List<V2> loop, V2 direction, double limit) => Clip(loop, direction, limit);

    // ---------- clean-up ----------

    // Points closer than the gap to the last kept point are dropped; on a loop, so is a last point
    // close to the first.
    public static List<V2> Dedupe(List<V2> pts, bool closed = true, double gap = 1)
    {
        var result = new List<V2>();
        foreach (var p in pts)
            if (result.Count == 0 || (p - result[^1]).Length >= gap) result.Add(p);
        while (closed && result.Count > 1 && (result[^1] - result[0]).Length < gap) result.RemoveAt(result.Count - 1);
        return result;
    }

    // Points where a loop doubles straight back on itself are removed, until none is left.
    public static List<V2> Despike(List<V2> loop)
    {
        var pts = new List<V2>(loop);
        for (bool found = true; found && pts.Count >= 3; )
        {
            found = false;
            for (int i = 0; i < pts.Count && pts.Count >= 3; i++)
            {
                var prev = pts[(i - 1 + pts.Count) % pts.Count];
                var next = pts[(i + 1) % pts.Count];
                var into = (pts[i] - prev).Unit;
                var away = (next - pts[i]).Unit;
                if (into.Dot(away) < -0.999) { pts.RemoveAt(i); found = true; i--; }
            }
        }
        return pts;
    }

    // Douglas-Peucker: points nearer than the tolerance to the line between kept points go.
    public static List<V2> Simplify(List<V2> pts, bool closed, double tolerance)
    {
        if (pts.Count < 3) return new List<V2>(pts);
        if (!closed) return Simplify(pts, 0, pts.Count - 1, tolerance);
        // A loop is split at its first point and the point farthest from it.
        int far = Enumerable.Range(0, pts.Count).OrderByDescending(i => (pts[i] - pts[0]).Length).First();
        var ring = pts.Concat(new[] { pts[0] }).ToList();
        var first = Simplify(ring, 0, far, tolerance);
        var second = Simplify(ring, far, ring.Count - 1, tolerance);
        return first.Concat(second.Skip(1).Take(second.Count - 2)).ToList();
    }

    private static List<V2> Simplify(List<V2> pts, int from, int to, double tolerance)
    {
        double worst = 0;
        int at = -1;
        var a = pts[from];
        var d = pts[to] - a;
        for (int i = from + 1; i < to; i++)
        {
            var w = pts[i] - a;
            double off = d.Length > 0 ? Math.Abs(d.X * w.Y - d.Y * w.X) / d.Length : w.Length;
            if (off > worst) { worst = off; at = i; }
        }
        if (at < 0 || worst <= tolerance) return new List<V2> { pts[from], pts[to] };
        var left = Simplify(pts, from, at, tolerance);
        left.AddRange(Simplify(pts, at, to, tolerance).Skip(1));
        return left;
    }

    // A loop that crosses itself, cut at its crossings into loops that don't; loops of area
    // below epsilon are dropped.
    public static List<List<V2>> Untangle(List<V2> loop, double epsilon)
    {
        var done = new List<List<V2>>();
        var todo = new Stack<List<V2>>();
        todo.Push(loop);
        while (todo.Count > 0)
        {
            var pts = todo.Pop();
            if (pts.Count < 3) continue;
            if (done.Count + todo.Count < 200 && Crossing(pts, out int i, out int j, out var x))
            {
                todo.Push(new[] { x }.Concat(pts.Skip(i + 1).Take(j - i)).ToList());
                todo.Push(pts.Take(i + 1).Append(x).Concat(pts.Skip(j + 1)).ToList());
                continue;
            }
            if (Math.Abs(SignedArea(pts)) >= epsilon) done.Add(pts);
        }
        return done;
    }

    // The first crossing of edge i with a later edge j that is not its neighbour.
    private static bool Crossing(List<V2> pts, out int i, out int j, out V2 at)
    {
        int n = pts.Count;
        for (i = 0; i < n; i++)
            for (j = i + 2; j < n; j++)
            {
                if (i == 0 && j == n - 1) continue;
                V2 a = pts[i], b = pts[i + 1], c = pts[j], d = pts[(j + 1) % n];
                V2 u = b - a, v = d - c, w = c - a;
                double den = u.X * v.Y - u.Y * v.X;
                if (Math.Abs(den) < 1e-12) continue;
                double t = (w.X * v.Y - w.Y * v.X) / den, s = (w.X * u.Y - w.Y * u.X) / den;
                if (t > 0 && t < 1 && s > 0 && s < 1) { at = a + u * t; return true; }
            }
        i = j = 0;
        at = default;
        return false;
    }

    // A smooth line cut into runs of at most 40 segments, each drawn as one spline. A loop's runs
    // go round it and end back at its first point, and wrapped says so.
    public static List<List<V2>> Runs(List<V2> pts, bool closed, out bool wrapped)
    {
        var ring = closed ? pts.Append(pts[0]).ToList() : pts;
        int pieces = Math.Max(closed ? 2 : 1, (ring.Count - 2) / 40 + 1);
        int size = (ring.Count - 1 + pieces - 1) / pieces;
        var runs = new List<List<V2>>();
        for (int from = 0; from < ring.Count - 1; from += size)
            runs.Add(ring.Skip(from).Take(size + 1).ToList());
        wrapped = closed;
        return runs;
    }
}
