using Autodesk.Revit.DB;
using JalvoBex.Revit;

namespace JalvoBex.Tests;

public class AutoDimensionTests
{
    // A 20 x 10 ft room of 0.5 ft walls drawn clockwise, and an interior wall that touches neither end wall.
    private static (Document Doc, View View) Room(bool walls = true)
    {
        var doc = new Document();
        var view = doc.Add(new ViewPlan { Name = "Level 1", Scale = 100 });
        if (!walls) return (doc, view);
        var level = Level.Create(doc, 0);
        var type = doc.Add(new WallType { Name = "Generic" });
        type.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(
            [new CompoundStructureLayer(0.5, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId)]));
        void Wall(double x0, double y0, double x1, double y1) =>
            Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)),
                type.Id, level.Id, 10, 0, false, false);
        Wall(0, 10, 20, 10); Wall(20, 10, 20, 0); Wall(20, 0, 0, 0); Wall(0, 0, 0, 10);
        Wall(5, 5, 15, 5);
        return (doc, view);
    }

    // Measures in a scratch transaction that is rolled back, then places, as the command does.
    private static AutoDimensionReport Run(Document doc, View view, AutoDimensionSetup setup)
    {
        var type = doc.Add(new DimensionType { Name = "Linear" });
        var targets = new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements().ToList();
        var measurer = new AutoDimensioner(doc, view, targets);
        using (var scratch = new Transaction(doc, "measure"))
        {
            scratch.Start();
            measurer.Measure(setup, null);
            scratch.RollBack();
        }
        return measurer.Place(setup, type, type);
    }

    private static AutoDimensionSetup LeftWalls(bool outerOnly) => new()
    {
        Sides = new() { DimSides.Left }, OuterOnly = outerOnly, FirstOffsetMm = 10, GapMm = 8,
        Strings = new() { new DimStringSpec { Kinds = { DimKinds.Walls } }, new DimStringSpec { Kinds = { DimKinds.Walls }, OverallOnly = true } },
    };

    private static List<Dimension> Dimensions(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();

    [Fact]
    public void WallsGetStringsAtTheSetupOffsetsBeyondTheOutermostFace()
    {
        var (doc, view) = Room();
        var setup = LeftWalls(true);

        var report = Run(doc, view, setup);

        Assert.Equal(2, report.Dimensions);
        Assert.Equal(4, report.Segments);
        var dims = Dimensions(doc);
        // The left wall's outer face is at x = -0.25; 10 mm and 18 mm of paper at 1:100 lie beyond it.
        Assert.Equal(-(0.25 + 10 / 304.8 * 100), dims[0].Curve.GetEndPoint(0).X, 6);
        Assert.Equal(-(0.25 + 18 / 304.8 * 100), dims[1].Curve.GetEndPoint(0).X, 6);
        Assert.Equal(4, dims[0].References.Size);
        Assert.Equal(-0.25, dims[0].Curve.GetEndPoint(0).Y, 6);
        Assert.Equal(10.25, dims[0].Curve.GetEndPoint(1).Y, 6);
        Assert.Equal(2, dims[1].References.Size);
    }

    [Fact]
    public void AnInteriorWallIsMeasuredOnlyWhenNotKeptToOuterWalls()
    {
        var (doc, view) = Room();
        var setup = LeftWalls(false);
        setup.Strings.RemoveAt(1);

        Run(doc, view, setup);

        Assert.Equal(6, Dimensions(doc).Single().References.Size);
    }

    [Fact]
    public void AViewWithNothingToDimensionIsReportedWithItsProblems()
    {
        var (doc, view) = Room(walls: false);

        var report = Run(doc, view, LeftWalls(true));

        Assert.Equal(0, report.Dimensions);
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

        var made = AutoDimensioner.CountType(doc, linear, "{n} EQ SPACED TILES", notes);
        var again = AutoDimensioner.CountType(doc, linear, "{n} EQ SPACED TILES", notes);

        Assert.Same(made, again);
        Assert.Equal("Linear - EQ count", made.Name);
        Assert.Equal(("", " EQ SPACED TILES"), (made.Prefix, made.Suffix));
        Assert.Single(notes);
    }
}
