/*
 * Runs the 2D library. It checks that a project is open with a view that can hold detail items,
 * shows the library window as a modal dialog owned by Revit's main window, and reads the chosen
 * item and size from the static state that persists between runs. Realistic items go to
 * PlacePictures, which gets a cached PNG and places it as images wherever the user clicks. For
 * every other style it looks for a Detail Item template (in the template path, then the folder
 * above it, then by asking the user), gets a family file from Family2DBuilder.Ensure, loads it,
 * warns if many shapes were refused, and hands the type to Revit's own placement.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;

namespace JalvoBex.Revit;

// Places the 2D library. You pick a detail family, choose a size, and a loadable family
// is built and placed straight into the open view.
//
// No template is bundled for this. Revit's Detail Item family template is found from the
// running app's template path, and failing that by asking the user.
//
// A 2D element only makes sense in a view, so the command works out which view is open and
// says so when it can't hold one. A schedule or a sheet can't hold a detail item, and choosing
// from them before knowing that is just a puzzling error at the end.
[Transaction(TransactionMode.Manual)]
public class Library2DCommand : IExternalCommand
{
    // Kept between runs, so the window opens onto where you left it.
    private static readonly Library2DState State = new();

    /// <summary>
    /// Used as the caption of every dialog the command shows.
    /// </summary>
    internal const string Title = "2D Library";

    // Detail Items go in plan, ceiling plan, section, elevation and detail views, in
    // drafting views, and in legends. AreaPlan and EngineeringPlan are plans in everything
    // but name, so they count as well.
    private static readonly HashSet<ViewType> Placeable = new()
    {
        ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.AreaPlan, ViewType.EngineeringPlan,
        ViewType.Section, ViewType.Elevation, ViewType.Detail, ViewType.DraftingView, ViewType.Legend,
    };

    /// <summary>
    /// Returns Cancelled when the context is wrong or the user backs out, Failed when building or
    /// loading fails, and Succeeded once placement has been requested, even if Revit then turns the
    /// request down.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var app = commandData.Application;
        var ui = app.ActiveUIDocument;
        // ActiveUIDocument is null when no document is open, so there is nowhere to place
        // anything.
        if (ui == null)
        {
            TaskDialog.Show(Title, "Open a project first, then a plan, section, elevation or drafting view to place 2D elements in.");
            return Result.Cancelled;
        }

        var doc = ui.Document;
        var view = doc.ActiveView;
        // The view is checked before the window opens, so the user doesn't choose an item for a
        // view that can't hold it.
        if (view == null || !Placeable.Contains(view.ViewType))
        {
            TaskDialog.Show(Title,
                "2D elements are Detail Items, which go in plans, ceiling plans, sections, elevations, detail and drafting views, and legends.\n\n" +
                "Open one of those views first, then click 2D Library again. A 3D view, a sheet or a schedule can't hold them.");
            return Result.Cancelled;
        }

        var window = new Library2DWindow(State, RibbonIcons.Library2D(32));
        // Revit's main window is a Win32 handle rather than a WPF Window, so ownership is set
        // through WindowInteropHelper to keep the dialog in front of Revit.
        new WindowInteropHelper(window).Owner = app.MainWindowHandle;

        // Anything other than true from ShowDialog means the window was closed without confirming.
        if (window.ShowDialog() != true || State.Chosen == null) return Result.Cancelled;

        var item = State.Chosen;
        var chosenSize = State.ChosenSize;

        // The realistic style comes in as a picture rather than as a family.
        if (item.Style == Style2D.Realistic) return PlacePictures(ui, view, item, chosenSize);

        // Find Revit's Detail Item family template to build on.
        var template = GardanorBuilderCommand.FindTemplate(app.Application.FamilyTemplatePath, Family2DBuilder.TemplateNames);
        // Failing that, the folder above the one the template path points at.
        if (template == null && !string.IsNullOrEmpty(app.Application.FamilyTemplatePath))
        {
            // Example: a template path ending in "\Templates\English\" is trimmed to
            // "\Templates\English", and GetDirectoryName then gives "\Templates". Without the
            // trim, the trailing separator would make GetDirectoryName return the same folder
            // again.
            template = GardanorBuilderCommand.FindTemplate(
                System.IO.Path.GetDirectoryName(app.Application.FamilyTemplatePath.TrimEnd('\\', '/')),
                Family2DBuilder.TemplateNames);
        }

        if (template == null)
        {
            // The user is told why a file dialog is appearing; cancelling it ends the command as
            // Cancelled.
            TaskDialog.Show(Title, "Revit's Detail Item family template wasn't found on this PC. Choose a Detail Item template (.rft) to build on.");
            var dlg = new OpenFileDialog
            {
                Title = "Choose a Detail Item family template",
                Filter = "Family template (*.rft)|*.rft"
            };
            if (dlg.ShowDialog() != true) return Result.Cancelled;
            template = dlg.FileName;
        }

        string path;
        // Set before the try so it is definitely assigned for the shape-failure check after it.
        Family2DBuilder fam = null;
        try
        {
            // The cache folder is keyed by Revit's version number. Only these four exception types
            // become a dialog; any other exception passes out of Execute.
            path = Family2DBuilder.Ensure(app.Application, item, chosenSize, template, Family2DBuilder.CacheFolder(app.Application.VersionNumber),
                doc, out fam);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or System.UnauthorizedAccessException or Autodesk.Revit.Exceptions.ApplicationException)
        {
            TaskDialog.Show(Title, $"The {item.Name} family couldn't be built.\n\n{ex.Message}");
            return Result.Failed;
        }

        FamilySymbol symbol;
        try
        {
            // Loaded under the names the family carries at the chosen size.
            symbol = Family2DBuilder.Load(doc, path, item.FamilyName(chosenSize), item.TypeName(chosenSize));
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            TaskDialog.Show(Title, $"Revit couldn't load the family into this project.\n\n{ex.Message}");
            return Result.Failed;
        }
        // Load can return null without throwing, and that is reported the same way as a thrown
        // failure.
        if (symbol == null)
        {
            TaskDialog.Show(Title, "Revit couldn't load the family into this project.");
            return Result.Failed;
        }

        // A shape Revit refused at build time draws nothing for it, so the finished family is
        // short of the design. Say so when it's more than a stray piece, so "I clicked it and
        // nothing appeared" has an answer.
        if (fam is { Failed: > 0 } && fam.Failed * 10 > fam.Drawn)
            TaskDialog.Show(Title, $"Revit refused {fam.Failed} of the shapes in {item.Name}, so a few parts may be missing. The rest of it is there.");

        // The placement request is carried out by Revit after Execute returns, so Succeeded here
        // only means the family is loaded and placement was asked for.
        try
        {
            // Placement can be refused by the view, so Revit's own ApplicationException is
            // caught here rather than escaping from a button handler.
            ui.PostRequestForElementTypePlacement(symbol);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // The family stays in the project when placement is refused, so the message points the
            // user to where it can be found.
            TaskDialog.Show(Title,
                $"{symbol.FamilyName} is loaded, but it can't be placed in this view. Find it in the Project Browser under Families > Detail Items.");
        }

        return Result.Succeeded;
    }

    // The realistic style: the picture is made once, then placed as an image at each point
    // clicked in the view.
    private static Result PlacePictures(UIDocument ui, View view, Item2D item, double size)
    {
        var doc = ui.Document;
        string png;
        V2 min, max;
        try
        {
            // Returns the PNG path together with the figure's extent in millimetres; Place needs
            // that extent to size and position each image.
            png = Picture2D.Ensure(item, size, Family2DBuilder.CacheFolder(ui.Application.Application.VersionNumber), out min, out max);
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is InvalidOperationException)
        {
            TaskDialog.Show(Title, $"The {item.Name} picture couldn't be made.\n\n{ex.Message}");
            return Result.Failed;
        }

        // A view with no work plane needs one before a point can be picked in it. Drafting
        // views and legends are left as they are.
        if (view.SketchPlane == null &&
            view.ViewType != ViewType.DraftingView && view.ViewType != ViewType.Legend)
        {
            // Creating the sketch plane changes the document, so it needs its own transaction,
            // committed before any point is picked.
            using var t = new Transaction(doc, $"2D library: work plane");
            t.Start();
            // The plane passes through the view's origin and faces along its view direction, so
            // picked points lie in the view's plane.
            view.SketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin));
            t.Commit();
        }

        // Click to place, as many as you like. Esc ends it.
        // One image type serves all of them, since the picture doesn't change between copies.
        ImageType pictureType = null;
        int placed = 0;
        for (; ; )
        {
            XYZ at;
            try
            {
                // The prompt names the spot that lands on the click: the centre for plan items and
                // the base for elevation items, which matches how Place offsets the image.
                at = ui.Selection.PickPoint($"Click to place {item.Name}, where its {(item.Plan ? "centre" : "base")} goes. Esc to finish.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc raises OperationCanceledException, which is the normal way to end the loop.
                break;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                TaskDialog.Show(Title, "Revit can't take a click in this view. Open a plan, drafting view or section and try again.");
                break;
            }

            // Each placement has its own transaction, so every image can be undone on its own.
            using var t = new Transaction(doc, $"2D library: {item.Name}");
            t.Start();
            // The image type is created or found inside the first transaction only, then reused
            // for every later copy.
            pictureType ??= Picture2D.Type(doc, png);
            Picture2D.Place(doc, view, pictureType, min, max, at);
            t.Commit();
            placed++;
        }

        // Cancelled when Esc comes before any click. A work plane created above stays committed in
        // either case.
        return placed > 0 ? Result.Succeeded : Result.Cancelled;
    }
}
