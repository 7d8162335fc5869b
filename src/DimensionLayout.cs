/*
 * Holds the auto-dimensioning rules as plain functions over doubles, with no Revit types.
 * Positions are in feet, and millimetre settings are converted with 304.8. The points found for a
 * string are merged by position and kind priority, cut into plain and EQ pieces, and thinned so
 * that no segment is too short. Other helpers decide which elements reach the outer walls, which
 * column face is exterior, where each string sits, what the EQ count text says and when a repeated
 * search stops. DimPoint carries an item of type T through these steps without reading it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace JalvoBex.Revit
{
    /// <summary>
    /// One point of a dimension string. RunKey ties together the points of
    /// one pattern run, so an EQ split can keep the run together.
    /// </summary>
    internal sealed class DimPoint<T>
    {
        /// <summary>
        /// SameRun compares RunKey with plain equality, so two pattern points that both have a null
        /// key count as the same run.
        /// </summary>
        public DimPoint(double position, string kind, T item, string runKey = null)
        {
            Position = position;
            Kind = kind;
            Item = item;
            RunKey = runKey;
        }
        public double Position { get; }
        public string Kind { get; }
        public T Item { get; }
        public string RunKey { get; }
        /// <summary>
        /// Only Patterns points can start or continue an EQ run.
        /// </summary>
        public bool IsPattern => Kind == DimKinds.Patterns;
    }
    /// <summary>
    /// A run of points within one string, either a plain string or the EQ
    /// part of one.
    /// </summary>
    internal sealed class DimPiece<T>
    {
        /// <summary>
        /// Pieces sets this only on a run of equally spaced pattern points.
        /// </summary>
        public bool Eq { get; set; }
        public List<DimPoint<T>> Points { get; } = new List<DimPoint<T>>();
    }
    /// <summary>A wall across a band: where it runs along the band and its inside and outside faces.</summary>
    internal struct BandWall
    {
        /// <summary>
        /// Orders both pairs, so callers may pass the ends and the faces either way round; Outside
        /// is always the larger face coordinate.
        /// </summary>
        public BandWall(double from, double to, double inside, double outside)
        {
            From = Math.Min(from, to);
            To = Math.Max(from, to);
            Inside = Math.Min(inside, outside);
            Outside = Math.Max(inside, outside);
        }
        public double From { get; }
        public double To { get; }
        public double Inside { get; }
        public double Outside { get; }
    }
    /// <summary>
    /// The rules behind auto dimensioning, pure so they can be tested without
    /// Revit.
    /// </summary>
    internal static class DimLayout
    {
        /// <summary>Coincident references are one point, about 0.8 mm.</summary>
        public const double MergeTolerance = 1.0 / 384;
        /// <summary>The shortest dimension segment kept, about 1.6 mm.</summary>
        public const double ShortestSegment = 1.0 / 192;
        /// <summary>
        /// Points that land together, or nearly so, are one point. Of a group
        /// the object that matters most is the one used, and of equal
        /// importance the one nearest the start of the string, so a line found
        /// three times is one point.
        /// </summary>
        public static List<DimPoint<T>> Merge<T>(IEnumerable<DimPoint<T>> points, double tolerance = MergeTolerance)
        {
            // Each point is compared with the last point added to the group, not the first. A
            // chain such as 0, 0.002 and 0.004 under the 0.0026 default therefore becomes one
            // point, although its ends are 0.004 apart.
            var merged = new List<DimPoint<T>>();
            var group = new List<DimPoint<T>>();
            foreach (var point in points.OrderBy(p => p.Position))
            {
                // A gap above the tolerance closes the group, and the group's best point is kept.
                if (group.Count > 0 && point.Position - group[group.Count - 1].Position > tolerance)
                {
                    merged.Add(Best(group));
                    group.Clear();
                }
                group.Add(point);
            }
            // Adds the last group; empty input gives an empty list.
            if (group.Count > 0) merged.Add(Best(group));
            return merged;
        }
        /// <summary>
        /// The lowest DimKinds.Priority wins, then the smallest position: a wall at 1.001 beats a
        /// pattern line at 1.000, and of two walls the one at 1.000 is kept.
        /// </summary>
        private static DimPoint<T> Best<T>(List<DimPoint<T>> group) =>
            group.OrderBy(p => DimKinds.Priority(p.Kind)).ThenBy(p => p.Position).First();
        /// <summary>
        /// Splits a sorted string into the plain string and its EQ pieces.
        /// Without EQ it is one plain string, overall only it is one piece
        /// of the first and last points, and with EQ each stretch of equally
        /// spaced pattern points of three or more is kept separate, so they are
        /// split apart while the rest stays one dimension.
        /// </summary>
        public static List<DimPiece<T>> Pieces<T>(IList<DimPoint<T>> sorted, bool overallOnly, bool eq,
            double tolerance = MergeTolerance)
        {
            // Fewer than two points cannot make a dimension, so nothing is returned.
            var pieces = new List<DimPiece<T>>();
            if (sorted.Count < 2) return pieces;
            if (overallOnly)
            {
                var overall = new DimPiece<T>();
                overall.Points.Add(sorted[0]);
                overall.Points.Add(sorted[sorted.Count - 1]);
                pieces.Add(overall);
                return pieces;
            }
            if (!eq)
            {
                var single = new DimPiece<T>();
                single.Points.AddRange(sorted);
                pieces.Add(single);
                return pieces;
            }
            // The plain piece being built; a new one replaces it each time an EQ run closes it.
            var plain = new DimPiece<T>();
            // Skips a point that is the very object just added. A run's last point starts the next
            // plain piece and the loop visits it again, and this check keeps it from appearing
            // twice.
            void Plain(DimPoint<T> point)
            {
                if (plain.Points.Count == 0 || !ReferenceEquals(plain.Points[plain.Points.Count - 1], point))
                    plain.Points.Add(point);
            }
            // The loop moves i by hand: to end after a run, otherwise by one.
            for (var i = 0; i < sorted.Count; )
            {
                var end = i;
                // Extends end while the point at i is a pattern point and the next point continues
                // its run; a non-pattern point at i leaves end equal to i.
                while (sorted[i].IsPattern && end + 1 < sorted.Count
                    && SameRun(sorted, i, end + 1, tolerance)) end++;
                // Three or more points (end - i at least 2) make an EQ run; a stretch of only two
                // pattern points stays in the plain string.
                if (end - i >= 2)
                {
                    // The points that came before belong in the plain
                    // dimension, the run is split apart.
                    Plain(sorted[i]);
                    // A plain piece holding only the run's first point, as when the string starts
                    // with the run, is dropped.
                    if (plain.Points.Count >= 2) pieces.Add(plain);
                    // Example: a wall at 0, pattern points of one run at 1, 2, 3 and 4, and a wall
                    // at 5 give three pieces: 0 to 1, EQ 1-2-3-4, and 4 to 5.
                    var run = new DimPiece<T> { Eq = true };
                    for (var j = i; j <= end; j++) run.Points.Add(sorted[j]);
                    pieces.Add(run);
                    plain = new DimPiece<T>();
                    plain.Points.Add(sorted[end]);
                    // Resuming at end rather than end + 1 lets the run's last point begin a
                    // following run.
                    i = end;
                    // When the run reaches the last point, the loop ends; the new plain piece then
                    // has one point and is not added.
                    if (end == sorted.Count - 1) break;
                    continue;
                }
                Plain(sorted[i]);
                i++;
            }
            // Adds the trailing plain piece only if it has two or more points.
            if (plain.Points.Count >= 2) pieces.Add(plain);
            return pieces;
        }
        /// <summary>
        /// Whether the next point continues a run of pattern points of the same
        /// run, spaced the same distance apart as the run's first two points.
        /// </summary>
        private static bool SameRun<T>(IList<DimPoint<T>> sorted, int start, int next, double tolerance)
        {
            var point = sorted[next];
            // A point of another kind or of another run ends the run.
            if (!point.IsPattern || point.RunKey != sorted[start].RunKey) return false;
            // Two points of a run set no spacing yet.
            if (next - start < 2) return true;
            // The run's first two points set the spacing, and each later gap must match it within
            // 4 × tolerance, 1/96 ft or about 3.2 mm by default. Example: with points at 0, 1, 2
            // and 3.05, the last gap of 1.05 is 0.05 off, so the run stops at 2.
            var spacing = sorted[start + 1].Position - sorted[start].Position;
            return Math.Abs(point.Position - sorted[next - 1].Position - spacing) <= 4 * tolerance;
        }
        /// <summary>
        /// Whether an element reaches the inside face of the walls at its
        /// position and at the reach either side of it: of each probe the wall
        /// reaching furthest out counts, and the element must reach the
        /// nearest inside face of those. An element that reaches no wall is
        /// always kept.
        /// </summary>
        /// <param name="reach">How far either side the neighbouring walls are
        ///   searched.</param>
        /// <param name="elementOutside">The outermost point of the element.</param>
        public static bool ReachesOuterWalls(IList<BandWall> walls, double position,
            double elementOutside, double reach, double tolerance = 1.0 / 20)
        {
            // Holds the smallest Inside among the walls chosen at the probes; it stays null if no
            // probe meets a wall.
            double? outermost = null;
            // Probes at the element's position and at the reach on each side of it.
            foreach (var x in new[] { position - reach, position, position + reach })
            {
                // Among walls whose extent covers the probe, widened by the tolerance, the one
                // with the largest Outside is chosen.
                BandWall? deepest = null;
                foreach (var w in walls)
                    if (x >= w.From - tolerance && x <= w.To + tolerance
                        && (deepest == null || w.Outside > deepest.Value.Outside))
                        deepest = w;
                if (deepest != null)
                    outermost = Math.Min(outermost ?? double.MaxValue, deepest.Value.Inside);
            }
            // Example with the default tolerance of 0.05 ft: if the chosen walls have inside faces
            // at 10 and 10.5, outermost is 10, so an element whose outside is at 9.96 is kept and
            // one at 9.9 is not.
            return outermost == null || elementOutside >= outermost.Value - tolerance;
        }
        /// <summary>
        /// The indices of the points kept so that no segment is shorter than
        /// the shortest: short segments are joined to the next, and a short
        /// remainder at the end is joined to the last kept segment.
        /// </summary>
        public static List<int> KeepLongSegments(IList<double> segments, double shortest = ShortestSegment)
        {
            // Index 0 is always kept, so the string starts at its first point.
            var kept = new List<int> { 0 };
            var length = 0.0;
            for (var i = 0; i < segments.Count; i++)
            {
                // Sums lengths from the last kept point until they reach the shortest.
                length += segments[i];
                if (length >= shortest)
                {
                    kept.Add(i + 1);
                    length = 0;
                }
            }
            // A short leftover moves the last kept index to the final point. Example with shortest
            // 0.005: segments 0.001, 0.01 and 0.002 keep 0 and 2, then the leftover replaces 2
            // with 3, giving 0 and 3. If no sum reaches the shortest, only index 0 is returned.
            if (length > 0 && kept.Count > 1) kept[kept.Count - 1] = segments.Count;
            return kept;
        }
        /// <summary>
        /// The side each column face stands for: the one furthest from the
        /// middle is the exterior, the rest are interior.
        /// </summary>
        public static List<string> ColumnSides(IList<double> positions, double middle)
        {
            // Every face starts as interior; empty input returns the empty list.
            var sides = positions.Select(_ => WallMeasure.Interior).ToList();
            if (positions.Count == 0) return sides;
            var furthest = 0;
            // The strict greater-than keeps the first of equally distant faces, so a tie goes to
            // the lower index.
            for (var i = 1; i < positions.Count; i++)
                if (Math.Abs(positions[i] - middle) > Math.Abs(positions[furthest] - middle)) furthest = i;
            sides[furthest] = WallMeasure.Exterior;
            return sides;
        }
        /// <summary>
        /// Where a string sits: beyond the outermost point by the first offset
        /// and the gaps before it, in paper millimetres scaled by the view.
        /// </summary>
        public static double StringPlace(double outermost, int index, double firstOffsetMm, double gapMm, int viewScale)
            => outermost + (firstOffsetMm + index * gapMm) / 304.8 * Math.Max(1, viewScale);
        /// <summary>
        /// The count text split at {n}. Without {n} the whole text follows the
        /// number after a space.
        /// </summary>
        public static (string Prefix, string Suffix) CountText(string template)
        {
            // Null is treated as an empty template.
            template = template ?? "";
            // Splits only at the first {n}, found ignoring case, so "{N}" also works; any later
            // {n} stays as literal text.
            var at = template.IndexOf("{n}", StringComparison.OrdinalIgnoreCase);
            // Examples: "{n} EQ SPACED TILES" gives "" and " EQ SPACED TILES"; "TILES" gives ""
            // and " TILES"; an empty template gives two empty strings.
            return at < 0 ? ("", template.Length == 0 ? "" : " " + template.Trim())
                : (template.Substring(0, at), template.Substring(at + 3));
        }
        /// <summary>
        /// Writes the count with invariant digits between the two parts, so 5 with the default
        /// template gives "5 EQ SPACED TILES".
        /// </summary>
        public static string CountTextFor(string template, int spaces)
        {
            var (prefix, suffix) = CountText(template);
            return prefix + spaces.ToString(CultureInfo.InvariantCulture) + suffix;
        }
        /// <summary>
        /// Distinct points within a range, ordered: a point within the
        /// tolerance of the last one kept is dropped.
        /// </summary>
        public static List<(double Position, T Item)> DistinctWithin<T>(IEnumerable<(double Position, T Item)> found,
            double min, double max, double tolerance = MergeTolerance)
        {
            // Points outside min to max, widened by the tolerance, are ignored before sorting.
            var kept = new List<(double Position, T Item)>();
            foreach (var f in found.Where(f => f.Position >= min - tolerance && f.Position <= max + tolerance)
                                   .OrderBy(f => f.Position))
                if (kept.Count == 0 || f.Position - kept[kept.Count - 1].Position > tolerance) kept.Add(f);
            return kept;
        }
        /// <summary>
        /// Whether to search on: not past the limit, not once the expected
        /// count is found, not after an empty batch once something was found,
        /// and not past the empty limit while nothing has been found.
        /// </summary>
        public static bool KeepSearching(int found, int foundInLastBatch, int expected, int nextIndex, int limit, int emptyLimit)
        {
            // The checks run in this order. Example: found 3 after a batch that found nothing
            // stops the search; found 0 with nextIndex 51 and an emptyLimit of 50 also stops it.
            if (nextIndex > limit) return false;
            // An expected count of zero or less sets no target, so only the other checks can stop
            // the search.
            if (expected > 0 && found >= expected) return false;
            // Once something has been found, a batch that adds nothing ends the search.
            if (found > 0 && foundInLastBatch == 0) return false;
            if (found == 0 && nextIndex > emptyLimit) return false;
            return true;
        }
    }
}
