/*
 * Owns the single estimator window and the services behind its pages as process-wide static state.
 * Show records Revit's main window handle and the user details, then builds the window on the
 * first call and reuses it afterwards. The Revit-side objects share one bridge that is created
 * together with the model source. Database-backed services come from factory methods that build a
 * new instance on every call over one SQLite database that is opened on first use. Shutdown closes
 * the window, disposes the feed and bridge, and clears the window, feed, bridge, source and
 * selector fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BIMEstimator.Core;
using BIMEstimator.Core.Abstractions;
using BIMEstimator.Core.Estimating;
using BIMEstimator.Core.Libraries;
using BIMEstimator.Core.Logging;
using BIMEstimator.Core.Mapping;
using BIMEstimator.Core.Quantities;
using BIMEstimator.Core.Scanning;
using BIMEstimator.Core.Schedules;
using BIMEstimator.Data;
using BIMEstimator.Data.Exchange;
using BIMEstimator.RevitAdapter.Bridge;
using BIMEstimator.RevitAdapter.Scanning;
using BIMEstimator.RevitAdapter.Selection;
using BIMEstimator.RevitAdapter.Schedules;
using BIMEstimator.UI.Pages;
using BIMEstimator.UI.Pages.Assemblies;
using BIMEstimator.UI.Pages.Audit;
using BIMEstimator.UI.Pages.Boq;
using BIMEstimator.UI.Pages.CostDatabase;
using BIMEstimator.UI.Pages.Estimation;
using BIMEstimator.UI.Pages.ModelScan;
using BIMEstimator.UI.Pages.Mapping;
using BIMEstimator.UI.Pages.Overview;
using BIMEstimator.UI.Pages.QuantityTakeoff;
using BIMEstimator.UI.Pages.Reports;
using BIMEstimator.UI.Pages.Settings;
using BIMEstimator.UI.Shell;
using BIMEstimator.Data.Connection;
using JalvoBex.Revit;

namespace BIMEstimator.Revit;

/* Hosts the estimator window beside Revit, owned by Revit's main window, and builds the
 * services its pages use, each on first use. */
internal static class EstimatorHost
{
    /// <summary>
    /// Built once by Window() and reused; only Shutdown sets it back to null.
    /// </summary>
    private static EstimatorWindow? _window;
    private static IEstimatorLog?   _log;
    /// <summary>
    /// Revit's main window handle, refreshed on every Show and also passed to the sign-in window by
    /// HostActions.SignIn.
    /// </summary>
    private static nint             _revitWindow;
    /// <summary>
    /// Assigned only inside Source(); Selector, Feed and ScheduleSource call Source() first, so
    /// their null-forgiving use of it holds.
    /// </summary>
    private static RevitBridge?            _bridge;
    private static RevitModelSource?       _source;
    private static RevitElementSelector?   _selector;
    private static RevitSelectionFeed?     _feed;
    private static RevitScheduleSource?    _schedules;
    /// <summary>
    /// The user name is overwritten on every Show, while the version is kept from the first
    /// successful read.
    /// </summary>
    private static string?                 _revitUser;
    private static string?                 _revitVersion;
    /// <summary>
    /// Opened once by Database(); Shutdown leaves it in place.
    /// </summary>
    private static EstimatorDatabase?      _database;

    /// <summary>Where the estimator's local data is kept.</summary>
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalvoBex", "Estimator");

    public static string LogFolder => Path.Combine(DataFolder, "logs");

    /// <summary>One log for the whole tool, however many commands start it.</summary>
    public static IEstimatorLog Log => _log ??= new FileEstimatorLog(LogFolder);

    /// <summary>
    /// The handle and user are recorded before the window is fetched, so the first-open log line in
    /// Window() can include the Revit version.
    /// </summary>
    public static void Show(UIApplication app, EstimatorPage page)
    {
        _revitWindow = app.MainWindowHandle;
        RememberUser(app);
        try
        {
            Window().ShowFor(_revitWindow, page);
        }
        catch (Exception ex)
        {
            /* Tell the holder rather than fail silently. The log keeps the detail. */
            Log.Error($"The estimator window couldn't open at {page}", ex);
            TaskDialog.Show("BIM Estimator",
                $"BIM Estimator couldn't open. The details are in the log in {LogFolder}.");
        }
    }

