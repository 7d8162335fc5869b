using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMEstimator.Core.Logging;
using BIMEstimator.Core.Scanning;
using BIMEstimator.Data;
using BIMEstimator.Revit;
using BIMEstimator.RevitAdapter.Bridge;
using BIMEstimator.RevitAdapter.Scanning;

namespace JalvoBex.Tests;

[Collection("Revit host")]
public class EstimatorTests
{
    static string TempDb() => Path.Combine(Path.GetTempPath(), "estimator-" + Guid.NewGuid().ToString("N"), "estimator.db");

    static FileEstimatorLog Log(string db) => new(Path.Combine(Path.GetDirectoryName(db)!, "logs"));

    [Fact]
    public void Open_creates_the_database_and_a_second_open_finds_the_same_data()
    {
        var path = TempDb();
        var first = EstimatorDatabase.Open(path, Log(path));
        var project = first.Projects.Ensure("C:/jobs/tower.rvt", "Tower");
        var scan = first.Scans.Record(project, "test", new[] { new ModelElement("w-1", 1001, "Walls", "Basic Wall") });

        var second = EstimatorDatabase.Open(path, Log(path));

        Assert.Equal(0, first.Migration.FromVersion);
        Assert.Equal(first.Migration.ToVersion, second.Migration.FromVersion);
        Assert.Equal(project, second.Projects.Ensure("C:/jobs/tower.rvt", "Tower"));
        Assert.Equal("w-1", Assert.Single(second.Scans.Elements(scan)).UniqueId);
    }

    [Fact]
    public async Task A_scan_of_two_walls_and_a_floor_records_three_elements()
    {
        var doc = new Document("Tower");
        doc.Add(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), Name = "Basic Wall" });
        doc.Add(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), Name = "Basic Wall" });
        doc.Add(new Floor { Category = Category.GetCategory(doc, BuiltInCategory.OST_Floors), Name = "Slab" });
        doc.Add(new WallType { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls) });
        var path = TempDb();
        var log = Log(path);
        var db = EstimatorDatabase.Open(path, log);
        ExternalEvent.Host = new UIApplication(new Autodesk.Revit.ApplicationServices.Application())
        { ActiveUIDocument = new UIDocument(doc) };
        try
        {
            using var bridge = RevitBridge.Create(log);
            var result = await new ScanService(new RevitModelSource(bridge, log),
                db.Projects, db.Scans, db.Mapping, log, agent: "test").ScanAsync();

            Assert.Equal(3, result.ElementCount);
            Assert.Equal(new[] { "Walls", "Walls", "Floors" }, db.Scans.Elements(result.ScanId).Select(e => e.Category));
        }
        finally { ExternalEvent.Host = null; }
    }

    [Fact]
    public void Ensure_extracts_the_library_once_and_reuses_it()
    {
        var path = NativeSqliteFile.Ensure();
        File.Delete(path);

        Assert.Equal(path, NativeSqliteFile.Ensure());
        var length = new FileInfo(path).Length;
        var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, written);

        Assert.Equal(path, NativeSqliteFile.Ensure());
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
        Assert.Equal(length, new FileInfo(path).Length);
        Assert.Equal((byte)'M', File.ReadAllBytes(path)[0]);
    }

    [Fact]
    public void ForThisPc_is_signed_out_with_no_stored_pass_and_with_a_forged_one()
    {
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        try
        {
            Assert.Equal(BIMEstimator.Core.Abstractions.AccessLevel.SignedOut, EstimatorAccess.ForThisPc().Check().Level);
            JalvoBex.Revit.SubscriberPass.Store("eyJ1c2VyIjo3LCJwbGFuIjoidGVhbSJ9.forged");
            var forged = EstimatorAccess.ForThisPc().Check();
            Assert.Equal(BIMEstimator.Core.Abstractions.AccessLevel.SignedOut, forged.Level);
            Assert.NotEmpty(forged.Problem);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
        }
    }
}
