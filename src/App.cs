/*
 * Starts and stops the add-in inside Revit. OnStartup registers the embedded libraries and creates
 * one saved library, family loader and panel view. It stores these with the panel window in static
 * properties, hides that window whenever the loader starts a placement, then builds the family
 * tools tab before the estimator tab. The estimator tab is added inside its own catch, so a
 * failure there is logged and startup still succeeds. OnShutdown closes the window and shuts down
 * the estimator host. ShowPanelCommand only shows the window created at startup, and
 * AlwaysAvailable is the availability class every button on both tabs names.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace JalvoBex.Revit;

/// <summary>
/// The add-in's entry point: puts a button on the JalvoBex tab, adds a
/// tab for the BIM Estimator, and shows the family panel when asked.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>
    /// The panel is created once and then shown and hidden. Used by
    /// ShowPanelCommand to show it.
    /// </summary>
    internal static PanelWindow? Window { get; private set; }

    // The panel and the library. Kept so other commands in the add-in can
    // use the same library the panel shows.
    internal static PanelView? Panel { get; private set; }
    /// <summary>
    /// Null until OnStartup runs. The same instance is then handed to both FamilyLoader and
    /// PanelView, so all three hold one library object.
    /// </summary>
    internal static SavedLibrary? Saved { get; private set; }

    /// <summary>
    /// The steps run in a fixed order. Embedded libraries are registered before any type that may
    /// need them is built, the shared objects are created and stored before the ribbon exists, and
    /// the family tab is added before the estimator tab. Only the estimator step is wrapped, so an
    /// exception from an earlier step propagates out of OnStartup.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        // The embedded libraries are registered before anything uses them.
        EmbeddedLibraries.Register();

        // Revit's version number as a string, handed to the panel together with the saved library
        // and the loaded settings.
        string revitVersion = application.ControlledApplication.VersionNumber;
        var saved = new SavedLibrary();
        // Stored before the loader and panel are built, so Saved is already set by the time either
        // exists.
        Saved = saved;
        var loader = new FamilyLoader(saved);
        var content = new PanelView(loader, saved, PluginSettings.Load(),
                                    revitVersion);
        Panel = content;
        // Window must be assigned before the PlacementStarted handler below can fire, because the
        // handler reads the static property rather than a local copy.
        Window = new PanelWindow(content, RibbonIcons.Browse(32));

        // The panel goes out of the way when a family is being placed.
        loader.PlacementStarted += () => Window.Hide();

        // Not guarded like AddEstimator: an exception while building the first tab leaves
        // OnStartup before the estimator tab is tried.
        AddRibbonTab(application);
        AddEstimator(application);

        return Result.Succeeded;
    }

    /// <summary>
    /// Window is null if OnStartup stopped before creating it, hence the ?. call; the estimator
    /// host is shut down regardless.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
    {
        Window?.CloseForShutdown();
        BIMEstimator.Revit.EstimatorHost.Shutdown();
        return Result.Succeeded;
    }

    /// <summary>
    /// Catches every exception type, not just Revit's, and logs it through the estimator host's
    /// logger. Startup still returns Succeeded, even if the tab is missing or partly built. The
    /// value EstimatorRibbon.Add returns is not used.
    /// </summary>
    static void AddEstimator(UIControlledApplication application)
    {
        // The estimator has its own pages and region. A failure there must
        // not stop the family panel tab above, which is already in place.
        try
        {
            BIMEstimator.Revit.EstimatorRibbon.Add(application);
        }
        catch (Exception ex)
        {
            BIMEstimator.Revit.EstimatorHost.Log.Error(
                "The BIM Estimator tab couldn't be added", ex);
        }
    }

    /// <summary>
    /// Builds the first tab with four panels: Families, Admin, Tools, and Import and export. Each
    /// button records this assembly's path and its command's full type name, and all of them name
    /// AlwaysAvailable. Admin gets two more buttons only when team tools are enabled at startup.
    /// </summary>
    static void AddRibbonTab(UIControlledApplication application)
    {
        // Only Revit's ArgumentException is swallowed, which covers a tab left from a reload; any
        // other error propagates to OnStartup.
        try
        {
            application.CreateRibbonTab("JalvoBex");
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // The tab already exists, for example after a plugin reload.
        }

        // Revit loads each command class from this path when its button is clicked, so the path
        // has to be this assembly's own.
        string plugin = System.Reflection.Assembly.GetExecutingAssembly().Location;

        var panel = application.CreateRibbonPanel("JalvoBex", "Families");

        // The first argument is the internal button name and must differ from every other
        // button's, while \n in the label splits it onto two lines under the large icon. The
        // command behind it only shows the window built in OnStartup.
        var browse = new PushButtonData("GardanorBrowse", "Browse\nFamilies",
            plugin, typeof(ShowPanelCommand).FullName)
        {
            ToolTip = "Choose a family, set its sizes and load it into this project.",

            // Lets the command run without a project open, for example from
            // the Family Editor or the start screen.
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,

            LargeImage = RibbonIcons.Browse(32),
            Image = RibbonIcons.Browse(16),
        };
        panel.AddItem(browse);

        // This and several later buttons set LongDescription, which Revit shows in the extended
        // tooltip when the pointer rests on the button.
        var drawing2d = new PushButtonData(
            "Gardanor2DLibrary", "2D\nLibrary",
            plugin, typeof(Library2DCommand).FullName)
        {
            ToolTip = "Trees, shrubs, people and vehicles in plan and "
                      + "elevation, in line, colour, silhouette and "
                      + "realistic styles. Free for everyone.",
            LongDescription =
                "Each element shows only in the view you place it in: line, "
                + "colour and silhouette elements are Detail Items, and "
                + "realistic ones are pictures. Choose a size and click "
                + "Place in view: it is built at that size the first time, "
                + "kept on this PC, and loaded. Open a plan, section, "
                + "elevation, detail or drafting view first.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            LargeImage = RibbonIcons.Library2D(32),
            Image = RibbonIcons.Library2D(16),
        };
        panel.AddItem(drawing2d);

        // Publishing is for whoever maintains the library, not for everyone
        // who places families, so it sits in its own panel.
        var admin = application.CreateRibbonPanel("JalvoBex", "Admin");

        var publish = new PushButtonData("GardanorPublishFamily",
            "Publish to\nwebsite", plugin,
            typeof(PublishFamilyCommand).FullName)
        {
            ToolTip = "Send the open family to the JalvoBex website, "
                      + "with its parameters, formulas and types.",
            LongDescription =
                "Use it in the Family Editor. The first time, the family "
                + "arrives as a draft. Then, on the website, tick which "
                + "parameters visitors can change. Publishing again updates "
                + "the family and keeps your choices.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            LargeImage = RibbonIcons.Publish(32),
            Image = RibbonIcons.Publish(16),
        };
        admin.AddItem(publish);

        // Only people working on the library get these.
        if (PluginSettings.TeamToolsEnabled)
        {
            // TeamToolsEnabled is checked only here, while the ribbon is built at startup, so
            // changing it adds or removes these two buttons only after Revit starts again.
            var licenseCodes = new PushButtonData("GardanorLicenseCodes",
                "License\ncodes", plugin,
                typeof(FindLicenseCodesCommand).FullName)
            {
                ToolTip = "List the Gardanor license codes in the open file. "
                          + "Search a code in the website's admin, under "
                          + "Downloads, to see who downloaded that copy.",
                AvailabilityClassName = typeof(AlwaysAvailable).FullName,
                LargeImage = RibbonIcons.LicenseCodes(32),
                Image = RibbonIcons.LicenseCodes(16),
            };
            admin.AddItem(licenseCodes);

            // Like License codes, this button exists only when team tools are on; Publish is the
            // one Admin button that is always added.
            var export = new PushButtonData("GardanorExportGlb",
                "Export\n.glb", plugin,
                typeof(ExportGlbCommand).FullName)
            {
                ToolTip = "Export everything the open 3D view shows as a "
                          + ".glb file, in a project or in the Family Editor. "
                          + "Shapes on the same subcategory become one named "
                          + "part.",
                LongDescription =
                    "Hide anything you don't want in the view first. In the "
                    + "Family Editor, the template's sample wall, floor, "
                    + "ceiling or roof is always left out, and the current "
                    + "type's sizes are used.",
                AvailabilityClassName = typeof(AlwaysAvailable).FullName,
                LargeImage = RibbonIcons.ExportGlb(32),
                Image = RibbonIcons.ExportGlb(16),
            };
            admin.AddItem(export);
        }

        // Tools that aren't for everyone either: the first turns a
        // GardanorBuilder draft into a Revit family; the second turns a
        // family into a draft.
        var builderPanel = application.CreateRibbonPanel(
            "JalvoBex", "Tools");

        // This panel is created after Admin whatever TeamToolsEnabled is, so the order of panels
        // on the tab stays the same and only Admin's width changes.
        var builder = new PushButtonData("GardanorBuilderBuild",
            "Build\nfamily", plugin,
            typeof(GardanorBuilderCommand).FullName)
        {
            ToolTip = "GardanorBuilder: Build family. Turn a GardanorBuilder "
                      + "draft (.fbdraft.json) into a Revit family made of "
                      + "solids and voids, with parameters that flex.",
            LongDescription =
                "The draft has front, side and top sketches, parts, "
                + "reference planes and labelled dimensions. The family is "
                + "built with Revit's own extrusions, blends, revolutions, "
                + "sweeps and swept blends, saved where you choose and "
                + "opened.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            LargeImage = RibbonIcons.BuildFamily(32),
            Image = RibbonIcons.BuildFamily(16),
        };
        builderPanel.AddItem(builder);

        var read = new PushButtonData("GardanorBuilderRead",
            "Read\nfamily", plugin,
            typeof(GardanorReadCommand).FullName)
        {
            ToolTip = "GardanorBuilder: Read family. Turn an existing Revit "
                      + "family into a GardanorBuilder draft, with a report "
                      + "of how it was modelled.",
            LongDescription =
                "Read the open family, or choose one or more .rfa files. "
                + "Each one is saved next to it as a .fbdraft.json draft "
                + "and a .read-report.txt report. Extrusions, blends, "
                + "revolutions, sweeps and swept blends, reference planes, "
                + "labelled dimensions, locks and parameters are read; the "
                + "report lists anything a draft can't hold yet. The "
                + "families aren't changed.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            LargeImage = RibbonIcons.ReadFamily(32),
            Image = RibbonIcons.ReadFamily(16),
        };
        builderPanel.AddItem(read);

        // Each button needs its own internal name; the ids on this tab all share one prefix, which
        // keeps them apart from the estimator tab's ids.
        var autoDimension = new PushButtonData("GardanorAutoDimension",
            "Auto-\ndimension", plugin,
            typeof(AutoDimensionCommand).FullName)
        {
            ToolTip = "Add strings of dimensions to the selected elements, or "
                      + "to everything in the view: walls, doors, windows, "
                      + "grids, families, filled regions and model pattern "
                      + "lines such as tiles.",
            LongDescription =
                "Choose how many strings, what each one measures to, and the "
                + "side. Runs of tiles can show as EQ or as \"5 EQ SPACED "
                + "TILES\". Save a setup to use it again, or export it for "
                + "colleagues. Works in plans, ceiling plans, sections, "
                + "elevations and drafting views.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            LargeImage = RibbonIcons.AutoDimension(32),
            Image = RibbonIcons.AutoDimension(16),
        };
        builderPanel.AddItem(autoDimension);

        var truss = new PushButtonData("GardanorTrussBuilder",
            "Truss\nbuilder", plugin,
            typeof(TrussBuilderCommand).FullName)
        {
            ToolTip = "Build roof trusses under a roof or between two walls: "
                      + "choose the shape, sizes, spacing and member types. "
                      + "Free for everyone.",
            LongDescription =
                "Select a footprint roof or two parallel walls first, or "
                + "pick them from the builder. The trusses are made of the "
                + "structural framing types loaded in the project, and each "
                + "truss is a group.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            LargeImage = RibbonIcons.Truss(32),
            Image = RibbonIcons.Truss(16),
        };
        builderPanel.AddItem(truss);

        // The last panel on the tab, holding three import buttons and one export button.
        var exchange = application.CreateRibbonPanel(
            "JalvoBex", "Import and export");

        var importPlan = new PushButtonData("GardanorImportPlan",
            "Plan to\nRevit", plugin,
            typeof(ImportPlanCommand).FullName)
        {
            ToolTip = "Import a plan drawn in KwekSketch on your phone, "
                      + "tablet or PC: walls, floors, ceilings and roofs, "
                      + "with their own types, levels and materials.",
            LongDescription =
                "Choose a plan saved in your Gardanor account, or a "
                + ".fbplan.json file. The plan's levels are matched by "
                + "elevation, or added with a floor plan. Importing the "
                + "same plan again rebuilds only what changed in KwekSketch, "
                + "removes what was deleted there, and leaves the rest "
                + "alone. Walls under a roof get their tops shaped to it.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            LargeImage = RibbonIcons.PlanToRevit(32),
            Image = RibbonIcons.PlanToRevit(16),
        };
        exchange.AddItem(importPlan);

        var pdf = new PushButtonData("GardanorImportPdf",
            "PDF to\nRevit", plugin,
            typeof(ImportPdfCommand).FullName)
        {
            ToolTip = "Draw a PDF page in the open view: its lines become "
                      + "detail lines, its filled shapes become filled "
                      + "regions, its pictures become images, its "
                      + "dimensions become Revit dimensions and its text "
                      + "becomes text notes, with leaders where notes have "
                      + "arrows.",
            LongDescription =
                "Open a plan, section, elevation, drafting view, legend or "
                + "sheet first. Works with PDFs made by a drawing program. "
                + "A scanned PDF is one picture, with no lines or text to "
                + "convert.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            LargeImage = RibbonIcons.PdfToRevit(32),
            Image = RibbonIcons.PdfToRevit(16),
        };
        exchange.AddItem(pdf);

        var glb = new PushButtonData("GardanorImportGlb",
            "Blender\nto Revit", plugin,
            typeof(ImportGlbCommand).FullName)
        {
            ToolTip = "Turn a .glb file, such as a Blender export, into a "
                      + "Revit family.",
            LongDescription =
                "In Blender, choose File > Export > glTF 2.0 and set Format "
                + "to glTF Binary (.glb). The model comes in at a fixed "
                + "size, with each Blender object on its own subcategory.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            LargeImage = RibbonIcons.BlenderToRevit(32),
            Image = RibbonIcons.BlenderToRevit(16),
        };
        exchange.AddItem(glb);

        var sheets = new PushButtonData("GardanorExportSheets",
            "PDF /\nDWG", plugin,
            typeof(ExportSheetsCommand).FullName)
        {
            ToolTip = "Export sheets and views to PDF, DWG or both, with "
                      + "file names built from their parameters.",
            LongDescription =
                "Pick sheets, views or a saved set, choose the PDF and DWG "
                + "options and the folder, then click Export. Settings can "
                + "be saved to a file and loaded in another project.",
            AvailabilityClassName = typeof(AlwaysAvailable).FullName,
            LargeImage = RibbonIcons.ExportSheets(32),
            Image = RibbonIcons.ExportSheets(16),
        };
        exchange.AddItem(sheets);
    }
}

/// <summary>
/// Shows the family panel. Applicable in all document types, so the button
/// works from the project, the Family Editor, and the start screen.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class ShowPanelCommand : IExternalCommand
{
    /// <summary>
    /// Window is set in OnStartup, and the ! assumes startup reached that point. The window is not
    /// recreated here, so repeated clicks show the same instance, passed Revit's main window
    /// handle.
    /// </summary>
    public Result Execute(ExternalCommandData commandData,
                          ref string message, Autodesk.Revit.DB.ElementSet elements)
    {
        App.Window!.ShowFor(commandData.Application.MainWindowHandle);
        return Result.Succeeded;
    }
}

/// <summary>
/// Keeps a ribbon command enabled in every context, with or without a
/// document open.
/// </summary>
public class AlwaysAvailable : IExternalCommandAvailability
{
    /// <summary>
    /// Ignores both arguments and returns true. Revit creates this class from the full name stored
    /// in each button's AvailabilityClassName, so it must stay public with a parameterless
    /// constructor.
    /// </summary>
    public bool IsCommandAvailable(UIApplication applicationData,
                                   Autodesk.Revit.DB.CategorySet selectedCategories)
    {
        return true;
    }
}
