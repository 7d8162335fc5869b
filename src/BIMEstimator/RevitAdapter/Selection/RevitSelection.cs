using BIMEstimator.Core.Logging;
using BIMEstimator.RevitAdapter.Bridge;

namespace BIMEstimator.RevitAdapter.Selection;

/// <summary>Selects elements in Revit by id, so a page can show what a line measures.</summary>
public sealed class RevitElementSelector
{
    private readonly RevitBridge _bridge;
    private readonly IEstimatorLog _log;

    public RevitElementSelector(RevitBridge bridge, IEstimatorLog log) { _bridge = bridge; _log = log; }
}

/// <summary>Reads what is selected in Revit, for the pages that follow Revit's selection.</summary>
public sealed class RevitSelectionFeed : IDisposable
{
    private readonly RevitBridge _bridge;
    private readonly IEstimatorLog _log;

    public RevitSelectionFeed(RevitBridge bridge, IEstimatorLog log) { _bridge = bridge; _log = log; }

    public void Dispose() { }
}
