/*
 * Tests that automatic dimensioning places strings of dimensions along one side of a plan view, at
 * paper offsets beyond the outermost face, for walls, floor pattern lines, filled regions, floor
 * edges and columns. Room builds the model. Run measures inside a transaction that is rolled back,
 * then places dimensions from what the measurer kept. The assertions read the placed dimensions
 * back by their end points and references.
 */
using Autodesk.Revit.DB;
using JalvoBex.Revit;

namespace JalvoBex.Tests;

public class AutoDimensionTests
{
    // A 20 x 10 ft room of 0.5 ft walls drawn clockwise, and an interior wall that touches neither end wall.
    private static (Document Doc, View View) Room(bool walls = true)
    {
        var doc = new Document();
        // Scale 100 is the 1:100 that turns the setups' paper millimetres of offset into model
        // feet in the tests below.
        var view = doc.Add(new ViewPlan { Name = "Level 1", Scale = 100 });
        // Without walls the document holds only the plan view, which leaves the empty-view test
        // nothing to measure.
        if (!walls) return (doc, view);
        var level = Level.Create(doc, 0);
        var type = doc.Add(new WallType { Name = "Generic" });
        // One 0.5 ft structural layer makes every wall 0.5 thick, so each face lies 0.25 ft either
        // side of the drawn centre line; the left wall's outer face is therefore at x = -0.25.
        type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(
            [new CompoundStructureLayer(0.5, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId)]));
        // After the level, the arguments are a height of 10, a base offset of 0, not flipped and
        // not structural.
        void Wall(double x0, double y0, double x1, double y1) =>
            Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)),
                type.Id, level.Id, 10, 0, false, false);
        // Corners (0,10), (20,10), (20,0), (0,0) and back: the top, right, bottom and left walls
        // meet at their centre lines.
        Wall(0, 10, 20, 10); Wall(20, 10, 20, 0); Wall(20, 0, 0, 0); Wall(0, 0, 0, 10);
        // The interior wall at y = 5 runs from x = 5 to 15, so its faces at y = 4.75 and 5.25 are
        // the only extra places a left-side string can find.
        Wall(5, 5, 15, 5);
        return (doc, view);
    }

    // Measures in a scratch transaction that is rolled back, then places, as the command does, EQ strings
    // with the count type when asked.
    private static AutoDimensionReport Run(Document doc, View view, AutoDimensionSetup setup, bool countType = false)
    {
        // A DimensionType named Linear is made the document's default linear type, so placement
        // has a type to start from.
        var type = doc.Add(new DimensionType { Name = "Linear" });
        doc.SetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType, type.Id);
        // Every non-type element visible in the view is handed over as a possible target; the
        // strings' kinds decide which of them get measured.
        var targets = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements().ToList();
        var measurer = new AutoDimensioner(doc, view, targets);
        using (var scratch = new Transaction(doc, "measure"))
        {
            scratch.Start();
            // Measure keeps what it finds inside the measurer, so the rollback undoes only the
            // document changes made while measuring and Place still has the results; Place must
            // therefore come after Measure.
            measurer.Measure(setup, null);
            scratch.RollBack();
        }
        // With countType, EQ strings get the type that CountType derives from setup.EqText, with
        // null passed for notes; otherwise they use the plain Linear type.
        return measurer.Place(setup, type, countType ? AutoDimensioner.CountType(doc, type, setup.EqText, null) : type);
    }

    // A rectangle as one closed loop.
    private static List<CurveLoop> Rectangle(double x0, double y0, double x1, double y1)
    {
        // Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1); the index (i + 1) % 4 joins the last
        // corner back to the first, which closes the loop with four lines.
        var corners = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
        return [CurveLoop.Create(corners.Select((c, i) => (Curve)Line.CreateBound(c, corners[(i + 1) % 4])).ToList())];
    }

    // A floor inside the room's walls, of a material with the given surface pattern.
    private static void Floor(Document doc, ElementId pattern)
    {
        var material = doc.Add(new Material { Name = "Finish", SurfaceForegroundPatternId = pattern });
        var type = doc.Add(new FloorType { Name = "Finish" });
        // The floor type's single 0.1 ft Finish1 layer carries the material, so the surface
        // pattern reaches the floor through its type; ElementId.InvalidElementId gives a floor
        // with no pattern.
        type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(
            [new CompoundStructureLayer(0.1, MaterialFunctionAssignment.Finish1, material.Id)]));
        // The outline, 0.25 to 19.75 by 0.25 to 9.75, lies on the walls' inner faces, and the
        // floor goes on a new level at elevation 0.
        Autodesk.Revit.DB.Floor.Create(doc, Rectangle(0.25, 0.25, 19.75, 9.75), type.Id, Level.Create(doc, 0).Id);
    }

    // Where a dimension line starts and ends along the view's up direction.
    private static (double, double) Span(Dimension dim) => (Math.Round(dim.Curve.GetEndPoint(0).Y, 6), Math.Round(dim.Curve.GetEndPoint(1).Y, 6));

    /// <summary>
    /// Only the left side is measured. The first string takes wall faces and the overall string
    /// takes only the extremes; the second string lies the 8 mm gap beyond the first.
    /// </summary>
    private static AutoDimensionSetup LeftWalls(bool outerOnly) => new()
    {
        Sides = new() { DimSides.Left }, OuterOnly = outerOnly, FirstOffsetMm = 10, GapMm = 8,
        Strings = new() { new DimStringSpec { Kinds = { DimKinds.Walls } }, new DimStringSpec { Kinds = { DimKinds.Walls }, OverallOnly = true } },
    };

    /// <summary>
    /// All Dimension elements in the document, which the tests index in the order the collector
    /// returns them.
    /// </summary>
    private static List<Dimension> Dimensions(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();

    [Fact]
    public void WallsGetStringsAtTheSetupOffsetsBeyondTheOutermostFace()
    {
        var (doc, view) = Room();
        var setup = LeftWalls(true);

        var report = Run(doc, view, setup);

        // With outer walls only, the first string has the four faces of the bottom and top walls
        // (y = -0.25, 0.25, 9.75, 10.25), giving three segments. The overall string has one
        // segment, so there are 2 dimensions and 4 segments.
        Assert.Equal(2, report.Dimensions);
        Assert.Equal(4, report.Segments);
        var dims = Dimensions(doc);
        // The left wall's outer face is at x = -0.25; 10 mm and 18 mm of paper at 1:100 lie beyond it.
        Assert.Equal(-(0.25 + 10 / 304.8 * 100), dims[0].Curve.GetEndPoint(0).X, 6);
        // 10 mm at 1:100 is 1000 mm / 304.8 = 3.281 ft, so x = -3.531. The second string's 18 mm
        // is the 10 mm first offset plus the 8 mm gap: 1800 / 304.8 = 5.906 ft, so x = -6.156.
        Assert.Equal(-(0.25 + 18 / 304.8 * 100), dims[1].Curve.GetEndPoint(0).X, 6);
        Assert.Equal(4, dims[0].References.Size);
        // The first string runs from the bottom wall's outer face to the top wall's outer face.
        Assert.Equal(-0.25, dims[0].Curve.GetEndPoint(0).Y, 6);
        Assert.Equal(10.25, dims[0].Curve.GetEndPoint(1).Y, 6);
        Assert.Equal(2, dims[1].References.Size);
    }

    [Fact]
    public void AnInteriorWallIsMeasuredOnlyWhenNotKeptToOuterWalls()
    {
        var (doc, view) = Room();
        var setup = LeftWalls(false);
        // Dropping the overall string leaves one dimension for Single below.
        setup.Strings.RemoveAt(1);

        Run(doc, view, setup);

        // Six references: the four outer-wall faces plus the interior wall's faces at y = 4.75 and
        // 5.25.
        Assert.Equal(6, Dimensions(doc).Single().References.Size);
    }

    [Fact]
    public void AViewWithNothingToDimensionIsReportedWithItsProblems()
    {
        var (doc, view) = Room(walls: false);

        var report = Run(doc, view, LeftWalls(true));

        Assert.Equal(0, report.Dimensions);
        // Each string reports its own problem, named by side, string number and kinds, and nothing
        // is placed.
        Assert.Equal(new[]
        {
            "Left, string 1 (Walls): fewer than two places to measure to.",
            "Left, string 2 (Overall: Walls): fewer than two places to measure to.",
        }, report.Problems);
        Assert.Empty(Dimensions(doc));
    }

    [Fact]
    public void TheEqCountTypeIsMadeOnceWithTheTemplateAroundTheCount()
    {
        var doc = new Document();
        var linear = doc.Add(new DimensionType { Name = "Linear" });
        var notes = new HashSet<string>();

        // The {n} marks where the segment count goes: text before it becomes the prefix (empty
        // here) and text after it becomes the suffix.
        var made = AutoDimensioner.CountType(doc, linear, "{n} EQ SPACED TILES", notes);
        // A second call with the same base type and template finds the type the first call made
        // instead of making another.
        var again = AutoDimensioner.CountType(doc, linear, "{n} EQ SPACED TILES", notes);

        Assert.Same(made, again);
        Assert.Equal("Linear - EQ count", made.Name);
        Assert.Equal(("", " EQ SPACED TILES"), (made.Prefix, made.Suffix));
        // notes holds one entry after both calls; since it is a set, a repeated identical note
        // would also leave only one.
        Assert.Single(notes);
    }

    [Fact]
    public void ModelPatternLinesOnAFloorMakeAnEqStringWithTheSetupsCountText()
    {
        var (doc, view) = Room();
        // Square tiles 2 ft apart: the lines across the left side's direction lie at y = 2, 4, 6 and 8.
        var tiles = new FillPattern { Target = FillPatternTarget.Model };
        // Grids at 0 and pi/2 radians, both 2 ft apart from the origin, make square tiles.
        tiles.Grids.Add((new UV(0, 0), 0, 2));
        tiles.Grids.Add((new UV(0, 0), Math.PI / 2, 2));
        Floor(doc, doc.Add(new FillPatternElement { Name = "Tiles", Pattern = tiles }).Id);
        var setup = AutoDimensionSetup.Default();
        // The default setup is used with only its count text changed; {n} receives the number of
        // equal segments.
        setup.EqText = "{n} TILES";

        var report = Run(doc, view, setup, countType: true);

        // Inside the floor (y from 0.25 to 9.75) the tile lines are at 2, 4, 6 and 8. The equal
        // string from 2 to 8 has three segments, so prefix + 3 + suffix reads 3 TILES.
        var eq = Dimensions(doc).Single(d => d.AreSegmentsEqual);
        Assert.Equal((2, 8), Span(eq));
        Assert.Equal("3 TILES", eq.DimensionType.Prefix + eq.NumberOfSegments + eq.DimensionType.Suffix);
        // The wall faces below and above the tiles are the plain rest of the first string.
        Assert.Equal(new[] { (-0.25, 2.0), (2.0, 8.0), (8.0, 10.25) }, Dimensions(doc).Take(3).Select(Span));
        // Only the tile string counts as EQ, and report.Dimensions matches every dimension in the
        // document.
        Assert.Equal((1, Dimensions(doc).Count), (report.EqDimensions, report.Dimensions));
        Assert.Empty(report.Notes);
    }

    [Fact]
    public void FilledRegionAndFloorEdgesAndColumnExteriorFacesAreMeasured()
    {
        var (doc, view) = Room();
        // With no pattern id, the floor gives only its edges at y = 0.25 and 9.75 to measure.
        Floor(doc, ElementId.InvalidElementId);
        var regionType = doc.Add(new FilledRegionType { Name = "Hatch" });
        // The region spans y = 3 to 6, which becomes the first string's span.
        FilledRegion.Create(doc, regionType.Id, view.Id, Rectangle(8, 3, 12, 6));
        // Two columns 1 ft square; the face of each further from the room's middle is its exterior.
        foreach (var y in new[] { 1.0, 8.0 })
            doc.Add(new FamilyInstance
            {
                StructuralType = Autodesk.Revit.DB.Structure.StructuralType.Column, Location = new LocationPoint(new XYZ(10, y + 0.5, 0)),
                Box = new BoundingBoxXYZ { Min = new XYZ(9.5, y, 0), Max = new XYZ(10.5, y + 1, 10) },
            });
        // OuterOnly false lets strings reach elements inside the room; each of the three strings
        // below measures one kind.
        var setup = LeftWalls(false);
        setup.Strings = new()
        {
            new DimStringSpec { Kinds = { DimKinds.FilledRegions } },
            new DimStringSpec { Kinds = { DimKinds.SlabEdges } },
            new DimStringSpec { Kinds = { DimKinds.Columns }, WallsTo = WallMeasure.Exterior },
        };

        var report = Run(doc, view, setup);

        // Each string has exactly two references. The region's edges are at 3 and 6 and the
        // floor's at 0.25 and 9.75. The columns' exterior faces are at 1 (lower column, 1 to 2)
        // and 9 (upper column, 8 to 9), the faces further from the room's middle at y = 5.
        Assert.Equal(new[] { (3.0, 6.0), (0.25, 9.75), (1.0, 9.0) }, Dimensions(doc).Select(Span));
        Assert.All(Dimensions(doc), d => Assert.Equal(2, d.References.Size));
        Assert.Empty(report.Problems);
    }
}