    /// <summary>The installed plugin's version.</summary>
    public static string PluginVersion =>
        typeof(EstimatorHost).Assembly.GetName().Version!.ToString();

    /// <summary>
    /// The Revit-side objects are created while the window is built, because Source(), Selector(),
    /// Feed() and ScheduleSource() are called directly here. The database-backed services are
    /// passed as method groups and do not touch the database until a page invokes them.
    /// </summary>
    internal static EstimatorWindow Window()
    {
        // The early return keeps one window per process; later calls get the same window with the
        // same page view models.
        if (_window is not null) return _window;

        var log = Log;
        /* First line so a log can name the install it came from. */
        log.Info($"Opening BIM Estimator (plugin {PluginVersion}, " +
                 $"Revit {_revitVersion ?? "version not read"}, " +
                 $"{RuntimeInformation.FrameworkDescription}, {RuntimeInformation.OSDescription})");

        // One ReportServices instance is shared. Its Sessions.Clear is handed to the scanning,
        // mapping and settings pages as a callback, and the takeoff, overview and reports pages
        // take the whole object.
        var reports = new ReportServices(new WpfReportFiles(), PluginVersion);

        // The pages take their services as delegates, so the database and the Revit bridge
        // load when a page first needs them, not when the window appears.
        var scanning = new ModelScanViewModel(
            Source(), ScanService, log, reports.Sessions.Clear);
        var mapping = new MappingViewModel(Source(), MappingService, log, sessions: reports.Sessions.Clear);
        var takeoff = new QuantityTakeoffViewModel(
            Source(), Selector(), TakeoffService, log, reports);

        /* The overview reads the saved estimates once UseEstimates is wired below. */
        var overview = new OverviewViewModel(Source(), TakeoffService, reports, log);

        var reportsPage = new ReportsViewModel(Source(), TakeoffService, reports, log);

        // UserName is passed as a lambda, so it is read when needed and picks up a Revit user name
        // recorded by a later Show.
        var costHost = new CostDatabaseViewModel(CostServices, () => true, name: () => UserName, log: log);

        var assemblyHost = new AssembliesViewModel(
            AssemblyServices, () => true, name: () => UserName, log: log);

        /* Mapping's detail drawer offers the assemblies, read through a closure over the database. */
        mapping.UseAssemblies(() => true,
            () => Database().Assemblies.GetAssemblies());

        /* EstimateService takes the TakeoffService the rest of this file already builds, so
         * the two load the same data. */
        var estimation = new EstimationViewModel(
            Source(), EstimateService, () => true, log);

        // ScheduleSource() runs now, so the schedule source is built with the window.
        // ScheduleImportService is passed as a method and builds a new service on each call.
        estimation.UseSchedules(ScheduleImportService, ScheduleSource());

        var settings = new SettingsViewModel(Source(), SettingsService, () => true, log, reports.Sessions.Clear);

        /* Libraries bring price books, mapping rules, assemblies and report templates in from
         * a folder the holder picks. */
        settings.UseLibrary(LibraryService, new WpfLibraryFolderPicker());

        // These reuse the cached Revit objects; Feed() here is where the selection feed is first
        // created.
        var boq = new BoqViewModel(
            Source(), Selector(), Feed(), EstimateService, () => true, log);

        // The audit store is reached through a lambda, so opening the window does not open the
        // database for it.
        var audit = new AuditViewModel(() => Database().Audit, () => true, log);

        // Wired here rather than through constructor parameters; these take delegates and stay lazy.
        overview.UseEstimates(() => true, EstimateService);
        reportsPage.UseEstimates(() => true, EstimateService);
        // Templates are fetched through the database on each call rather than captured when the
        // window is built.
        reportsPage.UseTemplates(() => Database().ReportTemplates);

        // The shell gets a fresh EstimatorAccess that rereads the pass on every check, the host's
        // plan and sign-in actions, and the page list. hasEstimateFile checks for the database
        // file on disk each time it is asked, without opening it.
        _window = new EstimatorWindow(new ShellViewModel(
            EstimatorAccess.ForThisPc(), new HostActions(), log,
            PageCatalog.Create(
                overview, scanning, mapping, takeoff, costHost, assemblyHost, estimation, boq, reportsPage, audit, settings),
            openLogFolder: OpenLogFolder,
            hasEstimateFile: () => File.Exists(SqliteConnectionFactory.DefaultPath)));
        return _window;
    }

