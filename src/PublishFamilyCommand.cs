/*
 * Publish to website: reads the open family into PublishData, copies its saved file to a folder of
 * its own and hands both to the panel's publish page. It needs a family that is saved as it
 * stands, so the uploaded file and the data read from the open family are the same family.
 */
namespace JalvoBex.Revit;

using System;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

/// <summary>
/// Sends the open family, with its parameters, formulas and types, to the website.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class PublishFamilyCommand : IExternalCommand
{
    private const string Title = "Publish to website";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiApp = commandData.Application;
        Document doc = uiApp.ActiveUIDocument?.Document;
        if (doc == null || !doc.IsFamilyDocument)
        {
            TaskDialog.Show(Title, "Open a family in the Family Editor first.");
            return Result.Cancelled;
        }
        // The copy is of the file on disk, so changes not yet saved would not be in it.
        if (string.IsNullOrEmpty(doc.PathName) || doc.IsModified)
        {
            TaskDialog.Show(Title, "Save the family first: the website gets the family as it is saved.");
            return Result.Cancelled;
        }

        // A copy, so editing or saving the family again does not change what is being uploaded.
        string copy = Path.Combine(Path.GetTempPath(), "JalvoBex", Guid.NewGuid().ToString("N"), Path.GetFileName(doc.PathName));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(doc.PathName, copy);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TaskDialog.Show(Title, "The family file could not be copied for upload.\n\n" + ex.Message);
            return Result.Failed;
        }

        App.Panel!.StartPublish(new PendingPublish { Data = PublishData.From(doc), FilePath = copy });
        App.Window!.ShowFor(uiApp.MainWindowHandle);
        return Result.Succeeded;
    }
}
