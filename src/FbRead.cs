/*
 * Turns sketched pieces (straight lines, arcs given by a midpoint, and whole circles) into closed
 * loops, nested shapes or one open path, and supplies helpers that classify normals into views and
 * flatten 3D points onto them. Loops and Path both chain pieces by matching ends within Tolerance
 * and reverse a piece whose far end is the one that meets; Snap then makes the shared ends
 * identical. Shapes takes the area-sorted output of Loops and stacks each hole under the outline
 * that contains it. Coordinates go through Round when a piece becomes a stored segment. The rest
 * names reference planes against templates, builds slugs and unique names, and writes a draft as
 * indented JSON.
 */
namespace JalvoBex.Revit;

using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// One straight hop: the travel of an edge, or the chord of an arc. The
/// network is walked hop by hop, so the geometric check runs on the same
/// points the air strokes follow. A circle rides along whole, radius
/// exact.
/// </summary>
internal sealed class FbReadPiece
{
    /// <summary>
    /// A and B are the ends in walking order. A non-null Mid is a point on the arc between them; a
    /// null Mid means a straight line. Center and Radius are filled only for circles, which leave A
    /// and B at their defaults.
    /// </summary>
    public FbPoint A, B;
    public FbPoint? Mid;
    public FbPoint Center;
    public double Radius;
    public bool IsCircle;

    public static FbReadPiece Line(FbPoint a, FbPoint b) => new()
    {
        A = a,
        B = b,
    };

    public static FbReadPiece Arc(FbPoint a, FbPoint mid, FbPoint b) => new()
    {
        A = a,
        B = b,
        Mid = mid,
    };

    public static FbReadPiece Circle(FbPoint center, double radius) => new()
    {
        Center = center,
        Radius = radius,
        IsCircle = true,
    };

    /// <summary>
    /// Swaps the ends and keeps the same midpoint, which lies on the arc whichever way it is
    /// walked. Circle fields are not carried over; the chaining code here only ever reverses
    /// non-circle pieces.
    /// </summary>
    public FbReadPiece Reversed() => new()
    {
        A = B,
        B = A,
        Mid = Mid,
    };

    /// <summary>The stored segment, rounded the way a saved drawing stores them.</summary>
    public FbSegment Segment()
    {
        // Tests circle first, then treats a null Mid as a line. Every coordinate passes through
        // Round, so a chord end at 1.004 is stored as 1.0.
        if (IsCircle)
            return FbSegment.Circle(FbRead.Round(Center.U), FbRead.Round(Center.V), FbRead.Round(Radius));
        if (Mid == null)
            return FbSegment.Line(FbRead.Round(A.U), FbRead.Round(A.V), FbRead.Round(B.U), FbRead.Round(B.V));
        return FbSegment.Arc(FbRead.Round(A.U), FbRead.Round(A.V), FbRead.Round(Mid.Value.U), FbRead.Round(Mid.Value.V), FbRead.Round(B.U), FbRead.Round(B.V));
    }
}

/// <summary>
/// The read from Revit, its naming, and assembling the file.
/// Describing the field and capturing the sketches stay in the pane; what
/// is here does not reference WPF, so the harness runs it too.
/// </summary>
internal static class FbRead
{
    /// <summary>
    /// Points that agree closer than this are the same point. The
    /// chains snap their own ends together, but an arc's chord and a line a
    /// few thousandths past the span are read off different paths, so they
    /// land a tolerance apart instead of exactly on each other.
    /// </summary>
    public const double Tolerance = 0.05;

    /// <summary>Components at or above this are far enough round to tell a face square on.</summary>
    private const double Square = 0.9999;

    /// <summary>
    /// The stored value of one coordinate: two decimal places, which the
    /// saved file shows and is the precision modelling works to. The same
    /// snap the generator's own strokes already come through, so the test
    /// against them is unchanged. Not <see cref="Tolerance"/>: the merge
    /// tolerance is a merge threshold between two points that agree.
    /// </summary>
    public static double Round(double v)
    {
        // Math.Round uses banker's rounding by default, so the exact midpoint 0.125 becomes 0.12.
        double x = Math.Round(v, 2);
        // A small negative value such as -0.004 rounds to negative zero; returning a literal 0
        // keeps it from being written as -0.
        return x == 0 ? 0 : x;
    }

