/*
 * Tests for Family2DBuilder.Ensure, which builds a 2D detail family for a Catalog2D item at a
 * given size from a template file, saves it in a folder and returns its path, and for the Figure
 * drawing behind it. Site() makes a temp folder holding an empty template file under the builder's
 * first template name, and a project with a solid fill pattern and a filled region type using it.
 * Drawing() turns a family's lines and regions into strings, so two builds can be compared.
 */
using Autodesk.Revit.DB;
using JalvoBex.Revit;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace JalvoBex.Tests;

public class TwoDTests
{
    // A Detail Item template file and a project with a solid-filled region type to borrow.
    private static (RevitApp App, string Template, Document Project, string Folder) Site()
    {
        var folder = Path.Combine(Path.GetTempPath(), "twod-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var template = Path.Combine(folder, Family2DBuilder.TemplateNames[0]);
        File.WriteAllText(template, "");
        var project = new Document();
        var solid = project.Add(new FillPatternElement { Name = "Solid fill", Pattern = { IsSolidFill = true } });
        project.Add(new FilledRegionType { Name = "Solid black", ForegroundPatternId = solid.Id });
        return (new RevitApp(), template, project, folder);
    }

    /// <summary>
    /// Single throws unless exactly one catalog item matches the shelf, the name and the style.
    /// </summary>
    private static Item2D Item(string shelf, string name, Style2D style) =>
        Catalog2D.All.Single(i => i.Shelf == shelf && i.Name == name && i.Style == style);

    // What was drawn: every detail line's end points and every region's corners.
    private static List<string> Drawing(Document family) =>
        family.Elements.OfType<DetailCurve>().Select(c => $"L {c.GeometryCurve.GetEndPoint(0)} {c.GeometryCurve.GetEndPoint(1)}")
            .Concat(family.Elements.OfType<FilledRegion>().Select(r => "R " + string.Join(" ",
                r.GetBoundaries().SelectMany(l => l).Select(c => c.GetEndPoint(0)))))
            .ToList();

    [Fact]
    public void AChosenItemDrawsTheSameFamilyTwice()
    {
        var (app, template, project, folder) = Site();
        var item = Item(Catalog2D.VehiclesPlan, "Sedan", Style2D.Line);

        // The two builds go to different folders, so the second can't reuse the first's file and
        // must build again.
        Family2DBuilder.Ensure(app, item, 5000, template, Path.Combine(folder, "a"), project, out _);
        Family2DBuilder.Ensure(app, item, 5000, template, Path.Combine(folder, "b"), project, out _);

        Assert.Equal(2, app.FamilyDocuments.Count);
        var first = Drawing(app.FamilyDocuments[0]);
        Assert.NotEmpty(first);
        // Building the same item twice must draw exactly the same lines and regions.
        Assert.Equal(first, Drawing(app.FamilyDocuments[1]));
    }

    [Fact]
    public void BuildingAnItemPutsItsCurvesAndFilledRegionsIntoTheFamily()
    {
        var (app, template, project, folder) = Site();
        var item = Item(Catalog2D.VehiclesPlan, "Hatchback", Style2D.Colour);

        // 3600 is the size the item is built at, and the type name is expected to come from it.
        var path = Family2DBuilder.Ensure(app, item, 3600, template, folder, project, out var report);

        var family = app.FamilyDocuments.Single();
        var view = family.Elements.OfType<ViewPlan>().Single();
        var regions = family.Elements.OfType<FilledRegion>().ToList();
        var lines = family.Elements.OfType<DetailCurve>().ToList();
        Assert.True(File.Exists(path));
        Assert.Equal(item.TypeName(3600), family.FamilyManager.CurrentType.Name);
        Assert.Equal(0, report.Failed);
        Assert.True(report.Fills > 0 && report.Lines > 0);
        // The built family holds at least as many regions and lines as the report counts.
        Assert.True(regions.Count >= report.Fills && lines.Count >= report.Lines);
        // Every line and region is drawn in the family's one plan view.
        Assert.All(regions.Concat<Element>(lines), e => Assert.Equal(view.Id, e.OwnerViewId));
        // Each region is filled in its role's colour, in a type of that colour's name.
        var body = item.FigureAt(3600).Colour("body");
        var type = (FilledRegionType)family.GetElement(regions[0].TypeId);
        Assert.Contains(family.Elements.OfType<FilledRegionType>(), t => t.Name == "Gardanor 2D " + body.HexText);
        // A region type's name carries the hex of its own foreground colour, so each colour has a
        // type of its own.
        Assert.Equal(type.Name, "Gardanor 2D " + new Rgb(type.ForegroundPatternColor.Red, type.ForegroundPatternColor.Green, type.ForegroundPatternColor.Blue).HexText);
    }

    [Fact]
    public void AFamilyAlreadyInTheCacheIsReusedWithoutBuilding()
    {
        var (app, template, project, folder) = Site();
        var item = Item(Catalog2D.PeoplePlan, "Standing", Style2D.Line);
        var path = Family2DBuilder.Ensure(app, item, 600, template, folder, project, out _);

        // The same item, size and folder return the cached path. The report is null, and no second
        // family document is opened.
        var again = Family2DBuilder.Ensure(app, item, 600, template, folder, project, out var report);

        Assert.Equal(path, again);
        Assert.Null(report);
        Assert.Single(app.FamilyDocuments);
    }

    [Fact]
    public void AFamilyWithNothingDrawnFailsAndLeavesNoFile()
    {
        var (app, template, _, folder) = Site();
        // Plan people in colour are fills alone, and a project with no solid fill type gives none.
        var item = Item(Catalog2D.PeoplePlan, "Standing", Style2D.Colour);

        var ex = Assert.Throws<InvalidOperationException>(() =>
            Family2DBuilder.Ensure(app, item, 610, template, folder, new Document(), out _));

        Assert.StartsWith("Revit didn't accept any of the shapes.", ex.Message);
        Assert.Contains("no filled region type or solid fill", ex.Message);
        // No .rfa file is saved, and the family document opened for the build is closed.
        Assert.Empty(Directory.GetFiles(folder, "*.rfa"));
        Assert.True(app.FamilyDocuments.Single().IsClosed);
    }

    [Fact]
    public void ALineUnderALaterFillIsCutWhereTheFillCoversIt()
    {
        var figure = new Figure();
        figure.Lines().Detail([new V2(0, 0), new V2(10, 0)], smooth: false);
        // The body rectangle covers x 4 to 6 and y -1 to 1, so it lies across the middle of the
        // line drawn before it.
        figure.Add("body", Geo.Rect(4, -1, 6, 1), sharp: true);

        var sketch = figure.Draw(Style2D.Line).WithoutHiddenLines();

        // Only open lines are kept here, which leaves out the rectangle's own closed outline. The
        // first and last x of each piece are compared.
        var kept = sketch.Marks.OfType<LineMark>().Where(l => !l.Closed).Select(l => (l.Points[0].X, l.Points[^1].X)).ToList();
        Assert.Equal(new[] { (0.0, 4.0), (6.0, 10.0) }, kept);
    }
}
