/*
 * Tests for importing a plan JSON into a test Revit Document with PlanImporter, checking it with
 * FpChecker and working out wall tops under roofs with PlanGeometry. Each test starts from
 * Project(), which holds a generic layered wall, floor and roof type plus a stair and a railing
 * type, and from Json(), which fills the two slots in the Plan template. Import returns ok, a
 * message and notes. A failed import must leave the element list unchanged, and a repeated import
 * must rebuild only what changed. The last test runs the same import through PlanLoader, which
 * downloads the plan from a local HTTP listener named in plugin.json.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using JalvoBex.Revit;

namespace JalvoBex.Tests;

/// <summary>
/// xUnit runs the tests in one collection one at a time. Tests here change process-wide state:
/// XDG_CONFIG_HOME and the static ExternalEvent.Host.
/// </summary>
[Collection("Revit host")]
public class PlanTests
{
    // Four layered walls round a 6000 mm square, a floor painted on top, a hipped roof on the next level
    // and a straight stair up to it; {0} is wall w1's height and {1} extra entries for the openings list.
    const string Plan = """
        {"format":"Gardanor plan","version":1,"id":"p1","name":"House","units":"mm",
         "levels":[{"id":"l0","name":"Ground","elevation":0,"height":2800},{"id":"l1","name":"First","elevation":2800,"height":2800}],
         "materials":[{"id":"m1","name":"Oak","color":"#aa7744"}],
         "types":[{"id":"wt","category":"wall","name":"Brick 200","layers":[{"function":"finish1","thickness":15},{"function":"structure","thickness":200}]},
                  {"id":"ft","category":"floor","name":"Slab","layers":[{"function":"structure","thickness":150}]},
                  {"id":"rf","category":"roof","name":"Tiles","layers":[{"function":"structure","thickness":250}]},
                  {"id":"dt","category":"door","name":"Door","width":900,"height":2100,"leaves":1},
                  {"id":"st","category":"stair","name":"Stair","riser":175,"tread":280},
                  {"id":"rt","category":"railing","name":"Guard","height":900,"spacing":100}],
         "walls":[{"id":"w1","level":"l0","type":"wt","start":[0,0],"end":[6000,0],"height":{0},"topToRoof":false,"paint":{"left":"m1"}},
                  {"id":"w2","level":"l0","type":"wt","start":[6000,0],"end":[6000,6000],"height":2800,"topToRoof":false},
                  {"id":"w3","level":"l0","type":"wt","start":[6000,6000],"end":[0,6000],"height":2800,"topToRoof":false},
                  {"id":"w4","level":"l0","type":"wt","start":[0,6000],"end":[0,0],"height":2800,"topToRoof":false}],
         "floors":[{"id":"f1","level":"l0","type":"ft","outline":[[0,0],[6000,0],[6000,6000],[0,6000]],"paint":{"top":"m1"}}],
         "roofs":[{"id":"r1","level":"l1","type":"rf","outline":[[0,0],[6000,0],[6000,6000],[0,6000]],"slopes":[30,30,30,30]}],
         "openings":[{1}],
         "stairs":[{"id":"s1","level":"l0","top":"l1","type":"st","path":[[1000,1000],[1000,5500]],"width":1000,"railings":"both","railing":"rt"}]}
        """;

    /// <summary>
    /// Replace is used instead of string.Format because the JSON's own braces would break format
    /// parsing. For example, Json(2500) gives w1 a height of 2500, and an empty openings value
    /// leaves "openings":[].
    /// </summary>
    static string Json(int height = 2800, string openings = "") =>
        Plan.Replace("{0}", height.ToString()).Replace("{1}", openings);

    static Document Project()
    {
        // The document gets an Application object, which the last test also passes to the
        // UIApplication it builds.
        var doc = new Document { Application = new Autodesk.Revit.ApplicationServices.Application() };
        var wall = doc.Add(new WallType { Name = "Generic" });
        // One 0.5 ft structural layer. The floor and roof types below copy this structure, so each
        // category has a layered type.
        wall.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(
            [new CompoundStructureLayer(0.5, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId)]));
        foreach (var type in new HostObjAttributes[] { doc.Add(new FloorType { Name = "Generic" }), doc.Add(new RoofType { Name = "Generic" }) })
            type.SetCompoundStructure(wall.GetCompoundStructure());
        doc.Add(new StairsType { Name = "Monolithic", ConstructionMethod = StairsConstructionMethod.CastInPlace });
        doc.Add(new RailingType { Name = "Guardrail", TopRailHeight = 3 });
        return doc;
    }

    [Fact]
    public void ImportBuildsTheWallsTheFloorTheRoofAndTheStair()
    {
        var doc = Project();
        // The plan has to pass the checker before the import result means anything.
        Assert.Empty(FpChecker.Errors(FpPlan.Parse(Json())));

        var (ok, message, notes) = PlanImporter.Import(doc, Json());

        Assert.True(ok, message);
        Assert.Empty(notes);
        Assert.Single(doc.Elements.OfType<Floor>());
        Assert.Single(doc.Elements.OfType<FootPrintRoof>());
        var walls = doc.Elements.OfType<Wall>().ToList();
        Assert.Equal(4, walls.Count);
        // 2800 mm in Revit's feet is 2800 / 304.8, about 9.186.
        Assert.Equal(2800 / 304.8, walls[0].get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 6);
        // The finish layer comes first, on the exterior, which faces the wall's left.
        var brick = walls[0].WallType.GetCompoundStructure();
        // Of wt's two layers, finish1 (15 mm) becomes the single exterior shell layer and none is
        // interior.
        Assert.Equal((1, 0), (brick.GetNumberOfShellLayers(ShellLayerType.Exterior), brick.GetNumberOfShellLayers(ShellLayerType.Interior)));
        // w1's "left" paint is m1, Oak, so its exterior side face should carry that material.
        var painted = (Face)walls[0].GetGeometryObjectFromReference(HostObjectUtils.GetSideFaces(walls[0], ShellLayerType.Exterior)[0]);
        Assert.Equal("Oak", doc.GetElement(painted.MaterialElementId)?.Name);
        var stair = Assert.Single(doc.Elements.OfType<Stairs>());
        // The stair climbs from l0 at 0 to l1 at 2800, and 2800 / 175 mm risers gives 16.
        Assert.Equal(16, stair.DesiredRisersNumber);
        Assert.Single(stair.GetStairsRuns());
        Assert.Single(stair.GetAssociatedRailings());
    }

    [Fact]
    public void AnImportThatFailsLeavesTheProjectAsItWas()
    {
        var doc = Project();
        // With no roof type left, the import has to fail, and the snapshot taken next shows
        // whether anything it had made is left behind.
        doc.Delete(doc.Elements.OfType<RoofType>().Single().Id);
        var before = doc.Elements.ToList();

        var (ok, message, _) = PlanImporter.Import(doc, Json());

        Assert.False(ok);
        Assert.Contains("no layered roof type", message);
        // Assert.Equal on two sequences compares them item by item, so the same elements must
        // remain in the same order.
        Assert.Equal(before, doc.Elements);
    }

    [Fact]
    public void ADoorTooNearItsWallsEndIsAnIssue()
    {
        // w1 is 6000 mm long and door type dt is 900 mm wide, so placed at 5800 the door has no
        // room before the wall's end.
        var plan = FpPlan.Parse(Json(openings: """{"id":"d1","kind":"door","type":"dt","wall":"w1","at":5800,"sill":0}"""));

        var issue = Assert.Single(FpChecker.Errors(plan));

        Assert.Equal("d1", issue.Id);
        Assert.Contains("doesn't fit in its wall", issue.Message);
    }

    [Fact]
    public void AWallUnderAClockwiseRoofStopsUnderItsSlope()
    {
        // An L-shaped roof drawn clockwise, over a 215 mm wall in its narrow arm 500 mm in from the edge.
        var plan = FpPlan.Parse(Json().Replace("[[0,0],[6000,0],[6000,6000],[0,6000]],\"slopes\":[30,30,30,30]",
            "[[0,0],[0,6000],[3000,6000],[3000,3000],[6000,3000],[6000,0]],\"slopes\":[30,30,30,30,30,30]"));
        // The wall's thickness is 215 mm, the sum of wt's 15 and 200 mm layers. It stands on l0 at
        // x = 500, inside the arm that runs from x = 0 to 3000.
        var wall = new FpWall { Id = "w5", Level = "l0", Type = "wt", Start = [500, 3500], End = [500, 5500], Height = 2800 };
        // Height gained per millimetre of horizontal run on a 30° slope, about 0.577.
        var rise = Math.Tan(Math.PI / 6);

        // 1000 along the wall is (500, 4500). The nearest roof edge is x = 0, 500 mm away, and the
        // roof sits on l1 at 2800, so the top is about 2800 + 288.7.
        Assert.Equal(2800 + 500 * rise, PlanGeometry.WallTopAt(plan, wall, 1000), 6);
        // Only the first edge slopes; the rest are gable sides.
        plan.Roofs[0].Slopes = [30];
        // Only the x = 0 edge slopes now, and the wall runs parallel to it, so every top point has
        // the same height. 392.5 is 500 less half the wall's 215 mm, the wall's face nearer that
        // edge.
        Assert.All(PlanGeometry.WallTop(plan, wall, plan.Roofs[0], 2800), p => Assert.Equal(2800 + 392.5 * rise, p.Z, 6));
    }

    [Fact]
    public void ASecondImportRebuildsOnlyTheChangedWall()
    {
        var doc = Project();
        PlanImporter.Import(doc, Json());
        // Walls and the stair are stored by id, so the second import can be checked for which ones
        // it replaced.
        var before = doc.Elements.Where(e => e is Wall or Stairs).ToDictionary(e => e.Id, e => e);

        // Only w1's height differs between the two plans.
        var (ok, message, _) = PlanImporter.Import(doc, Json(height: 2500));

        Assert.True(ok, message);
        // The plan has 7 elements: 4 walls, a floor, a roof and a stair. Only w1 changed.
        Assert.Contains("1 updated, 6 unchanged", message);
        // The wall type made by the first import is reused, not added again.
        Assert.Single(doc.Elements.OfType<WallType>(), t => t.Name.StartsWith("Brick 200"));
        var after = doc.Elements.Where(e => e is Wall or Stairs).ToList();
        // Four walls and one stair.
        Assert.Equal(5, after.Count);
        // w1 is rebuilt as a new element with a new id, and the other five keep theirs.
        Assert.Single(after, e => !before.ContainsKey(e.Id));
        Assert.Equal(2500 / 304.8, after.OfType<Wall>().Single(e => !before.ContainsKey(e.Id))
            .get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble(), 6);
    }

    [Fact]
    public async Task ThePanelsImportDownloadsThePlanFromTheSiteAndBuildsIt()
    {
        // The site is the one plugin.json names: a server on this machine.
        var listener = PanelTests.ListenOnThisMachine(out int port);
        var config = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(config, "JalvoBex"));
        // plugin.json points the site at the local listener's port.
        File.WriteAllText(Path.Combine(config, "JalvoBex", "plugin.json"), $"{{\"siteUrl\": \"http://localhost:{port}\"}}");
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Load reads plugin.json from under XDG_CONFIG_HOME. The old value is put back straight
        // after, and if it was null, setting null removes the variable again.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var site = PluginSettings.Load().SiteUrl;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
        // The server answers exactly one request with the plan JSON, then closes the response.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = System.Text.Encoding.UTF8.GetBytes(Json());
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var doc = Project();
        // The UI host's active document is doc, so the loader builds into it. The finally block
        // clears the host and stops the listener, even if the load throws.
        Autodesk.Revit.UI.ExternalEvent.Host = new Autodesk.Revit.UI.UIApplication(doc.Application) { ActiveUIDocument = new Autodesk.Revit.UI.UIDocument(doc) };
        var replies = new List<(bool Ok, string Message)>();
        try
        {
            // A Uri with a path starting "/" replaces any path the site URL has. Each reply is
            // recorded, and the last one is checked.
            await new PlanLoader().BeginAsync(new Uri(site, "/plans/p1.fbplan.json"), "House", (ok, m) => replies.Add((ok, m)));
        }
        finally { Autodesk.Revit.UI.ExternalEvent.Host = null; listener.Stop(); }

        // Awaiting the server task brings up any error it met.
        await served;
        Assert.Equal(port, site.Port);
        Assert.True(replies[^1].Ok, replies[^1].Message);
        Assert.Equal(4, doc.Elements.OfType<Wall>().Count());
    }
}
