/*
 * Opens the Export dialog over the active project. The command reads the printable sheets and
 * views, the saved sets, the field names and the DWG setups through a SheetExporter, and the
 * window does the rest: the choices, the names and the export itself.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JalvoBex.Revit;

/// <summary>
/// Exports the project's sheets and views to PDF, DWG or both, with file names built from their
/// parameters.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ExportSheetsCommand : IExternalCommand
{
    private const string Title = "Export PDF / DWG";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var ui = commandData.Application.ActiveUIDocument;
        if (ui is null || ui.Document.IsFamilyDocument)
        {
            TaskDialog.Show(Title, "Open a project first. Sheets and views are exported from a project, not from the Family Editor.");
            return Result.Cancelled;
        }

        var exporter = new SheetExporter(ui.Document);
        var items = exporter.ReadItems();
        if (items.Count == 0)
        {
            TaskDialog.Show(Title, "This project has no sheets or views that can be printed.");
            return Result.Cancelled;
        }

        var window = new ExportWindow(exporter, items, exporter.ReadSets(),
            exporter.ReadParameterNames(items), exporter.ReadDwgSetups());
        // Making Revit's main window the owner keeps the dialog tied to Revit.
        new WindowInteropHelper(window).Owner = commandData.Application.MainWindowHandle;
        window.ShowDialog();
        return Result.Succeeded;
    }
}
