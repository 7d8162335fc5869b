/*
 * Revit commands that all open the same estimator window, each at a different page. The abstract
 * base does the work in Execute, and every subclass only overrides Page. Each subclass is marked
 * with the read-only transaction mode, so the command may not modify the Revit document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMEstimator.Core;

namespace BIMEstimator.Revit;

/*
 * Thin Revit commands. Each command carries the page it opens. The shared implementation lives
 * in EstimatorHost.
 */

/// <summary>Opens the estimator window at the command's page.</summary>
public abstract class EstimatorCommand : IExternalCommand
{
    /// <summary>
    /// The page handed to the host each time the command runs.
    /// </summary>
    protected abstract EstimatorPage Page { get; }

    /// <summary>
    /// Returns Succeeded whenever Show returns. Failures while building or showing the window are
    /// caught, logged and reported to the user inside EstimatorHost.Show, so message and elements
    /// are left untouched.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        EstimatorHost.Show(commandData.Application, Page);
        return Result.Succeeded;
    }
}

/// <summary>Extracts every element in the model and writes it to this project and scan.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class EstimatorScanCommand : EstimatorCommand
{
    protected override EstimatorPage Page => EstimatorPage.ModelScan;
}

/// <summary>Shows which estimating category each element type falls under, and lets you change it.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class EstimatorMappingCommand : EstimatorCommand
{
    protected override EstimatorPage Page => EstimatorPage.Mapping;
}

/// <summary>Measures the scan's geometry and level data into quantities for the estimate.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class EstimatorTakeoffCommand : EstimatorCommand
{
    protected override EstimatorPage Page => EstimatorPage.QuantityTakeoff;
}

/// <summary>The price book downloaded to this PC, and the ones you bring in yourself.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class EstimatorCostDatabaseCommand : EstimatorCommand
{
    protected override EstimatorPage Page => EstimatorPage.CostDatabase;
}

/// <summary>Resource compositions costed against measurable units, applied to quantities by rule.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class EstimatorAssembliesCommand : EstimatorCommand
{
    protected override EstimatorPage Page => EstimatorPage.Assemblies;
}

/// <summary>Revit's own quantity schedules, imported dated and traceable to the element.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class EstimatorBoqCommand : EstimatorCommand
{
    protected override EstimatorPage Page => EstimatorPage.Boq;
}

/// <summary>A headline figure for the latest estimate, or a start for a project with none yet.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class EstimatorSummaryCommand : EstimatorCommand
{
    /// <summary>
    /// The Summary command opens the Overview page; the command name and the page name differ.
    /// </summary>
    protected override EstimatorPage Page => EstimatorPage.Overview;
}

/// <summary>Turns an estimate into a file with this firm's name and wording on it.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class EstimatorReportsCommand : EstimatorCommand
{
    protected override EstimatorPage Page => EstimatorPage.Reports;
}

/// <summary>Rates, labour, markup and the add-on modules for this machine's cost database.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class EstimatorSettingsCommand : EstimatorCommand
{
    protected override EstimatorPage Page => EstimatorPage.Settings;
}
