/*
 * Tests for truss design and placement. TrussDesign.Members lays out the chords and webs of one
 * truss in millimetres, and TrussPlacer.Build turns the positions from a TrussBuilderState into
 * framing instances, or copies of one group, in a test Document. The state's site comes from two
 * parallel walls or from a footprint roof through TrussSite, and setting the site sets the
 * design's span. Rule breaks in a design or a site are raised as InvalidOperationException with
 * fixed messages.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using JalvoBex.Revit;

namespace JalvoBex.Tests;

public class TrussTests
{
    [Fact]
    public void HoweDesignGivesChordsAndPanelWebsMeetingAtTheApex()
    {
        var design = new TrussDesign { Shape = TrussShape.Howe, Span = 8000, PitchDegrees = 30, Overhang = 0, Panels = 4 };
        var members = design.Members();

        Assert.Equal(2, members.Count(m => m.Role == TrussRole.TopChord));
        Assert.Contains(members, m => m.Role == TrussRole.BottomChord);
        Assert.Contains(members, m => m.Role == TrussRole.Web);
        // The apex is over the middle of the 8000 mm span: 4000 × tan 30°, about 2309 mm.
        double rise = 4000 * Math.Tan(30 * Math.PI / 180);
        // At least one top chord reaches the apex, within 1 mm.
        Assert.Contains(members, m => m.Role == TrussRole.TopChord && Math.Abs(Math.Max(m.Start.Y, m.End.Y) - rise) < 1);
    }

    [Fact]
    public void AnOddPanelCountOnAGableBreaksItsRule()
    {
        var design = new TrussDesign { Shape = TrussShape.Pratt, Panels = 5 };
        // Five panels would leave no post in the middle, so Members throws before returning
        // anything.
        var ex = Assert.Throws<InvalidOperationException>(() => design.Members());
        Assert.Equal("Use an even number of panels, so there is a post in the middle.", ex.Message);
    }
}

public class TrussPlacerTests
{
    // Two walls 6000 mm apart and 3000 mm long, 2700 mm high, and one timber framing type.
    private static (Document Doc, TrussBuilderState State, TrussMemberTypes Types) Site()
    {
        var doc = new Document();
        var level = Level.Create(doc, 0);
        // Each wall runs 3000 mm along X at the given Y and is 2700 mm high. Revit lengths are in
        // feet, hence the division by 304.8.
        Wall Wall(double y) => Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(new XYZ(0, y, 0), new XYZ(3000 / 304.8, y, 0)),
            ElementId.InvalidElementId, level.Id, 2700 / 304.8, 0, false, false);
        var first = Wall(0);
        // 6000 mm apart across Y, which becomes the design span.
        var second = Wall(6000 / 304.8);
        var family = doc.Add(new Family { Name = "Timber", StructuralMaterialType = StructuralMaterialType.Wood });
        var symbol = doc.Add(new FamilySymbol
        {
            Name = "45x145", Family = family, Category = doc.Settings.Categories.get_Item(BuiltInCategory.OST_StructuralFraming),
        });
        // Trusses are spaced 1000 mm apart along the walls.
        var state = new TrussBuilderState { SpacingMm = 1000 };
        state.UseSite(TrussSite.FromWalls(first, second));
        // Loaded is expected to find exactly the one framing type added above.
        var loaded = TrussMemberTypes.Loaded(doc).Single();
        Assert.Equal("Timber", TrussMemberTypes.Material(loaded));
        return (doc, state, new TrussMemberTypes { Top = loaded, Bottom = loaded, Web = loaded });
    }

    [Fact]
    public void TrussesAreDrawnAtEachPositionAlongTwoWalls()
    {
        var (doc, state, types) = Site();
        state.Group = false;
        Assert.Equal(6000, state.Design.Span);

        // Group is turned off, so each truss is placed as separate framing instances.
        var result = TrussPlacer.Build(doc, state.Site, state.Design, state.Positions(), types, state.Group);

        int perTruss = state.Design.Members().Count;
        // Along 3000 mm walls at a 1000 mm spacing the trusses stand at 0, 1000, 2000 and 3000,
        // which makes 4.
        Assert.Equal(4, result.Trusses);
        Assert.Equal(4 * perTruss, result.Members);
        var framing = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
        Assert.Equal(result.Members, framing.Count);
        Assert.All(framing, f => Assert.Equal(StructuralType.Beam, f.StructuralType));
        // The bottom chords lie on the wall tops, spanning from one wall to the other.
        var bottom = framing.Where(f => f.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString() == TrussPlacer.RoleBottom)
            .Select(f => (Line)((LocationCurve)f.Location).Curve).ToList();
        Assert.Equal(4, bottom.Select(l => Math.Round(l.GetEndPoint(0).X * 304.8)).Distinct().Count());
        // The chords sit at the 2700 mm wall top.
        Assert.All(bottom, l => Assert.Equal(2700, l.GetEndPoint(0).Z * 304.8, 6));
        // The bottom chord pieces of the truss at x = 0 add up to the 6000 mm span.
        Assert.Equal(6000, bottom.Where(l => l.GetEndPoint(0).X == 0).Sum(l => l.Length) * 304.8, 6);
    }

    [Fact]
    public void GroupModeCopiesOneNamedGroupToTheOtherPositions()
    {
        var (doc, state, types) = Site();

        var result = TrussPlacer.Build(doc, state.Site, state.Design, state.Positions(), types, state.Group);

        Assert.Equal(4, result.Trusses);
        // With the default settings the group name is built from the shape, Fink, and the 6000 mm
        // span.
        Assert.Equal("Truss - Fink 6000 mm", result.GroupName);
        // One group for each of the 4 positions.
        Assert.Equal(4, new FilteredElementCollector(doc).OfClass(typeof(Group)).GetElementCount());
        // Instances inside the groups are counted in Members.
        Assert.Equal(result.Members, new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).GetElementCount());
        // A second build finds the name already taken and adds " (2)".
        Assert.Equal("Truss - Fink 6000 mm (2)",
            TrussPlacer.Build(doc, state.Site, state.Design, state.Positions(), types, true).GroupName);
    }

    [Fact]
    public void OnARoofTheEndTrussesStandTheInsetInsideTheWalls()
    {
        // A 9000 x 6000 mm building under a footprint roof with a 600 mm overhang on every edge.
        var (doc, state, types) = Site();
        var footprint = new CurveArray();
        // The footprint is drawn 600 mm outside the 9000 x 6000 building on every side, and its
        // edges are given a 600 mm overhang below.
        var corners = new[] { new XYZ(-600, -600, 0), new XYZ(9600, -600, 0), new XYZ(9600, 6600, 0), new XYZ(-600, 6600, 0) }
            .Select(p => p / 304.8).ToArray();
        for (int i = 0; i < 4; i++) footprint.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        var roof = doc.Create.NewFootPrintRoof(footprint, (Level)doc.GetElement(state.Site.LevelId), null, out var edges);
        foreach (ModelCurve edge in edges)
        {
            roof.set_Overhang(edge, 600 / 304.8);
            // Only edges whose two ends share a Y, the two long sides along X, are set to slope.
            // The short sides stay as gables, so the trusses span the 6000 mm across Y.
            if (Math.Abs(edge.GeometryCurve.GetEndPoint(0).Y - edge.GeometryCurve.GetEndPoint(1).Y) < 1e-9)
            { roof.set_DefinesSlope(edge, true); roof.set_SlopeAngle(edge, 0.6); }
        }
        state.UseSite(TrussSite.FromRoof(roof));
        state.Design.Shape = TrussShape.Howe;
        state.EndInsetMm = 300;
        // With EvenGaps off, the first and last trusses stand exactly the inset in from the
        // building's ends.
        state.EvenGaps = false;
        Assert.Equal(6000, state.Design.Span);

        TrussPlacer.Build(doc, state.Site, state.Design, state.Positions(), types, false);

        var xs = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Select(f => ((LocationCurve)f.Location).Curve.GetEndPoint(0).X * 304.8).ToList();
        // The first truss is 300 mm in from x = 0, and the last is 300 mm in from 9000, at 8700.
        Assert.Equal(300, xs.Min(), 6);
        Assert.Equal(8700, xs.Max(), 6);
    }

    [Fact]
    public void ADesignBreakingARuleIsNotBuilt()
    {
        var (doc, state, types) = Site();
        // 500 mm is below the 1000 mm minimum span.
        state.Design.Span = 500;

        var ex = Assert.Throws<InvalidOperationException>(
            () => TrussPlacer.Build(doc, state.Site, state.Design, state.Positions(), types, false));
        Assert.Equal("The span must be at least 1000 mm.", ex.Message);
        // The rule is checked before anything is placed, so no framing is left behind.
        Assert.Equal(0, new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).GetElementCount());
    }

    [Fact]
    public void WallsThatAreNotParallelGiveNoSite()
    {
        var doc = new Document();
        var level = Level.Create(doc, 0);
        var a = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), ElementId.InvalidElementId, level.Id, 9, 0, false, false);
        // b rises 4 ft in Y over its 10 ft length while a stays at y = 0, so they are not
        // parallel.
        var b = Wall.Create(doc, Line.CreateBound(new XYZ(0, 5, 0), new XYZ(10, 9, 0)), ElementId.InvalidElementId, level.Id, 9, 0, false, false);

        var ex = Assert.Throws<InvalidOperationException>(() => TrussSite.FromWalls(a, b));
        Assert.Equal("The two walls must be parallel.", ex.Message);
    }
}
