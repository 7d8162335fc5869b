/*
 * Holds a figure as marks in painter's order, where later marks lie on top. Hidden-line removal
 * walks the marks from the top down. Each fill becomes a cover, and each line is clipped against
 * the covers already met, meaning the fills that come after it. The kept marks are then reversed
 * back into their original order. Clipping splits every segment at its crossings with cover edges,
 * drops runs whose midpoint a cover holds, and rejoins the wrap of a closed line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Size = System.Windows.Size;

namespace JalvoBex.Revit;

// One 2D figure, as data: a list of marks, independent of where it is drawn.

internal sealed class Sketch2D
{
    public readonly List<Mark2D> Marks = new();

    // Drop the parts of lines that a later filled area covers. Fills and all
    // other marks are kept as they are.
    public Sketch2D WithoutHiddenLines()
    {
        var result = new Sketch2D();
        var ordered = new List<Mark2D>();
        var covers = new List<Cover>();
        // Walking backwards means covers holds only fills later than the current line, so a fill
        // listed before a line never hides it.
        for (int i = Marks.Count - 1; i >= 0; i--)     // top to bottom
        {
            switch (Marks[i])
            {
                case FillMark fill:
                    ordered.Add(fill);
                    // Mask fills and coloured fills both hide lines.
                    covers.Add(new Cover(fill.Loops));
                    break;
                case LineMark line:
                    // Pieces are reversed because ordered is built top-down and reversed again at
                    // the end.
                    foreach (var piece in Visible(line, covers).AsEnumerable().Reverse())
                        ordered.Add(piece);
                    break;
                default:
                    // Picture marks pass through unclipped and hide nothing.
                    ordered.Add(Marks[i]);
                    break;
            }
        }
        for (int i = ordered.Count - 1; i >= 0; i--) result.Marks.Add(ordered[i]);
        return result;
    }

    // The parts of a line that lie outside every cover.
    private static List<LineMark> Visible(LineMark line, List<Cover> covers)
    {
        var pts = line.Points;
        // A line with fewer than two points is dropped entirely.
        if (pts == null || pts.Count < 2) return new List<LineMark>();
        Geo.Bounds(pts, out var lineMin, out var lineMax);
        var near = covers.Where(c => c.Overlaps(lineMin, lineMax)).ToList();
        // With no cover's bounds reaching the line, the original mark is kept as is, Closed flag
        // included.
        if (near.Count == 0) return new List<LineMark> { line };

        // Split each segment where it crosses a cover's edges and keep the runs
        // whose midpoint no cover holds.
        var pieces = new List<List<V2>>();
        List<V2> current = null;
        bool cut = false;
        // A closed line adds the segment from its last point back to its first.
        int segments = line.Closed ? pts.Count : pts.Count - 1;
        for (int s = 0; s < segments; s++)
        {
            var a = pts[s];
            var b = pts[(s + 1) % pts.Count];
            // Example: a=(0,0), b=(10,0) under a square from (4,-1) to (6,1) gives crossings 0.4
            // and 0.6. The middle run's midpoint (5,0) is covered, so two pieces remain.
            var ts = new List<double> { 0, 1 };
            foreach (var cover in near)
                if (cover.Overlaps(a, b))
                    foreach (var loop in cover.Loops)
                        for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
                            if (Cross(a, b, loop[j], loop[i], out var tc)) ts.Add(tc);
            ts.Sort();
            for (int k = 0; k + 1 < ts.Count; k++)
            {
                // Duplicate crossings, as at a cover corner, would give zero-length runs.
                if (ts[k + 1] - ts[k] < 1e-9) continue;
                var p1 = a + (b - a) * ts[k];
                var p2 = a + (b - a) * ts[k + 1];
                var mid = (p1 + p2) / 2;
                if (near.Any(c => c.Covers(mid)))
                {
                    // Clearing current makes the next visible run start a new piece.
                    cut = true;
                    current = null;
                    continue;
                }
                // current carries over between segments, so visible runs on consecutive segments
                // join into one polyline.
                if (current == null) { current = new List<V2> { p1 }; pieces.Add(current); }
                current.Add(p2);
            }
        }
        if (!cut) return new List<LineMark> { line };   // nothing underneath
        // a closed line split at its first vertex is one path: it wraps from its end
        // back to its start, not a gap between the two pieces
        if (line.Closed && pieces.Count > 1 &&
            (pieces[pieces.Count - 1].Last() - pieces[0][0]).Length < 1e-6)
        {
            pieces[pieces.Count - 1].AddRange(pieces[0].Skip(1));
            pieces.RemoveAt(0);
        }
        // Kept pieces are open paths; runs of length 0.001 or less are discarded.
        return pieces.Where(r => r.Count >= 2 && Length(r) > 1.0 / 1000)
            .Select(r => new LineMark { Points = r, Closed = false, Smooth = line.Smooth,
                                        Heavy = line.Heavy, Colour = line.Colour })
            .ToList();
    }

    private static double Length(List<V2> r)
    {
        double length = 0;
        for (int i = 1; i < r.Count; i++) length += (r[i] - r[i - 1]).Length;
        return length;
    }

    // Intersection of segment a-b with c-d: parameter t along a-b, strictly inside
    // a-b and anywhere on c-d.
    private static bool Cross(V2 a, V2 b, V2 c, V2 d, out double t)
    {
        t = 0;
        var u = b - a;
        var v = d - c;
        // This is the 2D cross product. Parallel or collinear edges give no crossing, even where
        // they overlap.
        double den = u.X * v.Y - u.Y * v.X;
        if (Math.Abs(den) < 1e-12) return false;
        var w = c - a;
        t = (w.X * v.Y - w.Y * v.X) / den;
        double s = (w.X * u.Y - w.Y * u.X) / den;
        // Excluding t of 0 and 1 leaves segment ends to the 0 and 1 already listed.
        return t > 0 && t < 1 && s >= 0 && s <= 1;
    }

    private sealed class Cover
    {
        public readonly List<List<V2>> Loops;
        public readonly V2 Min, Max;

        public Cover(List<List<V2>> loops)
        {
            // Loops with fewer than three points cannot enclose anything and are ignored.
            Loops = loops.Where(l => l != null && l.Count >= 3).ToList();
            Geo.Bounds(Loops.SelectMany(l => l), out Min, out Max);
        }

        // Could a segment with these bounds reach this area.
        public bool Overlaps(V2 a, V2 b) =>
            Math.Max(a.X, b.X) >= Min.X && Math.Min(a.X, b.X) <= Max.X &&
            Math.Max(a.Y, b.Y) >= Min.Y && Math.Min(a.Y, b.Y) <= Max.Y;

        // Even-odd over the loops, so a hole in the area is not covered.
        public bool Covers(V2 p)
        {
            // The bounds test rejects most points before the loop tests run.
            if (p.X < Min.X || p.X > Max.X || p.Y < Min.Y || p.Y > Max.Y) return false;
            bool inside = false;
            foreach (var loop in Loops) if (Geo.Inside(loop, p)) inside = !inside;
            return inside;
        }
    }
}

/// <summary>
/// Carries no data; consumers tell marks apart by their subclass.
/// </summary>
internal abstract class Mark2D { }

// A filled area. Where areas overlap, the later one lies on top and hides the
// lines beneath it. Mask marks an uncoloured area used only to hide lines.
internal sealed class FillMark : Mark2D
{
    public List<List<V2>> Loops;
    public Rgb Colour;
    public bool Mask;
}

// A stroked path: open, closed, or smooth.
internal sealed class LineMark : Mark2D
{
    public List<V2> Points;
    public bool Closed, Smooth, Heavy;
    public Rgb Colour;

    public LineMark() { }

    /// <summary>
    /// The mark shares the stroke's point list rather than copying it.
    /// </summary>
    public LineMark(Stroke2D s, Rgb colour)
    {
        Points = s.Points;
        Closed = s.Closed;
        Smooth = s.Smooth;
        Heavy = s.Heavy;
        Colour = colour;
    }
}

// A figure drawn as a picture over its extent, for the realistic style.
internal sealed class PictureMark : Mark2D
{
    public Figure Figure;
    public V2 Min, Max;
}