    /// <summary>The view a normal looks down, or null when it is not axis-aligned.</summary>
    public static string ViewOf(double nx, double ny, double nz)
    {
        // Only a normal within the Square threshold of an axis counts, and sign is ignored. z is
        // tested first, so (0, 0, -1) gives top and (0.7, 0.7, 0) gives null.
        if (Math.Abs(nz) >= Square)
            return "top";
        if (Math.Abs(ny) >= Square)
            return "front";
        if (Math.Abs(nx) >= Square)
            return "side";
        return null;
    }

    /// <summary>The view whose plane a normal stands on, or null off-axis.</summary>
    public static string StandsOn(double nx, double ny, double nz)
    {
        // A near-zero component means the plane is seen edge-on from that view. The z test runs
        // first, so (1, 0, 0), with both y and z zero, gives top. (0.6, 0.8, 0) also gives top,
        // while (0.6, 0.5, 0.62) gives null.
        if (Math.Abs(nz) < 1e-6)
            return "top";
        if (Math.Abs(ny) < 1e-6)
            return "front";
        if (Math.Abs(nx) < 1e-6)
            return "side";
        return null;
    }

    /// <summary>The heading of a vector in the view plane, in [0, 360).</summary>
    public static double Degrees(double du, double dv)
    {
        // Atan2 returns (-180, 180], and negatives are lifted by 360, so (0, -1) gives 270. A
        // value just under 360 that would show as 360.00 at two places is returned as 0, which
        // keeps the range half-open.
        double a = Math.Atan2(dv, du) * 180.0 / Math.PI;
        if (a < 0)
            a += 360;
        return Math.Round(a, 2) >= 360 ? 0 : a;
    }

    /// <summary>Which axis a normal lies along, named for the app's coordinates.</summary>
    public static string AxisOf(double nx, double ny, double nz)
    {
        // Uses the same threshold as ViewOf but tests x first; sign is ignored.
        if (Math.Abs(nx) >= Square)
            return "x";
        if (Math.Abs(ny) >= Square)
            return "y";
        if (Math.Abs(nz) >= Square)
            return "z";
        return null;
    }

    /// <summary>Which side a normal faces, for a face that lies in no view.</summary>
    public static string SideOf(double nx, double ny, double nz)
    {
        // Positive x is right and negative x left, positive y back and negative y front, positive
        // z top and negative z bottom; an oblique normal gives null.
        if (nx >= Square)
            return "right";
        if (nx <= -Square)
            return "left";
        if (ny >= Square)
            return "back";
        if (ny <= -Square)
            return "front";
        if (nz >= Square)
            return "top";
        if (nz <= -Square)
            return "bottom";
        return null;
    }

    /// <summary>
    /// A 3D point viewed from <paramref name="view"/>, with the distance
    /// behind the plane it is viewed from.
    /// </summary>
    public static FbPoint Flatten(string view, double x, double y, double z, out double depth)
    {
        // Any view other than front or side, including null, falls through to top. Example: (1, 2,
        // 3) seen from front gives (1, 3) with depth 2.
        switch (view)
        {
            case "front":
                depth = y;
                return new FbPoint(x, z);
            case "side":
                depth = x;
                return new FbPoint(y, z);
            default:
                depth = z;
                return new FbPoint(x, y);
        }
    }

    /// <summary>The axis a view looks along (0 = X, 1 = Y, 2 = Z).</summary>
    public static int DepthAxis(string view) => view == "front" ? 1 : view == "side" ? 0 : 2;

