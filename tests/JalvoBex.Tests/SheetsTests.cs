/*
 * Tests for SheetExporter: two sheets in a test Document are named from NameParts through NameFor,
 * then exported to PDF and DWG folders. Other tests check that an empty run does nothing, that a
 * repeated name gets a number, and that a false answer from the progress callback stops the run.
 * TwoSheets builds the ExportItems by hand, and each test writes into a fresh temp folder from
 * Folder().
 */
using Autodesk.Revit.DB;
using BIMEstimator.Core.Export;
using JalvoBex.Revit;

namespace JalvoBex.Tests;

public class SheetsTests
{
    private static (SheetExporter, List<ExportItem>) TwoSheets(string zone1, string zone2)
    {
        var document = new Document("Tower");
        var ground = document.Add(new ViewSheet { ViewType = ViewType.DrawingSheet, SheetNumber = "A101", Name = "Ground floor" });
        var first = document.Add(new ViewSheet { ViewType = ViewType.DrawingSheet, SheetNumber = "A102", Name = "First floor" });
        // The Zone parameter on each sheet is what a NamePart called "Zone" reads.
        ground.Param("Zone").Set(zone1);
        first.Param("Zone").Set(zone2);
        // Built as ReadItems builds them: its sort compares through the Windows shell, absent here.
        var items = new[] { ground, first }.Select(s => new ExportItem
            { Id = s.Id, View = s, IsSheet = true, SheetNumber = s.SheetNumber, SheetName = s.Name }).ToList();
        return (new SheetExporter(document), items);
    }

    /// <summary>
    /// A new folder name is made for each call and not created here, so a test can check whether
    /// the exporter made it.
    /// </summary>
    private static string Folder() => Path.Combine(Path.GetTempPath(), "sheets-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void TwoSheetsGoToPdfAndDwgFoldersUnderTheNamesThePartsBuild()
    {
        var (exporter, items) = TwoSheets("North", "South");
        var parts = new List<NamePart>
        {
            new() { Parameter = "Sheet Number", Separator = "_" },
            new() { Parameter = "Zone", Prefix = "Z-" },
        };
        // For A101 the parts give its Sheet Number and the "_" separator, then "Z-" and its Zone:
        // "A101_Z-North".
        foreach (var item in items) item.CustomName = exporter.NameFor(item, parts);
        var settings = new ExportSettings { ExportPdf = true, ExportDwg = true, NameParts = parts };
        settings.Output.Folder = Folder();

        // The callback is given two numbers and returns true to keep going.
        var result = exporter.Export(items, items, settings, (done, all) => true);

        Assert.Equal(new[] { "A101_Z-North", "A102_Z-South" }, items.Select(i => i.CustomName));
        Assert.True(File.Exists(Path.Combine(settings.Output.Folder, "PDF", "A101_Z-North.pdf")));
        Assert.True(File.Exists(Path.Combine(settings.Output.Folder, "DWG", "A102_Z-South.dwg")));
        // Two sheets in two formats make 4 files.
        Assert.Equal(4, result.Made.Count);
        Assert.Empty(result.Failed);
    }

    [Fact]
    public void NothingChosenMakesNothingAndLeavesTheFolderAlone()
    {
        var (exporter, items) = TwoSheets("North", "South");
        var settings = new ExportSettings { ExportPdf = false, ExportDwg = false };
        settings.Output.Folder = Folder();
        var steps = 0;

        // One run has nothing chosen and only the output folder set. The other has both sheets but
        // neither format ticked.
        var unticked = exporter.Export(new List<ExportItem>(), new List<ExportItem>(), new ExportSettings { Output = settings.Output }, (d, a) => ++steps > 0);
        var noFormat = exporter.Export(items, items, settings, (d, a) => ++steps > 0);

        foreach (var result in new[] { unticked, noFormat })
        {
            Assert.Equal(settings.Output.Folder, result.Folder);
            Assert.Empty(result.Made);
            Assert.Empty(result.Skipped);
            Assert.Empty(result.Failed);
            Assert.False(result.Cancelled);
        }
        // The progress callback is never called in either run.
        Assert.Equal(0, steps);
        // The output folder is not created when there is nothing to make.
        Assert.False(Directory.Exists(settings.Output.Folder));
    }

    [Fact]
    public void TheSameNameTwiceGetsANumberAndStoppingEndsTheRunAfterTheCurrentFile()
    {
        // Both sheets are in zone North, so naming by Zone alone gives both the name "North".
        var (exporter, items) = TwoSheets("North", "North");
        var parts = new List<NamePart> { new() { Parameter = "Zone" } };
        foreach (var item in items) item.CustomName = exporter.NameFor(item, parts);
        var settings = new ExportSettings();
        settings.Output.Folder = Folder();

        var all = exporter.Export(items, new List<ExportItem>(), settings, (d, a) => true);
        // The callback returns false, so this run stops after its first file and reports
        // Cancelled.
        var stopped = exporter.Export(items, new List<ExportItem>(), settings, (d, a) => false);

        // The second sheet with the same name gets " (2)".
        Assert.Equal(new[] { "North.pdf", "North (2).pdf" }, all.Made.Select(Path.GetFileName));
        // Overwrite is off, so the second run moves on past the files already there.
        Assert.Equal("North (3).pdf", Path.GetFileName(Assert.Single(stopped.Made)));
        Assert.True(stopped.Cancelled);
    }
}
