/*
 * Builds the estimator's ribbon tab. It creates the tab, tolerating one left over from a reload,
 * then adds three panels (Model, Costs and Output) and fills them with nine push buttons through
 * one local helper. Every button points at a command class in this same assembly and names
 * AlwaysAvailable as its availability class. Every button also gets the same subscription note
 * appended to its tooltip. Panels are created in order and buttons are added in order, so the
 * ribbon reads from scanning through costing to output.
 */
using Autodesk.Revit.UI;
using System.Reflection;
using System.Windows.Media.Imaging;
using JalvoBex.Revit;

namespace BIMEstimator.Revit;

/// <summary>
/// The estimator's own ribbon tab, with its model, cost and output panels.
/// </summary>
internal static class EstimatorRibbon
{
    /// <summary>
    /// The tab name is also the key every CreateRibbonPanel call below uses, so renaming it here
    /// moves all three panels together.
    /// </summary>
    public const string Tab = "BIM Estimator";

    // Every ribbon command is always available, signed in or not: looking
    // around is how someone decides to subscribe.
    private const string ForSubscribers =
        " BIM Estimator is for subscribers on any paid plan (Monthly, Annual "
        + "or Premium). Anyone can open it to look around.";

    /// <summary>
    /// Called once from App.AddEstimator during startup, which catches and logs anything thrown
    /// here. A failure part way through leaves the tab with whatever panels were already added.
    /// Returns a constant 3 once all panels are in place; the caller ignores it.
    /// </summary>
    public static int Add(UIControlledApplication application)
    {
        // The catch is narrowed to Revit's ArgumentException, so any other failure while creating
        // the tab still propagates to App.AddEstimator.
        try
        {
            application.CreateRibbonTab(Tab);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            // The tab already exists, for example after a plugin reload.
        }

        // Each button stores this assembly path together with the command's full type name, and
        // Revit loads the command class from that path when the button is clicked.
        var plugin = Assembly.GetExecutingAssembly().Location;

        // Local helper shared by all nine buttons. For example, the scan button's tip becomes its
        // own sentence followed by the subscription note, whose leading space keeps the two
        // sentences apart. The icon delegate is called twice, with 32 for the large image and 16
        // for the small one.
        PushButtonData Button(string id, string text, System.Type command,
            System.Func<int, BitmapSource> icon, string tip, string help)
        {
            // The first argument is the internal button name, which must differ between buttons.
            // The second is the label, where \n splits it onto two lines under the large icon.
            return new PushButtonData(id, text, plugin, command.FullName)
            {
                ToolTip = tip + ForSubscribers,
                LongDescription = help,
                AvailabilityClassName = typeof(JalvoBex.Revit.AlwaysAvailable).FullName,
                LargeImage = icon(32),
                Image = icon(16),
            };
        }

        // Panels appear on the tab in the order they are created, and buttons in each panel in the
        // order they are added, so the Model panel reads scan, mapping, takeoff.
        var start = application.CreateRibbonPanel(Tab, "Model");
        // Each call passes the command type itself rather than a string, so renaming a command
        // class also updates the full name the button stores.
        start.AddItem(Button("EstimatorScan", "Model\nScan",
            typeof(EstimatorScanCommand), RibbonIcons.EstimatorScan,
            "Read the open model and its links into the estimator.",
            "Start here. Choose the phase, design options and links to read, "
            + "then click Scan model. Each scan is kept, so later pages always "
            + "say which one they use. Scan again after the model changes; "
            + "elements unchanged since the last scan in this Revit session "
            + "are reused."));
        start.AddItem(Button("EstimatorMapping", "Mapping",
            typeof(EstimatorMappingCommand), RibbonIcons.EstimatorMapping,
            "Turn Revit categories, families, types and materials into "
            + "construction activities.",
            "A rule on a category applies to everything in it; a rule on a "
            + "family or type is more specific and wins. Material rules add "
            + "activities for the materials inside elements. Each rule says "
            + "how its quantity is measured. Work down the list until nothing "
            + "is left unmapped. Save the rules as a template to start the "
            + "next project with them. Rules can also measure what the model "
            + "doesn't draw: rebar mass, formwork from the element's faces, "
            + "excavation and backfill, room finishes, insulation, hangers and "
            + "wiring."));
        start.AddItem(Button("EstimatorTakeoff", "Quantity\nTakeoff",
            typeof(EstimatorTakeoffCommand), RibbonIcons.EstimatorTakeoff,
            "Every quantity, with where it came from and how it was measured.",
            "Choose an activity to see its quantities, and a quantity to see "
            + "each step from the model's value to the final one. Override a "
            + "quantity with a reason when the model is wrong; the override is "
            + "kept through later scans. Select in Revit shows the elements. "
            + "Export to Excel saves the takeoff. Derived quantities, such as "
            + "formwork or excavation, list every input they were worked out "
            + "from."));

        // Created after Model, so the Costs panel sits to its right.
        var costing = application.CreateRibbonPanel(Tab, "Costs");
        costing.AddItem(Button("EstimatorCostDatabase", "Cost\nDatabase",
            typeof(EstimatorCostDatabaseCommand), RibbonIcons.EstimatorCostDatabase,
            "Price books for each region and currency: materials, labour, "
            + "equipment and subcontract rates.",
            "Choose a region and its price book. Add cost items, then their "
            + "rates; each rate has the date it takes effect, so an old "
            + "estimate keeps the rates it was priced with. Lock a book once "
            + "it is checked: a locked book can be duplicated but not changed. "
            + "Bring rates in from Excel or CSV with the rate template, and "
            + "share whole books as files. Books marked illustrative hold test "
            + "numbers, not market prices, and every estimate and report "
            + "priced from one says so."));
        costing.AddItem(Button("EstimatorAssemblies", "Assemblies",
            typeof(EstimatorAssembliesCommand), RibbonIcons.EstimatorAssemblies,
            "Build-ups that turn one unit of work into materials, labour and "
            + "equipment.",
            "Choose an assembly, or make one for an activity. Add its "
            + "components per unit of work: materials with their consumption "
            + "and wastage, labour as hours per unit or output a day, and "
            + "equipment. The unit rate is worked out against the price book "
            + "you pick, and the quantity box shows what a quantity of work "
            + "needs and what to buy. Mapping rules use assemblies to price "
            + "their activities."));
        costing.AddItem(Button("EstimatorBoq", "BOQ",
            typeof(EstimatorBoqCommand), RibbonIcons.EstimatorBoq,
            "The bill of quantities, linked both ways to the model.",
            "Shows the chosen estimate's lines by trade, each with its "
            + "quantity, rate and total. Expand a line for its cost breakdown "
            + "and the elements it measures. Select in Revit highlights a "
            + "line's elements; Find selected shows the lines of what is "
            + "selected in Revit, and Follow Revit's selection keeps doing so. "
            + "Lines that aren't priced are marked and left out of the total."));
        costing.AddItem(Button("EstimatorSummary", "Cost\nSummary",
            typeof(EstimatorSummaryCommand), RibbonIcons.EstimatorSummary,
            "The estimate at a glance: total cost, cost by trade, and what "
            + "still needs attention.",
            "Opens the Overview: how much of the model is mapped and "
            + "measured, quantities by trade, and links to what needs work. "
            + "With an estimate, it shows the total, the direct cost and "
            + "markups, the direct cost by trade, and the material, labour "
            + "and equipment shares: the approved version, or the newest when "
            + "none is approved. Estimates are made on the Estimation page, "
            + "in the window's navigation, where each version is prepared, "
            + "checked and approved by name. The Audit page lists who changed "
            + "what, and when."));

        // The Output panel is created last, so it sits at the right-hand end of the tab.
        var output = application.CreateRibbonPanel(Tab, "Output");
        output.AddItem(Button("EstimatorReports", "Reports",
            typeof(EstimatorReportsCommand), RibbonIcons.EstimatorReports,
            "Excel and PDF reports: quantity takeoff, BOQ, cost summary and "
            + "requirements.",
            "The quantity takeoff workbook: a summary by trade whose totals "
            + "Excel works out from the detail, every quantity with how it was "
            + "measured, and the issues. For an estimate version, an Excel "
            + "workbook (cost summary, BOQ, resources with purchase "
            + "quantities, and what is left out) and a PDF of the BOQ and "
            + "cost summary. A report with anything unmapped, not measured or "
            + "not priced is marked incomplete on every sheet and page. "
            + "Compare two estimate versions or two scans, and choose a "
            + "template for the title, heading lines, columns, grouping, and "
            + "the cost by level and phase."));
        output.AddItem(Button("EstimatorSettings", "Settings",
            typeof(EstimatorSettingsCommand), RibbonIcons.EstimatorSettings,
            "Region, currency, measurement profile and which parameters to "
            + "read.",
            "Set the project's region, price book, measurement profile and "
            + "mapping template; new estimates start from them. Markup "
            + "schemes list the steps applied to the direct cost, in order: "
            + "general requirements, overhead, profit, contingency, tax. The "
            + "preview shows what a scheme does to an amount. Point the "
            + "estimator at a company library folder to share rule sets, "
            + "price books, assemblies and report templates."));

        return 3;
    }
}
