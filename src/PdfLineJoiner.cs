/*
 * Reassembles drawing strokes that a PDF page records in short pieces. Join passes circles through
 * unchanged and groups the rest by width and dash pattern. Within each group, straight pieces are
 * projected onto a shared direction and merged where they touch, and solid ones are also scanned
 * for repeating dash patterns. The solid results are then chained end to end and fitted with arcs
 * or circles, and at the end every arc is placed on its circle and merged by position around it.
 * Spans along a line and spans around a circle share one Span form, so Merge, Solid and Runs serve
 * both kinds of joining.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Core;

namespace JalvoBex.Revit;

/// <summary>
/// The PDF records drawings one stroke segment at a time. Any slanted or curved wall is thus a
/// run of short strokes lying end to end on the same line or circle, and those have to be
/// joined into full walls again before anything is decided about them.
/// </summary>
internal static class PdfLineJoiner
{
    // Spans along one line that are closer than this count as touching.
    private const double Touching = 0.1;

    // Strokes whose offsets across their common direction differ by less than this lie on the
    // same line. It is also the share of a length that two dash or gap lengths may differ by.
    private const double OnSameLine = 0.12;

    // A stroke whose two ends lie further apart than this across the seed's direction is not
    // parallel to it.
    private const double Parallel = 0.25;

    // Two directions count as the same within this many radians.
    private const double SameDirection = 0.03;

    // Arcs whose centres and radii agree within this are parts of one circle.
    private const double SameCircle = 0.25;

    // A span longer than LongestDash, or a gap wider than LongestGap, ends a run of dashes.
    // A dash shorter than DotLength is written as a dot. A stroke longer than
    // LongestCurvePiece is never a piece of a curve.
    private const double LongestDash = 40;
    private const double LongestGap = 15;
    /// <summary>
    /// DotLength also serves in WholeCircle as the tolerance, in radians, on a closed run's total
    /// turn.
    /// </summary>
    private const double DotLength = 0.3;
    private const double LongestCurvePiece = 20;

    // A closed chain needs at least this many pieces to be a circle, and may turn up to this
    // much from one piece to the next.
    private const int FewestCircleSides = 9;
    private const double SharpestCircleTurn = 0.8;

    // The sharpest turn a curve allows from one of its pieces to the next.
    private const double SharpestCurveTurn = 0.53;
    // A run that turns less from one piece to the next than this is not curved.
    private const double FlattestCurveTurn = 0.005;

    /// <summary>
    /// The returned list holds new strokes for whatever was joined or fitted, and the same stroke
    /// instances for anything left alone. The input strokes are not changed. Circles come first,
    /// then each style group's output in the order GroupBy first meets the styles.
    /// </summary>
    public static List<PdfStroke> Join(List<PdfStroke> strokes)
    {
        // Circles pass through as they are. The rest is grouped by style: straight pieces are
        // joined along their lines, the solid results are searched for chains that form curves,
        // and arcs, drawn or fitted, are joined circle by circle.
        var joined = new List<PdfStroke>(strokes.Count);
        joined.AddRange(strokes.Where(stroke => stroke.IsCircle));

        // All later joining happens inside one group, so a dashed piece is never joined to a solid
        // one or to a piece of another width.
        foreach (var group in strokes.Where(stroke => !stroke.IsCircle).GroupBy(Style))
        {
            var lines = JoinStraight(group.Where(stroke => !stroke.IsArc).ToList()).ToList();
            var fitted = new List<PdfStroke>();

            // FitArcs returns the solid lines it did not replace and also appends its fitted arcs
            // and circles to fitted. It has to run before the JoinArcs call below reads fitted.
            joined.AddRange(FitArcs(
                lines.Where(stroke => stroke.Dash == null).ToList(), fitted));
            joined.AddRange(lines.Where(stroke => stroke.Dash != null));
            // Drawn and fitted arcs are joined together, so a curve drawn partly as arcs and
            // partly as short lines can still become one arc.
            joined.AddRange(JoinArcs(group.Where(stroke => stroke.IsArc).Concat(fitted).ToList()));
        }

        return joined;
    }

    // Pieces have to share a width and a dash pattern to be one line.
    private static string Style(PdfStroke stroke) => Math.Round(stroke.Width, 2)
        .ToString(System.Globalization.CultureInfo.InvariantCulture)
        + "|" + (stroke.Dash == null ? "" :
            string.Join(",", stroke.Dash.Select(length =>
                Math.Round(length, 2).ToString(System.Globalization.CultureInfo.InvariantCulture))));

    // Collinear pieces are found by angle rather than pairwise: sorted by angle, the pieces along
    // one angle lie next to each other. Starting from the longest unused piece, the parallel
    // pieces near its angle are taken and clustered by their offset across the common
    // direction, so pieces that only run beside one another are never joined.
    private static IEnumerable<PdfStroke> JoinStraight(List<PdfStroke> strokes)
    {
        if (strokes.Count == 0) yield break;

        var pieces = strokes.Select(stroke =>
        {
            // Atan2 gives an angle in (-π, π]. Folding it into [0, π) gives a stroke and its
            // reverse one angle: (0,0)-(-1,-1) gives -3π/4, which becomes π/4, the angle of
            // (0,0)-(1,1).
            var angle = Math.Atan2(stroke.Y2 - stroke.Y1, stroke.X2 - stroke.X1);
            if (angle < 0) angle += Math.PI;
            if (angle >= Math.PI) angle -= Math.PI;
            return new Piece { Stroke = stroke, Angle = angle };
        }).ToList();

        // byAngle and angles are in the same order, so an index found by binary search in angles
        // points at the matching piece in byAngle.
        var byAngle = pieces.OrderBy(piece => piece.Angle).ToList();
        var angles = byAngle.Select(piece => piece.Angle).ToArray();

        // Longest pieces seed first, so each group's direction is taken from its longest unused
        // piece.
        foreach (var seed in pieces.OrderByDescending(piece => piece.Stroke.Length).ToList())
        {
            if (seed.Used) continue;

            var length = seed.Stroke.Length;
            // A zero-length piece gives no direction. Here it is dropped, unless an earlier seed's
            // group has already taken it in.
            if (length < 1e-9) { seed.Used = true; continue; }

            var ux = (seed.Stroke.X2 - seed.Stroke.X1) / length;
            var uy = (seed.Stroke.Y2 - seed.Stroke.Y1) / length;
            // The direction is flipped into the upper half-plane, or along +x when horizontal.
            // Offsets and positions below then come out the same whichever way the seed was drawn.
            if (uy < 0 || (uy == 0 && ux < 0)) (ux, uy) = (-ux, -uy);

            var coincident = new List<(Piece piece, double position)>();
            // The seed's own angle falls inside the search window, so the seed itself is among
            // these pieces and lands in one of the clusters.
            foreach (var piece in Near(byAngle, angles, seed.Angle))
            {
                if (piece.Used) continue;

                // a and b are the signed distances of the two ends from the line through the
                // origin along (ux, uy). For a horizontal seed they are just the ends' y values,
                // so (12,0.05)-(20,0.05) gets an offset of 0.05.
                var a = -piece.Stroke.X1 * uy + piece.Stroke.Y1 * ux;
                var b = -piece.Stroke.X2 * uy + piece.Stroke.Y2 * ux;
                // A piece near the seed's angle whose ends differ across it by more than Parallel
                // is skipped but left unused, so a later seed can still take it.
                if (Math.Abs(a - b) > Parallel) continue;

                // Every accepted piece is used up now, even one that falls into a different
                // cluster from the seed. Parallel lines at other offsets are joined in this same
                // pass.
                piece.Used = true;
                coincident.Add((piece, (a + b) / 2));
            }

            // Clustering by offset keeps side-by-side lines apart: a seed at offset 0 and a piece
            // at offset 5 form two clusters and are joined separately.
            foreach (var cluster in Clusters(coincident, member => member.position, OnSameLine))
            {
                // All members share one Style key, so the first member supplies width and dash for
                // the whole cluster.
                var style = cluster[0].piece.Stroke;
                // Positions are measured along the seed's direction. Sorting by From is what Merge
                // needs.
                var spans = Merge(cluster.Select(member => Along(member.piece.Stroke, ux, uy))
                    .OrderBy(span => span.From)).ToList();

                // Strokes already drawn dashed are only merged where they touch. Solid strokes can
                // also be recognised as dashes drawn one by one and combined into a dashed line.
                foreach (var (first, last, dash) in style.Dash != null ? Solid(spans) : Runs(spans))
                {
                    var from = spans[first];
                    var to = spans[last];
                    // A span that came from one stroke, with nothing merged into it, is returned
                    // as that original stroke.
                    if (first == last && from.Only != null) { yield return from.Only; continue; }
                    // The new stroke runs from the lower end of the first span to the upper end of
                    // the last, bridging the gaps between dashes.
                    yield return new PdfStroke
                    {
                        X1 = from.FromX, Y1 = from.FromY,
                        X2 = to.ToX, Y2 = to.ToY,
                        Width = style.Width,
                        // A run found to repeat a dash pattern carries that pattern.
                        Dash = dash ?? style.Dash
                    };
                }
            }
        }
    }

    // Every piece lying along an angle (plus or minus a small margin), found by binary search
    // over the pieces sorted once by angle rather than by looking at all of them each time.
    private static IEnumerable<Piece> Near(
        List<Piece> byAngle, double[] angles, double angle)
    {
        // Angles wrap at π, so a window near 0 or π is also searched shifted by π. For a seed at
        // 0.01, the second window, π-0.02 to π+0.04, finds pieces at nearly π.
        foreach (var (low, high) in new[]
        {
            (angle - SameDirection, angle + SameDirection),
            (angle - SameDirection + Math.PI, angle + SameDirection + Math.PI),
            (angle - SameDirection - Math.PI, angle + SameDirection - Math.PI)
        })
        {
            // A window lying wholly outside [0, π] can hold no angle.
            if (high < 0 || low > Math.PI) continue;

            // A negative result is the complement of the insertion point. The scan then walks
            // upward while angles stay within high.
            var index = Array.BinarySearch(angles, low);
            if (index < 0) index = ~index;
            for (; index < angles.Length && angles[index] <= high; index++)
                yield return byAngle[index];
        }
    }

    // A piece's extent along the common direction of its line, pointing its own way so that
    // pieces drawn in either direction sort together.
    private static Span Along(PdfStroke stroke, double ux, double uy)
    {
        var a = stroke.X1 * ux + stroke.Y1 * uy;
        var b = stroke.X2 * ux + stroke.Y2 * uy;
        // Only records the stroke, so that a span left on its own can be returned unchanged.
        return a <= b
            ? new Span { From = a, To = b, FromX = stroke.X1, FromY = stroke.Y1, ToX = stroke.X2, ToY = stroke.Y2, Only = stroke }
            : new Span { From = b, To = a, FromX = stroke.X2, FromY = stroke.Y2, ToX = stroke.X1, ToY = stroke.Y1, Only = stroke };
    }

    // Spans which overlap or meet become one.
    private static List<Span> Merge(IEnumerable<Span> ordered)
    {
        var joined = new List<Span>();
        Span? current = null;
        foreach (var span in ordered)
        {
            // The input must be sorted by From. A span starting within Touching of the current end
            // joins it: [0,5] and [5.05,9] become [0,9], while [12,14] starts a new span.
            if (current != null && span.From <= current.To + Touching)
            {
                if (span.To > current.To)
                {
                    current.To = span.To;
                    current.ToX = span.ToX;
                    current.ToY = span.ToY;
                }
                // Once anything joins, the span no longer stands for one stroke, even when the
                // newcomer lay wholly inside it.
                current.Only = null;
                continue;
            }

            // The first span of each merged group is extended in place, so the spans passed in are
            // changed.
            current = span;
            joined.Add(current);
        }

        return joined;
    }

    // Every span stays a stroke of its own.
    private static IEnumerable<(int first, int last, double[]? dash)> Solid(List<Span> spans)
        => spans.Select((span, index) => (index, index, (double[]?)null));

    // Consecutive short spans with short gaps between them are tested for a repeating dash
    // pattern, from the longest stretch down. A stretch that repeats becomes one stroke with
    // that pattern; any other span stays on its own.
    private static List<(int first, int last, double[]? dash)> Runs(List<Span> spans)
    {
        // Each entry names the first and last span index of one output stroke and, for a
        // recognised run, its dash pattern.
        var runs = new List<(int first, int last, double[]? dash)>();
        int index = 0;
        while (index < spans.Count)
        {
            int last = index;
            // A stretch grows while both neighbours are at most LongestDash long and the gap
            // between them is at most LongestGap. A span 50 long ends it.
            while (last + 1 < spans.Count
                && spans[last].Length <= LongestDash
                && spans[last + 1].Length <= LongestDash
                && spans[last + 1].From - spans[last].To <= LongestGap)
            {
                last++;
            }

            // The longest stretch from this span on that repeats is taken.
            int end = -1;
            double[]? dash = null;
            // At least three spans are needed, so stretches are tried from last down to index+2.
            // The loop stops at the first stretch Pattern accepts, and end keeps that stretch's
            // last index.
            for (int stretch = last; stretch >= index + 2 && dash == null; stretch--)
            {
                dash = Pattern(spans, index, stretch);
                end = stretch;
            }

            if (dash != null)
            {
                runs.Add((index, end, dash));
                index = end + 1;
            }
            else
            {
                // With no pattern the span stands alone, and the search restarts at the next span,
                // which may begin a run of its own.
                runs.Add((index, index, null));
                index++;
            }
        }

        return runs;
    }

    // A stretch of dashes and gaps is one line when its lengths repeat with a period of one,
    // two or three dashes: every gap matches the gap one period on, and every dash but the
    // first and last matches the dash one period on. The first and last dash may be shorter
    // than their neighbours a period away, but not longer.
    //
    // The pattern returned alternates dash and gap lengths. For a period of one it is the
    // median inner dash and the median gap; for longer periods it is the second repetition as
    // drawn. It is rotated to start at its widest dash, and dashes shorter than a dot are
    // written as zero.
    private static double[]? Pattern(List<Span> spans, int first, int last)
    {
        // The length of every stroke in the stretch and of every gap between its strokes.
        int count = last - first + 1;
        // lengths has one entry per span and gaps one fewer; gaps[i] lies between span i and span
        // i+1.
        var lengths = new double[count];
        var gaps = new double[count - 1];
        for (int i = 0; i < count; i++)
        {
            lengths[i] = spans[first + i].Length;
            if (i < count - 1)
                gaps[i] = spans[first + i + 1].From - spans[first + i].To;
        }

        // Periods are tried from the shortest to the longest.
        for (int period = 1; period <= 3; period++)
        {
            // A period needs enough strokes to be compared with a repetition of itself.
            if (count < (period == 1 ? 3 : 2 * period + 2)) continue;

            // A period of two needs six spans and a period of three needs eight.
            bool repeating = true;
            // Every gap is compared with the gap one period later.
            for (int i = 0; i + period < count - 1 && repeating; i++)
                repeating = Same(gaps[i], gaps[i + period]);
            // Dashes are compared from the second one on, and the last dash only appears as the
            // later of a pair. A shortened first or last dash therefore cannot break the match.
            for (int i = 1; i + period < count - 1 && repeating; i++)
                repeating = Same(lengths[i], lengths[i + period]);
            // With inner dashes of 5, a last dash of 3 passes and one of 6 fails, since 6 exceeds
            // 5 plus its allowance of 0.6.
            repeating &= lengths[0] <= lengths[period] + Allowance(lengths[period])
                && lengths[count - 1] <= lengths[count - 1 - period] + Allowance(lengths[count - 1 - period]);
            if (!repeating) continue;

            var cycle = new List<double>();
            if (period == 1)
            {
                // The dash is the median of the inner dashes, so a first or last dash cut
                // short does not count.
                cycle.Add(count >= 3
                    ? Median(lengths.Skip(1).Take(count - 2))
                    : lengths.Max());

                // The gap is the median gap.
                cycle.Add(Median(gaps));
            }
            else
            {
                // With dashes 8,2,8,2,8,2 and every gap 1, period 2 takes lengths[2], gaps[2],
                // lengths[3], gaps[3], giving 8,1,2,1.
                for (int i = period; i < 2 * period; i++)
                {
                    cycle.Add(lengths[i]);
                    cycle.Add(gaps[i]);
                }
            }

            // The cycle starts at its widest dash. A dash has to be wider by more than a
            // hundredth to count, so rounding noise does not move the start.
            int widest = 0;
            // Only even indices are dashes, so the search steps by two.
            for (int i = 2; i < cycle.Count; i += 2)
                if (cycle[i] > cycle[widest] + 0.01) widest = i;

            // A cycle of 2,1,8,1 becomes 8,1,2,1, so one pattern results however the drawing's
            // first dash fell. Only dash entries below DotLength become zero; gaps keep their
            // length.
            return cycle.Skip(widest).Concat(cycle.Take(widest))
                .Select((length, i) => i % 2 == 0 && length < DotLength ? 0 : length)
                .ToArray();
        }

        // No period from one to three fits, so the stretch is not one dashed line.
        return null;
    }

    // Two lengths are alike when they differ by no more than the allowance of the longer.
    private static bool Same(double a, double b) => Math.Abs(a - b) <= Allowance(Math.Max(a, b));

    /// <summary>
    /// Short lengths get a floor of 0.25 and longer ones 12 percent. Same(5, 5.5) holds with an
    /// allowance of 0.66, while Same(1, 1.3) fails with an allowance of 0.25.
    /// </summary>
    private static double Allowance(double length) => Math.Max(0.25, OnSameLine * length);

    private static double Median(IEnumerable<double> values)
    {
        var list = values.OrderBy(value => value).ToList();
        // For an even count this takes the upper of the two middle values; an empty set gives 0.
        return list.Count == 0 ? 0 : list[list.Count / 2];
    }

    // A curve is the many short strokes a PDF records it as. Short strokes that meet end to end
    // without forking are chained, and each chain is tested: a closed chain may be a whole
    // circle, and an open one is carved into arcs as far as it stays on one circle and turns
    // evenly. The fitted arcs and circles go to arcs; the strokes they replace are dropped from
    // the lines returned.
    private static List<PdfStroke> FitArcs(List<PdfStroke> lines, List<PdfStroke> arcs)
    {
        // replaced marks the lines a fitted arc or circle now stands for; they are filtered out at
        // the end.
        bool[] replaced = new bool[lines.Count];

        // Index the stroke ends so the chains below can be walked. Grouping them into a grid of
        // cells a tenth of a point across rather than an exact dictionary key lets end points
        // that differ by float noise be taken as one.
        const double cell = Touching;
        // grid maps a cell to the point indices in it. points holds each distinct end point, and
        // meeting lists, for each point, the lines that end there.
        var grid = new Dictionary<long, List<int>>();
        var points = new List<(double x, double y)>();
        var meeting = new List<List<int>>();
        int Point(double x, double y)
        {
            // The 3×3 block of cells around the point covers every point within 0.05 on both axes,
            // since 0.05 is less than one cell. The first such point found is reused.
            long cx = (long)Math.Floor(x / cell), cy = (long)Math.Floor(y / cell);
            for (long nx = cx - 1; nx <= cx + 1; nx++)
                for (long ny = cy - 1; ny <= cy + 1; ny++)
                    if (grid.TryGetValue((nx << 32) ^ (uint)ny, out var near))
                        foreach (int i in near)
                            if (Math.Abs(points[i].x - x) <= 0.05
                                && Math.Abs(points[i].y - y) <= 0.05)
                                return i;
            points.Add((x, y));
            meeting.Add(new List<int>());
            // Both cell coordinates are packed into one long, the x cell in the high 32 bits and
            // the y cell in the low 32.
            long key = (cx << 32) ^ (uint)cy;
            if (!grid.TryGetValue(key, out var list)) grid[key] = list = new List<int>();
            list.Add(points.Count - 1);
            return points.Count - 1;
        }

        var ends = new (int a, int b)[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            ends[i] = (Point(lines[i].X1, lines[i].Y1), Point(lines[i].X2, lines[i].Y2));
            // A line whose two ends fold onto one point is listed twice at that point.
            meeting[ends[i].a].Add(i);
            meeting[ends[i].b].Add(i);
        }

        // A piece only short enough to be a piece of a curve may extend a run. A straight line
        // meeting the end of an arc is not another piece of it, however collinear it lies.
        bool CurvePiece(int line) => lines[line].Length <= LongestCurvePiece;
        int Other(int line, int point) => ends[line].a == point ? ends[line].b : ends[line].a;

        // The curve piece continuing past a point, if exactly one does. Where more than one
        // meets, the curve forks and there is no single run from here.
        int Step(int point, int line)
        {
            // Exactly two lines means the point lies inside a chain. An end, a fork or a crossing
            // stops the walk.
            if (meeting[point].Count != 2) return -1;
            int other = meeting[point][0] == line ? meeting[point][1] : meeting[point][0];
            // A line listed twice at its own point leads nowhere, and a piece too long for a curve
            // ends the chain.
            return other != line && CurvePiece(other) ? other : -1;
        }

        var used = new bool[lines.Count];
        for (int seed = 0; seed < lines.Count; seed++)
        {
            if (used[seed] || !CurvePiece(seed)) continue;

            var run = new List<int> { seed };
            // path holds the chain's corner points in walking order, one more point than it has
            // lines.
            var path = new List<int> { ends[seed].a, ends[seed].b };
            used[seed] = true;
            bool closed = false;

            // The chain is first walked forward from the seed's second end.
            int next = Step(ends[seed].b, seed);
            int at = ends[seed].b;
            while (next >= 0 && !used[next])
            {
                used[next] = true;
                run.Add(next);
                at = Other(next, at);
                path.Add(at);
                int after = Step(at, next);
                if (after == seed) closed = true;    // The circle has come back to its start.
                // When the chain closes, next becomes the already used seed and the loop ends,
                // with path's last point equal to its first.
                next = after;
            }

            if (!closed)
            {
                // An open chain is then extended backwards from the seed's first end. Lines and
                // points are prepended so run and path stay in step.
                int before = Step(ends[seed].a, seed);
                at = ends[seed].a;
                while (before >= 0 && !used[before])
                {
                    used[before] = true;
                    run.Insert(0, before);
                    at = Other(before, at);
                    path.Insert(0, at);
                    before = Step(at, before);
                }
            }

            // Chains of fewer than four pieces stay as drawn. A closed chain of four to eight
            // pieces also stays as drawn and is not carved.
            if (run.Count < 4) continue;
            if (closed && run.Count < FewestCircleSides) continue;

            // corners[i] and corners[i+1] are the two ends of run[i].
            var corners = path.Select(index => points[index]).ToList();
            var style = lines[seed];

            // A closed run that passes as a whole circle becomes one circle stroke.
            if (closed && WholeCircle(corners, out var cx, out var cy, out var whole))
            {
                // A circle stroke puts both its ends at the rightmost point and its middle at the
                // leftmost, the same layout as the WholeCircle helper below.
                arcs.Add(new PdfStroke
                {
                    IsCircle = true, CentreX = cx, CentreY = cy, Radius = whole,
                    X1 = cx + whole, Y1 = cy, X2 = cx + whole, Y2 = cy,
                    MidX = cx - whole, MidY = cy,
                    Width = style.Width
                });
                foreach (int line in run) replaced[line] = true;
                continue;
            }

            // Otherwise the run is carved into arcs, each reaching as far along the run as it
            // stays on one circle and turns evenly. Where no arc starts at a point, the carving
            // moves on one point, and the strokes it passes stay as they were drawn.
            int first = 0;
            while (first < run.Count)
            {
                int last = -1;
                (double x, double y) centre = default;
                double radius = 0;
                // Each candidate spans at least four pieces, from corner first to corner to. The
                // arc is lengthened one piece at a time until ArcThrough first fails, keeping the
                // last circle that passed.
                for (int to = first + 4; to <= run.Count; to++)
                {
                    if (!ArcThrough(corners, first, to, SharpestCurveTurn,
                        out var cx2, out var cy2, out var r2)) break;
                    last = to;
                    centre = (cx2, cy2);
                    radius = r2;
                }

                // A run that does not pass as a curve may still be a longer piece of a circle,
                // which is allowed to turn more sharply.
                if (last < 0)
                    for (int to = first + FewestCircleSides - 1; to <= run.Count; to++)
                    {
                        // The sharper allowance is only granted to a stretch of at least eight
                        // pieces.
                        if (!ArcThrough(corners, first, to, SharpestCircleTurn,
                            out var cx2, out var cy2, out var r2)) break;
                        last = to;
                        centre = (cx2, cy2);
                        radius = r2;
                    }

                // Fewer than four pieces remain from here, or nothing fits, so this corner starts
                // no arc.
                if (last < 0) { first++; continue; }

                // The arc's middle point is the run's middle point moved onto the circle.
                var middle = corners[(first + last) / 2];
                // Scaling by radius over distance, the middle corner's distance from the centre,
                // slides the corner along its ray onto the circle: a corner 9.9 from a centre of
                // radius 10 moves out by 0.1.
                var distance = Math.Sqrt((middle.x - centre.x) * (middle.x - centre.x) + (middle.y - centre.y) * (middle.y - centre.y));
                arcs.Add(new PdfStroke
                {
                    X1 = corners[first].x, Y1 = corners[first].y,
                    X2 = corners[last].x, Y2 = corners[last].y,
                    MidX = centre.x + (middle.x - centre.x) * radius / distance,
                    MidY = centre.y + (middle.y - centre.y) * radius / distance,
                    IsArc = true,
                    Width = style.Width
                });
                // The arc from corner first to corner last covers run[first] through run[last-1].
                for (int i = first; i < last; i++) replaced[run[i]] = true;
                // The next arc is tried from this arc's end corner.
                first = last;
            }
        }

        return lines.Where((line, index) => !replaced[index]).ToList();
    }

    // The arc through the first, middle and last of a run of points, if all the points lie on
    // that circle, its radius is at most 5000, and the run turns evenly, no more sharply than
    // sharpest, through less than a full circle.
    private static bool ArcThrough(List<(double x, double y)> path, int first, int last,
        double sharpest, out double cx, out double cy, out double r)
    {
        cx = cy = r = 0;
        var a = path[first];
        var b = path[(first + last) / 2];
        var c = path[last];
        // A circle through the three points with a radius over 5000 is rejected.
        if (!PdfPageContent.Circle(new PdfPoint(a.x, a.y), new PdfPoint(b.x, b.y),
            new PdfPoint(c.x, c.y), out var centre, out r) || r > 5000) return false;

        cx = centre.X;
        cy = centre.Y;
        // With n equal chords on an arc, each inner turn is the arc's angle over n, so
        // TurnsEvenly's sweep comes out near the arc's whole angle. Requiring it below 2π minus
        // 0.01 keeps an open arc short of a full turn.
        return OnCircle(path, first, last, cx, cy, r)
            && TurnsEvenly(path, first, last, sharpest, out var sweep) && sweep < 2 * Math.PI - 0.01;
    }

    // A closed run of points is a whole circle when all of them lie on the circle through its
    // first point and the points a third and two thirds of the way round, and it turns evenly
    // through one full turn.
    private static bool WholeCircle(List<(double x, double y)> path, out double cx, out double cy, out double r)
    {
        cx = cy = r = 0;
        int last = path.Count - 1;
        var a = path[0];
        // With 12 pieces, last is 12, so the circle is fitted through corners 0, 4 and 8.
        var b = path[last / 3];
        var c = path[2 * last / 3];
        if (!PdfPageContent.Circle(new PdfPoint(a.x, a.y), new PdfPoint(b.x, b.y),
            new PdfPoint(c.x, c.y), out var centre, out r)) return false;

        cx = centre.X;
        cy = centre.Y;
        // path[last] is the same point as path[0]. Appending path[1] lets TurnsEvenly also measure
        // the turn there, from the last piece into the first.
        var run = path.Concat(new[] { path[1] });
        // For n pieces TurnsEvenly measures n turns and adds their average, giving the total times
        // (n+1)/n. Multiplying by last/(last+1) undoes that, and the true total must come within
        // 0.3 of 2π.
        return OnCircle(path, 0, last, cx, cy, r)
            && TurnsEvenly(run.ToList(), 0, last + 1, SharpestCircleTurn, out var sweep)
            && Math.Abs(sweep * last / (last + 1) - 2 * Math.PI) < DotLength;
    }

    private static bool OnCircle(List<(double x, double y)> path, int first, int last,
        double cx, double cy, double r)
    {
        // Points may stray from the radius by 0.15 or one percent of it, whichever is larger: 0.4
        // for a radius of 40.
        double tolerance = Math.Max(0.15, 0.01 * r);
        for (int i = first; i <= last; i++)
        {
            double dx = path[i].x - cx, dy = path[i].y - cy;
            if (Math.Abs(Math.Sqrt(dx * dx + dy * dy) - r) > tolerance) return false;
        }
        return true;
    }

    // The run turns the same way throughout, by no more than sharpest nor less than the
    // flattest turn of a curve. The sweep is what it turns altogether, plus one average turn
    // for the ends.
    private static bool TurnsEvenly(List<(double x, double y)> path, int first, int last,
        double sharpest, out double sweep)
    {
        sweep = 0;
        int turning = 0;
        for (int i = first + 1; i < last; i++)
        {
            double ax = path[i].x - path[i - 1].x, ay = path[i].y - path[i - 1].y;
            double bx = path[i + 1].x - path[i].x, by = path[i + 1].y - path[i].y;
            // Atan2 of the cross and dot products of consecutive piece directions gives the signed
            // turn at corner i, positive when counter-clockwise.
            double angle = Math.Atan2(ax * by - ay * bx, ax * bx + ay * by);
            // A corner turning more than sharpest, or less than FlattestCurveTurn, fails the test,
            // so a straight stretch inside the run fails it too.
            if (Math.Abs(angle) > sharpest || Math.Abs(angle) < FlattestCurveTurn) return false;

            int sign = Math.Sign(angle);
            // A change of turning direction, as in an S-curve, fails.
            if (turning != 0 && sign != turning) return false;
            turning = sign;
            sweep += Math.Abs(angle);
        }

        // Four pieces turning 0.1 at each of their three inner corners give 0.3, plus one average
        // 0.1 for the ends, so 0.4. Max avoids dividing by zero when there are no inner corners.
        sweep += sweep / Math.Max(1, last - first - 1);
        return true;
    }

    // Each arc is placed on its circle as a start angle and a counter-clockwise sweep. Arcs
    // that share a centre and radius are joined; an arc on a circle of its own, or one whose
    // circle cannot be found, passes through as it is.
    private static IEnumerable<PdfStroke> JoinArcs(List<PdfStroke> strokes)
    {
        var pieces = new List<ArcPiece>();
        foreach (var stroke in strokes)
        {
            // Each arc's circle is rebuilt from its start, middle and end points. When no circle
            // fits, the stroke passes through unchanged.
            if (!PdfPageContent.Circle(new PdfPoint(stroke.X1, stroke.Y1),
                new PdfPoint(stroke.MidX, stroke.MidY), new PdfPoint(stroke.X2, stroke.Y2),
                out var centre, out var radius))
            {
                yield return stroke;
                continue;
            }

            double from = Math.Atan2(stroke.Y1 - centre.Y, stroke.X1 - centre.X);
            double middle = Math.Atan2(stroke.MidY - centre.Y, stroke.MidX - centre.X);
            double to = Math.Atan2(stroke.Y2 - centre.Y, stroke.X2 - centre.X);

            // Which way round the arc goes: counter-clockwise from its start to its end when
            // the middle point lies between them that way, clockwise when it lies between
            // them the other way round.
            double anticlockwise = Turn(to - from);
            // Take start at angle 0, middle at π/2 and end at π: anticlockwise is π and the middle
            // lies π/2 along it, giving Start 0 and Sweep π. With the middle at 3π/2 the arc runs
            // clockwise and is stored as Start π, Sweep π.
            bool counterClockwise = Turn(middle - from) < anticlockwise;
            pieces.Add(counterClockwise
                ? new ArcPiece
                {
                    Stroke = stroke, CentreX = centre.X, CentreY = centre.Y, Radius = radius,
                    Start = Turn(from), Sweep = anticlockwise
                }
                : new ArcPiece
                {
                    Stroke = stroke, CentreX = centre.X, CentreY = centre.Y, Radius = radius,
                    Start = Turn(to), Sweep = Turn(from - to)
                });
        }

        // Clustering on centre x, then centre y, then radius gathers the arcs of one circle. Each
        // step compares only neighbours, so members may drift apart by more than SameCircle in
        // total.
        foreach (var byCentre in Clusters(pieces, piece => piece.CentreX, SameCircle))
        foreach (var centred in Clusters(byCentre, piece => piece.CentreY, SameCircle))
        foreach (var same in Clusters(centred, piece => piece.Radius, SameCircle))
        {
            if (same.Count == 1) { yield return same[0].Stroke; continue; }
            foreach (var joined in JoinCircle(same)) yield return joined;
        }
    }

    // The arcs of one circle are merged by their distance along it. What covers the whole
    // circle becomes a circle; otherwise the spans are laid out from the widest gap on and
    // joined like the spans of a straight line.
    private static IEnumerable<PdfStroke> JoinCircle(List<ArcPiece> pieces)
    {
        var style = pieces[0].Stroke;
        // The circle used is the average of its arcs' centres and radii, so a joined result can
        // sit slightly off each original arc.
        double cx = pieces.Average(piece => piece.CentreX);
        double cy = pieces.Average(piece => piece.CentreY);
        double r = pieces.Average(piece => piece.Radius);
        double circumference = 2 * Math.PI * r;

        // Spans are measured in arc length counter-clockwise from angle 0. From lies in [0,
        // circumference) because Start comes from Turn, while To may pass the circumference.
        var spans = Merge(pieces.Select(piece => new Span
        {
            From = piece.Start * r,
            To = (piece.Start + piece.Sweep) * r,
            Only = piece.Stroke
        }).OrderBy(span => span.From)).ToList();

        // An arc crossing angle 0 can meet the first span from the other side. On a radius-10
        // circle, circumference about 62.83, spans [0,20] and [50,63] fold into [-12.83,20]. The
        // folded span has no Only, so it is never passed through as one stroke.
        if (spans.Count > 1 && spans[^1].To + Touching >= spans[0].From + circumference)
        {
            var wrapped = spans[^1];
            spans[0] = new Span { From = wrapped.From - circumference, To = Math.Max(spans[0].To, wrapped.To - circumference) };
            spans.RemoveAt(spans.Count - 1);
        }

        // A single span covering the circle, within Touching, is the whole circle and keeps the
        // group's dash.
        if (spans.Count == 1 && spans[0].Length >= circumference - Touching)
        {
            yield return WholeCircle(style, cx, cy, r, style.Dash);
            yield break;
        }

        int start = 0;
        double widest = -1;
        for (int i = 0; i < spans.Count; i++)
        {
            // The gap after the last span wraps round to the first span plus one circumference.
            // For spans [0,10] and [40,50] on that circle the gaps are 30 and 12.83, so start is
            // 1.
            double gap = i + 1 < spans.Count ? spans[i + 1].From - spans[i].To : spans[0].From + circumference - spans[i].To;
            if (gap > widest) { widest = gap; start = (i + 1) % spans.Count; }
        }

        // The spans are laid out starting just past the widest gap between them.
        var ordered = new List<Span>();
        for (int i = 0; i < spans.Count; i++)
        {
            var span = spans[(start + i) % spans.Count];
            // Spans that come after the list's end in this order move on by one circumference, so
            // From keeps rising: [40,50] is followed by [62.83,72.83].
            double turn = start + i >= spans.Count ? circumference : 0;
            ordered.Add(new Span { From = span.From + turn, To = span.To + turn, Only = span.Only });
        }

        // Laid out this way, the spans are joined exactly like those of a straight line.
        foreach (var (first, last, dash) in style.Dash != null ? Solid(ordered) : Runs(ordered))
        {
            if (first == last && ordered[first].Only != null)
            {
                yield return ordered[first].Only!;
                continue;
            }

            // A dashed run over all the spans whose widest gap is no wider than the pattern's
            // gaps goes all the way round: it is the circle itself.
            if (dash != null && first == 0 && last == ordered.Count - 1
                && widest <= dash.Where((length, i) => i % 2 == 1).Max() + 0.5)
            {
                // The circle carries the recognised pattern rather than the group's dash.
                yield return WholeCircle(style, cx, cy, r, dash);
                continue;
            }

            // Arc-length positions divide back into angles. After the shift they may exceed 2π,
            // which cos and sin accept.
            double from = ordered[first].From / r, to = ordered[last].To / r;
            // to lies past from counter-clockwise, so the mean angle falls on the arc and gives
            // its middle point.
            double middle = (from + to) / 2;
            yield return new PdfStroke
            {
                X1 = cx + r * Math.Cos(from), Y1 = cy + r * Math.Sin(from),
                X2 = cx + r * Math.Cos(to), Y2 = cy + r * Math.Sin(to),
                MidX = cx + r * Math.Cos(middle), MidY = cy + r * Math.Sin(middle),
                IsArc = true,
                Width = style.Width,
                Dash = dash ?? style.Dash
            };
        }
    }

    /// <summary>
    /// Both ends sit at angle 0 and the middle opposite them, at angle π.
    /// </summary>
    private static PdfStroke WholeCircle(PdfStroke style, double cx, double cy, double r,
        double[]? dash) => new()
        {
            IsCircle = true,
            CentreX = cx, CentreY = cy, Radius = r,
            X1 = cx + r, Y1 = cy, X2 = cx + r, Y2 = cy,
            MidX = cx - r, MidY = cy,
            Width = style.Width,
            Dash = dash   // A circle whose outline is dashed is drawn dashed.
        };

    private static double Turn(double angle)
    {
        // C#'s % keeps the sign of its left side, so negative results are lifted by 2π into [0,
        // 2π): -π/2 becomes 3π/2.
        angle %= 2 * Math.PI;
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }

    // Neighbours sorted by the value being clustered on; a new cluster starts wherever the gap
    // to the previous value exceeds the tolerance.
    internal static List<List<T>> Clusters<T>(IEnumerable<T> items, Func<T, double> value, double tolerance)
    {
        var clusters = new List<List<T>>();
        List<T>? active = null;
        double previous = 0;
        // OrderBy is stable, so items with equal values keep their input order.
        foreach (var (item, v) in items.Select(item => (item, value(item))).OrderBy(pair => pair.Item2))
        {
            // Tolerance chains from neighbour to neighbour. With 0.25, the values 0, 0.2 and 0.4
            // form one cluster although its ends lie 0.4 apart, while 0 and 0.3 form two.
            if (active == null || v - previous > tolerance) { active = new List<T>(); clusters.Add(active); }
            active.Add(item);
            previous = v;
        }

        return clusters;
    }

    /// <summary>
    /// From and To are positions along a line or, for arcs, arc lengths around a circle. FromX to
    /// ToY are only set for straight spans. Only is the single stroke a span came from, or null
    /// once others have merged in.
    /// </summary>
    private sealed class Span
    {
        public double From, To;
        public double FromX, FromY, ToX, ToY;
        public PdfStroke? Only;
        public double Length => To - From;
    }

    /// <summary>
    /// Used marks a piece already taken into some seed's group, or a zero-length seed.
    /// </summary>
    private sealed class Piece
    {
        public PdfStroke Stroke = null!;
        public double Angle;
        public bool Used;
    }

    /// <summary>
    /// Start lies in [0, 2π), and Sweep is the counter-clockwise extent from it in radians.
    /// </summary>
    private sealed class ArcPiece
    {
        public PdfStroke Stroke = null!;
        public double CentreX, CentreY, Radius;
        public double Start, Sweep;
    }
}
