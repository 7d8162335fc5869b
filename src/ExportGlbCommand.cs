/*
 * Exports everything the active 3D view shows to a .glb preview. FamilyExporter walks the view's
 * elements first. The user then picks a path, the exporter's file is turned into bytes and
 * written, and a dialog reports the size, triangle count and part names. Run has to come before
 * the save dialog, so an empty view is reported without asking for a path; ToBytes is only called
 * once a path is chosen. The summary compares the written size with the website's limit and adds
 * notes about shared material parameters and unreadable shapes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace JalvoBex.Revit
{
    /// <summary>
    /// Exports the open 3D view's elements as a .glb 3D preview for the website.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class ExportGlbCommand : IExternalCommand
    {
        /// <summary>
        /// The website refuses previews larger than this.
        /// </summary>
        private const long WebsiteLimitBytes = 5L * 1024 * 1024;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            // This rejects view templates and any non-3D active view, such as a plan or section. A
            // null ActiveUIDocument, with no document open, gets the same message.
            if (uiDoc?.ActiveGraphicalView is not View3D view || view.IsTemplate)
            {
                TaskDialog.Show(
                    "Export .glb",
                    "Open a 3D view first. Everything the 3D view shows is exported, in a project or in the Family Editor.");
                return Result.Cancelled;
            }
            var doc = uiDoc.Document;

            var exporter = new FamilyExporter(doc, view);
            exporter.Run();

            // Part names are read only after Run, so an empty list means the view gave no shapes
            // and nothing is written.
            var parts = exporter.File.PartNames.ToArray();
            if (parts.Length == 0)
            {
                TaskDialog.Show(
                    "Export .glb",
                    $"The 3D view \"{view.Name}\" shows no 3D shapes to export. Check that its elements and categories aren't hidden.");
                return Result.Cancelled;
            }

            // A family is named after the document alone, and a project after the document and the
            // view. For example, title "Tower.rvt" with view "South" passes "Tower - South" to
            // ExportNaming.CleanFileName, and ".glb" is appended.
            var dialog = new SaveFileDialog
            {
                Title = "Export 3D preview",
                Filter = "3D preview (*.glb)|*.glb",
                DefaultExt = ".glb",
                FileName = ExportNaming.CleanFileName(
                               doc.IsFamilyDocument
                                   ? Path.GetFileNameWithoutExtension(doc.Title)
                                   : $"{Path.GetFileNameWithoutExtension(doc.Title)} - {view.Name}",
                               "Untitled")
                           + ".glb"
            };
            // An unsaved document has an empty PathName, so the dialog then opens at its own
            // default folder.
            if (!string.IsNullOrEmpty(doc.PathName))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(doc.PathName);
            }

            if (dialog.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            var bytes = exporter.File.ToBytes();
            // Only I/O and permission errors become a message here; any other exception passes up
            // to Revit.
            try
            {
                File.WriteAllBytes(dialog.FileName, bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                TaskDialog.Show(
                    "Export .glb",
                    $"The file could not be saved. It may be open in another program.\n\n{ex.Message}");
                return Result.Failed;
            }

            TaskDialog.Show("Export .glb", Summary(dialog.FileName, bytes.Length, parts, exporter, view));
            return Result.Succeeded;
        }

        private static string Summary(
            string path, long size, string[] parts, FamilyExporter exporter, View3D view)
        {
            var text = $"Saved {Path.GetFileName(path)} ({size / 1024.0 / 1024.0:0.00} MB, " +
                       $"{exporter.File.TriangleCount:N0} triangles) " +
                       $"from {exporter.Elements:N0} element(s) shown in \"{view.Name}\".\n\n" +
                       $"Parts you can use on the website:\n{string.Join(", ", parts)}";
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes. A 5,500,000-byte file shows as 5.25
            // MB, because the figure above divides by 1024 twice, and it gets this warning.
            if (size > WebsiteLimitBytes)
            {
                text += "\n\nThis file is over the website's 5 MB preview limit, so the " +
                        "upload will be refused. Simplify the family's curves or small " +
                        "details and export again.";
            }
            // One paragraph is added for each entry in SharedMaterials, so several clashing
            // parameters give several paragraphs.
            foreach (var parameter in exporter.SharedMaterials)
            {
                text += "\n\nThese material parameters have the same material at this type: " +
                        $"{parameter}. Shapes in nested families that use it all went into " +
                        "the first one's part. Give each a different material and export " +
                        "again to separate them.";
            }
            if (exporter.SkippedElements > 0)
            {
                text += $"\n\n{exporter.SkippedElements} shape(s) could not be read and " +
                        "were left out.";
            }
            return text;
        }
    }
}
