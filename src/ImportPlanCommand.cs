/*
 * Offers two import routes through a task dialog: the account route hands off to the plugin's
 * panel and window and returns at once, while the file route checks for an open project, asks for
 * a file, reads it as UTF-8 and passes the text to PlanImporter.Import, whose result goes to
 * PlanImporter.ShowResult. Cancelling the dialog or the file picker returns Cancelled, and a file
 * that can't be read returns Failed after a message.
 */
namespace JalvoBex.Revit;

using System;
using System.IO;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

/// <summary>
/// Import Plan: brings in a plan built in KwekSketch, either from the user's account
/// through the plan panel or from a plan file downloaded to this PC.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ImportPlanCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiApp = commandData.Application;
        var choice = new TaskDialog("Import plan")
        {
            MainInstruction = "Import a plan from KwekSketch",
            MainContent = "Walls, floors, ceilings, roofs, doors and windows are built "
                + "in the open project, with their own types, levels and materials. "
                + "Importing the same plan again updates what changed.",
            CommonButtons = TaskDialogCommonButtons.Cancel,
        };
        choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
            "From my Gardanor account",
            "Choose one of the plans you saved in KwekSketch.");
        choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
            "From a file on this PC",
            "A plan downloaded from KwekSketch (.fbplan.json).");

        // Only the two command links lead anywhere; any other result, including Cancel or closing
        // the dialog, ends the command as Cancelled.
        TaskDialogResult path = choice.Show();
        if (path == TaskDialogResult.CommandLink1)
        {
            // The account route does no document check here and reports success as soon as the
            // window is shown, since the build happens later through the panel.
            App.Panel.ShowPlans();
            App.Window.ShowFor(uiApp.MainWindowHandle);
            return Result.Succeeded;
        }
        if (path != TaskDialogResult.CommandLink2)
        {
            return Result.Cancelled;
        }

        // The project check comes before the file picker so the user is not asked for a file that
        // could not be imported anyway.
        Document doc = uiApp.ActiveUIDocument?.Document;
        if (doc == null || doc.IsFamilyDocument)
        {
            TaskDialog.Show("Import plan",
                "Open a project first: plans are imported into projects, not families.");
            return Result.Cancelled;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Choose a plan",
            Filter = "Gardanor plan (*.fbplan.json)|*.fbplan.json|JSON file (*.json)|*.json",
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both false and null as
        // a cancel.
        if (dialog.ShowDialog() != true)
        {
            return Result.Cancelled;
        }

        string json;
        try
        {
            // Only IO and access errors are caught here; any other exception from the read leaves
            // this method.
            json = File.ReadAllText(dialog.FileName, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            TaskDialog.Show("Import plan", "The file could not be read.\n\n" + ex.Message);
            return Result.Failed;
        }

        // An external command already runs in Revit's API context, so the import is called
        // directly here instead of through an external event.
        PlanImporter.ShowResult(PlanImporter.Import(doc, json));
        return Result.Succeeded;
    }
}
