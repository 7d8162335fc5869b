using Autodesk.Revit.DB;
using JalvoBex.Revit;

namespace JalvoBex.Tests;

public class GardanorTests
{
    // A table: a top extruded in the top view and a leg blended from a wide foot to a narrow head.
    const string Table = """
        { "format": "GardanorBuilder draft", "version": 2, "name": "Table", "category": "Furniture", "units": "mm",
          "planes": [ { "name": "Left", "normal": "x", "offset": -300 }, { "name": "Right", "normal": "x", "offset": 300 },
            { "name": "Tabletop", "normal": "z", "offset": 740 } ],
          "views": { "top": { "sketches": [
            { "id": "top", "loops": [ { "segments": [
              { "type": "line", "from": [-300, -200], "to": [300, -200] }, { "type": "line", "from": [300, -200], "to": [300, 200] },
              { "type": "line", "from": [300, 200], "to": [-300, 200] }, { "type": "line", "from": [-300, 200], "to": [-300, -200] } ] } ] },
            { "id": "foot", "loops": [ { "segments": [
              { "type": "line", "from": [-30, -30], "to": [30, -30] }, { "type": "line", "from": [30, -30], "to": [30, 30] },
              { "type": "line", "from": [30, 30], "to": [-30, 30] }, { "type": "line", "from": [-30, 30], "to": [-30, -30] } ] } ] },
            { "id": "head", "loops": [ { "segments": [
              { "type": "line", "from": [-20, -20], "to": [20, -20] }, { "type": "line", "from": [20, -20], "to": [20, 20] },
              { "type": "line", "from": [20, 20], "to": [-20, 20] }, { "type": "line", "from": [-20, 20], "to": [-20, -20] } ] } ] } ] } },
          "parts": [
            { "name": "Top", "form": "extrusion", "profile": { "view": "top", "sketch": "top" }, "start": 700, "end": 740,
              "constraints": [ { "lock": "top", "to": "Tabletop" } ] },
            { "name": "Leg", "form": "blend", "profile": { "view": "top", "sketch": "foot" },
              "endProfile": { "view": "top", "sketch": "head" }, "start": 0, "end": 700 } ] }
        """;

    /// <summary>A family document as a template gives it: a level, its plan and a front elevation.</summary>
    static Document Family()
    {
        var doc = new Document("Table.rfa", isFamilyDocument: true) { Application = new Autodesk.Revit.ApplicationServices.Application() };
        var level = doc.Add(new Level { Name = "Ref. Level" });
        doc.Add(new ViewPlan { Name = "Ref. Level", ViewType = ViewType.FloorPlan, GenLevel = level });
        doc.Add(new View { Name = "Front", ViewType = ViewType.Elevation, ViewDirection = -XYZ.BasisY });
        return doc;
    }

    static Document Built(FbDraft draft)
    {
        var doc = Family();
        new GardanorBuilder(doc, draft).Run();
        return doc;
    }

    static string Shape(FbDraft d, FbSketchRef r) =>
        string.Join(" ", d.Sketch(r).Loops.SelectMany(l => l.Segments).Select(s => $"{s.From[0]},{s.From[1]}>{s.To[0]},{s.To[1]}"));

    [Fact]
    public void AValidDraftBuildsItsPartsIntoTheFamily()
    {
        var draft = FbDraft.Parse(Table);
        Assert.DoesNotContain(FbValidator.Check(draft), i => i.IsError);
        var doc = Family();
        var builder = new GardanorBuilder(doc, draft);
        builder.Run();

        Assert.Equal(new[] { "Top: extrusion", "Leg: blend" }, builder.Built);
        Assert.Empty(builder.Problems);
        Assert.Equal((1, 0), (builder.Locks, builder.LockFailures));
        Assert.Equal(BuiltInCategory.OST_Furniture, doc.OwnerFamily.FamilyCategory.BuiltInCategory);
        var top = new FilteredElementCollector(doc).OfClass(typeof(Extrusion)).Cast<Extrusion>().Single();
        Assert.Equal(740 / 304.8, top.get_BoundingBox(null).Max.Z, 9);
    }

    [Fact]
    public void ReadFamilyWritesADraftOfTheSameParts()
    {
        var draft = FbDraft.Parse(Table);
        var reader = new GardanorReader(Built(draft), "Table");
        var read = FbDraft.Parse(FbRead.ToIndentedJson(reader.Read()));

        Assert.DoesNotContain(FbValidator.Check(read), i => i.IsError);
        Assert.Equal(new[] { "Left", "Right", "Tabletop" }, read.AllPlanes.Select(p => p.Name));
        var top = read.AllParts.Single(p => p.Form == "extrusion");
        var leg = read.AllParts.Single(p => p.Form == "blend");
        Assert.Equal((700.0, 740.0), (top.Start.Value, top.End.Value));
        Assert.Equal((0.0, 700.0), (leg.Start.Value, leg.End.Value));
        Assert.Equal("top Tabletop", string.Join(";", top.AllConstraints.Select(c => c.Lock + " " + c.To)));
        Assert.Equal(Shape(draft, draft.Parts[0].Profile), Shape(read, top.Profile));
        Assert.Equal(Shape(draft, draft.Parts[1].Profile), Shape(read, leg.Profile));
        Assert.Equal(Shape(draft, draft.Parts[1].EndProfile), Shape(read, leg.EndProfile));
    }

    [Fact]
    public void APartWithTooFewPointsGetsItsIssueAndIsNotBuilt()
    {
        var draft = FbDraft.Parse(Table);
        draft.View("top").Sketches[1].Loops[0].Segments = [FbSegment.Line(-30, -30, 30, -30), FbSegment.Line(30, -30, -30, -30)];

        var issue = Assert.Single(FbValidator.Check(draft), i => i.IsError);
        Assert.Equal("Part 'Leg': the loop in sketch 'foot' in the top view encloses no area.", issue.Message);
        var builder = new GardanorBuilder(Family(), draft);
        builder.Run();
        Assert.Equal(new[] { "Top: extrusion" }, builder.Built);
        Assert.Contains(builder.Problems, p => p.StartsWith("Build Leg: Part 'Leg': the loop in sketch 'foot'"));
    }

    [Fact]
    public void ASecondLoopOutsideTheFirstIsNoHole()
    {
        var draft = FbDraft.Parse(Table);
        var foot = draft.View("top").Sketches[1].Loops[0].Segments;
        draft.View("top").Sketches[0].Loops.Add(new FbLoop { Segments = foot.Select(s => FbSegment.Line(s.From[0] + 500, s.From[1], s.To[0] + 500, s.To[1])).ToList() });

        var issue = Assert.Single(FbValidator.Check(draft), i => i.IsError);
        Assert.StartsWith("Part 'Top': loop 2 in sketch 'top' in the top view is outside loop 1.", issue.Message);
    }
}