    /// <summary>
    /// Creating the folder first gives the shell something to open before any log exists;
    /// UseShellExecute lets Windows open the folder path itself.
    /// </summary>
    private static void OpenLogFolder()
    {
        Directory.CreateDirectory(LogFolder);
        Process.Start(new ProcessStartInfo(LogFolder) { UseShellExecute = true });
    }

    /*
     * The Revit side of the scan. The bridge is created with the source; the selector, the
     * selection feed and the schedule source share it.
     */
    internal static RevitModelSource Source()
    {
        if (_source is not null) return _source;
        // Creating the bridge here, together with the source, is what lets the other Revit objects
        // rely on _bridge after calling Source().
        _bridge = RevitBridge.Create(Log);
        _source = new RevitModelSource(_bridge, Log);
        return _source;
    }

    internal static RevitElementSelector Selector()
    {
        if (_selector is not null) return _selector;
        // Called only for its side effect of making sure _bridge exists before the null-forgiving
        // use below.
        Source();
        return _selector = new RevitElementSelector(_bridge!, Log);
    }

    internal static RevitSelectionFeed Feed()
    {
        if (_feed is not null) return _feed;
        Source();
        return _feed = new RevitSelectionFeed(_bridge!, Log);
    }

    /*
     * The holder's Revit user name where it is set, otherwise the Windows user name.
     */
    internal static string UserName =>
        !string.IsNullOrWhiteSpace(_revitUser) ? _revitUser! : Environment.UserName;

    /// <summary>
    /// Remembers Revit's user name and version, for the log line and for attribution.
    /// </summary>
    internal static void RememberUser(UIApplication? app)
    {
        // Each read has its own guard, so a failed user-name read still lets the version be read.
        // A null app or Application leaves _revitUser null, and UserName then falls back to the
        // Windows user.
        try { _revitUser = app?.Application?.Username; }
        catch (Exception ex) { Log.Warning($"Revit's user name couldn't be read: {ex.Message}"); }

        /* Read once: the user-visible version and the install's build. */
        try
        {
            // The null check keeps the version from the first successful read for the rest of the
            // session.
            if (_revitVersion is null && app?.Application is not null)
                _revitVersion = $"{app.Application.SubVersionNumber} ({app.Application.VersionBuild})";
        }
        catch (Exception ex) { Log.Warning($"Revit's version couldn't be read: {ex.Message}"); }
    }

    internal static EstimatorDatabase Database()
    {
        if (_database is not null) return _database;

        // The native SQLite library is registered before Open, so these two lines must stay in
        // this order.
        SqliteNative.UseLibrary(NativeSqliteFile.Ensure());
        _database = EstimatorDatabase.Open(log: Log);
        Log.Info($"Estimate database: {_database.Path}, schema {_database.Migration.ToVersion}");
        return _database;
    }

    /// <summary>
    /// Each call builds a new service over the shared stores, and the plugin version is passed as
    /// the agent.
    /// </summary>
    private static ScanService ScanService()
    {
        var db = Database();
        return new ScanService(Source(),
            db.Projects, db.Scans, db.Mapping, Log,
            agent: PluginVersion);
    }

    /// <summary>The mapping review's own service.</summary>
    internal static MappingService MappingService()
    {
        // The initializer copies the user name at the moment the service is built; a later change
        // of user is not seen by this instance.
        var db = Database();
        return new MappingService(db.Projects, db.Scans, db.Mapping, db.ReferenceData,
                new RuleSetExchange(db.Mapping, db.ReferenceData), Log)
        { UserName = UserName };
    }

    /// <summary>
    /// The Cost Database's own services - the costs, the reference data and the price-book exchange.
    /// </summary>
    internal static CostServices CostServices()
    {
        var db = Database();
        return new CostServices(db.Costs, db.ReferenceData, new PriceBookExchange(db.Costs, db.ReferenceData));
    }

    /// <summary>The Revit schedule source, built on first use, like <see cref="Selector"/>.</summary>
    internal static RevitScheduleSource ScheduleSource()
    {
        if (_schedules is not null) return _schedules;
        Source();
        return _schedules = new RevitScheduleSource(_bridge!, Log);
    }

