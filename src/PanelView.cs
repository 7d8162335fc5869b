/*
 * Hosts a WebView2 browser inside a WPF control and passes messages between the panel's web pages
 * and the host-side services. Startup runs once, on Loaded. It builds a browser environment, hooks
 * the navigation, new-window, message and crash events, and maps the local saved-families folder
 * to a virtual host. It then opens the publish page, the plans page or the library, depending on
 * which request arrived before the browser was ready. Navigation is filtered so that only panel
 * pages and the local saved page load here. JSON messages are parsed into PanelMessage, routed by
 * their source page and action, and answered through Send, which serializes a reply and posts it
 * on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace JalvoBex.Revit;

// The embedded browser. Shows the JalvoBex website's own family library, hands the
// family you chose to FamilyLoader, and shows its answer. Same site only: any other
// address opens in the computer's own browser instead.
internal sealed class PanelView : UserControl
{
    // Sent with the user agent so the website can tell one plugin version from another.
    private const string PluginAgentVersion = "1.7.6";

    /// <summary>
    /// Downloads and loads families. Each result comes back to the page through Reply, which is
    /// passed in as a callback.
    /// </summary>
    private readonly FamilyLoader _loader;
    /// <summary>
    /// Per-account offline store: the current user, the saved family list, previews, access records
    /// and the folder mapped to the saved page's virtual host.
    /// </summary>
    private readonly SavedLibrary _saved;
    /// <summary>
    /// Supplies the site base address and the same-site and panel-page tests that every navigation
    /// and message passes through.
    /// </summary>
    private readonly PluginSettings _settings;
    private readonly string _revitVersion;
    /// <summary>
    /// Becomes the window content. Its CoreWebView2 is null until OnLoaded finishes initializing,
    /// which is why the public entry points check it.
    /// </summary>
    private readonly WebView2 _web = new WebView2();
    private readonly PlanLoader _plans = new PlanLoader();
    /// <summary>
    /// Guards against Loaded firing again, for example when the window is shown again;
    /// initialization must run only once.
    /// </summary>
    private bool _started;
    /// <summary>
    /// The latest publish request. StartPublish sets it even before the browser exists, so OnLoaded
    /// can open the publish page; SendPublishInfo and Publish read it later.
    /// </summary>
    private PendingPublish? _publish;
    /// <summary>
    /// A plans request that arrived before the browser was ready. It is cleared when the plans page
    /// is actually opened.
    /// </summary>
    private bool _showPlans;
    /// <summary>
    /// Drops a second upload while one is still in flight.
    /// </summary>
    private bool _publishing;
    // Set once the browser process has crashed: it cannot navigate any more, so the
    // panel offers nothing and asks for a Revit restart instead.
    private bool _browserGone;
    // The last address the browser asked to open. A page that fails always notifies before
    // its own message arrives, so this names the page whose failure is being reported.
    private System.Uri? _lastPageRequested;
    // The website is not asked about saved families again within this gap for the same
    // account, unless one of them is locked: opening and closing the panel would otherwise
    // ask the website as often.
    private System.DateTime _lastAccessCheck;
    /// <summary>
    /// The account that the last recorded access answer belongs to. A check for a different account
    /// is never held back by the gap.
    /// </summary>
    private int _lastAccessCheckUser;
    /// <summary>
    /// Shared by every upload. An upload may run for up to ten minutes before it is cancelled with
    /// TaskCanceledException, which Publish reports as no connection.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = System.TimeSpan.FromMinutes(10) };
    private static readonly System.TimeSpan AccessCheckGap = System.TimeSpan.FromMinutes(10);

    public PanelView(FamilyLoader loader, SavedLibrary saved, PluginSettings settings, string revitVersion)
    {
        _loader = loader;
        _saved = saved;
        _settings = settings;
        _revitVersion = revitVersion;
        Content = _web;

        // The browser can only start once the window is actually open.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// An async void event handler. Every startup exception is caught below, so none reaches the
    /// dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_started)
        {
            return;
        }
        _started = true;
        try
        {
            // Must run before CreateAsync, because the loader folder can only be chosen before the
            // first environment exists.
            UseRevitsWebViewLoader();

            // Microsoft Edge itself, kept in its own profile folder under this user's
            // own local application data.
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalvoBex", "WebView2");
            // A null browser folder asks WebView2 to use the installed runtime. The user-data
            // folder keeps cookies and sign-in between sessions.
            var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder);
            await _web.EnsureCoreWebView2Async(environment);
            var core = _web.CoreWebView2;
            // Stated plainly who is asking and from which Revit, so the website can tell
            // one Revit from another.
            core.Settings.UserAgent = core.Settings.UserAgent + " GardanorRevit/" + PluginAgentVersion + " Revit/" + _revitVersion;
            core.Settings.AreHostObjectsAllowed = false;     // the page cannot reach into Revit
            core.Settings.AreDevToolsEnabled = false;
            // The handlers are attached before the first Navigate below, so the very first page is
            // already filtered.
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.WebMessageReceived += OnWebMessageReceived;
            core.ProcessFailed += OnProcessFailed;

            // Mapped before any navigation, so the offline fallback is reachable as soon as the
            // first website load fails.
            PrepareSavedPage(core);
            // A publish request takes priority over a plans request. Both can be pending if
            // StartPublish and ShowPlans were called before the window loaded; in that case the
            // plans flag stays set.
            if (_publish != null)
            {
                ShowPublishPage();
                return;
            }
            if (_showPlans)
            {
                ShowPlansPage();
                return;
            }
            ShowOnlineLibrary();
        }
        catch (System.Exception ex)
        {
            // The window already looks open, so say why nothing else happened instead of
            // leaving a blank window that seems to have died.
            Content = new TextBlock
            {
                Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap,
                Text = "The JalvoBex panel could not start. Microsoft Edge WebView2 Runtime may be missing.\n\n" + ex.Message,
            };
        }
    }

    // Make sure there is a page in the saved area to show, and say where that area lives.
    private void PrepareSavedPage(CoreWebView2 core)
    {
        // A failure to write the page is swallowed and the mapping is still made. A missing page
        // then shows up later as a failed saved-page navigation, which ShowProblem reports.
        try
        {
            _saved.PreparePage();
        }
        catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }
        // Deny stops pages from other origins from loading files from this folder; only pages on
        // the virtual host itself can read them.
        core.SetVirtualHostNameToFolderMapping("saved.gardanor.example", _saved.PageFolder,
            CoreWebView2HostResourceAccessKind.Deny);
    }

    // The browser's own program is fetched on demand by its loader. Revit keeps that
    // loader saved in its own folder, and no separate copy is needed.
    private static void UseRevitsWebViewLoader()
    {
        // Looks beside the host executable first, then in the native runtime folder beneath it,
        // and the first folder holding the loader wins. If neither folder has it, the default
        // loader search is left unchanged.
        var revitFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!;
        foreach (var folder in new[] { revitFolder, Path.Combine(revitFolder, "runtimes", "win-x64", "native") })
        {
            if (File.Exists(Path.Combine(folder, "WebView2Loader.dll")))
            {
                try { CoreWebView2Environment.SetLoaderDllFolderPath(folder); }
                catch (System.InvalidOperationException) { }   // set for this session already
                return;
            }
        }
    }

    // The website's own family library, which the person is browsing.
    private void ShowOnlineLibrary()
    {
        // Resolving an absolute path against SiteUrl replaces any path already in SiteUrl, so a
        // base address with a path still yields the site root followed by /plugin/library/.
        _web.CoreWebView2.Navigate(new System.Uri(_settings.SiteUrl, "/plugin/library/").AbsoluteUri);
    }

    // "Publish to Website" in Revit: open the plugin's publish page, or point it at a new
    // family if it is already open.
    public void StartPublish(PendingPublish pending)
    {
        // Stored first, so a publish requested before the browser exists is opened by OnLoaded.
        // After a browser crash it is only remembered.
        _publish = pending;
        if (_web.CoreWebView2 != null && !_browserGone)
        {
            ShowPublishPage();
        }
    }

    /// <summary>
    /// Same deferral as StartPublish: without a ready browser, the flag waits for OnLoaded.
    /// </summary>
    public void ShowPlans()
    {
        _showPlans = true;
        if (_web.CoreWebView2 != null && !_browserGone)
            ShowPlansPage();
    }

    private void ShowPlansPage()
    {
        // Cleared here so the pending plans request is consumed only once.
        _showPlans = false;
        _web.CoreWebView2.Navigate(new System.Uri(_settings.SiteUrl, "/plugin/plans/").AbsoluteUri);
    }

    private void ShowPublishPage()
    {
        _web.CoreWebView2.Navigate(new System.Uri(_settings.SiteUrl, "/plugin/publish/").AbsoluteUri);
    }

    /// <summary>
    /// The optional text is the WebView2 error status name, passed to the page as an escaped
    /// offline query value. For example, a HostNameNotResolved failure becomes
    /// ?offline=HostNameNotResolved.
    /// </summary>
    private void ShowSavedFamilies(string? connectionProblem = null)
    {
        var address = "https://saved.gardanor.example/index.html";
        if (connectionProblem != null)
        {
            address += "?offline=" + Uri.EscapeDataString(connectionProblem);
        }
        _web.CoreWebView2.Navigate(address);
    }

    // The saved-families page has its own address, so the panel can tell its messages
    // apart from the website's library page.
    private static bool IsSavedPage(System.Uri? uri) =>
        uri != null && uri.Scheme == Uri.UriSchemeHttps &&
        string.Equals(uri.Host, "saved.gardanor.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every navigation in the panel passes through here. An address that cannot be parsed is
    /// cancelled outright.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            e.Cancel = true;
            return;
        }
        // Recorded before filtering, so OnNavigationCompleted can tell whether the failing
        // navigation was the saved page.
        _lastPageRequested = uri;
        if (IsSavedPage(uri))
        {
            return;
        }
        // The logout check runs only for panel pages. The logout page itself still loads, so the
        // website can sign out as well.
        if (_settings.IsPanelPage(uri))
        {
            if (uri.AbsolutePath.StartsWith("/logout/", StringComparison.OrdinalIgnoreCase))
            {
                ForgetCurrentUser();
            }
            return;                                      // the library's own pages load here
        }
        // Any other address belongs to the public website. Leave the panel running and
        // ask the computer's own browser for it.
        e.Cancel = true;
        OpenInBrowser(uri);
    }

    // A link that asks for a new window stays in this panel when it is one of the panel's
    // own pages; anything else goes out to the computer's own browser.
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Always marked handled, so WebView2 never opens a popup of its own. The request either
        // becomes a navigation here or goes to the system browser, and unparsable addresses are
        // dropped.
        e.Handled = true;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            return;
        }
        if (_settings.IsPanelPage(uri))
        {
            _web.CoreWebView2.Navigate(uri.AbsoluteUri);
        }
        else
        {
            OpenInBrowser(uri);
        }
    }

    // "Log out" on the website also forgets who is signed in on this PC.
    private void ForgetCurrentUser()
    {
        // A file failure while clearing is swallowed, and the website's own logout page still
        // loads.
        try { _saved.CurrentUser = null; }
        catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }
    }

    // Ask the person's own browser to show this address. Only web addresses are handed on.
    private static void OpenInBrowser(System.Uri uri)
    {
        // Other schemes, such as file or mailto, are dropped, so shell execute is only ever handed
        // a web address.
        if (uri == null || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return;
        }
        // Any returned process handle is disposed at once; the external browser keeps running on
        // its own.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
    }

    // A website page that fails to load falls back to the families saved on this PC. If
    // the saved page itself cannot be shown, say so plainly rather than leaving a blank panel.
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Cancelled navigations, such as external links stopped in OnNavigationStarting, are not
        // load failures and must not trigger the offline fallback.
        if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
        {
            return;
        }
        // Checking for the saved page here prevents a loop: otherwise a failing saved page would
        // navigate to itself again.
        if (IsSavedPage(_lastPageRequested))
        {
            ShowProblem("The saved families page could not open. Please restart Revit.");
        }
        else
        {
            ShowSavedFamilies(e.WebErrorStatus.ToString());
        }
    }

    // The browser process can stop (it is a separate program from Revit). WebView2 does
    // not bring itself back, so this panel cannot either: say Revit itself was not harmed
    // and that restarting it is what brings the panel back, instead of leaving a window
    // that looks alive but can never load a page again.
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // Other process failures, such as a renderer exit, are ignored here. Only losing the
        // browser process itself ends the panel.
        if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            return;
        }
        // Set before the message is shown, so Send and the public entry points stop touching the
        // dead browser.
        _browserGone = true;
        ShowProblem("The JalvoBex panel stopped. Your Revit project isn't affected. Save your work, then restart Revit to use the panel again.");
    }

    private void ShowProblem(string text)
    {
        // Replaces the browser as the window content. The WebView2 control is not disposed, only
        // no longer shown.
        Content = new TextBlock { Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap, Text = text };
    }

    // A page in this panel has sent something. It is listened to only while it is one of
    // this panel's own pages; every message names what it wants.
    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // A message whose source is not a valid absolute address is ignored without any reply.
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source))
        {
            return;
        }
        // Parsed before the try. A body that does not fit PanelMessage yields null, which the site
        // handler answers with a failure and the saved-page handler ignores.
        var request = ParseRequest(e.WebMessageAsJson);
        try
        {
            // Routing uses the sending page's address, not anything inside the message. Saved-page
            // actions are accepted only from the saved page and site actions only from the
            // website. A message from any other source gets no reply.
            if (IsSavedPage(source))
            {
                await HandleSavedPageMessage(request);
            }
            else if (_settings.IsSameSite(source))
            {
                await HandleSiteMessage(request);
            }
        }
        catch (System.Exception)
        {
            Reply(false, "That didn't work. Please try again.");   // a page must always get an answer
        }
    }

    // A page on the JalvoBex website asked something. Files are only fetched from the
    // same site.
    private async Task HandleSiteMessage(PanelMessage? request)
    {
        // A null request falls through to default. Inside each named case the request is non-null,
        // because its Action matched.
        switch (request?.Action)
        {
            // A UserId of zero or less is ignored by RememberUser and AskForAccessCheck, but the
            // pass is still handed to SubscriberPass.Store.
            case "user":
                RememberUser(request.UserId);
                SubscriberPass.Store(request.SubscriberPass);
                AskForAccessCheck(request.UserId);
                break;

            case "savedAccess":
                // The website's answer about the families saved here for this account.
                if (request.UserId > 0 && request.CheckedIds != null && request.AllowedIds != null)
                {
                    _saved.RecordAccess(request.UserId, request.CheckedIds, request.AllowedIds);
                    _lastAccessCheck = DateTime.UtcNow;
                    _lastAccessCheckUser = request.UserId;
                }
                break;

            // Records who is signed in before switching to the offline list, so the list has an
            // owner.
            case "openSaved":
                RememberUser(request.UserId);
                ShowSavedFamilies();
                break;

            case "publishInfo":
                SendPublishInfo();
                break;

            case "publish":
                // The upload address comes from the page, so it must be absolute and on the same
                // site, and a token must be present, before the file is sent.
                if (Uri.TryCreate(request.UploadUrl, UriKind.Absolute, out var uploadUrl)
                    && _settings.IsSameSite(uploadUrl) && !string.IsNullOrEmpty(request.Token))
                {
                    await Publish(uploadUrl, request.Token!);
                }
                else
                {
                    Reply(false, "The family could not be prepared. Please try again.");
                }
                break;

            case "importPlan":
                // Only accepted for a plan file on the JalvoBex website.
                if (Uri.TryCreate(request.FileUrl, UriKind.Absolute, out var planUrl)
                    && _settings.IsSameSite(planUrl))
                {
                    // Reply is passed as the callback that carries the outcome back to the page.
                    await _plans.BeginAsync(planUrl,
                        string.IsNullOrWhiteSpace(request.Title) ? "the plan" : request.Title!,
                        Reply);
                }
                else
                {
                    Reply(false, "The plan could not be prepared. Please try again.");
                }
                break;

            case "load":
                // The user is remembered only when the file address passes the same-site test.
                if (Uri.TryCreate(request.FileUrl, UriKind.Absolute, out var fileUrl) && _settings.IsSameSite(fileUrl))
                {
                    RememberUser(request.UserId);
                    // SaveDetails gives null when the message has no account or no family id.
                    await _loader.BeginAsync(fileUrl, request.FamilyName, request.TypeName, request.Catalog,
                        request.UserId, SaveDetails(request),
                        request.Url, request.Brand, request.LicenseCode, request.FamilyId,
                        Reply);
                }
                else
                {
                    Reply(false, "The family could not be prepared. Please try again.");
                }
                break;

            default:
                Reply(false, "The family could not be prepared. Please try again.");
                break;
        }
    }

    // A message from the saved-families page on this PC.
    private async Task HandleSavedPageMessage(PanelMessage? request)
    {
        // Read once, from the remembered account. Every saved-page action works on this account,
        // never on a user id taken from the message.
        var user = _saved.CurrentUser;
        switch (request?.Action)
        {
            // Answered even when nobody is signed in, as an empty list with SignedIn false.
            case "savedList":
                SendSavedList(user);
                break;

            case "browseOnline":
                ShowOnlineLibrary();
                break;

            case "loadSaved":
                if (user == null)
                {
                    break;                               // nobody is signed in here
                }
                await _loader.BeginSavedAsync(user.Value, request.FamilyId, request.TypeName, Reply);
                break;

            // RemoveSaved replies with the outcome and then sends the refreshed list.
            case "removeSaved":
                if (user != null)
                {
                    RemoveSaved(user.Value, request.FamilyId);
                }
                break;

            case "savedPreview":
                if (user != null)
                {
                    await SendPreview(user.Value, request.FamilyId);
                }
                break;
        }
    }

    // What the panel shows in "Publish to Website": the open family's name, category, file
    // size and how much of it will be published.
    private void SendPublishInfo()
    {
        var p = _publish;
        var info = new PublishInfo { Action = "publishInfo" };
        // With nothing pending, only the action name is sent: the text fields stay empty and the
        // counts stay zero.
        if (p != null)
        {
            info.Name = p.Data.Name;
            info.Category = p.Data.Category;
            info.FileName = p.FileName;
            // Sizes of 1 MiB and above show one decimal in MB with an invariant dot, so 2,621,440
            // bytes gives 2.5 MB. Smaller files show whole KB rounded down but never below 1: 500
            // bytes gives 1 KB and 10,000 bytes gives 9 KB.
            info.FileSize = p.FileSize >= 1024L * 1024 ? (p.FileSize / 1024.0 / 1024).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
                : Math.Max(1L, p.FileSize / 1024) + " KB";
            info.ParameterCount = p.Data.Parameters.Count;
            info.FormulaCount = p.Data.FormulaCount;
            info.TypeCount = p.Data.Types.Count;
            // Lists at most six type names and counts the rest. For example, nine types give the
            // first six names followed by "and 3 more".
            info.TypeNames = string.Join(", ", p.Data.Types.Select(t => t.Name).Take(6)) + (p.Data.Types.Count > 6 ? $" and {p.Data.Types.Count - 6} more" : "");
        }
        Send(info);
    }

    // Send the family, with the details the editor page shows alongside it.
    private async Task Publish(System.Uri uploadUrl, string token)
    {
        var pending = _publish;
        // The pending file must still exist on disk; otherwise the page is told to start again
        // from Revit.
        if (pending == null || !File.Exists(pending.FilePath))
        {
            SendPublishResult(false, "Nothing to publish. In Revit, open the family and press Publish to website again.");
            return;
        }
        // A second publish message that arrives during an upload is dropped. The flag is reset in
        // finally.
        if (_publishing)
        {
            return;
        }
        _publishing = true;
        try
        {
            // The form holds three parts: the page's token, the family data as a JSON file, and
            // the family file under its own name. The using declarations keep the file stream open
            // until the response has been read.
            using var form = new MultipartFormDataContent();
            using var file = File.OpenRead(pending.FilePath);
            form.Add(new StringContent(token), "token");
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(pending.Data.ToJson())), "data", "data.json");
            form.Add(new StreamContent(file), "rfa", pending.FileName);
            using var request = new HttpRequestMessage(HttpMethod.Post, uploadUrl) { Content = form };
            // The upload goes through HttpClient rather than the browser, so it carries its own
            // agent string, which names only the plugin version.
            request.Headers.UserAgent.ParseAdd($"GardanorRevit/{PluginAgentVersion}");
            using var response = await Http.SendAsync(request);
            // The body is read whatever the status. Only an unreadable body falls back to
            // reporting the status code.
            var reply = ParseReply(await response.Content.ReadAsStringAsync());
            if (reply == null)
            {
                SendPublishResult(false, response.IsSuccessStatusCode
                    ? "The website's answer could not be read. Check your family on the website."
                    : $"The website could not take the family ({(int)response.StatusCode}). Please try again.");
                return;
            }
            // Only the website's own page is ever opened from here; anything else is ignored.
            System.Uri? settingsUrl = null;
            if (reply.Ok)
            {
                // Only a successful reply may carry a settings page. If TryCreate fails,
                // settingsUrl stays null.
                Uri.TryCreate(reply.SettingsUrl, UriKind.Absolute, out settingsUrl);
            }
            SendPublishResult(reply.Ok, reply.Message ?? "",
                settingsUrl != null && _settings.IsSameSite(settingsUrl) ? settingsUrl.AbsoluteUri : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            SendPublishResult(false, "No connection to JalvoBex. Check your internet and try again.");
        }
        finally
        {
            _publishing = false;
        }
    }

    private void SendPublishResult(bool ok, string message, string? settingsUrl = null)
    {
        Send(new PublishReply { Action = "publishResult", Ok = ok, Message = message, SettingsUrl = settingsUrl });
    }

    /// <summary>
    /// Text that does not parse yields null, and Publish then reports using the HTTP status.
    /// </summary>
    private static PublishReply? ParseReply(string json)
    {
        try
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? ""));
            return (PublishReply?)new DataContractJsonSerializer(typeof(PublishReply)).ReadObject(stream);
        }
        catch (SerializationException)
        {
            return null;
        }
    }

    // Ask the website about this account's saved families, without downloading a file.
    // Kept back unless there may be a change to notice.
    private void AskForAccessCheck(int userId)
    {
        // A zero or negative id means there is no account, so nothing is asked.
        if (userId <= 0)
        {
            return;
        }
        var elapsed = DateTime.UtcNow - _lastAccessCheck;
        // _lastAccessCheckUser starts at zero and only positive ids get this far, so the first
        // check for any account never counts as recent.
        var recent = userId == _lastAccessCheckUser && elapsed < AccessCheckGap;
        // Within ten minutes of a check for the same account, the question is skipped unless some
        // saved family carries a lock message. For example, with a check at 10:00 and no locks, a
        // sign-in at 10:05 sends nothing, while one at 10:11 asks again.
        if (recent && _saved.List(userId).All(f => f.LockMessage.Length == 0))
        {
            return;
        }
        // The website answers later with a savedAccess message, which records the result and
        // restarts the gap.
        Send(new AccessQuestion { SavedIds = _saved.SavedIds(userId) });
    }

    private async Task SendPreview(int user, int familyId)
    {
        // A missing family still gets a reply, with neither family nor model. A locked family gets
        // its details but no model.
        var family = _saved.Find(user, familyId);
        string? model = null;
        if (family != null && family.LockMessage.Length == 0)
        {
            // The copy stored here, never the web, read off the panel's own thread.
            model = await Task.Run(() => _saved.ReadPreview(user, familyId));
        }
        Send(new PreviewReply { Preview = new PreviewData { Family = family, Model = model } });
    }

    // Which account is signed in there is remembered, so a family can be reopened from
    // this PC later even while the website is unreachable.
    private void RememberUser(int userId)
    {
        if (userId <= 0)
        {
            return;
        }
        // A write failure is swallowed, so the load that follows still goes ahead.
        try { _saved.CurrentUser = userId; }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // The family details sent with a file, and its picture fetched in the background.
    private SavedFamily? SaveDetails(PanelMessage request)
    {
        // The saved area belongs to an account that is signed in; without one there is
        // nothing to keep this family under.
        if (request.UserId <= 0 || request.FamilyId <= 0)
        {
            return null;
        }
        // The picture is fetched only from the same site. A missing or foreign address just means
        // no thumbnail is saved.
        if (Uri.TryCreate(request.ThumbnailUrl, UriKind.Absolute, out var thumbnail) && _settings.IsSameSite(thumbnail))
        {
            _saved.SaveThumbnailInBackground(request.UserId, request.FamilyId, thumbnail);
        }
        // A missing title falls back to the family name and a missing category to "Family". The
        // preview address is kept only when it is on the same site; otherwise it is null.
        return new SavedFamily
        {
            FamilyId = request.FamilyId,
            FamilyName = request.FamilyName,
            Title = request.Title ?? request.FamilyName,
            Category = request.Category ?? "Family",
            Viewer = request.Viewer ?? "",
            Url = request.Url,
            Brand = request.Brand,
            LicenseCode = request.LicenseCode,
            NewSizeValues = request.SizeValues,
            PreviewSource = Uri.TryCreate(request.PreviewUrl, UriKind.Absolute, out var preview) && _settings.IsSameSite(preview)
                ? preview : null,
        };
    }

    /// <summary>
    /// Replies with the outcome first, then sends the refreshed list in every case, so the page
    /// matches what is on disk.
    /// </summary>
    private void RemoveSaved(int user, int familyId)
    {
        try
        {
            _saved.Remove(user, familyId);
            Reply(true, "Removed from this PC.");
        }
        catch (System.IO.IOException)
        {
            Reply(false, "That family could not be removed. Please try again.");
        }
        catch (System.UnauthorizedAccessException)
        {
            Reply(false, "That family could not be removed. Please try again.");
        }
        SendSavedList(user);
    }

    // The saved-families page's list. Nobody signed in means nothing is shown at all.
    private void SendSavedList(int? user)
    {
        var message = new SavedList
        {
            SignedIn = user != null,
            Families = user != null ? _saved.List(user.Value) : new List<SavedFamily>(),
        };
        Send(message);
    }

    /// <summary>
    /// A single contract for every incoming message. Each action reads only the members it needs;
    /// absent members stay null or zero, which the handlers treat as missing.
    /// </summary>
    [DataContract]
    private sealed class PanelMessage
    {
        [DataMember(Name = "action")] public string? Action { get; set; }
        [DataMember(Name = "fileUrl")] public string? FileUrl { get; set; }
        [DataMember(Name = "familyName")] public string? FamilyName { get; set; }
        [DataMember(Name = "typeName")] public string? TypeName { get; set; }
        [DataMember(Name = "catalog")] public string? Catalog { get; set; }
        [DataMember(Name = "userId")] public int UserId { get; set; }
        [DataMember(Name = "familyId")] public int FamilyId { get; set; }
        [DataMember(Name = "title")] public string? Title { get; set; }
        [DataMember(Name = "category")] public string? Category { get; set; }
        [DataMember(Name = "thumbnailUrl")] public string? ThumbnailUrl { get; set; }
        [DataMember(Name = "previewUrl")] public string? PreviewUrl { get; set; }
        [DataMember(Name = "viewer")] public string? Viewer { get; set; }
        [DataMember(Name = "sizeValues")] public string? SizeValues { get; set; }
        // The library's answer about the account's saved families, kept on this PC.
        [DataMember(Name = "checkedIds")] public List<int>? CheckedIds { get; set; }
        [DataMember(Name = "allowedIds")] public List<int>? AllowedIds { get; set; }
        [DataMember(Name = "url")] public string? Url { get; set; }
        [DataMember(Name = "brand")] public string? Brand { get; set; }
        [DataMember(Name = "licenseCode")] public string? LicenseCode { get; set; }
        [DataMember(Name = "token")] public string? Token { get; set; }
        [DataMember(Name = "uploadUrl")] public string? UploadUrl { get; set; }
        [DataMember(Name = "subscriberPass")] public string? SubscriberPass { get; set; }
    }

    /// <summary>
    /// The answer to publishInfo. FileSize is sent as already formatted text, not as a number.
    /// </summary>
    [DataContract]
    private sealed class PublishInfo
    {
        [DataMember(Name = "action")] public string? Action { get; set; }
        [DataMember(Name = "name")] public string? Name { get; set; }
        [DataMember(Name = "category")] public string? Category { get; set; }
        [DataMember(Name = "fileName")] public string? FileName { get; set; }
        [DataMember(Name = "fileSize")] public string? FileSize { get; set; }
        [DataMember(Name = "parameterCount")] public int ParameterCount { get; set; }
        [DataMember(Name = "formulaCount")] public int FormulaCount { get; set; }
        [DataMember(Name = "typeCount")] public int TypeCount { get; set; }
        [DataMember(Name = "typeNames")] public string? TypeNames { get; set; }
    }

    /// <summary>
    /// Used both to parse the website's upload answer and to send publishResult to the page, which
    /// also fills in Action.
    /// </summary>
    [DataContract]
    private sealed class PublishReply
    {
        [DataMember(Name = "action")] public string? Action { get; set; }
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "message")] public string? Message { get; set; }
        [DataMember(Name = "settingsUrl")] public string? SettingsUrl { get; set; }
    }

    // Sent to the website's library page: one question about each family saved here.
    [DataContract]
    private sealed class AccessQuestion
    {
        [DataMember(Name = "savedIds")] public List<int>? SavedIds { get; set; }
    }

    // A saved family's preview for the saved-families page.
    [DataContract]
    private sealed class PreviewReply
    {
        [DataMember(Name = "preview")] public PreviewData? Preview { get; set; }
    }

    [DataContract]
    private sealed class PreviewData
    {
        [DataMember(Name = "family")] public SavedFamily? Family { get; set; }
        [DataMember(Name = "model")] public string? Model { get; set; }
    }

    /// <summary>
    /// The generic outcome sent by Reply. It carries no action name.
    /// </summary>
    [DataContract]
    private sealed class LoadReply
    {
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "message")] public string? Message { get; set; }
    }

    // What the saved-families page shows; "signedIn" is false when nobody is known here.
    [DataContract]
    private sealed class SavedList
    {
        [DataMember(Name = "signedIn")] public bool SignedIn { get; set; }
        [DataMember(Name = "families")] public List<SavedFamily>? Families { get; set; }
    }

    /// <summary>
    /// Input that does not fit the contract returns null instead of throwing.
    /// </summary>
    private static PanelMessage? ParseRequest(string json)
    {
        try
        {
            using var stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
            return (PanelMessage?)new DataContractJsonSerializer(typeof(PanelMessage)).ReadObject(stream);
        }
        catch (SerializationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Also handed to the loaders as their result callback.
    /// </summary>
    private void Reply(bool ok, string message)
    {
        Send(new LoadReply { Ok = ok, Message = message });
    }

    // Send a message to the page. Marshalled onto the window's thread, which it must be;
    // a send after the page has gone is simply not done.
    private void Send<T>(T message)
    {
        // InvokeAsync lets Send be called from background continuations. The browser state is
        // checked when the post runs, not when it was queued.
        Dispatcher.InvokeAsync(() =>
        {
            if (_browserGone || _web.CoreWebView2 == null)
            {
                return;
            }
            using var stream = new System.IO.MemoryStream();
            // Serialized using the static type T, so each reply contract writes only its own
            // members.
            new DataContractJsonSerializer(typeof(T)).WriteObject(stream, message);
            _web.CoreWebView2.PostWebMessageAsJson(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        });
    }
}
