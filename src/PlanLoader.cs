/*
 * Downloads a plan's JSON on the calling thread, then raises an ExternalEvent so Revit later calls
 * Execute, which hands the stored JSON to PlanImporter.Import. BeginAsync and Execute share the
 * busy flag, the JSON and the reply callback, and Finish clears the first two and sends the
 * closing message. Progress goes out through the reply with true, failures with false.
 */
namespace JalvoBex.Revit;

using System;
using System.Net.Http;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

/// <summary>
/// Builds a plan in the open project from the panel.
///
/// HTTP waits and Revit writes do not mix: the plugin first downloads the file on
/// the panel thread, then raises an ExternalEvent so the build runs on Revit's own
/// thread.
/// </summary>
internal sealed class PlanLoader : IExternalEventHandler
{
    /// <summary>
    /// One client serves every load; a download that stalls past two minutes throws and lands in
    /// the catch block with the internet message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    private readonly ExternalEvent _event;
    private string _json;
    private Action<bool, string> _reply;
    private bool _busy;

    public PlanLoader()
    {
        // The event is bound to this handler, so each accepted Raise leads Revit to call Execute
        // below.
        _event = ExternalEvent.Create(this);
    }

    public string GetName() => "Import Gardanor plan";

    /// <summary>
    /// Downloads the plan JSON and queues the build in Revit. The reply says where
    /// things are: downloading, building, or what went wrong.
    /// </summary>
    public async Task BeginAsync(Uri fileUrl, string title, Action<bool, string> reply)
    {
        // A second request while busy is refused at once and leaves the running import's reply
        // callback in place.
        if (_busy)
        {
            reply(false, "A plan is already being imported. Wait for it to finish.");
            return;
        }
        _busy = true;
        // The reply is kept in a field because the final message is sent from Execute, after this
        // method has returned.
        _reply = reply;

        try
        {
            reply(true, "Downloading " + title + "…");
            using (HttpResponseMessage response = await Http.GetAsync(fileUrl))
            {
                if (!response.IsSuccessStatusCode)
                {
                    Finish(false, "The plan could not be downloaded. Please try again.");
                    return;
                }
                _json = await response.Content.ReadAsStringAsync();
            }

            reply(true, "Building it in Revit…");
            // Raise only queues the event; any result other than Accepted means Execute will not
            // run, so the import ends here to clear the busy flag.
            if (_event.Raise() != ExternalEventRequest.Accepted)
            {
                Finish(false, "Revit is busy. Finish what you're doing in Revit, then try again.");
            }
        }
        catch (Exception)
        {
            // Any exception, including the client's timeout, is reported as a download failure.
            Finish(false, "The plan could not be downloaded. Check your internet and try again.");
        }
    }

    public void Execute(UIApplication app)
    {
        // Without a pending import there is no JSON to build, so the call does nothing.
        if (!_busy)
        {
            return;
        }
        bool finished = false;
        try
        {
            (bool ok, string message, System.Collections.Generic.List<string> warnings)
                = PlanImporter.Import(app.ActiveUIDocument?.Document, _json);
            // The panel's reply is sent first, then the optional result dialog.
            Finish(ok, message);
            finished = true;
            // The full result is shown when the import failed or when there are
            // warnings other than Revit's own.
            if (warnings != null && warnings.Count > 0
                && (!ok || System.Linq.Enumerable.Any(warnings,
                    d => !d.StartsWith("Revit warned"))))
            {
                // Example: a success whose warnings all start with "Revit warned" shows no dialog;
                // a success with one other warning, or a failure with any warning, shows it.
                PlanImporter.ShowResult((ok, message, warnings));
            }
        }
        catch (Exception ex)
        {
            // An exception before the reply still ends the import, so the busy flag is cleared
            // and a new request can start; one from the result dialog comes after the reply.
            if (!finished)
                Finish(false, "The plan couldn't be imported: " + ex.Message);
        }
    }

    private void Finish(bool ok, string message)
    {
        // The flag is cleared before the reply, so a reply callback that starts a new import is
        // not refused.
        _busy = false;
        _json = null;
        _reply?.Invoke(ok, message);
    }
}