    /// <summary>
    /// Chains the pieces whose ends meet into closed loops, outermost
    /// first. A circle is a loop on its own. What is left unmatched is the
    /// leftover count.
    /// </summary>
    public static List<List<FbReadPiece>> Loops(IEnumerable<FbReadPiece> pieces, out int leftOver)
    {
        // Circles become one-piece loops at once; everything else goes into open for chaining.
        var loops = new List<List<FbReadPiece>>();
        var open = new List<FbReadPiece>();
        foreach (var p in pieces)
        {
            if (p.IsCircle)
                loops.Add([p]);
            else
                open.Add(p);
        }
        leftOver = 0;
        while (open.Count > 0)
        {
            // Each chain starts from whatever piece is first in open and grows from its B end
            // until it meets its own A. A piece that meets at its B end is reversed before it is
            // appended. FindIndex takes the first match, so where three pieces meet, the
            // earliest-listed one is followed.
            var chain = new List<FbReadPiece> { open[0] };
            open.RemoveAt(0);
            while (chain[0].A.DistanceTo(chain[^1].B) > Tolerance)
            {
                var end = chain[^1].B;
                int k = open.FindIndex(p => p.A.DistanceTo(end) <= Tolerance || p.B.DistanceTo(end) <= Tolerance);
                if (k < 0)
                    break;
                var p = open[k];
                open.RemoveAt(k);
                chain.Add(p.A.DistanceTo(end) <= Tolerance ? p : p.Reversed());
            }
            // A chain that closed within Tolerance is snapped. A chain that ran out of matches
            // adds all its pieces to leftOver, so three lines forming an open U add 3.
            if (chain[0].A.DistanceTo(chain[^1].B) <= Tolerance)
                loops.Add(Snap(chain, true));
            else
                leftOver += chain.Count;
        }
        // Sorts largest area first, with circles measured through their 24-point outline; Shapes
        // depends on this order so that a container comes before what it holds.
        return loops.OrderByDescending(Area).ToList();
    }

    /// <summary>
    /// Chains the pieces into one open path from the piece nearest
    /// <paramref name="start"/> along, oriented to run from its end to the
    /// piece nearest the back. Null when no rule fits.
    /// </summary>
    public static List<FbReadPiece> Path(IEnumerable<FbReadPiece> pieces, FbPoint? start = null)
    {
        // A circle among the pieces makes the counts differ, so no path is built when one is
        // present; an empty input also gives null.
        var open = pieces.Where(p => !p.IsCircle).ToList();
        if (open.Count == 0 || open.Count != pieces.Count())
            return null;
        bool Touches(FbPoint q, FbReadPiece self) =>
            open.Any(o => !ReferenceEquals(o, self) && (o.A.DistanceTo(q) <= Tolerance || o.B.DistanceTo(q) <= Tolerance));
        // A free end is one that no other piece touches within Tolerance. A simple path has
        // exactly two; a closed ring has none and a Y-shaped branch has three, and both give null.
        var ends = new List<(FbReadPiece Piece, bool Head)>();
        foreach (var p in open)
        {
            if (!Touches(p.A, p))
                ends.Add((p, true));
            if (!Touches(p.B, p))
                ends.Add((p, false));
        }
        if (ends.Count != 2)
            return null;
        // With a start point, the free end nearest to it is taken; otherwise the first one found
        // is used. The first piece is reversed when its free end is B, so the chain always walks
        // away from the free end.
        var first = start != null ? ends.OrderBy(e => (e.Head ? e.Piece.A : e.Piece.B).DistanceTo(start.Value)).First() : ends[0];
        var chain = new List<FbReadPiece> { first.Head ? first.Piece : first.Piece.Reversed() };
        open.Remove(first.Piece);
        while (open.Count > 0)
        {
            var end = chain[^1].B;
            int k = open.FindIndex(p => p.A.DistanceTo(end) <= Tolerance || p.B.DistanceTo(end) <= Tolerance);
            // Running out of matches before every piece is used means some piece cannot be
            // reached, for example a separate ring beside the path, and the whole path is refused.
            if (k < 0)
                return null;
            var p = open[k];
            open.RemoveAt(k);
            chain.Add(p.A.DistanceTo(end) <= Tolerance ? p : p.Reversed());
        }
        return Snap(chain, false);
    }

