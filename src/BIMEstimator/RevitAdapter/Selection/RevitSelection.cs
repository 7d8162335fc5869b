using Autodesk.Revit.DB;
using BIMEstimator.Core.Logging;
using BIMEstimator.RevitAdapter.Bridge;

namespace BIMEstimator.RevitAdapter.Selection;

/// <summary>Selects elements in Revit by id, so a page can show what a line measures.</summary>
public sealed class RevitElementSelector
{
    private readonly RevitBridge _bridge;
    private readonly IEstimatorLog _log;

    public RevitElementSelector(RevitBridge bridge, IEstimatorLog log) { _bridge = bridge; _log = log; }

    public Task<int> SelectAsync(IReadOnlyCollection<long> ids) => _bridge.Run(app =>
    {
        var ui = app.ActiveUIDocument;
        var found = ids.Select(id => new ElementId(id)).Where(id => ui.Document.GetElement(id) is not null).ToList();
        ui.Selection.SetElementIds(found);
        return found.Count;
    });
}

/// <summary>Reads what is selected in Revit, for the pages that follow Revit's selection.</summary>
public sealed class RevitSelectionFeed : IDisposable
{
    private readonly RevitBridge _bridge;
    private readonly IEstimatorLog _log;

    public RevitSelectionFeed(RevitBridge bridge, IEstimatorLog log) { _bridge = bridge; _log = log; }

    public Task<IReadOnlyList<long>> ReadAsync() => _bridge.Run(app =>
        (IReadOnlyList<long>)(app.ActiveUIDocument?.Selection.GetElementIds().Select(id => id.Value).ToList()
                              ?? new List<long>()));

    public void Dispose() { }
}
