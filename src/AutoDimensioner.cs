/*
 * Measures and places auto-dimension strings in one view. Measure reads where the target elements
 * lie along each chosen side's direction and lays every string out with the DimLayout rules, keeping
 * the planned dimensions in the instance. Place then creates them as Revit dimensions and fills the
 * report. A left or right string measures along the view's up direction, a top or bottom string
 * along its right direction; a picked line measures along itself. Model pattern lines are found by
 * index on their face, each through a trial dimension that the scratch transaction takes back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace JalvoBex.Revit;

/// <summary>
/// Lays out and places the dimension strings of a setup on one view.
/// </summary>
internal sealed class AutoDimensioner
{
    /// <summary>A dimension worked out by Measure, waiting to be placed.</summary>
    private sealed record Planned(Line Line, List<DimCandidate> Points, bool Eq);

    /// <summary>
    /// The pattern line search on a face: indices are tried this many at a time, up to the last
    /// index, and given up after the empty limit while none is found.
    /// </summary>
    private const int PatternBatch = 10, PatternLimit = 2000, PatternEmptyLimit = 50;

    private readonly Document _doc;
    private readonly View _view;
    private readonly IList<Element> _targets;
    private readonly List<Planned> _planned = new();
    private readonly List<string> _problems = new();
    private readonly List<string> _lines = new();

    public AutoDimensioner(Document doc, View view, IList<Element> targets)
    {
        _doc = doc;
        _view = view;
        _targets = targets;
    }

    /// <summary>
    /// Plans, ceiling plans, sections, elevations, details and drafting views; not 3D views,
    /// sheets, schedules or view templates.
    /// </summary>
    public static bool CanDimension(View view) => view is not null && !view.IsTemplate && view.ViewType is
        ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan or ViewType.AreaPlan
        or ViewType.Section or ViewType.Elevation or ViewType.Detail or ViewType.DraftingView;

    /// <summary>
    /// Works out every string of the setup on each chosen side, or along the picked line. Only
    /// computes, so it may run inside a transaction that is rolled back.
    /// </summary>
    public void Measure(AutoDimensionSetup setup, (XYZ, XYZ)? pickedLine)
    {
        _planned.Clear();
        _problems.Clear();
        _lines.Clear();
        if (pickedLine is (XYZ start, XYZ end))
        {
            // The picked line sets the direction, and the strings step away from it to its left.
            var along = (end - start).Normalize();
            var outward = _view.ViewDirection.CrossProduct(along);
            // The first string lies on the picked line itself.
            Side("Picked line", setup, along, outward, start.DotProduct(outward)
                - DimLayout.StringPlace(0, 0, setup.FirstOffsetMm, setup.GapMm, _view.Scale), false);
            return;
        }
        if (setup.Sides.Count == 0) _problems.Add("No side is chosen for the strings.");
        foreach (var side in setup.Sides)
        {
            var (along, outward) = side switch
            {
                DimSides.Left => (_view.UpDirection, _view.RightDirection.Negate()),
                DimSides.Right => (_view.UpDirection, _view.RightDirection),
                DimSides.Top => (_view.RightDirection, _view.UpDirection),
                _ => (_view.RightDirection, _view.UpDirection.Negate()),
            };
            var outermost = Extents(outward).DefaultIfEmpty(0).Max();
            Side(DimSides.Label(side), setup, along, outward, outermost, setup.OuterOnly);
        }
    }

    /// <summary>Lays out the setup's strings on one side, beyond the outermost point.</summary>
    private void Side(string label, AutoDimensionSetup setup, XYZ along, XYZ outward, double outermost, bool outerOnly)
    {
        var walls = outerOnly ? BandWalls(along, outward) : new List<BandWall>();
        // Columns tell their exterior face by the middle of everything along the direction.
        var span = Extents(along).DefaultIfEmpty(0).ToList();
        var middle = (span.Min() + span.Max()) / 2;
        var placed = 0;
        for (var i = 0; i < setup.Strings.Count; i++)
        {
            var spec = setup.Strings[i];
            var points = spec.Kinds.SelectMany(kind => Candidates(kind, spec, along, outward, walls, middle))
                .Select(c => new DimPoint<DimCandidate>(c.Position, c.Kind, c, c.RunKey));
            var merged = DimLayout.Merge(points);
            var at = DimLayout.StringPlace(outermost, i, setup.FirstOffsetMm, setup.GapMm, _view.Scale);
            var before = _planned.Count;
            foreach (var piece in DimLayout.Pieces(merged, spec.OverallOnly, spec.Eq))
            {
                var segments = piece.Points.Zip(piece.Points.Skip(1), (a, b) => b.Position - a.Position).ToList();
                var kept = DimLayout.KeepLongSegments(segments).Select(k => piece.Points[k].Item).ToList();
                if (kept.Count < 2) continue;
                // The dimension line runs along the string at the string's place, in the view's plane.
                var depth = _view.ViewDirection.Multiply(_view.Origin.DotProduct(_view.ViewDirection));
                XYZ Point(double position) => along.Multiply(position) + outward.Multiply(at) + depth;
                _planned.Add(new Planned(Line.CreateBound(Point(kept[0].Position), Point(kept[^1].Position)),
                    kept, piece.Eq));
            }
            if (_planned.Count == before)
                _problems.Add($"{label}, string {i + 1} ({spec.Describe()}): fewer than two places to measure to.");
            placed += _planned.Count - before;
        }
        _lines.Add($"{label}: {placed} dimension{(placed == 1 ? "" : "s")}.");
    }

    /// <summary>
    /// Where the string's elements of one kind lie along the direction. The pattern lines of one
    /// face share a run key, so DimLayout can make an EQ piece of them.
    /// </summary>
    private IEnumerable<DimCandidate> Candidates(string kind, DimStringSpec spec, XYZ along, XYZ outward,
        List<BandWall> walls, double middle)
    {
        foreach (var element in _targets)
        {
            var found = new List<(double Position, Reference Reference, string Role, string RunKey)>();
            if (kind == DimKinds.Walls && element is Wall wall && Across(Geometry(wall), along) is Line line)
            {
                // Each face lies half the width either side of the location line.
                var centre = line.Origin.DotProduct(along);
                var half = wall.Orientation.DotProduct(along) * wall.Width / 2;
                if (WallMeasure.Wants(spec.WallsTo, WallMeasure.Exterior))
                    found.Add((centre + half, HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior)[0], WallMeasure.Exterior, ""));
                if (WallMeasure.Wants(spec.WallsTo, WallMeasure.Interior))
                    found.Add((centre - half, HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior)[0], WallMeasure.Interior, ""));
                if (spec.WallsTo == WallMeasure.Centreline) found.Add((centre, new Reference(wall), WallMeasure.Centreline, ""));
            }
            else if (element is FamilyInstance instance && FamilyKind(instance) == kind)
            {
                // Left and right references measure along the family's own x axis, front and back across it.
                var sideways = Math.Abs(instance.GetTransform().BasisX.DotProduct(along)) > 0.5;
                var box = instance.get_BoundingBox(_view);
                // Columns are measured as the "Walls and columns to" setting asks, their face away
                // from the middle being the exterior one.
                var column = kind == DimKinds.Columns;
                if ((column ? spec.WallsTo != WallMeasure.Centreline : spec.FamiliesTo != FamilyMeasure.Centre) && box is not null)
                {
                    var (low, high) = (box.Min.DotProduct(along), box.Max.DotProduct(along));
                    var sides = DimLayout.ColumnSides(new[] { Math.Min(low, high), Math.Max(low, high) }, middle);
                    if (!column || WallMeasure.Wants(spec.WallsTo, sides[0]))
                        found.Add((Math.Min(low, high), instance.GetReferences(sideways
                            ? FamilyInstanceReferenceType.Left : FamilyInstanceReferenceType.Front)[0], column ? sides[0] : "edge", ""));
                    if (!column || WallMeasure.Wants(spec.WallsTo, sides[1]))
                        found.Add((Math.Max(low, high), instance.GetReferences(sideways
                            ? FamilyInstanceReferenceType.Right : FamilyInstanceReferenceType.Back)[0], column ? sides[1] : "edge", ""));
                }
                if ((column ? spec.WallsTo == WallMeasure.Centreline : spec.FamiliesTo != FamilyMeasure.Edges)
                    && instance.Location is LocationPoint point)
                    found.Add((point.Point.DotProduct(along), instance.GetReferences(sideways
                        ? FamilyInstanceReferenceType.CenterLeftRight : FamilyInstanceReferenceType.CenterFrontBack)[0], "centre", ""));
            }
            else if (((kind == DimKinds.Grids && element is Grid) || (kind == DimKinds.ReferencePlanes && element is ReferencePlane)
                      || (kind == DimKinds.Lines && element is CurveElement)) && Across(Geometry(element), along) is Line straight)
            {
                found.Add((straight.Origin.DotProduct(along), new Reference(element), "line", ""));
            }
            else if ((kind == DimKinds.FilledRegions && element is FilledRegion)
                     || (kind == DimKinds.SlabEdges && element is Floor or Ceiling or RoofBase))
            {
                found.AddRange(Solids(element).SelectMany(solid => Edges(solid, along))
                    .Select(edge => (edge.Position, edge.Reference, "edge", "")));
            }
            else if (kind == DimKinds.Patterns && element is Floor or Ceiling or Wall or FilledRegion)
            {
                found.AddRange(PatternLines(element, along));
            }
            if (found.Count == 0) continue;
            if (walls.Count > 0)
            {
                // Outer only: the element must reach the inside face of the walls along this side.
                var reach = found.Max(f => f.Position) - found.Min(f => f.Position);
                if (!DimLayout.ReachesOuterWalls(walls, found.Average(f => f.Position), Extents(outward, element).Max(), reach))
                    continue;
            }
            foreach (var f in found)
                yield return new DimCandidate
                {
                    Reference = f.Reference, Kind = kind, RunKey = f.RunKey, Element = element.Id, Position = f.Position, Role = f.Role,
                };
        }
    }

    /// <summary>The solids an element shows in the view, with references.</summary>
    private IEnumerable<Solid> Solids(Element element) =>
        element.get_Geometry(new Options { ComputeReferences = true, View = _view })?.OfType<Solid>() ?? Enumerable.Empty<Solid>();

    /// <summary>A solid's straight edges across the direction, in the view's plane, and where they lie.</summary>
    private IEnumerable<(double Position, Reference Reference, Line Line)> Edges(Solid solid, XYZ along) =>
        from Edge edge in solid.Edges
        let line = Across(edge.AsCurve(), along)
        where line is not null && Math.Abs(line.Direction.DotProduct(_view.ViewDirection)) < 1e-6
        select (line.Origin.DotProduct(along), edge.Reference, line);

    /// <summary>
    /// The model pattern lines across the direction on the element's faces that face the view, the
    /// lines of one face being one run. Pattern lines have no geometry of their own: each index on
    /// the face is tried as a reference in a trial dimension from the solid's lowest edge across the
    /// direction, and the dimension's value tells how far beyond that edge the line lies.
    /// </summary>
    private IEnumerable<(double Position, Reference Reference, string Role, string RunKey)> PatternLines(Element element, XYZ along)
    {
        foreach (var solid in Solids(element))
        {
            var edges = Edges(solid, along).ToList();
            if (edges.Count == 0) continue;
            var anchor = edges.MinBy(e => e.Position);
            foreach (var face in solid.Faces.Cast<Face>())
            {
                if (face is not PlanarFace planar || !planar.FaceNormal.IsAlmostEqualTo(_view.ViewDirection)
                    || !ModelPattern(element, face)) continue;
                var key = face.Reference.ConvertToStableRepresentation(_doc);
                var found = new List<(double Position, Reference Item)>();
                for (int next = 0, inBatch = 0; DimLayout.KeepSearching(found.Count, inBatch, 0, next, PatternLimit, PatternEmptyLimit); )
                {
                    var before = found.Count;
                    for (var end = next + PatternBatch; next < end; next++)
                        if (Probe(key + "/" + next, anchor, along) is { } line) found.Add(line);
                    inBatch = found.Count - before;
                }
                var corners = face.Triangulate().Vertices.Select(p => p.DotProduct(along)).ToList();
                foreach (var line in DimLayout.DistinctWithin(found, corners.Min(), corners.Max()))
                    yield return (line.Position, line.Item, "pattern", key);
            }
        }
    }

    /// <summary>
    /// The reference the representation names and where it lies, measured from the anchor edge by
    /// a trial dimension; null where Revit refuses it.
    /// </summary>
    private (double Position, Reference Item)? Probe(string representation,
        (double Position, Reference Reference, Line Line) anchor, XYZ along)
    {
        try
        {
            var line = Reference.ParseFromStableRepresentation(_doc, representation);
            var references = new ReferenceArray();
            references.Append(anchor.Reference);
            references.Append(line);
            var trial = _doc.Create.NewDimension(_view, Line.CreateBound(anchor.Line.Origin, anchor.Line.Origin + along), references);
            return trial.Value is double distance ? (anchor.Position + distance, line) : null;
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether the face shows a model pattern: a filled region's own, else its material's surface pattern.</summary>
    private bool ModelPattern(Element element, Face face)
    {
        var pattern = (element is FilledRegion
            ? (_doc.GetElement(element.GetTypeId()) as FilledRegionType)?.ForegroundPatternId
            : (_doc.GetElement(face.MaterialElementId) as Material)?.SurfaceForegroundPatternId) ?? ElementId.InvalidElementId;
        return (_doc.GetElement(pattern) as FillPatternElement)?.GetFillPattern().Target == FillPatternTarget.Model;
    }

    /// <summary>The line or curve an element is drawn along: a grid's curve, a plane's two ends, else its location.</summary>
    private static Curve? Geometry(Element element) => element switch
    {
        Grid grid => grid.Curve,
        ReferencePlane plane => Line.CreateBound(plane.BubbleEnd, plane.FreeEnd),
        _ => (element.Location as LocationCurve)?.Curve,
    };

    /// <summary>The curve when it is a straight line square to the direction, else null.</summary>
    private static Line? Across(Curve? curve, XYZ along) =>
        curve is Line line && Math.Abs(line.Direction.DotProduct(along)) < 1e-6 ? line : null;

    /// <summary>The DimKinds id a family instance counts as.</summary>
    private static string FamilyKind(FamilyInstance instance) => instance.Category?.BuiltInCategory switch
    {
        BuiltInCategory.OST_Doors => DimKinds.Doors,
        BuiltInCategory.OST_Windows => DimKinds.Windows,
        _ => instance.StructuralType == StructuralType.Column ? DimKinds.Columns : DimKinds.OtherFamilies,
    };

    /// <summary>
    /// The walls running along the direction, as bands: their extent along it and their faces
    /// measured outward.
    /// </summary>
    private List<BandWall> BandWalls(XYZ along, XYZ outward)
    {
        var walls = new List<BandWall>();
        foreach (var wall in _targets.OfType<Wall>())
        {
            if (Geometry(wall) is not Line line || Math.Abs(line.Direction.DotProduct(outward)) > 1e-6) continue;
            var middle = line.Origin.DotProduct(outward);
            walls.Add(new BandWall(line.GetEndPoint(0).DotProduct(along), line.GetEndPoint(1).DotProduct(along),
                middle - wall.Width / 2, middle + wall.Width / 2));
        }
        return walls;
    }

    /// <summary>How far out each target's points reach in the outward direction.</summary>
    private IEnumerable<double> Extents(XYZ outward) => _targets.SelectMany(e => Extents(outward, e));

    private IEnumerable<double> Extents(XYZ outward, Element element)
    {
        if (element is Wall wall && Geometry(wall) is Curve curve)
        {
            // A wall reaches half its width beyond its location line either side.
            var spread = Math.Abs(wall.Orientation.DotProduct(outward)) * wall.Width / 2;
            foreach (var p in curve.Tessellate())
            {
                yield return p.DotProduct(outward) + spread;
                yield return p.DotProduct(outward) - spread;
            }
        }
        else if (element.get_BoundingBox(_view) is BoundingBoxXYZ box)
        {
            yield return box.Min.DotProduct(outward);
            yield return box.Max.DotProduct(outward);
        }
        else if (Geometry(element) is Curve line)
        {
            foreach (var p in line.Tessellate()) yield return p.DotProduct(outward);
        }
    }

    /// <summary>
    /// Creates the measured dimensions, EQ strings with the equals type, and reports what was
    /// placed and what was not.
    /// </summary>
    public AutoDimensionReport Place(AutoDimensionSetup setup, DimensionType strings, DimensionType equals)
    {
        var report = new AutoDimensionReport { Elements = _targets.Count };
        report.Lines.AddRange(_lines);
        report.Problems.AddRange(_problems);
        foreach (var planned in _planned)
        {
            var references = new ReferenceArray();
            foreach (var point in planned.Points) references.Append(point.Reference);
            try
            {
                var dimension = _doc.Create.NewDimension(_view, planned.Line, references, planned.Eq ? equals : strings);
                if (planned.Eq)
                {
                    dimension.AreSegmentsEqual = true;
                    report.EqDimensions++;
                }
                report.Dimensions++;
                report.Segments += planned.Points.Count - 1;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex)
            {
                report.Problems.Add("A dimension couldn't be placed: " + ex.Message);
            }
        }
        return report;
    }

    /// <summary>
    /// The type named "&lt;name&gt; - EQ count" whose text shows the count of an EQ string, found or
    /// made from the given type.
    /// </summary>
    public static DimensionType CountType(Document doc, DimensionType type, string template, ICollection<string>? notes)
    {
        var name = type.Name + " - EQ count";
        var count = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
            .FirstOrDefault(t => t.Name == name);
        if (count is null)
        {
            count = (DimensionType)type.Duplicate(name);
            notes?.Add($"Made the dimension type \"{name}\" for EQ counts.");
        }
        (count.Prefix, count.Suffix) = DimLayout.CountText(template);
        return count;
    }
}
