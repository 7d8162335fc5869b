/*
 * Runs the truss builder from Revit. It checks that a project is open and has structural framing
 * types, seeds a state object from the current selection, then loops on a modal window. The window
 * records the user's request in state.Request. A pick request closes the window, runs Revit's
 * element picking to replace the site, and reopens a new window on the same state. A build request
 * hands the chosen types and positions to TrussPlacer and shows a report. Site errors are kept in
 * state.Message for the next window to show, rather than ending the command.
 */
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace JalvoBex.Revit;

/// <summary>
/// Manual transaction mode is what lets TrussPlacer open and commit its own Transaction.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class TrussBuilderCommand : IExternalCommand
{
    internal const string Title = "Truss builder";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var app = commandData.Application;
        var ui = app.ActiveUIDocument;
        if (ui == null || ui.Document.IsFamilyDocument)
        {
            TaskDialog.Show(Title, "Open a project first. The trusses go under a roof or on two walls in the project.");
            return Result.Cancelled;
        }
        var doc = ui.Document;

        var choices = TrussMemberTypes.Loaded(doc)
            .Select(s => new FramingChoice
            {
                Id = s.Id,
                Name = $"{s.FamilyName}: {s.Name}",
                Material = TrussMemberTypes.Material(s)
            })
            .ToList();

        if (choices.Count == 0)
        {
            TaskDialog.Show(Title, "This project has no structural framing types for the truss members.\n\nLoad one first: Insert > Load Family > Structural > Framing, then Wood or Steel. Then open the Truss builder again.");
            return Result.Cancelled;
        }

        var state = new TrussBuilderState();
        // The default material filter is Timber when any type is timber. Otherwise it is Steel if
        // any type is steel, and All if none is.
        if (choices.All(t => t.Material != "Timber"))
            state.Material = choices.Any(t => t.Material == "Steel") ? "Steel" : "All";

        // A roof or two walls already selected become the starting site.
        UseSelection(ui, state);

        while (true)
        {
            state.Request = TrussRequest.None;
            // Request is reset each round, so a window closed without a choice falls to the
            // default case and cancels. A new window is made each round because a closed WPF
            // window cannot be shown again.
            var window = new TrussWindow(state, choices);
            // Making Revit's main window the owner keeps the dialog above Revit while it is modal.
            new WindowInteropHelper(window).Owner = app.MainWindowHandle;
            if (window.ShowDialog() != true) return Result.Cancelled;

            switch (state.Request)
            {
                case TrussRequest.Build:
                    return Build(doc, state, choices, window);

                case TrussRequest.PickRoof:
                    Pick(state, () =>
                    {
                        var reference = ui.Selection.PickObject(ObjectType.Element, new OnlyOf<RoofBase>(), "Pick the roof the trusses go under");
                        return SiteFor(doc.GetElement(reference));
                    });
                    break;

                case TrussRequest.PickWalls:
                    Pick(state, () =>
                    {
                        var first = ui.Selection.PickObject(ObjectType.Element, new OnlyOf<Wall>(), "Pick the first wall the trusses sit on");
                        var second = ui.Selection.PickObject(ObjectType.Element, new OnlyOf<Wall>(), "Pick the second wall, across from the first");
                        // FromWalls receives the walls in the order they were picked.
                        return TrussSite.FromWalls((Wall)doc.GetElement(first), (Wall)doc.GetElement(second));
                    });
                    break;

                default:
                    return Result.Cancelled;
            }
        }
    }

    private static void UseSelection(UIDocument ui, TrussBuilderState state)
    {
        // Ids whose elements no longer resolve are dropped before the selection is counted.
        var selected = ui.Selection.GetElementIds().Select(id => ui.Document.GetElement(id)).Where(e => e != null).ToList();
        try
        {
            // Any other selection, such as one wall or a roof with a wall, leaves the site unset
            // and sets no message.
            if (selected.Count == 1 && selected[0] is RoofBase)
                state.UseSite(SiteFor(selected[0]));
            else if (selected.Count == 2 && selected.All(e => e is Wall))
                state.UseSite(TrussSite.FromWalls((Wall)selected[0], (Wall)selected[1]));
        }
        catch (System.InvalidOperationException ex) { state.Message = ex.Message; }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex) { state.Message = $"Revit couldn't read that: {ex.Message} Try the two walls instead."; }
    }

    private static TrussSite SiteFor(Element roof)
    {
        if (roof is FootPrintRoof footprint) return TrussSite.FromRoof(footprint);
        throw new System.InvalidOperationException("This roof was made by extrusion. The builder reads roofs made by footprint; for this one, pick the two walls instead.");
    }

    /// <summary>
    /// Pressing Escape during picking raises OperationCanceledException, which keeps the previous
    /// site and message. The message is cleared only after a successful pick.
    /// </summary>
    private static void Pick(TrussBuilderState state, Func<TrussSite> pick)
    {
        try { state.UseSite(pick()); state.Message = null; }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
        catch (System.InvalidOperationException ex) { state.Message = ex.Message; }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex) { state.Message = $"Revit couldn't read that: {ex.Message} Try the two walls instead."; }
    }

    private static Result Build(Document doc, TrussBuilderState state, List<FramingChoice> choices, TrussWindow window)
    {
        // A missing choice maps to InvalidElementId, so GetElement yields null and the check below
        // catches it.
        FamilySymbol Symbol(TrussRole role) => doc.GetElement(window.Chosen(role)?.Id ?? ElementId.InvalidElementId) as FamilySymbol;

        var types = new TrussMemberTypes { Top = Symbol(TrussRole.TopChord), Bottom = Symbol(TrussRole.BottomChord), Web = Symbol(TrussRole.Web) };
        if (types.Top == null || types.Bottom == null || types.Web == null)
        {
            TaskDialog.Show(Title, "Choose a type for the top chords, bottom chords and webs.");
            return Result.Cancelled;
        }

        TrussBuildResult result;
        try { result = TrussPlacer.Build(doc, state.Site, state.Design, state.Positions(), types, state.Group); }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            TaskDialog.Show(Title, $"Revit couldn't build the trusses: {ex.Message}");
            return Result.Failed;
        }

        // Zero trusses means the first truss in group mode, or every truss otherwise, had no
        // placeable member.
        if (result.Trusses == 0)
        {
            TaskDialog.Show(Title, "Revit didn't accept the members, so nothing was built. Try other framing types.");
            return Result.Failed;
        }

        // One truss reads "1 truss" and three read "3 trusses". The same pattern pluralises
        // members and chooses is or are.
        var report = $"Built {result.Trusses} truss{(result.Trusses == 1 ? "" : "es")} with {result.Members} members.";
        if (result.GroupName != null)
            report += $"\n\nEach truss is a copy of the group \"{result.GroupName}\". Edit one group to change them all.";
        if (result.Failed > 0)
            report += $"\n\n{result.Failed} member{(result.Failed == 1 ? "" : "s")} couldn't be placed and {(result.Failed == 1 ? "is" : "are")} missing. Check the trusses in an elevation or section.";
        report += "\n\nUndo takes them all away in one step.";

        TaskDialog.Show(Title, report);
        return Result.Succeeded;
    }

    private sealed class OnlyOf<T> : ISelectionFilter where T : Element
    {
        /// <summary>
        /// Only whole elements of type T can be picked, because AllowReference returning false
        /// rejects faces and edges.
        /// </summary>
        public bool AllowElement(Element elem) => elem is T;
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