    internal static ScheduleImportService ScheduleImportService()
    {
        // The unit converter and the user name are both taken once, when the service is built.
        var db = Database();
        return new ScheduleImportService(db.Projects, db.Schedules, db.Mapping,
            db.ReferenceData.GetUnitConverter(), Log, UserName);
    }

    /// <summary>
    /// The library importer: price books, assemblies, mapping rules and report templates read
    /// from a library folder.
    /// </summary>
    internal static LibraryService LibraryService()
    {
        // The library importer gets its own MappingService from MappingService(). ReportTemplates
        // is set through the initializer rather than the constructor.
        var db = Database();
        return new LibraryService(db.AppSettings, new LibraryFileReader(),
            new PriceBookExchange(db.Costs, db.ReferenceData),
            new AssemblyExchange(db.Assemblies, db.Costs, db.Mapping, db.ReferenceData),
            MappingService(), db.Costs, Log, UserName)
        { ReportTemplates = new ReportTemplateExchange(db.ReportTemplates) };
    }

    /// <summary>The Assemblies tab's services, with the exchange that imports and exports assemblies.</summary>
    internal static AssemblyServices AssemblyServices()
    {
        var db = Database();
        return new AssemblyServices(db.Assemblies, db.Costs, db.Mapping, db.ReferenceData,
            new AssemblyExchange(db.Assemblies, db.Costs, db.Mapping, db.ReferenceData));
    }

    /// <summary>
    /// EstimateService is what Estimation, the overview, reports and BoQ read estimates through,
    /// priced against the same TakeoffService the takeoff itself runs on.
    /// </summary>
    internal static EstimateService EstimateService()
    {
        // Each call also builds a new TakeoffService, so estimate services and the takeoff page
        // work through separate instances over the same database stores.
        var db = Database();
        return new EstimateService(
            new EstimateStores
            {
                Projects    = db.Projects,
                Quantities  = db.Quantities,
                Mapping     = db.Mapping,
                Reference   = db.ReferenceData,
                Costs       = db.Costs,
                Assemblies  = db.Assemblies,
                Estimates   = db.Estimates,
                Schedules   = db.Schedules,
            },
            TakeoffService(), Log, UserName);
    }

    internal static ProjectSettingsService SettingsService()
    {
        var db = Database();
        return new ProjectSettingsService(
            db.Projects, db.ReferenceData, db.Costs, db.Mapping, db.Estimates, Log, UserName);
    }

    /// <summary>
    /// The quantity takeoff over the scans and mapping in the estimator database.
    /// </summary>
    internal static TakeoffService TakeoffService()
    {
        var db = Database();
        return new TakeoffService(
            db.Projects, db.Scans, db.Mapping, db.ReferenceData, db.Quantities, Log, UserName);
    }

    // ─── lifecycle: called when the add-in shuts down ────────

    public static void Shutdown()
    {
        // Each step has its own try, so a failure is logged and the later steps still run; each
        // field is nulled even when its close or dispose throws.
        try { _window?.CloseForShutdown(); }
        catch (Exception ex) { Log.Error("The estimator window didn't close cleanly", ex); }
        _window = null;
        /* The feed is disposed before the bridge it calls into. */
        try { _feed?.Dispose(); }
        catch (Exception ex) { Log.Error("The estimator's selection feed didn't close cleanly", ex); }
        _feed = null;
        try { _bridge?.Dispose(); }
        catch (Exception ex) { Log.Error("The estimator's Revit bridge didn't close cleanly", ex); }
        // The source and the selector are dropped along with the bridge they were built on.
        _bridge = null;
        _source = null;
        _selector = null;
    }

    /*
     * What this host offers from an access panel: the plans open the subscribe page of the
     * configured site; sign-in opens the add-in's own sign-in window.
     */
    private sealed class HostActions : IShellActions
    {
        public void OpenPlans()
        {
            // The path is resolved against the configured site URL, so a site URL that carries a
            // path such as /app/ still gives /subscribe/ at the host root. The settings are loaded
            // again on every click.
            var uri = new Uri(PluginSettings.Load().SiteUrl, "/subscribe/");
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>
        /// If the add-in's window is null, the ?. makes this do nothing; the handle recorded by the
        /// last Show is passed to it.
        /// </summary>
        public void SignIn() => JalvoBex.Revit.App.Window?.ShowFor(_revitWindow);
    }
}
