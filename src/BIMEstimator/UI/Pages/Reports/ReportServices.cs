namespace BIMEstimator.UI.Pages.Reports;

/// <summary>Asks where a report file is saved.</summary>
public sealed class WpfReportFiles
{
}

/// <summary>Report sessions kept per page while the window is open; a new scan or mapping clears them.</summary>
public sealed class ReportSessions
{
    private readonly Dictionary<string, object> _items = new();

    public void Clear() => _items.Clear();
}

/// <summary>What the pages that write reports share: the file dialog, the plugin version and the sessions.</summary>
public sealed class ReportServices
{
    public ReportServices(WpfReportFiles files, string pluginVersion)
    {
        Files = files;
        PluginVersion = pluginVersion;
    }

    public WpfReportFiles Files { get; }
    public string PluginVersion { get; }
    public ReportSessions Sessions { get; } = new();
}
