/*
 * Takes the dimension strings and leader notes out of one imported PDF page and leaves the rest of
 * its line work in place. Find builds a finder from the page's straight strokes and its filled
 * symbols, then indexes every line end into a grid of unit cells. It then finds dimensions, then
 * leaders, then TakeOutlines. Each step adds what it recognises to three shared used sets, and
 * only at the end are those strokes, fills and texts removed from the page lists. The dimension
 * pass also writes a suggested print scale and a count of unmatched dimensions to the page, and
 * the leader pass adds leaders to their texts.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BIMEstimator.Core;

namespace JalvoBex.Revit;

/// <summary>
/// Finds the dimensions and leaders on one page and takes the strokes, fills and
/// texts they are drawn with out of the page's line work. A dimension is a text
/// with a length in it, set along a line whose marks on either side of the text
/// measure that length at the page's scale; a leader is a chain of strokes from
/// the end of a text to a mark.
/// </summary>
internal sealed class PdfAnnotationFinder
{
    /// <summary>
    /// A filled symbol built from one or more fills, as added to _shapes with Kind Dot or Arrow. X
    /// and Y are the centre of its bounding box, Size is the box's larger side, and TipX and TipY
    /// are set only for an arrowhead.
    /// </summary>
    private sealed class Shape
    {
        public List<PdfFill> Fills;
        public PdfMark Kind;
        public double X, Y, Size;
        public double TipX, TipY;
    }

    /// <summary>
    /// A candidate mark at signed distance At along a dimension line from its origin point.
    /// Witnesses are extension lines crossing there. Strokes and Fills are the ink that draws the
    /// mark itself, taken out with the dimension. A mark of Kind None carries only extension lines
    /// and never bounds a dimension.
    /// </summary>
    private sealed class Mark
    {
        public double At;
        public PdfMark Kind;
        public readonly List<PdfStroke> Witnesses = new List<PdfStroke>();
        public readonly List<PdfStroke> Strokes = new List<PdfStroke>();
        public readonly List<PdfFill> Fills = new List<PdfFill>();
    }

    /// <summary>
    /// Bookkeeping for one dimension line, shared by every text that chose it. Refused is set once
    /// any of those texts failed to match its measured length. Measured holds intervals in the
    /// line's own coordinate, measured from X1 along its direction. TextSize is the largest text
    /// height seen.
    /// </summary>
    private sealed class LineUse
    {
        public bool Refused;
        public double TextSize;
        public readonly List<(double Lo, double Hi)> Measured = new List<(double Lo, double Hi)>();
    }

    // Usual print scales, metric and imperial.
    private static readonly double[] UsualScales =
    {
        1, 2, 5, 10, 20, 25, 50, 75, 100, 125, 150, 200, 250, 300, 400, 500,
        750, 1000, 1250, 1500, 2000, 2500, 5000, 4, 8, 12, 16, 24, 32, 48, 64, 96,
        128, 192, 384, 120, 240, 360, 480, 600, 720, 1200
    };

    /// <summary>
    /// Changed in place: Find removes the used items and adds dimensions, leaders and scale votes.
    /// </summary>
    private readonly PdfPageContent _page;
    /// <summary>
    /// Converts measured page points to real inches as points / 72 * _scale.
    /// </summary>
    private readonly double _scale;
    private readonly List<PdfStroke> _lines;
    private readonly List<Shape> _shapes;
    /// <summary>
    /// Null until IndexLineEnds runs, so EndsNear, and every method that calls it, needs that call
    /// first.
    /// </summary>
    private Dictionary<long, List<(PdfStroke Line, bool AtStart)>> _ends;
    /// <summary>
    /// The three used sets grow through all passes and are also checked by the leader pass, so ink
    /// claimed earlier is not claimed twice.
    /// </summary>
    private readonly HashSet<PdfStroke> _usedStrokes = new HashSet<PdfStroke>();
    private readonly HashSet<PdfFill> _usedFills = new HashSet<PdfFill>();
    private readonly HashSet<PdfTextLine> _usedTexts = new HashSet<PdfTextLine>();
    /// <summary>
    /// Tip and reach of each hand-drawn leader arrowhead, turned into boxes by TakeOutlines.
    /// </summary>
    private readonly List<(double X, double Y, double Reach)> _openArrowEnds = new List<(double, double, double)>();
    /// <summary>
    /// Tolerance in page units for two points to coincide, or for a point to count as lying on a
    /// line.
    /// </summary>
    private const double OnPoint = 0.35;

    private PdfAnnotationFinder(PdfPageContent page, double scale)
    {
        _page = page;
        _scale = scale;
        // Arcs and circles are kept out of the index: only straight lines can be
        // dimension lines, extension lines or leaders.
        _lines = page.Strokes.Where(stroke => !stroke.IsArc && !stroke.IsCircle && stroke.Length > 1e-6).ToList();
        _shapes = Shapes(page.Fills);
    }

    /// <summary>
    /// Dimensions run before leaders so that texts already taken as dimensions are skipped by
    /// FindLeaders. TakeOutlines runs last because it works from every fill and open arrowhead
    /// claimed so far.
    /// </summary>
    public static void Find(PdfPageContent page, PdfReadOptions options)
    {
        var finder = new PdfAnnotationFinder(page, options.Scale);
        finder.IndexLineEnds();
        if (options.Dimensions)
            finder.FindDimensions();
        if (options.Leaders)
            finder.FindLeaders();
        finder.TakeOutlines();

        // Removal by set membership means an item claimed by several passes is removed once, and
        // nothing unclaimed is touched.
        page.Strokes.RemoveAll(finder._usedStrokes.Contains);
        page.Fills.RemoveAll(finder._usedFills.Contains);
        page.Texts.RemoveAll(finder._usedTexts.Contains);
    }

    /// <summary>
    /// Large or curved fills are described one at a time. Small straight-sided fills are first
    /// grouped with a union–find over their overlapping boxes. A group of one is described like any
    /// other fill, while a larger group is kept only when it passes the dot test below.
    /// </summary>
    private static List<Shape> Shapes(List<PdfFill> fills)
    {
        var shapes = new List<Shape>();
        // Small fills are arrowheads, dots and hatched title marks drawn one by one;
        // leftover paths of several fills in one spot are one symbol, so they are
        // joined before they are described.
        var small = new List<(PdfFill Fill, double Left, double Bottom, double Right, double Top)>();
        foreach (var fill in fills)
        {
            var points = fill.Loops.SelectMany(loop => loop).ToList();
            var left = points.Min(p => Math.Min(p.X1, p.X2));
            var right = points.Max(p => Math.Max(p.X1, p.X2));
            var bottom = points.Min(p => Math.Min(p.Y1, p.Y2));
            var top = points.Max(p => Math.Max(p.Y1, p.Y2));
            // For example, a 3 × 2 triangle is small, while any fill with an arc segment is
            // described directly whatever its size.
            if (points.All(p => !p.IsArc) && Math.Max(right - left, top - bottom) <= 4.0)
            {
                small.Add((fill, left, bottom, right, top));
                continue;
            }
            var shape = Describe(fill);
            if (shape.Kind != PdfMark.None)
                shapes.Add(shape);
        }

        // Parent array of the union–find: Root follows parents to the group's root and shortens
        // the path on the way back.
        var group = Enumerable.Range(0, small.Count).ToArray();
        int Root(int i)
        {
            return group[i] == i ? i : group[i] = Root(group[i]);
        }
        var index = new Dictionary<long, List<int>>();
        for (var i = 0; i < small.Count; i++)
        {
            // Each fill is registered in every 4-unit grid cell its box touches, plus a one-cell
            // margin, so two overlapping boxes always share a cell. For example, Left 5.0 and
            // Right 7.9 give cx from 0 to 2.
            for (var cx = (int)Math.Floor(small[i].Left / 4.0) - 1; cx <= (int)Math.Floor(small[i].Right / 4.0) + 1; cx++)
                for (var cy = (int)Math.Floor(small[i].Bottom / 4.0) - 1; cy <= (int)Math.Floor(small[i].Top / 4.0) + 1; cy++)
                {
                    // Packs cx into the high 32 bits and cy into the low 32, giving one dictionary
                    // key per cell.
                    var cell = ((long)cx << 32) ^ (uint)cy;
                    if (!index.TryGetValue(cell, out var inCell))
                        index[cell] = inCell = new List<int>();
                    foreach (var other in inCell)
                    {
                        // Fills whose bounding boxes overlap, give or take a small
                        // tolerance, belong to one group.
                        if (small[other].Left > small[i].Right + 0.05 || small[i].Left > small[other].Right + 0.05 ||
                            small[other].Bottom > small[i].Top + 0.05 || small[i].Bottom > small[other].Top + 0.05)
                            continue;
                        group[Root(i)] = Root(other);
                    }
                    // A fill is added to the cell only after being compared with those already
                    // there, so each pair is tested from the later fill. A pair sharing several
                    // cells is joined again harmlessly.
                    inCell.Add(i);
                }
        }
        foreach (var cluster in Enumerable.Range(0, small.Count).GroupBy(Root))
        {
            var members = cluster.ToList();
            if (members.Count == 1)
            {
                var single = Describe(small[members[0]].Fill);
                if (single.Kind != PdfMark.None)
                    shapes.Add(single);
                continue;
            }
            var left = members.Min(i => small[i].Left);
            var right = members.Max(i => small[i].Right);
            var bottom = members.Min(i => small[i].Bottom);
            var top = members.Max(i => small[i].Top);
            var width = right - left;
            var height = top - bottom;

            // A group of fills is one dot when it is small, about as wide as it is
            // tall, and its fills cover most of its bounding box.
            var ratio = width / Math.Max(height, 1e-9);
            // For example, a group 2.0 wide and 1.6 tall has a ratio of 1.25 and passes, as long
            // as its fills cover at least 0.55 × 3.2 = 1.76.
            if (ratio < 0.7 || ratio > 1.45 || Math.Max(width, height) > 4.0 || Math.Max(width, height) < 0.2)
                continue;
            if (members.Sum(i => small[i].Fill.Loops.Sum(Area)) < 0.55 * width * height)
                continue;
            shapes.Add(new Shape
            {
                Fills = members.Select(i => small[i].Fill).ToList(),
                Kind = PdfMark.Dot,
                X = (left + right) / 2,
                Y = (bottom + top) / 2,
                Size = Math.Max(width, height)
            });
        }
        return shapes;
    }

    /// <summary>
    /// Shoelace formula over the loop's segments, with arcs counted as chords. The absolute value
    /// makes winding direction irrelevant: the unit square traced (0,0)→(1,0)→(1,1)→(0,1) sums to
    /// 2, giving 1.
    /// </summary>
    private static double Area(List<PdfStroke> loop)
    {
        var area = 0.0;
        foreach (var segment in loop)
            area += segment.X1 * segment.Y2 - segment.X2 * segment.Y1;
        return Math.Abs(area) / 2;
    }

    /// <summary>
    /// Only single-loop fills are classified. Anything else comes back with Kind None and is left
    /// out of _shapes by the caller.
    /// </summary>
    private static Shape Describe(PdfFill fill)
    {
        var described = new Shape { Fills = new List<PdfFill> { fill }, Kind = PdfMark.None };
        if (fill.Loops.Count != 1)
            return described;
        var loop = fill.Loops[0];
        var left = loop.Min(p => Math.Min(p.X1, p.X2));
        var right = loop.Max(p => Math.Max(p.X1, p.X2));
        var bottom = loop.Min(p => Math.Min(p.Y1, p.Y2));
        var top = loop.Max(p => Math.Max(p.Y1, p.Y2));
        // Arcs bulge beyond their endpoints, so their midpoints are taken into the
        // bounds as well.
        foreach (var arc in loop.Where(p => p.IsArc))
        {
            left = Math.Min(left, arc.MidX);
            right = Math.Max(right, arc.MidX);
            bottom = Math.Min(bottom, arc.MidY);
            top = Math.Max(top, arc.MidY);
        }
        var width = right - left;
        var height = top - bottom;
        described.X = (left + right) / 2;
        described.Y = (bottom + top) / 2;
        described.Size = Math.Max(width, height);
        // Below 0.2 units the fill stays None, at the centre and size just set.
        if (described.Size < 0.2)
            return described;

        var ratio = width / Math.Max(height, 1e-9);
        // Round enough to be a sampled outline rather than a curved wall gap.
        if (ratio > 0.7 && ratio < 1.45 && (loop.Any(p => p.IsArc) || loop.Count >= 8))
        {
            // For example, an octagon with 8 straight sides and a ratio of 1 becomes a dot.
            described.Kind = PdfMark.Dot;
        }
        // A solid arrowhead is a straight-sided triangle whose longest side is
        // clearly longer than its shortest; its tip is the corner farthest from
        // the centre.
        else if (loop.All(p => !p.IsArc) && loop.Count is 3 or 4)
        {
            var cx = loop.Average(p => p.X1);
            var cy = loop.Average(p => p.Y1);
            var vertex = loop.OrderByDescending(p => (p.X1 - cx) * (p.X1 - cx) + (p.Y1 - cy) * (p.Y1 - cy)).First();
            var shortest = loop.Min(p => p.Length);
            if (loop.Max(p => p.Length) < 1.4 * shortest)
                return described;
            described.Kind = PdfMark.Arrow;
            described.TipX = vertex.X1;
            described.TipY = vertex.Y1;
        }
        return described;
    }

    /// <summary>
    /// Claims leftover strokes drawn inside the boxes of claimed fills and open arrowheads, such as
    /// outlines stroked over a filled arrowhead. This scans page.Strokes, so arcs and circles count
    /// here too, unlike in the other passes.
    /// </summary>
    private void TakeOutlines()
    {
        var outlines = _usedFills.Select(fill =>
        {
            var points = fill.Loops.SelectMany(loop => loop).ToList();
            return (
                X1: points.Min(p => Math.Min(Math.Min(p.X1, p.X2), p.IsArc ? p.MidX : double.MaxValue)) - 0.3,
                Y1: points.Min(p => Math.Min(Math.Min(p.Y1, p.Y2), p.IsArc ? p.MidY : double.MaxValue)) - 0.3,
                X2: points.Max(p => Math.Max(Math.Max(p.X1, p.X2), p.IsArc ? p.MidX : double.MinValue)) + 0.3,
                Y2: points.Max(p => Math.Max(Math.Max(p.Y1, p.Y2), p.IsArc ? p.MidY : double.MinValue)) + 0.3
            );
        }).ToList();
        // Overlapping outlines are merged until none overlap.
        for (var merged = true; merged;)
        {
            merged = false;
            // After each merge the scan starts again, since the grown box may now overlap a box
            // already passed. The loop ends after a pass with no merge.
            for (var i = 0; i < outlines.Count && !merged; i++)
                for (var j = i + 1; j < outlines.Count && !merged; j++)
                {
                    if (outlines[i].X1 > outlines[j].X2 || outlines[j].X1 > outlines[i].X2 ||
                        outlines[i].Y1 > outlines[j].Y2 || outlines[j].Y1 > outlines[i].Y2)
                        continue;
                    outlines[i] = (Math.Min(outlines[i].X1, outlines[j].X1), Math.Min(outlines[i].Y1, outlines[j].Y1),
                        Math.Max(outlines[i].X2, outlines[j].X2), Math.Max(outlines[i].Y2, outlines[j].Y2));
                    outlines.RemoveAt(j);
                    merged = true;
                }
        }
        // Each open arrowhead of a leader claims a square around its tip, as wide
        // as its longest arm.
        foreach (var (X, Y, Reach) in _openArrowEnds)
            outlines.Add((X - Reach, Y - Reach, X + Reach, Y + Reach));
        // With no claimed fills and no open arrowheads there is nothing to enclose, so no stroke
        // is claimed.
        if (outlines.Count == 0)
            return;

        foreach (var stroke in _page.Strokes)
        {
            if (_usedStrokes.Contains(stroke))
                continue;
            // A circle is tested by opposite corners of its bounding square, a line by its two
            // ends, and an arc additionally by its midpoint. A stroke must lie wholly in a single
            // box.
            var reachX = stroke.IsCircle ? stroke.CentreX - stroke.Radius : stroke.X1;
            var reachY = stroke.IsCircle ? stroke.CentreY - stroke.Radius : stroke.Y1;
            var otherX = stroke.IsCircle ? stroke.CentreX + stroke.Radius : stroke.X2;
            var otherY = stroke.IsCircle ? stroke.CentreY + stroke.Radius : stroke.Y2;
            if (outlines.Any(box => Inside(reachX, reachY, box) && Inside(otherX, otherY, box)
                && (!stroke.IsArc || Inside(stroke.MidX, stroke.MidY, box))))
                _usedStrokes.Add(stroke);
        }
    }

    /// <summary>
    /// Bounds are inclusive on every side.
    /// </summary>
    internal static bool Inside(double x, double y, (double X1, double Y1, double X2, double Y2) box)
    {
        return x >= box.X1 && x <= box.X2 && y >= box.Y1 && y <= box.Y2;
    }

    #region Index over line ends

    /// <summary>
    /// Each end of every straight line goes into the unit cell holding it, tagged with which end it
    /// is, so lines meeting at a point can be found without scanning all lines.
    /// </summary>
    private void IndexLineEnds()
    {
        _ends = new Dictionary<long, List<(PdfStroke Line, bool AtStart)>>();
        foreach (var line in _lines)
        {
            PutEnd(Cell(line.X1, line.Y1), (line, true));
            PutEnd(Cell(line.X2, line.Y2), (line, false));
        }
    }

    private static long Cell(double x, double y)
    {
        // The floor of x goes in the high 32 bits and the floor of y in the low 32, with a
        // negative y kept as its unsigned bit pattern. EndsNear builds its keys the same way, so
        // both must stay in step. For example, (3.7, -0.2) goes to cell x 3, y -1.
        return ((long)Math.Floor(x) << 32) ^ (uint)(int)Math.Floor(y);
    }

    private void PutEnd(long cell, (PdfStroke Line, bool AtStart) end)
    {
        if (!_ends.TryGetValue(cell, out var list))
            _ends[cell] = list = new List<(PdfStroke Line, bool AtStart)>();
        list.Add(end);
    }

    /// <summary>
    /// Ends of lines that lie within distance of the point, each with its line.
    /// </summary>
    private IEnumerable<(PdfStroke Line, bool AtStart)> EndsNear(double x, double y, double distance)
    {
        // Visits every cell touched by the square around the point, then keeps ends within the
        // exact radius. For example, distance 0.35 around (5.1, 2.9) visits x cells 4–5 and y
        // cells 2–3.
        for (var cx = (int)Math.Floor(x - distance); cx <= (int)Math.Floor(x + distance); cx++)
            for (var cy = (int)Math.Floor(y - distance); cy <= (int)Math.Floor(y + distance); cy++)
            {
                if (!_ends.TryGetValue(((long)cx << 32) ^ (uint)cy, out var list))
                    continue;
                foreach (var (line, atStart) in list)
                {
                    var px = atStart ? line.X1 : line.X2;
                    var py = atStart ? line.Y1 : line.Y2;
                    if ((px - x) * (px - x) + (py - y) * (py - y) > distance * distance)
                        continue;
                    yield return (line, atStart);
                }
            }
    }

    #endregion

    #region Dimensions

    /// <summary>
    /// Takes every text that states a length and lies along a dimension line with
    /// marks on both sides of it as a dimension, when the distance between the
    /// marks, in points / 72 * scale, matches the stated length in inches. Each
    /// such pair also votes for the usual scales it fits; a scale with at least
    /// two votes and no tie is suggested for the page.
    /// </summary>
    private void FindDimensions()
    {
        // Keyed by stroke reference, so several texts sharing a dimension line add to one record.
        var lineUses = new Dictionary<PdfStroke, LineUse>();
        // Usual scale mapped to the number of texts supporting it.
        var votes = new Dictionary<double, int>();

        // One dimension per text string: its measurements and the lines believed
        // to be its dimension line are collected first, and the page is changed
        // only once all of them are known.
        var claims = new List<(PdfDimension Dimension, PdfTextLine Text, List<PdfStroke> Lines, List<PdfFill> Fills)>();
        foreach (var text in _page.Texts)
        {
            var lengths = Lengths(text.Text);
            if (lengths.Count == 0)
                continue;
            var size = text.Size;
            // u is the text's reading direction and n the normal turned a quarter turn
            // anticlockwise. (cx, cy) is the middle of the baseline.
            var ux = Math.Cos(text.Rotation);
            var uy = Math.Sin(text.Rotation);
            var nx = -uy;
            var ny = ux;
            var cx = text.X + ux * text.Length / 2;
            var cy = text.Y + uy * text.Length / 2;

            // alongOffset is the signed offset of the chosen line from the text centre along n.
            // lineFrom and lineTo are its extent along u, measured from that centre.
            if (!DimensionLine(text, cx, cy, ux, uy, out var lines, out var alongOffset, out var lineFrom, out var lineTo))
                continue;

            // The origin from which every mark's At is measured: the point on the dimension line
            // level with the text centre.
            var ox = cx + nx * alongOffset;
            var oy = cy + ny * alongOffset;
            var marks = Marks(lines, ox, oy, ux, uy, size, lineFrom, lineTo);
            // The nearest marks with a kind on either side of the text. Marks carrying only
            // extension lines are skipped, and if either side has no mark the text is not a
            // dimension.
            var before = marks.Where(m => m.Kind != PdfMark.None && m.At < 0).OrderByDescending(m => m.At).FirstOrDefault();
            var after = marks.Where(m => m.Kind != PdfMark.None && m.At > 0).OrderBy(m => m.At).FirstOrDefault();
            if (before == null || after == null)
                continue;

            // Voting comes before the match test, so a text that fails at the configured scale
            // still supports the scale it does fit.
            Vote(lengths, after.At - before.At, votes);
            // Matches within 0.55 inch or 1%, whichever is larger. For example, at scale 48, marks
            // 180.5 points apart read 180.5 / 72 × 48 ≈ 120.33 inches, within 1.2 of 10'-0" (120).
            if (!lengths.Any(value => Math.Abs(value - (after.At - before.At) / 72 * _scale) <= Math.Max(0.55, 0.01 * value)))
            {
                _page.UnmatchedDimensions++;
                // A refused line is never removed, even when another text measured it correctly.
                foreach (var line in lines)
                    Use(line).Refused = true;
                continue;
            }

            var takenStrokes = new List<PdfStroke>();
            var takenFills = new List<PdfFill>();
            // The endpoints are placed on the dimension line from the marks' At values. Mark
            // records only the kind of the first mark.
            var dimension = new PdfDimension
            {
                X1 = ox + ux * before.At,
                Y1 = oy + uy * before.At,
                X2 = ox + ux * after.At,
                Y2 = oy + uy * after.At,
                Mark = before.Kind,
                Text = text.Text,
                TextSize = size
            };
            (dimension.Anchor1X, dimension.Anchor1Y) = Anchor(before, ox, oy, ux, uy, size, takenStrokes);
            (dimension.Anchor2X, dimension.Anchor2Y) = Anchor(after, ox, oy, ux, uy, size, takenStrokes);
            foreach (var mark in new[] { before, after })
            {
                takenStrokes.AddRange(mark.Strokes);
                takenFills.AddRange(mark.Fills);
            }

            // The stretch of each dimension line between the marks is recorded; a
            // line that is measured over its whole length is taken out below.
            foreach (var line in lines)
            {
                var length = line.Length;
                var tangentX = (line.X2 - line.X1) / length;
                var tangentY = (line.Y2 - line.Y1) / length;
                // Both endpoints are projected onto the line from its X1, so intervals from
                // different texts share one coordinate along the line.
                var atStart = (dimension.X1 - line.X1) * tangentX + (dimension.Y1 - line.Y1) * tangentY;
                var atEnd = (dimension.X2 - line.X1) * tangentX + (dimension.Y2 - line.Y1) * tangentY;
                var use = Use(line);
                use.Measured.Add((Math.Min(atStart, atEnd), Math.Max(atStart, atEnd)));
                use.TextSize = Math.Max(use.TextSize, size);
            }
            claims.Add((dimension, text, takenStrokes, takenFills));
        }

        // Creates the record on first use.
        LineUse Use(PdfStroke line)
        {
            return lineUses.TryGetValue(line, out var use) ? use : lineUses[line] = new LineUse();
        }

        // Scale: the paper-to-reality ratio best supported by the dimensions
        // found, accepted only when several support it and none other does.
        if (votes.Count > 0)
        {
            // Highest count first, ties ordered by smaller scale. A tie at the top is then
            // rejected: votes {48: 3, 96: 1} suggest 48, while {48: 3, 96: 3} suggest nothing.
            var best = votes.OrderByDescending(vote => vote.Value).ThenBy(vote => vote.Key).First();
            if (best.Value >= 2 && votes.Count(vote => vote.Value == best.Value) == 1)
            {
                _page.SuggestedScale = best.Key;
                _page.SuggestedScaleVotes = best.Value;
            }
        }

        // A dimension line is taken out when it was never refused and its measured
        // stretches cover it without gaps, allowing three text heights at each end.
        foreach (var (key, value) in lineUses)
        {
            if (value.Refused || value.Measured.Count == 0)
                continue;
            // Up to three text heights may stay unmeasured at each end, and gaps over 1 unit
            // between intervals fail. For example, with length 100 and size 2, intervals (5, 40)
            // and (40.5, 97) cover up to 97 ≥ 94, so the line is taken.
            var allowed = 3 * value.TextSize;
            var covered = allowed;
            var unbroken = true;
            foreach (var measured in value.Measured.OrderBy(m => m.Lo))
            {
                if (measured.Lo > covered + 1)
                    unbroken = false;
                covered = Math.Max(covered, measured.Hi);
            }
            if (unbroken && covered >= key.Length - allowed)
                _usedStrokes.Add(key);
        }

        // The lines stored in claims are the marks' strokes and the chosen extension lines.
        // Dimension lines themselves are taken only through the coverage test above.
        foreach (var (dimension, text, lines, fills) in claims)
        {
            _page.Dimensions.Add(dimension);
            _usedTexts.Add(text);
            _usedStrokes.UnionWith(lines);
            _usedFills.UnionWith(fills);
        }
    }

    /// <summary>
    /// Divides the stated length by the measured paper inches, and every usual scale within 2% of
    /// that ratio gets a vote. For example, 120 inches over 180 points (2.5 paper inches) gives 48,
    /// and only 48 lies within 47.04–48.96. A unitless reading offers two values, but seen stops
    /// one text voting twice for one scale.
    /// </summary>
    private static void Vote(List<double> values, double points, Dictionary<double, int> votes)
    {
        if (points <= 0)
            return;
        var seen = new HashSet<double>();
        foreach (var value in values)
        {
            var ratio = value / (points / 72);
            // Every usual scale within two percent of the ratio gets one vote, and
            // no scale gets more than one vote from the same text.
            foreach (var scale in UsualScales)
                if (Math.Abs(ratio - scale) <= 0.02 * scale && seen.Add(scale))
                    votes[scale] = votes.TryGetValue(scale, out var n) ? n + 1 : 1;
        }
    }

    /// <summary>
    /// Finds the dimension line of a text: either the nearest line parallel to the
    /// text that runs past its centre, or, failing that, a pair of collinear lines
    /// close to the text, one ending before it and one starting after it.
    /// </summary>
    private bool DimensionLine(PdfTextLine text, double cx, double cy, double ux, double uy,
        out List<PdfStroke> lines, out double offset, out double from, out double to)
    {
        var size = text.Size;
        var nx = -uy;
        var ny = ux;
        lines = null;
        offset = double.MaxValue;
        from = to = 0;

        // Lines parallel to the text and within two and a half text heights of it.
        var candidates = new List<(PdfStroke Line, double Off, double Lo, double Hi)>();
        foreach (var line in _lines)
        {
            var length = line.Length;
            var tangentX = (line.X2 - line.X1) / length;
            var tangentY = (line.Y2 - line.Y1) / length;
            // The cross product of the unit tangents must be within 0.01, so only lines parallel
            // within about half a degree are kept. Every point of such a line has the same offset
            // off.
            if (Math.Abs(tangentX * uy - tangentY * ux) > 0.01)
                continue;
            var off = (line.X1 - cx) * nx + (line.Y1 - cy) * ny;
            if (Math.Abs(off) > 2.5 * size)
                continue;
            var a = (line.X1 - cx) * ux + (line.Y1 - cy) * uy;
            var b = (line.X2 - cx) * ux + (line.Y2 - cy) * uy;
            candidates.Add((line, off, Math.Min(a, b), Math.Max(a, b)));
        }
        foreach (var (line, off, lo, hi) in candidates)
        {
            // Among lines running past the centre, the one with the smallest absolute offset wins.
            if (lo <= 0 && hi >= 0 && Math.Abs(off) < Math.Abs(offset))
            {
                lines = new List<PdfStroke> { line };
                offset = off;
                from = lo;
                to = hi;
            }
        }
        if (lines != null)
            return true;

        // A dimension line broken for its text: one part ends shortly before the
        // text, the other, at the same offset, starts shortly after it.
        var halfLength = text.Length / 2;
        var clear = halfLength + 3 * size;
        foreach (var line in candidates)
        {
            if (Math.Abs(line.Off) > 0.8 * size || line.Hi > -0.8 * halfLength || line.Hi < -clear)
                continue;
            foreach (var other in candidates)
            {
                if (Math.Abs(other.Off - line.Off) > 0.3 || other.Lo < 0.8 * halfLength || other.Lo > clear)
                    continue;
                // Among matching pairs, the left part with the smallest offset is kept. The range
                // runs from its start to the right part's end.
                if (Math.Abs(line.Off) >= Math.Abs(offset))
                    continue;
                lines = new List<PdfStroke> { line.Line, other.Line };
                offset = line.Off;
                from = line.Lo;
                to = other.Hi;
            }
        }
        return lines != null;
    }

    /// <summary>
    /// The marks on the dimension being measured.
    /// </summary>
    /// <param name="dimensionLines">
    /// The dimension line itself, which is never a mark of its own.
    /// </param>
    /// <param name="ox">
    /// Point on the dimension line where its distance along it is zero.
    /// </param>
    /// <param name="oy">
    /// Point on the dimension line where its distance along it is zero.
    /// </param>
    /// <param name="ux">
    /// The dimension line's tangent.
    /// </param>
    /// <param name="uy">
    /// The dimension line's tangent.
    /// </param>
    private List<Mark> Marks(List<PdfStroke> dimensionLines, double ox, double oy, double ux, double uy,
        double size, double lineFrom, double lineTo)
    {
        var nx = -uy;
        var ny = ux;
        var lateralMax = 1.5 * size;
        // Marks are sought along the dimension line and up to one and a half text
        // heights beyond either of its ends.
        var along = new List<Mark>();
        var arms = new List<(double At, PdfStroke Line, int Side)>();   // arrowhead sides
        var halves = new List<(double At, PdfStroke Line, int Side)>(); // tick halves

        foreach (var line in _lines)
        {
            if (dimensionLines.Contains(line))
                continue;
            var length = line.Length;
            var tangentX = (line.X2 - line.X1) / length;
            var tangentY = (line.Y2 - line.Y1) / length;
            var alignment = Math.Abs(tangentX * ux + tangentY * uy);
            var o1 = (line.X1 - ox) * nx + (line.Y1 - oy) * ny;
            var o2 = (line.X2 - ox) * nx + (line.Y2 - oy) * ny;
            var t1 = (line.X1 - ox) * ux + (line.Y1 - oy) * uy;
            var t2 = (line.X2 - ox) * ux + (line.Y2 - oy) * uy;
            var middle = (t1 + t2) / 2;
            var lateral = (o1 + o2) / 2;
            if (middle < lineFrom - lateralMax || middle > lineTo + lateralMax)
                continue;

            if (alignment <= 0.02)
            {
                // A perpendicular line counts as an extension line only when it crosses, or comes
                // within 0.5 of, the dimension line inside the line's extent.
                if (Math.Min(o1, o2) <= 0.5 && Math.Max(o1, o2) >= -0.5
                    && middle >= lineFrom - 0.5 && middle <= lineTo + 0.5)
                    along.Add(new Mark { At = middle, Witnesses = { line } }); // an extension line
            }
            else if (length <= 2.5 * size && alignment >= 0.5 && alignment <= 0.87 && Math.Abs(lateral) <= 0.3 + 0.1 * length)
            {
                along.Add(new Mark { At = middle, Kind = PdfMark.Diagonal, Strokes = { line } });
            }
            else if (length <= 1.5 * size && alignment >= 0.5 && alignment < 0.8)
            {
                // Half of a tick: a short slanted stroke with one end on the
                // dimension line and the other off it.
                if (Math.Abs(o1) <= OnPoint && Math.Abs(o2) > OnPoint)
                    halves.Add((t1, line, Math.Sign(o2)));
                else if (Math.Abs(o2) <= OnPoint && Math.Abs(o1) > OnPoint)
                    halves.Add((t2, line, Math.Sign(o1)));
            }
            else if (length <= 2.0 * size && alignment >= 0.8 && alignment <= 0.985)
            {
                // One side of an open arrowhead: a short stroke nearly along the
                // dimension line with its tip on the line.
                if (Math.Abs(o1) <= OnPoint && Math.Abs(o2) > OnPoint)
                    arms.Add((t1, line, Math.Sign(o2)));
                else if (Math.Abs(o2) <= OnPoint && Math.Abs(o1) > OnPoint)
                    arms.Add((t2, line, Math.Sign(o1)));
            }
        }

        // Sides and halves meeting at one point, from both sides of the line, make
        // one mark.
        foreach (var cluster in PdfLineJoiner.Clusters(arms, a => a.At, OnPoint))
        {
            if (!cluster.Any(a => a.Side > 0) || !cluster.Any(a => a.Side < 0))
                continue;
            var mark = new Mark { At = cluster.Average(a => a.At), Kind = PdfMark.OpenArrow };
            mark.Strokes.AddRange(cluster.Select(a => a.Line));
            along.Add(mark);
        }
        foreach (var cluster in PdfLineJoiner.Clusters(halves, h => h.At, OnPoint))
        {
            if (!cluster.Any(h => h.Side > 0) || !cluster.Any(h => h.Side < 0))
                continue;
            var mark = new Mark { At = cluster.Average(h => h.At), Kind = PdfMark.Diagonal };
            mark.Strokes.AddRange(cluster.Select(h => h.Line));
            along.Add(mark);
        }

        // Symbols larger than three text heights are never marks.
        foreach (var shape in _shapes)
        {
            if (shape.Size > 3 * size)
                continue;
            if (shape.Kind == PdfMark.Dot)
            {
                var tAlong = (shape.X - ox) * ux + (shape.Y - oy) * uy;
                // A dot counts when its centre lies within its radius plus 0.3 of the line.
                if (Math.Abs((shape.X - ox) * nx + (shape.Y - oy) * ny) > 0.3 + shape.Size / 2
                    || tAlong < lineFrom - lateralMax || tAlong > lineTo + lateralMax)
                    continue;
                var mark = new Mark { At = tAlong, Kind = PdfMark.Dot };
                mark.Fills.AddRange(shape.Fills);
                along.Add(mark);
            }
            else if (shape.Kind == PdfMark.Arrow)
            {
                var tAlong = (shape.TipX - ox) * ux + (shape.TipY - oy) * uy;
                var lateral = (shape.TipX - ox) * nx + (shape.TipY - oy) * ny;
                var dx = shape.TipX - shape.X;
                var dy = shape.TipY - shape.Y;
                var tipDistance = Math.Sqrt(dx * dx + dy * dy);
                // An arrowhead counts when its tip is within 0.4 of the line and its centre-to-tip
                // direction is within about 25° of the line, pointing either way.
                if (Math.Abs(lateral) > 0.4 || tAlong < lineFrom - lateralMax || tAlong > lineTo + lateralMax
                    || tipDistance < 1e-6 || Math.Abs(dx * ux + dy * uy) < 0.9 * tipDistance)
                    continue;
                var mark = new Mark { At = tAlong, Kind = PdfMark.Arrow };
                mark.Fills.AddRange(shape.Fills);
                along.Add(mark);
            }
        }

        var result = new List<Mark>();
        // Marks within half a point of each other along the line are one mark; its
        // kind is the most telling of theirs and its position that of the marks
        // that have a kind.
        foreach (var cluster in PdfLineJoiner.Clusters(along, m => m.At, 0.5))
        {
            var joined = new Mark
            {
                At = cluster.Where(m => m.Kind != PdfMark.None).Select(m => m.At).DefaultIfEmpty(cluster.Average(m => m.At)).Average(),
                Kind = cluster.Select(m => m.Kind).Where(kind => kind != PdfMark.None)
                    .OrderBy(Priority).DefaultIfEmpty(PdfMark.None).First()
            };
            foreach (var mark in cluster)
            {
                joined.Witnesses.AddRange(mark.Witnesses);
                joined.Strokes.AddRange(mark.Strokes);
                joined.Fills.AddRange(mark.Fills);
            }
            result.Add(joined);
        }
        return result;
    }

    /// <summary>
    /// Lower values win when marks are joined: Dot, then Arrow, then OpenArrow, then any other kind
    /// such as Diagonal.
    /// </summary>
    private static int Priority(PdfMark kind)
    {
        switch (kind)
        {
            case PdfMark.Dot: return 0;
            case PdfMark.OpenArrow: return 2;
            case PdfMark.Arrow: return 1;
            default: return 3;
        }
    }

    /// <summary>
    /// The far end of the mark's extension line, when that line ends clear of
    /// other lines; otherwise a point up to one and a half text heights off the
    /// dimension line, towards the extension line.
    /// </summary>
    private (double X, double Y) Anchor(Mark mark, double ox, double oy, double ux, double uy, double size,
        List<PdfStroke> taken)
    {
        var nx = -uy;
        var ny = ux;
        var tipX = ox + ux * mark.At;
        var tipY = oy + uy * mark.At;
        var witness = mark.Witnesses.OrderByDescending(line => line.Length).FirstOrDefault();
        // A mark with no extension line anchors at its own position on the dimension line.
        if (witness == null)
            return (tipX, tipY);
        var side1 = (witness.X1 - ox) * nx + (witness.Y1 - oy) * ny;
        var side2 = (witness.X2 - ox) * nx + (witness.Y2 - oy) * ny;
        var firstEnd = Math.Abs(side1) >= Math.Abs(side2);
        var off = firstEnd ? side1 : side2;
        var via = firstEnd ? side2 : side1;
        var over = Math.Sign(via) != Math.Sign(off) ? Math.Abs(via) : 0;
        var terminusX = firstEnd ? witness.X1 : witness.X2;
        var terminusY = firstEnd ? witness.Y1 : witness.Y2;
        var farX = firstEnd ? witness.X2 : witness.X1;
        var farY = firstEnd ? witness.Y2 : witness.Y1;
        // Neither end of the extension line may meet another line: one that does
        // is part of other line work.
        if (over <= 3 * size && Math.Abs(off) <= 40 * size
            && !EndsNear(terminusX, terminusY, OnPoint).Any(end => !ReferenceEquals(end.Line, witness))
            && !EndsNear(farX, farY, OnPoint).Any(end => !ReferenceEquals(end.Line, witness)))
        {
            taken.Add(witness);
            return (terminusX, terminusY);
        }
        var reach = Math.Sign(off) * Math.Min(Math.Abs(off), 1.5 * size);
        return (tipX + nx * reach, tipY + ny * reach);
    }

    /// <summary>
    /// The lengths a piece of text could say, in inches. Architectural ('5'-6"') and
    /// metric ('2400', '90 mm') both appear; only a string that is wholly measurement
    /// is accepted, since 'STRUCTURAL COLUMN', 'C4' or 'ISSUED FOR CONSTRUCTION' say
    /// nothing about scale.
    /// </summary>
    internal static List<double> Lengths(string text)
    {
        var lengths = new List<double>();
        // Prime marks and curly quotes become straight ones, and two single quotes become an inch
        // mark, so the patterns below see one spelling.
        var s = text.Trim().Replace('′', '\'').Replace('″', '"')
            .Replace('’', '\'').Replace('”', '"').Replace("''", "\"");
        // Only short strings can be a dimension.
        if (s.Length == 0 || s.Length > 24)
            return lengths;

        // Architectural: feet and inches, each part optional but not both absent.
        var imperial = Regex.Match(s, @"^(?:(\d+)\s*'\s*-?\s*)?(?:(\d+(?:\.\d+)?)?\s*(?:(\d+)\s*/\s*(\d+))?\s*"")?$");
        if (imperial.Success && (s.Contains('\'') || s.Contains('"')) &&
            (imperial.Groups[1].Success || imperial.Groups[2].Success || imperial.Groups[3].Success))
        {
            var inches = 0.0;
            if (imperial.Groups[1].Success)
                inches += 12 * double.Parse(imperial.Groups[1].Value, CultureInfo.InvariantCulture);
            if (imperial.Groups[2].Success)
                inches += double.Parse(imperial.Groups[2].Value, CultureInfo.InvariantCulture);
            if (imperial.Groups[3].Success)
            {
                var denominator = double.Parse(imperial.Groups[4].Value, CultureInfo.InvariantCulture);
                // A zero denominator makes the text no length at all.
                if (denominator == 0)
                    return lengths;
                inches += double.Parse(imperial.Groups[3].Value, CultureInfo.InvariantCulture) / denominator;
            }
            // A total of zero, such as 0'-0", gives no length.
            if (inches > 0)
                lengths.Add(inches);
            return lengths;
        }

        // Accepts a comma or a point as the decimal mark, and mm, cm or m in any case.
        var metric = Regex.Match(s, @"^(\d+(?:[.,]\d+)?)\s*(mm|cm|m)?$", RegexOptions.IgnoreCase);
        if (!metric.Success)
            return lengths;
        var value = double.Parse(metric.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        if (value <= 0)
            return lengths;
        switch (metric.Groups[2].Value.ToLowerInvariant())
        {
            // For example, 90 mm gives 90 / 25.4 ≈ 3.54 inches.
            case "mm": lengths.Add(value / 25.4); break;
            case "cm": lengths.Add(value / 2.54); break;
            case "m": lengths.Add(value * 1000 / 25.4); break;
            default:
                // Written without a unit, the scale is unknown: offer both readings.
                lengths.Add(value / 25.4);
                lengths.Add(value * 1000 / 25.4);
                break;
        }
        return lengths;
    }

    #endregion

    #region Leaders

    /// <summary>
    /// Texts already claimed as dimensions get no leaders.
    /// </summary>
    private void FindLeaders()
    {
        foreach (var text in _page.Texts)
        {
            if (_usedTexts.Contains(text))
                continue;
            // A text may carry several leaders; each pass takes one, up to four.
            for (var leaders = 0; leaders < 4; leaders++)
                if (!Leader(text)) break;
        }
    }

    /// <summary>
    /// Returns true when one leader was found and added to the text, with its ink claimed. Returns
    /// false when nothing fits, which also ends the search for more leaders on that text.
    /// </summary>
    private bool Leader(PdfTextLine text)
    {
        var size = text.Size;
        var cos = Math.Cos(text.Rotation);
        var sin = Math.Sin(text.Rotation);
        var nx = -sin;
        var ny = cos;

        // The leader starts at a line end close to the left or right end of the
        // text's baseline, and runs away from the text.
        var best = (Line: (PdfStroke)null, AtStart: false, RightEnd: false, Reach: double.MaxValue);
        foreach (var rightEnd in new[] { false, true })
        {
            var gripX = text.X + (rightEnd ? cos * text.Length : 0);
            var gripY = text.Y + (rightEnd ? sin * text.Length : 0);
            foreach (var (line, atStart) in EndsNear(gripX, gripY, 1.8 * size))
            {
                if (_usedStrokes.Contains(line))
                    continue;
                var px = atStart ? line.X1 : line.X2;
                var py = atStart ? line.Y1 : line.Y2;
                var qx = atStart ? line.X2 : line.X1;
                var qy = atStart ? line.Y2 : line.Y1;
                // How far the line end lies outward from the grip along the text: beyond the right
                // end, or before the left. For example, with size 2.5, an end 2 units left of the
                // left grip and 1 unit off the baseline gives reach 2 ≤ 4 and beside 1 ≤ 2.25.
                var reach = ((px - gripX) * cos + (py - gripY) * sin) * (rightEnd ? 1 : -1);
                var beside = Math.Abs((px - gripX) * nx + (py - gripY) * ny);
                if (reach < -0.3 * size || reach > 1.6 * size || beside > 0.9 * size)
                    continue;
                var reached = Math.Sqrt((px - gripX) * (px - gripX) + (py - gripY) * (py - gripY));
                // The far end must be at least half a text height farther from the grip than the
                // near end, so the line leads away from the text.
                if (Math.Sqrt((qx - gripX) * (qx - gripX) + (qy - gripY) * (qy - gripY)) < reached + 0.5 * size)
                    continue;
                // A line whose near end meets another line is part of other line
                // work, not the start of a leader.
                if (EndsNear(px, py, OnPoint).Any(end => !ReferenceEquals(end.Line, line)))
                    continue;
                // The nearest qualifying end over both text ends is kept, and it decides
                // FromRight.
                if (reached < best.Reach)
                    best = (line, atStart, rightEnd, reached);
            }
        }
        if (best.Line == null)
            return false;

        var chain = new List<PdfStroke> { best.Line };
        // anchor is the end at the text, next the far end where a mark is sought.
        var anchorX = best.AtStart ? best.Line.X1 : best.Line.X2;
        var anchorY = best.AtStart ? best.Line.Y1 : best.Line.Y2;
        var nextX = best.AtStart ? best.Line.X2 : best.Line.X1;
        var nextY = best.AtStart ? best.Line.Y2 : best.Line.Y1;
        // The chain is followed at most three strokes out from the text.
        var elbowX = anchorX;
        // The elbow stays at the start of the chain unless a second stroke joins, and then it
        // moves to the first joint only.
        var elbowY = anchorY;
        for (var step = 0; step < 3; step++)
        {
            var dx = nextX - anchorX;
            var dy = nextY - anchorY;
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-9)
                return false;

            // The mark is sought at the far end, facing along the last stroke's direction of
            // travel.
            var mark = MarkAt(nextX, nextY, dx / length, dy / length, size, chain, out var tipX, out var tipY,
                out var markStrokes, out var markFills);
            if (mark != PdfMark.None)
            {
                // A chain shorter than one text height is too short to be a leader, and an open
                // arrowhead's box, recorded by MarkAt, is taken back with it.
                if (chain.Sum(line => line.Length) < size)
                {
                    if (mark == PdfMark.OpenArrow)
                        _openArrowEnds.RemoveAt(_openArrowEnds.Count - 1);
                    return false;
                }
                text.Leaders.Add(new PdfLeader
                {
                    EndX = tipX,
                    EndY = tipY,
                    ElbowX = elbowX,
                    ElbowY = elbowY,
                    FromRight = best.RightEnd,
                    Mark = mark
                });
                // Chain, mark strokes and fills are claimed together, so later passes and
                // TakeOutlines see them as used.
                _usedStrokes.UnionWith(chain);
                _usedStrokes.UnionWith(markStrokes);
                _usedFills.UnionWith(markFills);
                return true;
            }

            // No mark here: the chain continues only if exactly one free line
            // joins it, then the mark is sought at that line's far end.
            var outward = EndsNear(nextX, nextY, OnPoint)
                .Where(end => !chain.Contains(end.Line) && !_usedStrokes.Contains(end.Line)).ToList();
            if (outward.Count != 1)
                return false;
            // Only the first joint is recorded as the elbow.
            if (chain.Count == 1) { elbowX = nextX; elbowY = nextY; }
            var shoulder = outward[0].Line;
            chain.Add(shoulder);
            anchorX = nextX;
            anchorY = nextY;
            nextX = outward[0].AtStart ? shoulder.X2 : shoulder.X1;
            nextY = outward[0].AtStart ? shoulder.Y2 : shoulder.Y1;
        }
        // With no mark after the permitted steps, the text gets no leader from this pass.
        return false;
    }

    /// <summary>
    /// Looks for a mark at the chain's end in a fixed order: a free filled symbol, then an open
    /// arrowhead of two arms, then a tick. It returns the kind, moves the end point onto a dot's
    /// centre or an arrow's tip, and hands back the ink to claim.
    /// </summary>
    private PdfMark MarkAt(
        double px,
        double py,
        double dx,
        double dy,
        double size,
        List<PdfStroke> chain,
        out double endX,
        out double endY,
        out List<PdfStroke> strokes,
        out List<PdfFill> fills)
    {
        endX = px;
        endY = py;
        strokes = new List<PdfStroke>();
        fills = new List<PdfFill>();

        foreach (var shape in _shapes)
        {
            // Symbols already claimed by a dimension or an earlier leader are skipped, as are any
            // larger than three text heights.
            if (shape.Fills.Any(_usedFills.Contains) || shape.Size > 3 * size)
                continue;
            if (shape.Kind == PdfMark.Dot)
            {
                // A dot counts when its centre is within its radius, or 0.6 if larger, of the
                // chain end.
                if (Math.Sqrt((shape.X - px) * (shape.X - px) + (shape.Y - py) * (shape.Y - py)) > Math.Max(0.6, shape.Size / 2))
                    continue;
                endX = shape.X;
                endY = shape.Y;
            }
            else
            {
                var tx = shape.TipX - shape.X;
                var ty = shape.TipY - shape.Y;
                var alongShape = Math.Sqrt(tx * tx + ty * ty);
                var reach = Math.Sqrt((shape.TipX - px) * (shape.TipX - px) + (shape.TipY - py) * (shape.TipY - py));
                // An arrowhead counts when its tip is within its size plus 0.3 of the end and it
                // points onward, within about 37° of the direction of travel.
                if (alongShape < 1e-6 || reach > shape.Size + 0.3 || tx * dx + ty * dy < 0.8 * alongShape)
                    continue;
                endX = shape.TipX;
                endY = shape.TipY;
            }
            fills.AddRange(shape.Fills);
            return shape.Kind;
        }

        // The two arms of a hand-drawn arrowhead meet at the tip, the pair opening
        // back along the chain.
        var arms = new List<(PdfStroke Line, int Side)>();
        foreach (var (line, atStart) in EndsNear(px, py, OnPoint))
        {
            if (chain.Contains(line) || _usedStrokes.Contains(line) || line.Length > 2 * size)
                continue;
            var ex = (atStart ? line.X2 : line.X1) - px;
            var ey = (atStart ? line.Y2 : line.Y1) - py;
            var along = line.Length;
            // The cosine between the arm, running back from the tip, and the chain's reversed
            // direction. Between 0.7 and 0.99 means about 8° to 45° off the chain. Side tells
            // which side of the chain the arm lies on.
            var cos = -(ex * dx + ey * dy) / along;
            if (cos < 0.7 || cos > 0.99)
                continue;
            arms.Add((line, Math.Sign(ex * -dy + ey * dx)));
        }
        if (arms.Any(arm => arm.Side > 0) && arms.Any(arm => arm.Side < 0))
        {
            strokes.AddRange(arms.Select(arm => arm.Line));
            // The reach is the longest arm plus 0.3, later used by TakeOutlines as half the side
            // of the box it claims.
            _openArrowEnds.Add((px, py, arms.Max(arm => arm.Line.Length) + 0.3));
            return PdfMark.OpenArrow;
        }

        // A short slanted stroke centred on the end of the chain is a tick.
        foreach (var line in _lines)
        {
            if (chain.Contains(line) || _usedStrokes.Contains(line) || line.Length > 2 * size)
                continue;
            var mx = (line.X1 + line.X2) / 2;
            var my = (line.Y1 + line.Y2) / 2;
            // 0.16 is 0.4 squared, so the tick's midpoint must lie within 0.4 of the chain end.
            if ((mx - px) * (mx - px) + (my - py) * (my - py) > 0.16)
                continue;
            var alongness = Math.Abs((line.X2 - line.X1) * dx + (line.Y2 - line.Y1) * dy) / line.Length;
            // The tick must be at 30° to 60° to the direction of travel, and the first such line
            // in _lines order is taken.
            if (alongness < 0.5 || alongness > 0.87)
                continue;
            strokes.Add(line);
            return PdfMark.Diagonal;
        }
        return PdfMark.None;
    }

    #endregion
}
