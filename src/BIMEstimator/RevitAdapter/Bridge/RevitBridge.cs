using Autodesk.Revit.UI;
using BIMEstimator.Core.Logging;

namespace BIMEstimator.RevitAdapter.Bridge;

/// <summary>
/// Runs work in Revit's API context. The estimator window is modeless, so the API may only be
/// called from Revit's own idle handler: Run queues the work, raises the external event, and the
/// returned task completes when Revit has run it.
/// </summary>
public sealed class RevitBridge : IExternalEventHandler, IDisposable
{
    private readonly Queue<Action<UIApplication>> _work = new();
    private readonly IEstimatorLog _log;
    private ExternalEvent? _event;

    private RevitBridge(IEstimatorLog log) { _log = log; }

    public static RevitBridge Create(IEstimatorLog log)
    {
        var bridge = new RevitBridge(log);
        bridge._event = ExternalEvent.Create(bridge);
        return bridge;
    }

    public Task<T> Run<T>(Func<UIApplication, T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_work)
            _work.Enqueue(app =>
            {
                try { done.SetResult(work(app)); }
                catch (Exception ex) { done.SetException(ex); }
            });
        var request = _event!.Raise();
        if (request is ExternalEventRequest.Denied or ExternalEventRequest.TimedOut)
            _log.Warning($"Revit didn't accept the estimator's request: {request}");
        return done.Task;
    }

    public void Execute(UIApplication app)
    {
        while (true)
        {
            Action<UIApplication> next;
            lock (_work)
            {
                if (_work.Count == 0) return;
                next = _work.Dequeue();
            }
            next(app);
        }
    }

    public string GetName() => "BIM Estimator";

    public void Dispose() => _event?.Dispose();
}
