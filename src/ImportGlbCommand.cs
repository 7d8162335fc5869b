/*
 * Imports a .glb file into a Revit family. The user picks a file, which is size-checked and parsed
 * by GlbModel.Read, and a very high triangle count needs confirmation. The model then goes either
 * into the editable family that's active or into a new family made from a template, which is saved
 * and reopened. Both paths draw through Build, which wraps FamilyImporter.Run in one transaction
 * and rolls back when nothing was built. Summary then turns the importer's counters and the
 * model's flags into the closing message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using BIMEstimator.Core;
using DB = Autodesk.Revit.DB;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;
using System;
using System.IO;
using System.Linq;

namespace JalvoBex.Revit
{
    /// <summary>
    /// Turns a .glb (such as one exported from Blender) into a Revit family.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportGlbCommand : IExternalCommand
    {
        private const string Title = "Import .glb";
        /// <summary>
        /// This is 200 × 1024 × 1024 = 209,715,200 bytes. It is checked against the file's length
        /// before the whole file is read into memory.
        /// </summary>
        private const long MaxFileBytes = 200L * 1024 * 1024;
        /// <summary>
        /// Above this triangle count the user must confirm, so 60,000 triangles asks and 50,000
        /// doesn't.
        /// </summary>
        private const int SlowTriangles = 50000;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var application = commandData.Application;

            var dialog = new OpenFileDialog
            {
                Title = "Choose a .glb file",
                Filter = "3D model (*.glb)|*.glb"
            };
            if (dialog.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            GlbModel model;
            try
            {
                if (new FileInfo(dialog.FileName).Length > MaxFileBytes)
                {
                    TaskDialog.Show(
                        Title,
                        "This file is over 200 MB, which is too large to turn into a family. " +
                        "Simplify the model in Blender and export again.");
                    return Result.Cancelled;
                }
                model = GlbModel.Read(File.ReadAllBytes(dialog.FileName));
            }
            catch (InvalidDataException ex)
            {
                // InvalidDataException is an IOException, so this clause must stay ahead of the
                // next one; otherwise parse errors would be reported as read failures. Its message
                // is shown as is.
                TaskDialog.Show(Title, ex.Message);
                return Result.Failed;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                TaskDialog.Show(Title, $"The file could not be read.\n\n{ex.Message}");
                return Result.Failed;
            }

            // An empty model stops here, before any document is touched.
            if (model.TriangleCount == 0)
            {
                TaskDialog.Show(Title, "This file has no 3D shapes to import.");
                return Result.Cancelled;
            }
            if (model.TriangleCount > SlowTriangles
                && !Confirm(
                    $"This model has {model.TriangleCount:N0} triangles. Revit may take " +
                    "several minutes, and the family will be heavy in projects.",
                    "Import it anyway"))
            {
                return Result.Cancelled;
            }

            var open = application.ActiveUIDocument?.Document;
            var intoOpen = false;
            // The choice is offered only when the active document is a family that can be edited.
            // A project, a read-only family or no open document always leads to a new family.
            if (open is { IsFamilyDocument: true, IsReadOnly: false })
            {
                var choice = new TaskDialog(Title)
                {
                    MainInstruction = "Where should the model go?",
                    CommonButtons = TaskDialogCommonButtons.Cancel
                };
                choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                    "Add it to the family that's open", open.Title);
                choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                    "Make a new family");
                // Pressing Cancel or closing the dialog returns neither link, and the command
                // ends.
                var answer = choice.Show();
                if (answer == TaskDialogResult.CommandLink1)
                {
                    intoOpen = true;
                }
                else if (answer != TaskDialogResult.CommandLink2)
                {
                    return Result.Cancelled;
                }
            }

            // Revit errors not handled further down, for example from NewFamilyDocument or from
            // Build on the open family, end up here as a failure message.
            try
            {
                if (!intoOpen)
                {
                    return MakeFamily(application, model, dialog.FileName);
                }
                // Nothing is saved on this path; the committed change is left in the open family.
                var importer = Build(open, model);
                if (importer is null)
                {
                    // Build has already told the user why nothing was built.
                    return Result.Failed;
                }
                TaskDialog.Show(Title, Summary(importer, model, null));
                return Result.Succeeded;
            }
            catch (ApplicationException ex)
            {
                TaskDialog.Show(Title, $"Revit could not build the family.\n\n{ex.Message}");
                return Result.Failed;
            }
        }

        /// <summary>
        /// Creates a new family document from a .rft, draws the model into it, and
        /// saves it. The result is opened in Revit so it can be loaded into a project.
        /// </summary>
        private static Result MakeFamily(UIApplication application, GlbModel model, string source)
        {
            // FamilyTemplatePath is Revit's template folder. When no Generic Model template is
            // found there, the user may pick any .rft.
            var template = FindTemplate(application.Application.FamilyTemplatePath);
            if (template is null)
            {
                TaskDialog.Show(
                    Title,
                    "Revit's Generic Model family template wasn't found on this PC. " +
                    "Choose a family template (.rft) to build on.");
                var pick = new OpenFileDialog
                {
                    Title = "Choose a family template",
                    Filter = "Family template (*.rft)|*.rft"
                };
                if (pick.ShowDialog() != true)
                {
                    return Result.Cancelled;
                }
                template = pick.FileName;
            }

            // The new family defaults to the .glb's name and folder, so chair.glb suggests
            // chair.rfa beside it.
            var save = new SaveFileDialog
            {
                Title = "Save the new family",
                Filter = "Revit family (*.rfa)|*.rfa",
                DefaultExt = ".rfa",
                FileName = Path.GetFileNameWithoutExtension(source) + ".rfa",
                InitialDirectory = Path.GetDirectoryName(source)
            };
            if (save.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            // The new document is owned here and must be closed on every path: after saving, or in
            // the finally block when anything fails.
            var family = application.Application.NewFamilyDocument(template);
            var saved = false;
            FamilyImporter importer;
            try
            {
                // When Build returns null, the return still passes through finally, which closes
                // the unsaved document.
                importer = Build(family, model);
                if (importer is null)
                {
                    return Result.Failed;
                }
                // The user already chose this path in the save dialog, so an existing file there
                // is replaced.
                family.SaveAs(save.FileName, new SaveAsOptions { OverwriteExistingFile = true });
                // SaveAs has just written the file, so the document is closed without saving
                // again; the saved file is reopened below.
                family.Close(false);
                saved = true;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or ApplicationException)
            {
                TaskDialog.Show(
                    Title,
                    "The family could not be saved. If a family with that name is open " +
                    $"in Revit, close it and try again.\n\n{ex.Message}");
                return Result.Failed;
            }
            finally
            {
                // saved stays false on every early return and on every exception, so the unsaved
                // document is discarded.
                if (!saved)
                {
                    family.Close(false);
                }
            }

            // This is reached only after the save and close succeeded, so it opens the file just
            // written.
            application.OpenAndActivateDocument(save.FileName);
            TaskDialog.Show(Title, Summary(importer, model, save.FileName));
            return Result.Succeeded;
        }

        /// <summary>
        /// Draws the model inside one transaction. Commits only when something was
        /// built, otherwise the family opens empty and unexplained.
        /// </summary>
        private static FamilyImporter Build(DB.Document family, GlbModel model)
        {
            var importer = new FamilyImporter(family, model);
            using (var transaction = new Transaction(family, Title))
            {
                transaction.Start();
                importer.Run();
                // Failures alone don't block the commit; one solid or surface shape is enough.
                if (importer.Solids + importer.Surfaces == 0)
                {
                    // Rolling back also undoes any materials and subcategories that Run created,
                    // so the document is left as it was.
                    transaction.RollBack();
                    TaskDialog.Show(
                        Title,
                        "Revit could not build any of this model's shapes. Very small " +
                        "details, under about 1 mm, are a common cause.");
                    return null;
                }
                transaction.Commit();
            }
            return importer;
        }

        private static string Summary(FamilyImporter importer, GlbModel model, string savedAs)
        {
            // savedAs is null when the model went into the open family.
            var text = savedAs is null
                ? "The model was added to this family."
                : $"Saved {Path.GetFileName(savedAs)}.";
            text += $"\n\n{importer.Solids:N0} solid shape(s) and {importer.Surfaces:N0} " +
                    $"surface shape(s), from {model.Objects.Count:N0} object(s).";
            if (importer.Surfaces > 0)
            {
                text += "\n\nSurface shapes weren't closed, so Revit can't cut or join them. " +
                        "In Blender, closing holes and removing loose faces makes more of them solid.";
            }
            if (importer.Failed > 0)
            {
                text += $"\n\n{importer.Failed:N0} shape(s) could not be built and were left out.";
            }
            if (model.SkippedSurfaces > 0)
            {
                text += $"\n\n{model.SkippedSurfaces:N0} part(s) of the file weren't triangles, " +
                        "such as loose edges, and were left out.";
            }
            if (model.HasTextures)
            {
                text += "\n\nPicture textures aren't imported. Each material came in with its plain colour.";
            }
            text += importer.UsedSubcategories
                ? "\n\nEach object is on its own subcategory, named after the object."
                : "\n\nThere were too many objects to give each its own subcategory, so all "
                  + "shapes are on the family's category.";
            return text;
        }

        /// <summary>
        /// Looks for Revit's Generic Model template under the folder, the metric one first.
        /// </summary>
        private static string FindTemplate(string folder)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return null;
            }
            // The metric name is tried first. Each search walks all subfolders and takes the first
            // match.
            foreach (var name in new[] { "Metric Generic Model.rft", "Generic Model.rft" })
            {
                // An I/O or permission error during one search moves on to the next name instead
                // of failing the command.
                try
                {
                    var found = Directory.EnumerateFiles(folder, name, SearchOption.AllDirectories)
                        .FirstOrDefault();
                    if (found is not null)
                    {
                        return found;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Keep looking.
                }
            }
            return null;
        }

        private static bool Confirm(string text, string action)
        {
            var dialog = new TaskDialog(Title)
            {
                MainInstruction = text,
                CommonButtons = TaskDialogCommonButtons.Cancel
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, action);
            // Only the action link confirms; Cancel or closing the dialog counts as no.
            return dialog.Show() == TaskDialogResult.CommandLink1;
        }
    }
}
