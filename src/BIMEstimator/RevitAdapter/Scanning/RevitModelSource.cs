using Autodesk.Revit.DB;
using BIMEstimator.Core.Logging;
using BIMEstimator.Core.Scanning;
using BIMEstimator.RevitAdapter.Bridge;

namespace BIMEstimator.RevitAdapter.Scanning;

/// <summary>Reads the active document's model elements through the Revit API.</summary>
public sealed class RevitModelSource : IModelSource
{
    private readonly RevitBridge _bridge;
    private readonly IEstimatorLog _log;

    public RevitModelSource(RevitBridge bridge, IEstimatorLog log)
    {
        _bridge = bridge;
        _log = log;
    }

    /// <summary>
    /// Every element that is not a type, belongs to a category and is not owned by a view; the
    /// document is keyed by its path, or its title while it is unsaved.
    /// </summary>
    public Task<ModelSnapshot> ReadAsync() => _bridge.Run(app =>
    {
        var doc = app.ActiveUIDocument?.Document
                  ?? throw new InvalidOperationException("Open a Revit project before scanning.");
        var elements = new FilteredElementCollector(doc)
            .WhereElementIsNotElementType()
            .Where(e => e.Category is not null && e.OwnerViewId == ElementId.InvalidElementId && e is not View)
            .Select(e => new ModelElement(e.UniqueId, e.Id.Value, e.Category.Name, e.Name))
            .ToList();
        return new ModelSnapshot(
            string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName, doc.Title, elements);
    });
}
