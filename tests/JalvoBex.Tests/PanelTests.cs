/*
 * Tests the panel's saved-family library and the family loader. SavedLibrary keeps families per
 * user, with a lock message that RecordAccess sets or clears. FamilyLoader downloads a family from
 * a URL, loads it, stamps its types with the license code, asks for one type to be placed and
 * saves the family. The family can later be placed from the saved copy without a download until
 * access is withdrawn.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using JalvoBex.Revit;

namespace JalvoBex.Tests;

/// <summary>
/// Shares the Revit host collection with EstimatorTests, so these tests don't run in parallel with
/// those.
/// </summary>
[Collection("Revit host")]
public class PanelTests
{
    /// <summary>
    /// Writes the given type names as the lines of name.rfa in a new temp folder, which is where a
    /// loaded family's types come from here.
    /// </summary>
    static string Downloaded(string name, params string[] types)
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, name + ".rfa");
        File.WriteAllLines(file, types);
        return file;
    }

    [Fact]
    public void SavedFamiliesAreKeptPerUserListedByTitleLockedAndRemoved()
    {
        var saved = new SavedLibrary(Directory.CreateTempSubdirectory().FullName);
        saved.CurrentUser = 7;
        saved.Save(7, new SavedFamily { FamilyId = 2, Title = "Table" }, Downloaded("Table", "Round"));
        saved.Save(7, new SavedFamily { FamilyId = 1, Title = "chair" }, Downloaded("Chair", "Arm"));

        // A new library over the same folder still knows user 7, so the current user is kept on
        // disk and not only in memory.
        Assert.Equal(7, new SavedLibrary(saved.PageFolder).CurrentUser);
        // Ids are listed in order, 1 before 2, even though 2 was saved first.
        Assert.Equal(new[] { 1, 2 }, saved.SavedIds(7));
        Assert.Empty(saved.List(8));
        Assert.True(File.Exists(saved.FilePath(7, saved.Find(7, 2))));

        // Ids in the first list but missing from the second get a lock message, so 1 is locked and
        // 2 stays open.
        saved.RecordAccess(7, [1, 2], [2]);
        Assert.NotEmpty(saved.Find(7, 1).LockMessage);
        Assert.Equal("", saved.Find(7, 2).LockMessage);
        // Naming 1 as accessible again clears its message.
        saved.RecordAccess(7, [1], [1]);
        Assert.Equal("", saved.Find(7, 1).LockMessage);

        saved.Remove(7, 1);
        Assert.Null(saved.Find(7, 1));
        Assert.Equal(new[] { 2 }, saved.SavedIds(7));
    }

    /// <summary>A server on this machine, at a free port.</summary>
    internal static System.Net.HttpListener ListenOnThisMachine(out int port)
    {
        var listener = new System.Net.HttpListener();
        port = 0;
        // Random ports from 20000 to 59999 are tried until one starts. The loop has no limit, and
        // each failed try gets a new listener for the next one.
        for (var random = new Random(); port == 0;)
        {
            int p = random.Next(20000, 60000);
            listener.Prefixes.Clear();
            listener.Prefixes.Add($"http://localhost:{p}/");
            try { listener.Start(); port = p; } catch (System.Net.HttpListenerException) { listener = new System.Net.HttpListener(); }
        }
        return listener;
    }

    [Fact]
    public async Task ADownloadedFamilyIsLoadedStampedPlacedAndKeptToLoadAgain()
    {
        // The family file is served by a server on this machine; the stand-in reads its lines as type names.
        var listener = ListenOnThisMachine(out int port);
        // The server answers one request only, with two type names.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes("Arm\nPlain"));
            context.Response.Close();
        });
        var doc = new Document { Application = new Autodesk.Revit.ApplicationServices.Application() };
        var ui = new UIDocument(doc);
        // The host is set so the loader's external events reach this document; it is cleared in
        // finally for the other tests.
        ExternalEvent.Host = new UIApplication(doc.Application) { ActiveUIDocument = ui };
        var saved = new SavedLibrary(Directory.CreateTempSubdirectory().FullName);
        var loader = new FamilyLoader(saved);
        int placements = 0;
        loader.PlacementStarted += () => placements++;
        var replies = new List<(bool Ok, string Message)>();
        try
        {
            // The callback receives each outcome as ok and a message; the last reply tells whether
            // the load went through.
            await loader.BeginAsync(new Uri($"http://localhost:{port}/files/17"), "Chair", "Plain", null, 7,
                new SavedFamily { FamilyId = 17, Title = "Chair" }, "https://example.org/chair", "Brand", "LC-17", 17,
                (ok, m) => replies.Add((ok, m)));
            await served;
            Assert.True(replies[^1].Ok, replies[^1].Message);
            Assert.Equal("Plain", ui.PlacementRequested.Name);
            // Both types of the family are stamped with LC-17, not only the placed one.
            Assert.Equal(new[] { "LC-17", "LC-17" }, LicenseStamp.Read(doc).Select(r => r.Code));
            // The page address passed in is written to the placed type's URL parameter.
            Assert.Equal("https://example.org/chair", ui.PlacementRequested.get_Parameter(BuiltInParameter.ALL_MODEL_URL).AsString());

            // This placement comes from the saved copy, since the server has already answered its
            // one request.
            await loader.BeginSavedAsync(7, 17, "Arm", (ok, m) => replies.Add((ok, m)));
            Assert.True(replies[^1].Ok, replies[^1].Message);
            Assert.Equal("Arm", ui.PlacementRequested.Name);
            Assert.Equal(2, placements);

            saved.RecordAccess(7, [17], []);
            await loader.BeginSavedAsync(7, 17, "Arm", (ok, m) => replies.Add((ok, m)));
            // With 17 no longer accessible, the saved copy is refused and the reply carries the
            // library's lock message.
            Assert.Equal((false, saved.Find(7, 17).LockMessage), replies[^1]);
        }
        finally { ExternalEvent.Host = null; listener.Stop(); }
    }
}