    /// <summary>
    /// Puts each link's near end on the end before it, so strokes sharing a
    /// node share the point exactly rather than to a tolerance.
    /// </summary>
    private static List<FbReadPiece> Snap(List<FbReadPiece> chain, bool closed)
    {
        // Edits the A and B fields in place, so pieces appended unreversed are the caller's own
        // objects and change with it. Closing copies the first A onto the last B, so a 0.03 gap
        // between them becomes zero.
        for (int i = 1; i < chain.Count; i++)
            chain[i].A = chain[i - 1].B;
        if (closed && chain.Count > 1)
            chain[^1].B = chain[0].A;
        return chain;
    }

    /// <summary>
    /// The loops that cross a view stacked where the geometry stacks: a group's
    /// loops, whose outlines nest, and an extrusion's outer loop with holes in
    /// it. Both store outer loop first with each hole after the one it starts.
    /// </summary>
    public static List<List<List<FbReadPiece>>> Shapes(List<List<FbReadPiece>> loops)
    {
        // owners keeps only the outlines that began a shape, each paired with the list of loops
        // stacked on it.
        var owners = new List<(List<FbPoint> Outline, List<List<FbReadPiece>> Stack)>();
        var outlines = loops.Select(Outline).ToList();
        var shapes = new List<List<List<FbReadPiece>>>();
        for (int i = 0; i < loops.Count; i++)
        {
            // Each loop is tested, by the first point of its outline, against every earlier and
            // larger loop. Being inside an odd number of them makes it a hole, and the smallest
            // container takes it. Example: an outer square, a hole in it, and an island in the
            // hole. The hole lies inside one loop and joins the square's stack; the island lies
            // inside two and starts a shape of its own.
            var probe = outlines[i][0];
            var within = Enumerable.Range(0, i).Where(j => FbGeometry.Inside(probe, outlines[j])).ToList();
            if (within.Count % 2 == 1)
            {
                int container = within.OrderBy(j => Math.Abs(FbGeometry.Area(outlines[j]))).First();
                var stack = owners.FirstOrDefault(o => ReferenceEquals(o.Outline, outlines[container])).Stack;
                // When the smallest container is itself a stacked hole rather than the outline
                // that began a shape, no stack is found and the loop starts a new shape.
                if (stack != null)
                {
                    stack.Add(loops[i]);
                    continue;
                }
            }
            var fresh = new List<List<FbReadPiece>> { loops[i] };
            owners.Add((outlines[i], fresh));
            shapes.Add(fresh);
        }
        return shapes;
    }

    /// <summary>A loop's footprint: a circle's polygon, or each piece once.</summary>
    public static List<FbPoint> Outline(List<FbReadPiece> loop)
    {
        var pts = new List<FbPoint>();
        // A circle is sampled at 24 points, every 15 degrees, starting at angle zero.
        if (loop.Count == 1 && loop[0].IsCircle)
        {
            var p = loop[0];
            for (int k = 0; k < 24; k++)
                pts.Add(new FbPoint(
                    p.Center.U + (p.Radius * Math.Cos(k * Math.PI / 12)),
                    p.Center.V + (p.Radius * Math.Sin(k * Math.PI / 12))));
            return pts;
        }
        foreach (var p in loop)
        {
            // Each piece adds only its start; the next piece supplies the point where this one
            // ends, so each shared node appears once.
            if (p.Mid == null)
                pts.Add(p.A);
            else
            {
                // Samples an arc through its start, midpoint and end, then drops the last sample
                // because the next piece's start stands in for it.
                var arc = new FbCurve { Start = p.A, Mid = p.Mid, End = p.B }.Points(8);
                pts.AddRange(arc.Take(arc.Count - 1));
            }
        }
        return pts;
    }

