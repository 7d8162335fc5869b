/*
 * Places dimensions on the active view through one external command. Execute validates the
 * document and view, gathers the project's linear dimension types, and preloads the settings saved
 * as "(last used)". It then shows the settings window and saves the confirmed settings. Inside one
 * transaction group, it may pick a line, measures in a scratch transaction that is always rolled
 * back, and places the dimensions in a real transaction. A WarningSilencer deletes warnings and
 * collects error texts for the summary. The group is assimilated only when at least one dimension
 * commits, so the whole run is a single Undo entry.
 */
using System.Text;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JalvoBex.Revit;

/// <summary>
/// Places dimension strings, with <c>EQ</c> counts where asked, onto the
/// active view as native Revit dimensions, in one undoable step.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class AutoDimensionCommand : IExternalCommand
{
    internal const string Title = "Auto-dimension";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var ui = commandData.Application.ActiveUIDocument;
        if (ui is null || ui.Document.IsFamilyDocument)
        {
            TaskDialog.Show(Title, "Open a project first.");
            return Result.Cancelled;
        }

        var doc = ui.Document;
        var view = doc.ActiveView;
        if (!AutoDimensioner.CanDimension(view))
        {
            TaskDialog.Show(Title, "Open a plan, ceiling plan, section, elevation, detail or "
                + "drafting view first. Revit doesn't place these dimensions in 3D views, "
                + "sheets or schedules.");
            return Result.Cancelled;
        }

        // Only named linear types are offered, and names ending " - EQ count" are left out.
        // Duplicate names keep the first type, so each name later resolves to one type. The list
        // is sorted case-insensitively for the window.
        var types = new FilteredElementCollector(doc).OfClass(typeof(DimensionType))
            .Cast<DimensionType>()
            .Where(t => t.StyleType == DimensionStyleType.Linear && !string.IsNullOrEmpty(t.Name)
                        && !t.Name.EndsWith(" - EQ count"))
            .GroupBy(t => t.Name)
            .Select(g => g.First())
            .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (types.Count == 0)
        {
            TaskDialog.Show(Title, "This project has no linear dimension types. Place one "
                + "linear dimension first, then try again.");
            return Result.Cancelled;
        }

        var picked = ui.Selection.GetElementIds()
            .Select(id => doc.GetElement(id)).Where(e => e is not null).ToList();
        string scope = picked.Count > 0
            ? $"The {picked.Count} selected element{(picked.Count == 1 ? "" : "s")}"
              + $" in \"{view.Name}\"."
            : $"Nothing is selected, so everything visible in \"{view.Name}\" is used. To "
              + "dimension only some elements, select them first, then click Auto-dimension again.";

        // Only the setup stored under "(last used)" is reused. Otherwise a new setup starts with
        // default values.
        var prior = AutoDimensionSetups.Load().FirstOrDefault(s => s.Name == "(last used)");
        var setup = prior?.Copy("") ?? new AutoDimensionSetup();
        if (string.IsNullOrEmpty(setup.DimensionType))
            setup.DimensionType = (doc.GetElement(doc.GetDefaultElementTypeId(
                    ElementTypeGroup.LinearDimensionType)) as DimensionType)?.Name
                ?? types[0].Name;

        var window = new AutoDimensionWindow(setup,
            types.Select(t => t.Name).ToList(), scope, Imperial(doc));
        // Making Revit's main window the owner keeps the modal dialog tied to Revit.
        new WindowInteropHelper(window).Owner = commandData.Application.MainWindowHandle;
        if (window.ShowDialog() != true)
            return Result.Cancelled;

        setup = window.Setup;
        // A settings file that can't be written is ignored, so the run still goes ahead with the
        // chosen setup.
        try { AutoDimensionSetups.Save(setup.Copy("(last used)")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        using var transactionGroup = new TransactionGroup(doc, Title);
        // The group must be started before PickLine, because PickLine may commit a work-plane
        // transaction. Rolling back the group removes that plane, and assimilating it folds the
        // plane into the single Undo step.
        transactionGroup.Start();

        (XYZ, XYZ)? pickedLine = default;
        if (setup.PickLine)
        {
            pickedLine = PickLine(ui, view);
            // A cancelled or failed pick rolls back the group, which also discards any work plane
            // created for the pick.
            if (pickedLine is null) { transactionGroup.RollBack(); return Result.Cancelled; }
        }

        // Collecting with the view id limits the targets to elements visible in the view, and
        // element types are excluded.
        var targets = picked.Count > 0
            ? picked
            : new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType().ToElements().ToList();

        // Every crossing is measured in a scratch transaction that is rolled
        // back. The whole run is one group, so Undo takes it away in one step.
        var measurer = new AutoDimensioner(doc, view, targets);
        try
        {
            using (var scratch = new Transaction(doc, Title + ": measure"))
            {
                // Warnings raised while measuring are deleted, and clearing after rollback keeps
                // them from reaching the user.
                var options = scratch.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(new WarningSilencer());
                options.SetClearAfterRollback(true);
                scratch.SetFailureHandlingOptions(options);
                scratch.Start();
                // The finally block rolls back the scratch changes even when Measure throws. The
                // exception then reaches the catch below, which also rolls back the group.
                try { measurer.Measure(setup, pickedLine); }
                finally { scratch.RollBack(); }
            }
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException
                                        or InvalidOperationException or ArgumentException)
        {
            transactionGroup.RollBack();
            TaskDialog.Show(Title, "Nothing was dimensioned: " + ex.Message);
            return Result.Failed;
        }

        var silencer = new WarningSilencer();
        using var transaction = new Transaction(doc, Title);
        var failureOptions = transaction.GetFailureHandlingOptions();
        failureOptions.SetFailuresPreprocessor(silencer);
        failureOptions.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(failureOptions);
        transaction.Start();

        AutoDimensionReport report;
        try
        {
            // A saved type name missing from the project falls back to the first sorted type. A
            // missing EQ type name falls back to that strings type.
            var strings = types.FirstOrDefault(t => t.Name == setup.DimensionType) ?? types[0];
            var equals = types.FirstOrDefault(t => t.Name == setup.EqDimensionType) ?? strings;
            // A count type is derived only for "formula" display when some EQ string includes the
            // "patterns" kind. Doing it inside this transaction means any type it creates commits
            // or rolls back with the dimensions.
            if (setup.EqDisplay == "formula"
                && setup.Strings.Any(s => s.Eq && s.Kinds.Contains("patterns")))
            {
                equals = AutoDimensioner.CountType(doc, equals, setup.EqText, null);
            }
            report = measurer.Place(setup, strings, equals);
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ApplicationException
                                        or InvalidOperationException or ArgumentException)
        {
            transaction.RollBack();
            transactionGroup.RollBack();
            TaskDialog.Show(Title, "Nothing was dimensioned: " + ex.Message);
            return Result.Failed;
        }

        // When nothing was placed, both the transaction and the group are rolled back, so the
        // project is unchanged. The report is still shown to explain why.
        if (report.Dimensions == 0)
        {
            transaction.RollBack();
            transactionGroup.RollBack();
            Show(report, setup);
            return Result.Cancelled;
        }

        // Warnings are deleted; an error that cannot be resolved rolls the
        // transaction back.
        if (transaction.Commit() != TransactionStatus.Committed)
        {
            transactionGroup.RollBack();
            TaskDialog.Show(Title, "Revit refused the dimensions. "
                + string.Join(" ", silencer.Errors.Distinct()));
            return Result.Failed;
        }

        // Errors that were resolved still let the commit succeed, and they are reported as removed
        // dimensions. Notes is a set, so this note appears only once.
        if (silencer.Errors.Count > 0)
            report.Notes.Add("Revit removed some dimensions it couldn't keep: "
                + string.Join(" ", silencer.Errors.Distinct()));
        // Assimilate merges the group's transactions into one Undo entry named Title.
        transactionGroup.Assimilate();
        Show(report, setup);
        return Result.Succeeded;
    }

    /// <summary>
    /// Asks for two points in the view, creating a work plane on the view
    /// first when it has none. Null when the pick is cancelled or fails.
    /// </summary>
    private static (XYZ, XYZ)? PickLine(UIDocument ui, View view)
    {
        var doc = ui.Document;
        try
        {
            // PickPoint needs a work plane, so a views without one gets a plane through its
            // origin, facing the view direction. It is committed in its own transaction, inside
            // the caller's group.
            if (view.SketchPlane is null)
            {
                using var plane = new Transaction(doc, "Work plane for picking");
                plane.Start();
                view.SketchPlane = SketchPlane.Create(doc,
                    Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin));
                plane.Commit();
            }
            // Cancelling either pick throws OperationCanceledException, which returns null, so a
            // half-picked line is never returned.
            var start = ui.Selection.PickPoint("Click where the dimension line starts");
            var end = ui.Selection.PickPoint("Click a second point along the dimension line");
            return (start, end);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return default; }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            TaskDialog.Show(Title, "The line couldn't be picked in this view: " + ex.Message);
            return default;
        }
    }

    private static bool Imperial(Document doc)
    {
        // The lowercased unit id of the length format decides the result. Any unit whose id names
        // feet or inches counts as imperial, and every other unit returns false.
        var typeId = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId().TypeId.ToLowerInvariant();
        return typeId.Contains("feet") || typeId.Contains("inches");
    }

    private static void Show(AutoDimensionReport report, AutoDimensionSetup setup)
    {
        var body = new StringBuilder();
        foreach (string line in report.Lines) body.AppendLine(line);
        // Each note and problem is set off by a blank line. At most ten problems are listed: for
        // example, with 13 problems, ten are shown, followed by "... and 3 more.". Trim removes
        // the leading blank line before the text is joined to the content.
        foreach (string note in report.Notes) body.AppendLine().Append(note).AppendLine();
        foreach (string problem in report.Problems.Take(10))
            body.AppendLine().Append(problem);
        if (report.Problems.Count > 10)
            body.AppendLine().Append($"... and {report.Problems.Count - 10} more.");

        var dialog = new TaskDialog(Title)
        {
            MainInstruction = report.Dimensions > 0
                ? $"Placed {report.Dimensions} dimension{(report.Dimensions == 1 ? "" : "s")}"
                  + $" with {report.Segments} segment{(report.Segments == 1 ? "" : "s")}"
                : "Nothing was dimensioned",
            MainContent = (report.Dimensions > 0
                    ? "Undo takes them all away in one step."
                    : $"Looked at {report.Elements} element{(report.Elements == 1 ? "" : "s")}. "
                      + "Check that the strings measure to things in this view, and that they "
                      + "run across the chosen side.")
                + "\n\n" + body.ToString().Trim()
        };
        dialog.CommonButtons = TaskDialogCommonButtons.Close;
        dialog.Show();
    }

    /// <summary>
    /// Deletes the warnings Revit raises when a dimension is placed, and
    /// remembers the ones that are errors.
    /// </summary>
    private sealed class WarningSilencer : IFailuresPreprocessor
    {
        public readonly List<string> Errors = [];

        /// <summary>
        /// Warnings are deleted. An error without resolutions stops the loop at once and rolls
        /// back. Errors with resolutions are resolved, and ProceedWithCommit lets Revit re-check
        /// the result. With only warnings, Continue is returned. Errors keeps growing across calls
        /// on the same instance.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool resolved = false;
            foreach (var failure in accessor.GetFailureMessages())
            {
                if (failure.GetSeverity() == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(failure);
                    continue;
                }
                Errors.Add(failure.GetDescriptionText());
                if (!failure.HasResolutions()) return FailureProcessingResult.ProceedWithRollBack;
                accessor.ResolveFailure(failure);
                resolved = true;
            }
            return resolved ? FailureProcessingResult.ProceedWithCommit
                            : FailureProcessingResult.Continue;
        }
    }
}
