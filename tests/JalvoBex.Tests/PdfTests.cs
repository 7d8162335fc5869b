/*
 * Tests for the PDF import path: a page is drawn in memory with PdfPig's writer, saved to a temp
 * file, read back with a scale into PdfPageContent, and run through PdfImporter into a drafting
 * view of a test Document. They also cover the shortest line kept at a scale and the error a
 * non-PDF file gives. The importer lists what it made in Created and counts the lines it drops in
 * TooShort.
 */
using Autodesk.Revit.DB;
using JalvoBex.Revit;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;

namespace JalvoBex.Tests;

public class PdfTests
{
    [Fact]
    public void TwoPiecesOfALineAreDrawnAsOneAtTheScaleAndTheTextIsFound()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        // Two 72-point pieces of one horizontal line that meet at x = 172; the test expects them
        // to come out as a single DetailCurve.
        page.DrawLine(new PdfPoint(100, 100), new PdfPoint(172, 100), 1);
        page.DrawLine(new PdfPoint(172, 100), new PdfPoint(244, 100), 1);
        page.AddText("KITCHEN", 10, new PdfPoint(100, 300), font);
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        File.WriteAllBytes(file, builder.Build());

        var settings = new PdfImportSettings { Scale = 50 };
        // Reading takes its options from settings.Read, so the scale is set there as well as on
        // the importer's settings.
        settings.Read.Scale = 50;
        var content = PdfPageContent.Read(file, 1, settings.Read);
        var document = new Document();
        // A text note type is in the document before import, and the KITCHEN text is expected back
        // as a TextNote.
        document.Add(new TextNoteType { Name = "2.5 mm" });
        var view = document.Add(new ViewDrafting { ViewType = ViewType.DraftingView });
        var importer = new PdfImporter(document, view, content, settings, XYZ.Zero, Path.GetTempPath());
        importer.Run();

        // 144 points is 2 inches on paper, 100 inches at 1:50.
        var line = Assert.Single(document.Elements.OfType<DetailCurve>());
        // Revit lengths are in feet, so 100 inches is checked as 100 / 12, to six places.
        Assert.Equal(100.0 / 12, line.GeometryCurve.Length, 6);
        Assert.Equal("KITCHEN", Assert.Single(document.Elements.OfType<TextNote>()).Text);
        // One joined line and one text note.
        Assert.Equal(2, importer.Created.Count);
    }

    [Fact]
    public void ALineShorterThanRevitAllowsAtTheScaleIsCountedAndLeftOut()
    {
        var content = new PdfPageContent();
        // Half a point at 1:1 is under 0.2 mm on paper.
        content.Strokes.Add(new PdfStroke { X1 = 10, Y1 = 10, X2 = 10.5, Y2 = 10, Width = 1 });
        var document = new Document();
        var view = document.Add(new ViewDrafting { ViewType = ViewType.DraftingView });
        // Default settings, which the comment above takes as 1:1.
        var importer = new PdfImporter(document, view, content, new PdfImportSettings(), XYZ.Zero, Path.GetTempPath());
        importer.Run();

        Assert.Equal(1, importer.TooShort);
        Assert.Empty(importer.Created);
    }

    [Fact]
    public void AFileThatIsNotAPdfIsReportedAsUnreadable()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        File.WriteAllText(file, "not a pdf at all");
        // CountPages alone is enough to reject the file, with an InvalidDataException whose
        // message is checked word for word.
        var error = Assert.Throws<InvalidDataException>(() => PdfPageContent.CountPages(file));
        Assert.Equal("This file is not a PDF that can be read, or it is damaged.", error.Message);
    }
}