    /// <summary>
    /// The absolute value makes the ordering in Loops independent of winding direction.
    /// </summary>
    private static double Area(List<FbReadPiece> loop) => Math.Abs(FbGeometry.Area(Outline(loop)));

    // ---- Naming ---------------------------------------------------------------

    /// <summary>
    /// Names each distinct plane and reports which of them are new, so the
    /// caller adds only those. A plane matches a template by direction and
    /// distance, so a model already built onto this level matches it;
    /// anything else is named from its own label or numbered. Pure, so the
    /// harness runs it without a model open.
    /// </summary>
    public static List<(string Name, bool IsNew)> NamePlanes(IList<(string Label, string Normal, double Offset)> planes, IEnumerable<FbPlane> templates = null)
    {
        // Templates are materialised once because they are read twice, once for names and once for
        // matches.
        templates = (templates ?? FbPlane.TemplatePlanes).ToList();
        var taken = new List<(string Normal, double Offset, string Name)>();
        var result = new List<(string Name, bool IsNew)>();
        var names = new HashSet<string>(templates.Select(p => p.Name));
        foreach (var p in templates)
            taken.Add((p.Normal, p.Offset, p.Name));
        int unnamed = 0;
        foreach (var plane in planes)
        {
            // A match needs the same Normal string and offsets within 0.01. It is checked against
            // the templates and against planes named earlier in this call, so a repeat of a new
            // plane returns its name with IsNew false. A default tuple with a null Name means no
            // match.
            var match = taken.FirstOrDefault(p => p.Normal == plane.Normal && Math.Abs(p.Offset - plane.Offset) < 0.01);
            if (match.Name != null)
            {
                result.Add((match.Name, false));
                continue;
            }
            // Only unlabelled planes advance the counter, so the labels A, blank, blank give A,
            // Plane 1, Plane 2. A name already used by a template or an earlier plane gets a
            // suffix from Unique.
            var name = string.IsNullOrWhiteSpace(plane.Label) ? $"Plane {++unnamed}" : plane.Label;
            name = Unique(name, names);
            taken.Add((plane.Normal, plane.Offset, name));
            result.Add((name, true));
        }
        return result;
    }

    /// <summary>A part's name made safe to use as part of an id.</summary>
    public static string Slug(string name)
    {
        // Lowercases the name, turns each run of other characters into one hyphen and trims
        // hyphens from the ends, so 'Door Panel #2' gives 'door-panel-2'. Null, empty or
        // all-symbol names give 'part'.
        var slug = Regex.Replace((name ?? "").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return slug.Length == 0 ? "part" : slug;
    }

    /// <summary>The name, with " 2", " 3"… appended until it is not taken.</summary>
    public static string Unique(string name, ICollection<string> taken)
    {
        // The result is added to taken, so repeated calls with Frame give Frame, Frame 2, Frame 3.
        // Numbering starts at 2, and the suffix is always built on the original name.
        var result = name;
        int n = 2;
        while (taken.Contains(result))
            result = $"{name} {n++}";
        taken.Add(result);
        return result;
    }

    /// <summary>
    /// The draft as the app writes it: indented, one thing per line, so the
    /// file reads by eye and a diff against it is short.
    /// </summary>
    public static string ToIndentedJson(FbDraft draft)
    {
        // Writes UTF-8 without a byte-order mark, indented two spaces. The writer is disposed
        // before the stream is read, so everything written is already in the buffer; the writer
        // does not own the stream, which is disposed last.
        using var stream = new MemoryStream();
        using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, new UTF8Encoding(false), false, true, "  "))
        {
            new DataContractJsonSerializer(typeof(FbDraft)).WriteObject(writer, draft);
            writer.Flush();
        }
        // The serializer writes "/" escaped as "\/", so a note or name holding a
        // URL would save with backslashes, which reads as an error in the file.
        // "\/" names no escape JSON knows, so the replace changes no
        // other string in the file.
        return Encoding.UTF8.GetString(stream.ToArray()).Replace("\\/", "/");
    }
}
