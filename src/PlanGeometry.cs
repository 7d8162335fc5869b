/*
 * Lays out a stair as straight runs of treads joined by corner landings, and returns a readable
 * problem when the path cannot carry the climb. Models a sloped roof as one inclined plane per
 * sloping outline edge, so its height over any point, and the stepped top of a wall beneath it,
 * can be read off. StairLayout walks the path once, handing out risers run by run in order. Roof
 * height goes through Anticlockwise, then Planes, then HeightAt; WallTop and WallTopAt first find
 * the covering roof with RoofOverWall. The point, segment and polygon helpers keep no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvoBex.Revit;

/// <summary>
/// The pure geometry a rendered plan leans on: where it is built, how far it reaches,
/// whether openings fit. No API, no model, no dependencies, so the window's map and the
/// Revit model cannot drift.
/// </summary>
internal static class PlanGeometry
{
    /// <summary>
    /// How a stair is built. The treads are what people count and cost, so the number of
    /// steps and where they start and stop is settled here once. Plans and the model both
    /// read it; the layout a stair ends up with is the layout it was checked with.
    /// </summary>
    public static StairLayout StairLayout(FpPlan plan, FpStair s)
    {
        var layout = new StairLayout();
        // Each missing piece returns at once with only Problem set, so callers get no runs or
        // landings for it.
        var type = plan.Type(s.Type); var level = plan.Level(s.Level); var top = plan.Level(s.Top);
        if (type == null || type.Category != "stair") { layout.Problem = "Its type is missing."; return layout; }
        if (level == null || top == null) { layout.Problem = "Its level or top level is missing."; return layout; }
        double rise = top.Elevation - level.Elevation;
        if (rise <= 0) { layout.Problem = "Its top level has to be above its own."; return layout; }
        var path = s.Path; int runs = path.Count - 1; double width = s.Width;
        // The small epsilon stops a division that is whole but for rounding from gaining a riser:
        // 2800 / 175 gives 16 risers of exactly 175, not 17.
        layout.Risers = (int)Math.Ceiling(rise / type.Riser - 1e-6);
        layout.Riser = rise / layout.Risers; layout.Tread = type.Tread;

        var dirs = new List<double[]>();
        // One unit direction per segment; a path of n points has n - 1 runs and n - 2 turns.
        for (int i = 0; i < runs; i++) dirs.Add(Unit(new double[] { path[i + 1][0] - path[i][0], path[i + 1][1] - path[i][1] }));
        // Holds the sine of one degree: consecutive directions pass only when their dot product is
        // within that of zero, that is within about a degree of square.
        double sinOneDegree = Math.Sin(1.0 / 180 * Math.PI);
        for (int i = 1; i < runs; i++)
        {
            if (Math.Abs(dirs[i - 1][0] * dirs[i][0] + dirs[i - 1][1] * dirs[i][1]) > sinOneDegree) { layout.Problem = "Its path can only turn at right angles."; return layout; }
        }
        // Every run ends with one riser up to its landing, or to the top level for the last run,
        // so that many risers carry no tread: 16 risers over 2 runs leaves 14 treads to share.
        int remainingRisers = layout.Risers - runs;
        if (remainingRisers < 0) { layout.Problem = "It has more turns than it climbs; take some out."; return layout; }

        int z = 0;
        double[] runEnd = path[0];
        for (int i = 0; i < runs; i++)
        {
            var dir = dirs[i];
            // A run after a corner starts half the stair's width past the corner point, and one
            // before a corner ends half the width short of it, leaving a width-square for the
            // landing.
            double[] start = i == 0 ? path[0] : new[] { path[i][0] + dir[0] * width / 2, path[i][1] + dir[1] * width / 2 };
            double[] end = i == runs - 1 ? path[runs] : new[] { path[i + 1][0] - dir[0] * width / 2, path[i + 1][1] - dir[1] * width / 2 };
            // Length is the run measured along its own direction, so a path point slightly off the
            // line does not lengthen it.
            double length = (end[0] - start[0]) * dir[0] + (end[1] - start[1]) * dir[1];
            // How many whole treads fit, never negative: 2800 mm at a 280 mm tread gives 10.
            int capacity = Math.Max(0, (int)Math.Floor(length / type.Tread + 1e-6));
            // Runs before the last take as many treads as fit, and the last takes whatever is
            // left.
            int risers = i == runs - 1 ? remainingRisers : Math.Min(capacity, remainingRisers);
            // This message is set even when an earlier run already set a problem, so a short last
            // run wins. Example: 12 treads of 280 need 3360 mm; on a 3000 mm run it asks for 360
            // mm more.
            if (i == runs - 1 && risers > capacity)
                layout.Problem = $"Its path is too short: it needs {Math.Ceiling(risers * type.Tread - length)} mm more for {layout.Risers} risers.";
            else if (layout.Problem == null && i < runs - 1 && risers == capacity && length - capacity * type.Tread > 1)
                layout.Problem = $"Its turn {i + 1} comes part-way along a tread; move it {Math.Round(length - capacity * type.Tread)} mm back, or to the next tread.";
            // A run with no treads is a problem; with nothing left to hand out, the top was
            // reached before the last corner.
            if (layout.Problem == null && risers < 1)
                layout.Problem = i == runs - 1 || remainingRisers == 0
                    ? "It reaches the top before its last turn; make it shorter or take a turn out."
                    : $"Its run {i + 1} is too short for a tread.";
            // Runs are still recorded after a problem is found, so the layout can show where it
            // went wrong.
            remainingRisers -= risers;
            // The run's last tread ends here, which may fall short of the run's end; the gap on
            // the last run becomes Spare.
            double[] turnEnd = new[] { start[0] + dir[0] * risers * type.Tread, start[1] + dir[1] * risers * type.Tread };
            // Z0 is the height of the run's first tread in risers climbed so far times the riser
            // height.
            layout.Runs.Add(new StairLayout.Run { Start = start, End = turnEnd, Dir = dir, Treads = risers, Z0 = z * layout.Riser });
            // The run's treads plus the step up to the platform are counted, so the next run
            // starts one riser above its last tread.
            z += risers + 1; // the last riser of a run is the platform at its end
            if (i < runs - 1)
            {
                // The platform bridges the corner, from the run's last tread to half the
                // stair's width past the turn.
                double[] post = new[] { path[i + 1][0] + dir[0] * width / 2, path[i + 1][1] + dir[1] * width / 2 };
                // The direction turned a quarter anticlockwise; the landing spans half the width
                // to each side of the run's line.
                double[] across = new[] { -dir[1], dir[0] };
                layout.Landings.Add(new StairLayout.Landing
                {
                    Outline = new List<double[]>
                    {
                        new[] { turnEnd[0] - across[0] * width / 2, turnEnd[1] - across[1] * width / 2 },
                        new[] { post[0] - across[0] * width / 2, post[1] - across[1] * width / 2 },
                        new[] { post[0] + across[0] * width / 2, post[1] + across[1] * width / 2 },
                        new[] { turnEnd[0] + across[0] * width / 2, turnEnd[1] + across[1] * width / 2 },
                    },
                    Z = z * layout.Riser,
                });
            }
            else layout.Spare = Math.Max(0, length - risers * type.Tread);
        }
        return layout;
    }

    /// <summary>
    /// Points on the same spot give a zero vector, whose dot product with any direction is 0.
    /// </summary>
    private static double[] Unit(double[] v)
    {
        double len = Math.Sqrt(v[0] * v[0] + v[1] * v[1]);
        return len < 1e-9 ? new double[] { 0, 0 } : new[] { v[0] / len, v[1] / len };
    }

    public static double Dist(double[] a, double[] b) => Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));

    private static double Cross(double ax, double ay, double bx, double by) => ax * by - ay * bx;

    /// <summary>The signed area. Positive when the outline runs anticlockwise, taking
    /// y the way this plan does.</summary>
    public static double SignedArea(IList<double[]> pts)
    {
        // Shoelace sum of edge cross products; the unit square (0,0),(1,0),(1,1),(0,1) gives 1.
        double area = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % pts.Count];
            area += a[0] * b[1] - a[1] * b[0];
        }
        return area / 2;
    }

    /// <summary>
    /// Casts a ray towards positive x and flips on each edge it crosses; points exactly on an edge
    /// can go either way.
    /// </summary>
    public static bool PointInPolygon(double[] p, IList<double[]> pts)
    {
        bool inside = false;
        for (int i = 0, k = pts.Count - 1; i < pts.Count; k = i++)
        {
            var a = pts[i]; var b = pts[k];
            // The first test also skips edges level with the point, so the division never meets a
            // zero height difference.
            if (a[1] > p[1] != b[1] > p[1] && p[0] < (b[0] - a[0]) * (p[1] - a[1]) / (b[1] - a[1]) + a[0]) inside = !inside;
        }
        return inside;
    }

    public static double DistToSegment(double[] p, double[] a, double[] b)
    {
        double dx = b[0] - a[0], dy = b[1] - a[1], len2 = dx * dx + dy * dy;
        // t is the point's projection onto the segment, held to [0, 1] so the nearest point stays
        // on it; a segment of no length measures from a.
        double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / len2));
        return Dist(p, new[] { a[0] + dx * t, a[1] + dy * t });
    }

    private static bool SegmentsCross(double[] a, double[] b, double[] c, double[] d)
    {
        double dx1 = b[0] - a[0], dy1 = b[1] - a[1], dx2 = d[0] - c[0], dy2 = d[1] - c[1];
        double det = Cross(dx1, dy1, dx2, dy2);
        // Parallel and collinear segments, overlapping or not, count as not crossing.
        if (Math.Abs(det) < 1e-6) return false;
        double t = Cross(c[0] - a[0], c[1] - a[1], dx2, dy2) / det;
        double u = Cross(c[0] - a[0], c[1] - a[1], dx1, dy1) / det;
        // t and u are the positions along each segment; the tolerance lets segments that just
        // touch count as crossing.
        return t >= -1e-9 && t <= 1 + 1e-9 && u >= -1e-9 && u <= 1 + 1e-9;
    }

    /// <summary>A roof whose sides cross one another has no plane at any point. Two vertices
    /// on the same spot has the same fault. Announced when an outline is finished, so a shape
    /// the engine will not solve is shaped again rather than understood later.</summary>
    public static bool IsSimple(IList<double[]> pts)
    {
        int n = pts.Count;
        for (int i = 0; i < n; i++)
            if (Dist(pts[i], pts[(i + 1) % n]) < 1) return false;
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                // Neighbouring edges share a vertex and would always touch, including the
                // wrap-around pair of the last and first edge.
                if (j == i + 1 || (i == 0 && j == n - 1)) continue;
                if (SegmentsCross(pts[i], pts[(i + 1) % n], pts[j], pts[(j + 1) % n])) return false;
            }
        return true;
    }

    /// <summary>The outline run anticlockwise, edge j keeping its slope with it.</summary>
    public static (List<double[]> Outline, List<double> Slopes) Anticlockwise(List<double[]> outline, List<double> slopes)
    {
        // Already anticlockwise or flat outlines come back as the same lists passed in.
        if (SignedArea(outline) >= 0) return (outline, slopes);
        int n = outline.Count;
        var o = outline.AsEnumerable().Reverse().ToList();
        // Reversed edge j runs from old vertex n-1-j to n-2-j, which is old edge n-2-j; with 4
        // points, new edge 0 takes old slope 2 and new edge 3 keeps old slope 3. An edge past the
        // end of the slope list gets 0, as Planes reads it.
        var s = slopes == null ? null : Enumerable.Range(0, n).Select(j => ((n - 2 - j) % n + n) % n).Select(k => k < slopes.Count ? slopes[k] : 0).ToList();
        return (o, s);
    }

    /// <summary>One sloping side of a roof. Going anticlockwise puts the inside on the left.</summary>
    private sealed class RoofPlane
    {
        /// <summary>
        /// The outline edge this plane rises from, between A and B.
        /// </summary>
        public int Edge;
        public double[] A, B;
        /// <summary>
        /// (Nx, Ny) is the edge's left normal, inward on an anticlockwise outline; K is the tangent
        /// of the slope.
        /// </summary>
        public double Nx, Ny, K;
        /// <summary>
        /// Height grows with distance in from the edge's line: a 45 degree side gives K = 1, so
        /// 1000 mm in stands 1000 mm high.
        /// </summary>
        public double Height(double[] p) => K * ((p[0] - A[0]) * Nx + (p[1] - A[1]) * Ny);
        /// <summary>
        /// Neighbouring planes across a reflex corner; HeightAt uses them to decide which plane
        /// covers a point.
        /// </summary>
        public List<RoofPlane> Valleys = new();
    }

    private static List<RoofPlane> Planes(IList<double[]> outline, IList<double> slopes)
    {
        int n = outline.Count;
        // True when the outline turns clockwise at vertex e, a reflex corner on an anticlockwise
        // outline where two sloping sides form a valley.
        bool Inward(int e)
        {
            var prev = outline[(e - 1 + n) % n]; var a = outline[e]; var next = outline[(e + 1) % n];
            return Cross(a[0] - prev[0], a[1] - prev[1], next[0] - a[0], next[1] - a[1]) < -1e-6;
        }
        var all = new RoofPlane[n];
        for (int e = 0; e < n; e++)
        {
            double slope = e < slopes.Count ? slopes[e] : 0;
            // Edges without a positive slope, or past the end of the slope list, get no plane;
            // they are gable or flat sides.
            if (slope <= 0) continue;
            var a = outline[e]; var b = outline[(e + 1) % n];
            double dx = b[0] - a[0], dy = b[1] - a[1], len = Math.Sqrt(dx * dx + dy * dy);
            all[e] = new RoofPlane { Edge = e, A = a, B = b, Nx = -dy / len, Ny = dx / len, K = Math.Tan(slope * Math.PI / 180.0) };
        }
        var planes = all.Where(p => p != null).ToList();
        foreach (var p in planes)
        {
            var before = all[(p.Edge - 1 + n) % n]; var after = all[(p.Edge + 1) % n];
            // A plane's start corner is vertex Edge and its end corner is vertex Edge + 1; each
            // reflex one links the neighbour plane across it.
            if (before != null && Inward(p.Edge)) p.Valleys.Add(before);
            if (after != null && Inward((p.Edge + 1) % n)) p.Valleys.Add(after);
        }
        return planes;
    }

    /// <summary>The height of a roof over a point, above its underside.</summary>
    public static double RoofHeightAt(List<double[]> outline, List<double> slopes, double[] p)
    {
        var (o, s) = Anticlockwise(outline, slopes);
        return HeightAt(Planes(o, s), p);
    }

    /// <summary>The planes keep going past the corners where the sides of a roof meet, so the
    /// surface is the lowest of them. At a valley it is the other way round: a plane that runs
    /// below its neighbour across a valley does not cover the point.</summary>
    private static double HeightAt(List<RoofPlane> planes, double[] p)
    {
        if (planes.Count == 0) return 0;
        double h = double.PositiveInfinity;
        foreach (var plane in planes)
        {
            double planeHeight = plane.Height(p);
            // A plane more than 1 mm below zero has the point behind its edge, outside that side
            // of the roof.
            if (planeHeight < -1) continue;
            // Across a valley the higher plane is the roof, so a plane lower than a valley
            // neighbour is passed over.
            if (plane.Valleys.Any(v => planeHeight < v.Height(p) - 1e-6)) continue;
            // Of the planes left, the lowest is the surface: two opposite 45 degree sides 6000 mm
            // apart give 1000 and 5000 at 1000 mm from one side, so 1000.
            h = Math.Min(h, planeHeight);
        }
        if (double.IsPositiveInfinity(h))
            // No face covers the point: take the lowest rise up any slope from its own edge.
            foreach (var plane in planes)
                h = Math.Min(h, plane.K * DistToSegment(p, plane.A, plane.B));
        // Heights never go below the roof's underside.
        return Math.Max(0, h);
    }

    // ---- openings in a wall ----------------------------------------------------------

    /// <summary>Where an opening sits on its wall, and how long the wall is.</summary>
    public static (double From, double To, double Length) OpeningSpan(FpPlan plan, FpOpening o)
    {
        var wall = plan.Wall(o.Wall);
        double half = (plan.Type(o.Type)?.Width ?? 0) / 2;
        // The opening is centred at At along the wall; a missing type gives zero width and a
        // missing wall zero length.
        return (o.At - half, o.At + half, wall == null ? 0 : Dist(wall.Start, wall.End));
    }

    /// <summary>How high a wall reaches at a distance along it, in millimetres above its base:
    /// its own height, or where a roof stands over it, up to the roof there, never less than
    /// 10 mm.</summary>
    public static double WallTopAt(FpPlan plan, FpWall w, double along)
    {
        var roof = RoofOverWall(plan, w);
        // Walls that do not follow a roof, or have none over them, keep their own height
        // everywhere.
        if (roof == null) return w.Height;
        var level = plan.Level(w.Level);
        double len = Dist(w.Start, w.End);
        // along is turned into a fraction of the wall's length to place a point on its centre
        // line.
        double u = len > 0 ? along / len : 0;
        var point = new[]
        {
            w.Start[0] + (w.End[0] - w.Start[0]) * u,
            w.Start[1] + (w.End[1] - w.Start[1]) * u,
        };
        // Roof height is converted from absolute to above the wall's base: underside 3000 plus
        // roof 1200, with level 0 and no offset, gives 4200.
        return Math.Max(10,
            roof.Value.Underside + RoofHeightAt(roof.Value.R.Outline, roof.Value.R.Slopes, point)
                - (level.Elevation + w.BaseOffset));
    }

    /// <summary>The roof a wall follows, and the height of its underside. A roof stands over a
    /// wall when both its ends and its middle are under it or within 2 mm of its edge, and its
    /// underside is within 300 mm of the wall's top; of several, the closest in height wins.</summary>
    public static (FpRoof R, double Underside)? RoofOverWall(FpPlan plan, FpWall wall)
    {
        // The level is needed to turn the wall's height into an absolute top to compare with each
        // roof's underside.
        if (!wall.FollowsRoof) return null;
        var level = plan.Level(wall.Level);
        if (level == null) return null;
        double top = level.Elevation + wall.BaseOffset + wall.Height;
        var mid = new[] { (wall.Start[0] + wall.End[0]) / 2, (wall.Start[1] + wall.End[1]) / 2 };
        (FpRoof R, double Underside)? best = null;
        double bestGap = double.MaxValue;
        foreach (var r in plan.Roofs)
        {
            var roofLevel = plan.Level(r.Level);
            if (roofLevel == null || r.Outline == null || r.Outline.Count < 3) continue;
            double underside = roofLevel.Elevation + r.BaseOffset;
            double gap = Math.Abs(underside - top);
            // Roofs whose underside is more than 300 mm from the wall's top are not considered.
            if (gap > 300) continue;
            // Either inside the outline or within 2 mm of an edge, so a wall along the roof's edge
            // still counts.
            bool Over(double[] p) => PointInPolygon(p, r.Outline) ||
                Enumerable.Range(0, r.Outline.Count).Any(i => DistToSegment(p, r.Outline[i], r.Outline[(i + 1) % r.Outline.Count]) < 2);
            if (!Over(wall.Start) || !Over(wall.End) || !Over(mid)) continue;
            // The strict comparison keeps the first of roofs tied on gap.
            if (gap < bestGap) { best = (r, underside); bestGap = gap; }
        }
        return best;
    }

    /// <summary>The top of a wall that follows a roof, as points along it: at each, the roof
    /// is measured over both faces of the wall and the lower of the two is taken.
    /// <paramref name="roofBase"/> is the roof's underside.</summary>
    public static List<(double T, double Z)> WallTop(FpPlan plan, FpWall wall, FpRoof roof, double roofBase)
    {
        // The outline is made anticlockwise first so every plane's normal faces inward.
        var (outline, slopes) = Anticlockwise(roof.Outline, roof.Slopes);
        var planes = Planes(outline, slopes);
        double half = (plan.Type(wall.Type)?.Thickness ?? 0) / 2;
        double dx = wall.End[0] - wall.Start[0], dy = wall.End[1] - wall.Start[1];
        double length = Math.Sqrt(dx * dx + dy * dy);
        double ux = dx / length, uy = dy / length;
        double nx = -uy, ny = ux;
        // Point on the wall's centre line at distance t, moved sideways by side along the wall's
        // left normal.
        double[] Point(double t, double side) => new[] { wall.Start[0] + ux * t + nx * side, wall.Start[1] + uy * t + ny * side };
        // one face and the other: the lower of the two
        double Z(double t) => roofBase + Math.Min(HeightAt(planes, Point(t, half)), HeightAt(planes, Point(t, -half)));
        // Where two planes reach the same height along a face of the wall, the top may change
        // slope there.
        var breaks = new SortedSet<double> { 0, length };
        foreach (var side in new[] { half, -half })
            for (int i = 0; i < planes.Count; i++)
                for (int j = i + 1; j < planes.Count; j++)
                {
                    // Plane heights are linear along a straight face, so so is their difference; a
                    // sign change between the ends marks where the two meet.
                    double di = planes[i].Height(Point(0, side)) - planes[j].Height(Point(0, side));
                    double dj = planes[i].Height(Point(length, side)) - planes[j].Height(Point(length, side));
                    if (Math.Abs(dj - di) < 1e-9 || di * dj > 0) continue;
                    // The zero of that linear difference: di 300 at the start and dj -100 at the
                    // end on a 4000 mm wall give 3000.
                    double at = length * di / (di - dj);
                    // Breaks within 0.5 mm of an end are dropped; rounding to 3 places lets the
                    // sorted set merge near duplicates.
                    if (at > 0.5 && at < length - 0.5) breaks.Add(Math.Round(at, 3));
                }
        // Seven samples at the eighths also catch changes no pair crossing gives, such as where
        // HeightAt falls back to its edge distance or floors at zero.
        for (int i = 1; i < 8; i++) breaks.Add(Math.Round(length * i / 8.0, 3));
        var points = breaks.Select(t => (T: t, Z: Z(t))).ToList();
        // A point in line with its neighbours adds nothing.
        for (int i = points.Count - 2; i >= 1; i--)
        {
            var (t0, z0) = points[i - 1]; var (t1, z1) = points[i]; var (t2, z2) = points[i + 1];
            // The point is dropped when it lies within 0.5 mm of the straight line between its
            // neighbours.
            if (Math.Abs(z0 + (z2 - z0) * (t1 - t0) / (t2 - t0) - z1) < 0.5) points.RemoveAt(i);
        }
        return points;
    }
}
