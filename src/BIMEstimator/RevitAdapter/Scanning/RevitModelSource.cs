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
}
