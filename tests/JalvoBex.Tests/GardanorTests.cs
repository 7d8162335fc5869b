/*
 * Tests building a family from a JSON draft of sketches and parts, reading a built family back
 * into a draft, exporting its parts to .glb, and the validation errors that stop a part being
 * built. Family starts a family document from the category's template and Built runs
 * GardanorBuilder on it. Shape turns a sketch into text so that two drafts' sketches can be
 * compared.
 */
using Autodesk.Revit.DB;
using JalvoBex.Revit;

namespace JalvoBex.Tests;

public class GardanorTests
{
    // A table: a top extruded in the top view, a leg blended from a wide foot to a narrow head, a round
    // pad turned under it, a rail swept round two sides under the top and a brace that narrows along an arc.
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
              { "type": "line", "from": [20, 20], "to": [-20, 20] }, { "type": "line", "from": [-20, 20], "to": [-20, -20] } ] } ] },
            { "id": "rail", "path": [ { "type": "line", "from": [-250, -150], "to": [250, -150] }, { "type": "line", "from": [250, -150], "to": [250, 150] } ] } ] },
            "front": { "sketches": [
              { "id": "pad", "loops": [ { "segments": [
                { "type": "line", "from": [0, -10], "to": [40, -10] }, { "type": "line", "from": [40, -10], "to": [40, 0] },
                { "type": "line", "from": [40, 0], "to": [0, 0] }, { "type": "line", "from": [0, 0], "to": [0, -10] } ] } ] },
              { "id": "brace", "path": [ { "type": "arc", "from": [30, 100], "mid": [200, 300], "to": [250, 650] } ] } ] },
            "profile": { "sketches": [
              { "id": "bar", "loops": [ { "segments": [
                { "type": "line", "from": [-10, -10], "to": [10, -10] }, { "type": "line", "from": [10, -10], "to": [10, 10] },
                { "type": "line", "from": [10, 10], "to": [-10, 10] }, { "type": "line", "from": [-10, 10], "to": [-10, -10] } ] } ] },
              { "id": "thin", "loops": [ { "segments": [
                { "type": "line", "from": [-5, -5], "to": [5, -5] }, { "type": "line", "from": [5, -5], "to": [5, 5] },
                { "type": "line", "from": [5, 5], "to": [-5, 5] }, { "type": "line", "from": [-5, 5], "to": [-5, -5] } ] } ] } ] } },
          "parts": [
            { "name": "Top", "form": "extrusion", "profile": { "view": "top", "sketch": "top" }, "start": 700, "end": 740,
              "constraints": [ { "lock": "top", "to": "Tabletop" } ] },
            { "name": "Leg", "form": "blend", "profile": { "view": "top", "sketch": "foot" },
              "endProfile": { "view": "top", "sketch": "head" }, "start": 0, "end": 700 },
            { "name": "Pad", "form": "revolution", "profile": { "view": "front", "sketch": "pad" }, "axis": { "from": [0, -10], "to": [0, 0] } },
            { "name": "Rail", "form": "sweep", "path": { "view": "top", "sketch": "rail" }, "at": 680, "profile": { "view": "profile", "sketch": "bar" } },
            { "name": "Brace", "form": "sweptblend", "path": { "view": "front", "sketch": "brace" },
              "profile": { "view": "profile", "sketch": "bar" }, "endProfile": { "view": "profile", "sketch": "thin" } } ] }
        """;

    /// <summary>A new family from the model template Build family takes for a category, as Revit starts one.</summary>
    static Document Family(string category)
    {
        // The category's first template name is used; NewFamilyDocument opens a template by path,
        // so an empty file of that name is first written into a new temporary folder.
        var template = Path.Combine(Directory.CreateTempSubdirectory().FullName, GardanorBuilder.TemplateNames(category)[0]);
        File.WriteAllText(template, "");
        return new Autodesk.Revit.ApplicationServices.Application().NewFamilyDocument(template);
    }

    /// <summary>
    /// Builds each part the draft allows; problems stay on the builder and aren't checked here.
    /// </summary>
    static Document Built(FbDraft draft)
    {
        var doc = Family(draft.Category);
        new GardanorBuilder(doc, draft).Run();
        return doc;
    }

    /// <summary>
    /// Each segment becomes from&gt;to with both coordinates. Joining across loops keeps segment
    /// and loop order but not where one loop ends, so equal Shapes mean the same segments in the
    /// same order.
    /// </summary>
    static string Shape(FbDraft d, FbSketchRef r) =>
        string.Join(" ", d.Sketch(r).Loops.SelectMany(l => l.Segments).Select(s => $"{s.From[0]},{s.From[1]}>{s.To[0]},{s.To[1]}"));

    [Fact]
    public void AValidDraftBuildsItsPartsIntoTheFamily()
    {
        var draft = FbDraft.Parse(Table);
        // Only errors fail here; warnings are allowed.
        Assert.DoesNotContain(FbValidator.Check(draft), i => i.IsError);
        var doc = Family(draft.Category);
        var builder = new GardanorBuilder(doc, draft);
        builder.Run();

        // Built lists parts in draft order as name and form, with sweptblend shown as swept blend.
        Assert.Equal(new[] { "Top: extrusion", "Leg: blend", "Pad: revolution", "Rail: sweep", "Brace: swept blend" }, builder.Built);
        Assert.Empty(builder.Problems);
        // The one lock is Top's top face to the Tabletop plane, and it held.
        Assert.Equal((1, 0), (builder.Locks, builder.LockFailures));
        Assert.Equal(BuiltInCategory.OST_Furniture, doc.OwnerFamily.FamilyCategory.BuiltInCategory);
        var top = new FilteredElementCollector(doc).OfClass(typeof(Extrusion)).Cast<Extrusion>().Single();
        // 740 mm / 304.8 = 2.428 ft: the top's highest point lies on the Tabletop plane, which is
        // at the extrusion's end.
        Assert.Equal(740 / 304.8, top.get_BoundingBox(null).Max.Z, 9);
    }

    [Fact]
    public void ReadFamilyWritesADraftOfTheSameParts()
    {
        var draft = FbDraft.Parse(Table);
        // A category unlike the template's shows that the read draft takes its category from the
        // family.
        draft.Category = "Furniture Systems";
        var reader = new GardanorReader(Built(draft), "Table");
        // Writing the read draft to JSON and parsing it again checks the text round trip, not only
        // the objects.
        var read = FbDraft.Parse(FbRead.ToIndentedJson(reader.Read()));

        Assert.DoesNotContain(FbValidator.Check(read), i => i.IsError);
        Assert.Equal(draft.Category, read.Category);
        // Planes come back by name, in the order the draft gave them.
        Assert.Equal(new[] { "Left", "Right", "Tabletop" }, read.AllPlanes.Select(p => p.Name));
        var top = read.AllParts.Single(p => p.Form == "extrusion");
        var leg = read.AllParts.Single(p => p.Form == "blend");
        // Start and end come back in the draft's millimetres, not in feet.
        Assert.Equal((700.0, 740.0), (top.Start.Value, top.End.Value));
        Assert.Equal((0.0, 700.0), (leg.Start.Value, leg.End.Value));
        Assert.Equal("top Tabletop", string.Join(";", top.AllConstraints.Select(c => c.Lock + " " + c.To)));
        // Parts[0] is Top and Parts[1] is Leg; matching Shapes means the read sketches have the
        // same segments as the ones built from.
        Assert.Equal(Shape(draft, draft.Parts[0].Profile), Shape(read, top.Profile));
        Assert.Equal(Shape(draft, draft.Parts[1].Profile), Shape(read, leg.Profile));
        Assert.Equal(Shape(draft, draft.Parts[1].EndProfile), Shape(read, leg.EndProfile));
    }

    [Fact]
    public void EachPartOfABuiltFamilyExportsToGlbAsAClosedSolid()
    {
        var draft = FbDraft.Parse(Table);
        // The top's material is linked to a family parameter, which names its part.
        draft.Parameters = [new FbParameter { Name = "Top Finish", Kind = "material" }];
        // Only Top gets a material parameter.
        draft.Parts[0].MaterialParameter = "Top Finish";
        var doc = Built(draft);
        var exporter = new FamilyExporter(doc, new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Single());
        exporter.Run();

        // Part names: Top_Finish for the top, with its space turned to an underscore, and
        // Furniture, the category name, for the four parts with no material parameter.
        Assert.Equal(new[] { "Furniture", "Top_Finish" }, exporter.File.PartNames.Order());
        var (_, importer) = GlbTests.Imported(exporter.File.ToBytes());
        // Importing the exported file again gives five solids with no surfaces or failures, as
        // many as there are parts.
        Assert.Equal((5, 0, 0), (importer.Solids, importer.Surfaces, importer.Failed));
    }

    [Fact]
    public void APartWithTooFewPointsGetsItsIssueAndIsNotBuilt()
    {
        var draft = FbDraft.Parse(Table);
        // The foot loop becomes a line out and the same line back: two segments with no area
        // between them.
        draft.View("top").Sketches[1].Loops[0].Segments = [FbSegment.Line(-30, -30, 30, -30), FbSegment.Line(30, -30, -30, -30)];

        // Exactly one error, naming the part, the sketch and the view.
        var issue = Assert.Single(FbValidator.Check(draft), i => i.IsError);
        Assert.Equal("Part 'Leg': the loop in sketch 'foot' in the top view encloses no area.", issue.Message);
        var builder = new GardanorBuilder(Family(draft.Category), draft);
        builder.Run();
        // Leg is skipped while the other four parts still build, in draft order.
        Assert.Equal(new[] { "Top: extrusion", "Pad: revolution", "Rail: sweep", "Brace: swept blend" }, builder.Built);
        // The build problem is Build and the part name, followed by the validator's message.
        Assert.Contains(builder.Problems, p => p.StartsWith("Build Leg: Part 'Leg': the loop in sketch 'foot'"));
    }

    [Fact]
    public void ASecondLoopOutsideTheFirstIsNoHole()
    {
        var draft = FbDraft.Parse(Table);
        var foot = draft.View("top").Sketches[1].Loops[0].Segments;
        // The copy of the foot moved 500 in x spans x = 470 to 530, wholly beyond the top's edge
        // at x = 300, so it can't be a hole in the top's loop.
        draft.View("top").Sketches[0].Loops.Add(new FbLoop { Segments = foot.Select(s => FbSegment.Line(s.From[0] + 500, s.From[1], s.To[0] + 500, s.To[1])).ToList() });

        var issue = Assert.Single(FbValidator.Check(draft), i => i.IsError);
        // StartsWith is used because the message goes on after this sentence.
        Assert.StartsWith("Part 'Top': loop 2 in sketch 'top' in the top view is outside loop 1.", issue.Message);
    }
}
