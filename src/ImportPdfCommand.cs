/*
 * Runs a Revit command that draws one PDF page into the active project view. The command checks
 * the document and view, has the user pick a file, and shows an options window that produces the
 * settings. The page is then read into a PdfPageContent and may be read again at a scale its
 * dimensions suggest. After that the user confirms a large page and picks a placement point. A
 * PdfImporter draws everything inside one transaction, then the created elements are selected and
 * a summary of its counts is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace JalvoBex.Revit
{
    /// <summary>
    /// Draws the vector content of a page of a PDF in the active Revit view, as detail lines,
    /// filled regions, pictures, dimensions and text notes.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportPdfCommand : IExternalCommand
    {
        /// <summary>
        /// Used as the caption of every dialog and as the transaction name, so it is also the Undo
        /// entry's label.
        /// </summary>
        private const string Title = "Import PDF";
        /// <summary>
        /// Thresholds on the counts read from the page, before drawing. Going over either one asks
        /// the user to confirm.
        /// </summary>
        private const int SlowLines = 20000;
        private const int SlowFills = 3000;

        /// <summary>
        /// Returns Cancelled when the user backs out or there is nothing to draw, and Failed when
        /// reading or drawing throws or draws nothing. Succeeded comes only after a commit.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            if (uiDocument == null || uiDocument.Document.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "Open a project first. PDF to Revit draws in a project's views, not in the Family Editor.");
                return Result.Cancelled;
            }

            Document document = uiDocument.Document;
            View view = uiDocument.ActiveGraphicalView;
            // Checked before the file dialog, so the user never picks a file for a view that can't
            // take the drawing.
            if (!PdfImporter.CanDrawIn(view))
            {
                TaskDialog.Show(Title, "Open the view to draw in first: a plan, section, elevation, drafting view, legend or sheet.");
                return Result.Cancelled;
            }

            // The content and settings are declared outside the try so they can be used after it.
            // Every catch returns, so both are assigned when execution passes the try.
            OpenFileDialog dialog = new OpenFileDialog { Title = "Choose a PDF", Filter = "PDF (*.pdf)|*.pdf" };
            PdfPageContent content;
            PdfImportSettings settings;
            if (dialog.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            try
            {
                // The page count is read first so the options window can offer a page choice.
                // Errors from this call and from the reads below go to the catches after the try.
                int pages = PdfPageContent.CountPages(dialog.FileName);
                // Returns the existing line style names, plus a graphics style name through the
                // out parameter, and hands both to the options window.
                List<string> existingNames = PdfImporter.LineStyleNames(document, out string graphicsStyleName);
                PdfOptionsWindow options = new PdfOptionsWindow(
                    Path.GetFileName(dialog.FileName), pages, Math.Max(1, view.Scale),
                    existingNames, graphicsStyleName);
                // Owning the WPF window by Revit's main window keeps it in front of Revit while it
                // is shown.
                new WindowInteropHelper(options).Owner = commandData.Application.MainWindowHandle;
                if (options.ShowDialog() != true)
                {
                    return Result.Cancelled;
                }

                settings = options.Settings;
                content = PdfPageContent.Read(dialog.FileName, settings.Page, settings.Read);

                // The page's own dimensions may show that the chosen scale is wrong.
                // At the wrong scale the drawing would import at the wrong size and its dimensions would stay as lines.
                double suggested = content.SuggestedScale;
                // A suggestion is offered only when one exists, differs by more than 0.01, and
                // more dimensions failed than matched. For example, a chosen 1:100 with 12
                // unmatched and 3 matched dimensions, and a suggestion of 1:50, prompts. The same
                // page with 3 unmatched and 12 matched does not.
                if (suggested > 0 && Math.Abs(suggested - settings.Scale) > 0.01
                    && content.UnmatchedDimensions > content.Dimensions.Count)
                {
                    TaskDialog choice = new TaskDialog(Title)
                    {
                        MainInstruction = $"This PDF looks like it's drawn at 1:{suggested:0.##}, not 1:{settings.Scale:0.##}.",
                        MainContent = $"{content.SuggestedScaleVotes:N0} of its dimensions measure right at 1:{suggested:0.##}, " +
                            $"and {content.Dimensions.Count:N0} at 1:{settings.Scale:0.##}. " +
                            "At the wrong scale the drawing comes in the wrong size and its dimensions stay as lines and text.",
                    };
                    choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                        $"Use 1:{suggested:0.##}");
                    choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                        $"Keep 1:{settings.Scale:0.##}");
                    if (choice.Show() == TaskDialogResult.CommandLink1)
                    {
                        // Both scale fields change together: Read.Scale drives the re-read, while
                        // Scale is used later by the importer and the summary. The second read is
                        // not checked again.
                        settings.Scale = suggested;
                        settings.Read.Scale = suggested;
                        content = PdfPageContent.Read(dialog.FileName, settings.Page, settings.Read);
                    }
                }
            }
            catch (InvalidDataException error)
            {
                TaskDialog.Show(Title, error.Message);
                return Result.Failed;
            }
            catch (Exception error) when (IsReaderMissing(error, dialog.FileName))
            {
                TaskDialog.Show(Title,
                    "The plugin's PDF reader could not start. Reinstalling the plugin usually fixes this.\n\n" + error.Message);
                return Result.Failed;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                TaskDialog.Show(Title, "The PDF could not be opened. It may be open in another program.\n\n" + error.Message);
                return Result.Failed;
            }

            // Nothing to draw. SkippedPictures decides whether the page was a picture that could
            // not be taken or an empty result for the ticked options.
            if (content.Strokes.Count + content.Fills.Count + content.Pictures.Count
                + content.Texts.Count + content.Dimensions.Count == 0)
            {
                TaskDialog.Show(Title, content.SkippedPictures > 0
                    ? "This page is a picture stored in a way that can't be brought into Revit. " +
                      "Use Insert > Image or Insert > PDF for it."
                    : "Nothing was found on this page for the choices you ticked.");
                return Result.Cancelled;
            }

            // Either count alone triggers the question. For example, 25,000 lines with 100 fills
            // asks; 5,000 lines with 2,000 fills does not.
            if ((content.Strokes.Count > SlowLines || content.Fills.Count > SlowFills)
                && !Confirm($"This page has {content.Strokes.Count:N0} lines and {content.Fills.Count:N0} filled shapes. " +
                    "Revit may take several minutes, and the view will be slower to work in.", "Import it anyway"))
            {
                return Result.Cancelled;
            }

            bool placedAtOrigin = false;
            XYZ origin;
            try
            {
                // Escape is caught first as a cancel. Any other Revit exception from the pick
                // means the view can't take a click.
                origin = uiDocument.Selection.PickPoint("Click where the bottom-left corner of the PDF page goes");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // A view that can't take a click gets the page at its origin.
                origin = view.Origin;
                placedAtOrigin = true;
            }

            // Each run gets its own folder under local app data, named by date and time to the
            // second. The invariant culture keeps the name the same on any system locale.
            string pictureFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalvoBex", "PdfPictures", DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));

            // The importer is built outside the transaction; only Run changes the document.
            PdfImporter importer = new PdfImporter(document, view, content, settings, origin, pictureFolder);
            try
            {
                using (Transaction transaction = new Transaction(document, Title))
                {
                    transaction.Start();
                    importer.Run();
                    // Rolling back when nothing was created leaves the model without an empty Undo
                    // step, and undoes anything Run made along the way.
                    if (importer.Created.Count == 0)
                    {
                        transaction.RollBack();
                        TaskDialog.Show(Title, "Revit could not draw anything from this page in this view.");
                        return Result.Failed;
                    }
                    transaction.Commit();
                }
            }
            catch (System.InvalidOperationException error)
            {
                TaskDialog.Show(Title, error.Message);
                return Result.Failed;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException error)
            {
                TaskDialog.Show(Title, "Revit stopped the import.\n\n" + error.Message);
                return Result.Failed;
            }

            // Selection is set after the commit, so every id refers to an element that exists.
            uiDocument.Selection.SetElementIds(importer.Created);
            TaskDialog.Show(Title, Summary(importer, content, settings, placedAtOrigin));
            return Result.Succeeded;
        }

        /// <summary>A load failure, or a missing file other than the PDF itself, means the PDF reader could not start.</summary>
        private static bool IsReaderMissing(Exception exception, string pdf)
        {
            if (exception is TypeLoadException || exception is BadImageFormatException || exception is FileLoadException)
            {
                return true;
            }
            return exception is FileNotFoundException missing
                && !string.Equals(missing.FileName, pdf, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts with the fixed counts paragraph. Each later paragraph is added, in the order
        /// written, only when its count or flag calls for it.
        /// </summary>
        private static string Summary(PdfImporter importer, PdfPageContent page, PdfImportSettings settings, bool placedAtOrigin)
        {
            string text =
                $"Page {settings.Page} was drawn in this view:\n" +
                $"{importer.Lines:N0} line(s), {importer.Fills:N0} filled region(s), {importer.Pictures:N0} picture(s), " +
                $"{importer.Dimensions:N0} dimension(s) and {importer.Texts:N0} text note(s), {importer.Leaders:N0} of them with arrows.\n\n" +
                "Everything is selected, so you can move or group it now.";

            if (importer.NewLineStyles.Count > 0)
            {
                // At most eight names are listed. For example, 11 new styles list eight and end
                // with "and 3 more".
                text += "\n\nNew line styles: " + string.Join(", ", importer.NewLineStyles.Take(8))
                    + (importer.NewLineStyles.Count > 8 ? $" and {importer.NewLineStyles.Count - 8:N0} more" : "")
                    + ". Change their weight, colour or pattern in Manage > Object Styles > Lines.";
            }
            if (importer.Dimensions > 0)
            {
                text += "\n\nDimensions use types named \"PDF dimension\". " +
                    "Revit shows its own measured length, which matched the PDF's number.";
            }
            if (page.UnmatchedDimensions > 0)
            {
                text += $"\n\n{page.UnmatchedDimensions:N0} length(s) in the PDF didn't measure the same at 1:{settings.Scale:0.##}, " +
                    "so they stayed as lines and text. If none were turned into dimensions, check the drawing scale.";
            }
            if (importer.FailedDimensions > 0)
            {
                text += $"\n\n{importer.FailedDimensions:N0} dimension(s) were refused by Revit and drawn as a line and text instead.";
            }
            if (importer.FailedLeaders > 0)
            {
                text += $"\n\n{importer.FailedLeaders:N0} arrow(s) from notes were refused by Revit and left out.";
            }
            if (placedAtOrigin)
            {
                text += "\n\nThis view couldn't take a click, so the page was placed at the view's origin.";
            }
            if (importer.TooShort > 0)
            {
                text += $"\n\n{importer.TooShort:N0} line(s) were shorter than Revit allows, about 0.8 mm, and were left out. " +
                    "A larger scale keeps more of them.";
            }
            if (importer.Fills > 0)
            {
                text += "\n\nFilled regions use types named \"PDF fill\" and the colour. They sit under the lines and text, " +
                    "so every line stays visible.";
            }
            if (importer.FailedFills > 0)
            {
                text += $"\n\n{importer.FailedFills:N0} filled shape(s) were too small for Revit or had an outline it refused, and were left out.";
            }
            if (page.SkippedFills > 0)
            {
                text += $"\n\n{page.SkippedFills:N0} shape(s) are filled with a pattern or a fade, not one colour, and were left out.";
            }
            if (importer.FailedLines > 0)
            {
                text += $"\n\n{importer.FailedLines:N0} line(s) were refused by Revit and left out.";
            }
            if (page.SkippedPictures + importer.FailedPictures > 0)
            {
                // Pictures the reader skipped and pictures Revit refused are reported as one
                // combined count.
                text += $"\n\n{page.SkippedPictures + importer.FailedPictures:N0} picture(s) are stored in a way Revit can't take and were left out.";
            }
            if (importer.FailedTexts > 0)
            {
                text += $"\n\n{importer.FailedTexts:N0} piece(s) of text were refused by Revit and left out.";
            }
            if (importer.Texts > 0)
            {
                // The wording follows MatchTextSizes, which the options window set.
                text += settings.MatchTextSizes
                    ? "\n\nText uses copies of the project's default text type at the PDF's sizes, named \"PDF text\" and the size."
                    : "\n\nText uses the project's default text type, so its size may differ from the PDF.";
            }
            return text;
        }

        /// <summary>
        /// Returns true only when the command link is clicked; Cancel or closing the dialog returns
        /// false.
        /// </summary>
        private static bool Confirm(string text, string action)
        {
            TaskDialog dialog = new TaskDialog(Title) { MainInstruction = text, CommonButtons = TaskDialogCommonButtons.Cancel };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, action);
            return dialog.Show() == TaskDialogResult.CommandLink1;
        }
    }
}
