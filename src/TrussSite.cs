/*
 * Where the trusses go: a base line on the supports, the direction the trusses repeat along and
 * the direction they span across, read from two parallel walls or from a footprint roof. Point
 * turns a truss point in millimetres, at a position along the site, into a model point in feet,
 * with the design's span centred between the supports.
 */
using Autodesk.Revit.DB;

namespace JalvoBex.Revit;

internal sealed class TrussSite
{
    public ElementId LevelId { get; private init; }
    public XYZ Origin { get; private init; }
    public XYZ Along { get; private init; }
    public XYZ Across { get; private init; }
    public double LengthMm { get; private init; }
    public double SpanMm { get; private init; }
    public TrussShape? SuggestedShape { get; private init; }
    public double? SuggestedPitch { get; private init; }
    public double? SuggestedOverhang { get; private init; }

    public XYZ Point(TrussPoint p, double spanMm, double alongMm) =>
        Origin + Along * (alongMm / 304.8) + Across * ((p.X + (SpanMm - spanMm) / 2) / 304.8) + XYZ.BasisZ * (p.Y / 304.8);

    public static TrussSite FromWalls(Wall first, Wall second)
    {
        if (first.Location is not LocationCurve { Curve: Line a } || second.Location is not LocationCurve { Curve: Line b })
            throw new InvalidOperationException("Both walls must be straight.");
        var along = a.Direction;
        if (Math.Abs(along.DotProduct(b.Direction)) < 0.999)
            throw new InvalidOperationException("The two walls must be parallel.");

        var start = a.GetEndPoint(0);
        var across = XYZ.BasisZ.CrossProduct(along);
        double span = (b.GetEndPoint(0) - start).DotProduct(across);
        if (span < 0) { across = -across; span = -span; }
        // The trusses run where the walls overlap along the first wall.
        double b0 = (b.GetEndPoint(0) - start).DotProduct(along), b1 = (b.GetEndPoint(1) - start).DotProduct(along);
        double from = Math.Max(0, Math.Min(b0, b1)), to = Math.Min(a.Length, Math.Max(b0, b1));
        if (to <= from || span < 1e-6)
            throw new InvalidOperationException("The two walls must stand across from each other.");

        // The bottom chord sits on top of the first wall.
        double top = ((first.Document.GetElement(first.LevelId) as Level)?.Elevation ?? 0)
                     + (first.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0)
                     + (first.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0);
        return new TrussSite
        {
            LevelId = first.LevelId, Along = along, Across = across,
            Origin = new XYZ(start.X, start.Y, top) + along * from,
            LengthMm = (to - from) * 304.8, SpanMm = span * 304.8,
        };
    }

    public static TrussSite FromRoof(FootPrintRoof roof)
    {
        var edges = roof.GetProfiles().SelectMany(loop => loop).ToList();
        var longest = edges.Select(e => e.GeometryCurve).OfType<Line>().OrderByDescending(l => l.Length).FirstOrDefault()
                      ?? throw new InvalidOperationException("This roof's footprint has no straight edge.");
        var along = longest.Direction;
        // Sloped eaves along the length say the shape: none is flat, one is a mono pitch.
        var slopes = edges.Where(e => roof.get_DefinesSlope(e) && e.GeometryCurve is Line l
                                      && Math.Abs(l.Direction.DotProduct(along)) > 0.999).ToList();
        var start = (slopes.FirstOrDefault()?.GeometryCurve ?? longest).GetEndPoint(0);
        var across = XYZ.BasisZ.CrossProduct(along);
        var points = edges.SelectMany(e => e.GeometryCurve.Tessellate()).ToList();
        if (points.Sum(p => (p - start).DotProduct(across)) < 0) across = -across;
        var xs = points.Select(p => (p - start).DotProduct(along)).ToList();
        var ys = points.Select(p => (p - start).DotProduct(across)).ToList();

        // The footprint runs along the eaves, so the supports stand one overhang inside it.
        double overhang = slopes.Count > 0 ? roof.get_Overhang(slopes[0]) : 0;
        // Likewise the end walls stand one overhang inside the footprint's edges across the length.
        var ends = edges.Where(e => e.GeometryCurve is Line l && Math.Abs(l.Direction.DotProduct(along)) < 0.001)
                        .OrderBy(e => (e.GeometryCurve.GetEndPoint(0) - start).DotProduct(along)).ToList();
        double first = ends.Count > 0 ? roof.get_Overhang(ends[0]) : 0, last = ends.Count > 0 ? roof.get_Overhang(ends[^1]) : 0;
        double z = ((roof.Document.GetElement(roof.LevelId) as Level)?.Elevation ?? 0)
                   + (roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0);
        return new TrussSite
        {
            LevelId = roof.LevelId, Along = along, Across = across,
            Origin = new XYZ(start.X, start.Y, z) + along * (xs.Min() + first) + across * (ys.Min() + overhang),
            LengthMm = (xs.Max() - xs.Min() - first - last) * 304.8,
            SpanMm = (ys.Max() - ys.Min() - 2 * overhang) * 304.8,
            SuggestedShape = slopes.Count == 0 ? TrussShape.Flat : slopes.Count == 1 ? TrussShape.Mono : null,
            SuggestedPitch = slopes.Count > 0 ? Math.Atan(roof.get_SlopeAngle(slopes[0])) * 180 / Math.PI : null,
            SuggestedOverhang = slopes.Count > 0 ? overhang * 304.8 : null,
        };
    }
}
