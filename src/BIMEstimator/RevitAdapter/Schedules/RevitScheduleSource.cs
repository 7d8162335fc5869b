using BIMEstimator.Core.Logging;
using BIMEstimator.RevitAdapter.Bridge;

namespace BIMEstimator.RevitAdapter.Schedules;

/// <summary>Reads the document's quantity schedules through the bridge.</summary>
public sealed class RevitScheduleSource
{
    internal readonly RevitBridge Bridge;
    internal readonly IEstimatorLog Log;

    public RevitScheduleSource(RevitBridge bridge, IEstimatorLog log) { Bridge = bridge; Log = log; }
}
