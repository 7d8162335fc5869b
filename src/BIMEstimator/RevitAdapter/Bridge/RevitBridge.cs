using Autodesk.Revit.UI;
using BIMEstimator.Core.Logging;

namespace BIMEstimator.RevitAdapter.Bridge;

/// <summary>
/// The estimator's external event in Revit's API context. The estimator window is modeless, so the
/// API may only be called from Revit's own idle handler.
/// </summary>
public sealed class RevitBridge : IExternalEventHandler, IDisposable
{
    private readonly IEstimatorLog _log;
    private ExternalEvent? _event;

    private RevitBridge(IEstimatorLog log) { _log = log; }

    public static RevitBridge Create(IEstimatorLog log)
    {
        var bridge = new RevitBridge(log);
        bridge._event = ExternalEvent.Create(bridge);
        return bridge;
    }

    public void Execute(UIApplication app) { }

    public string GetName() => "BIM Estimator";

    public void Dispose() => _event?.Dispose();
}
