/*
 * Resolves the site the panel talks to: the built-in live address by default, replaced by the
 * siteUrl from a JSON settings file in roaming app data only when it parses as an absolute URI and
 * passes IsAllowed. IsSameSite compares scheme, host and port with that address, and IsPanelPage
 * builds on it to decide which paths stay in the panel. TeamToolsEnabled stands apart and only
 * checks that a flag file exists in local app data.
 */
namespace JalvoBex.Revit;

using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

/// <summary>
/// Where the plugin panel points. The live site unless a settings file names
/// another one.
/// </summary>
internal sealed class PluginSettings
{
    private const string LiveSite = "https://jalvobex.example";

    public Uri SiteUrl { get; private set; }

    /// <summary>
    /// True when a local flag file turns on the team's own tools.
    /// </summary>
    public static bool TeamToolsEnabled =>
        File.Exists(System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "JalvoBex", "team-tools"));

    /// <summary>
    /// A settings file may name another site. It must use HTTPS, or plain HTTP only
    /// on this machine.
    /// </summary>
    public static PluginSettings Load()
    {
        // The default is set first so every return, including a missing or unreadable file,
        // carries a usable SiteUrl.
        var settings = new PluginSettings { SiteUrl = new Uri(LiveSite) };
        string path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JalvoBex", "plugin.json");
        try
        {
            if (File.Exists(path))
            {
                using FileStream stream = File.OpenRead(path);
                // A file without siteUrl leaves the property null, so TryCreate fails and the
                // default stays.
                var file = (SettingsFile)new DataContractJsonSerializer(typeof(SettingsFile))
                    .ReadObject(stream);
                if (Uri.TryCreate(file?.SiteUrl, UriKind.Absolute, out Uri proposed)
                    && IsAllowed(proposed))
                {
                    settings.SiteUrl = proposed;
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
            || ex is SerializationException)
        {
            // A broken settings file never stops the panel: we keep the live site.
        }
        return settings;
    }

    private static bool IsAllowed(Uri uri)
    {
        // Plain equality works here because Uri reports the scheme in lower case.
        return uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    /// <summary>Pages of the site that stay inside the panel.</summary>
    public bool IsPanelPage(Uri uri)
    {
        if (!IsSameSite(uri))
        {
            return false;
        }
        string path = uri.AbsolutePath;
        // Authorize pages are checked before the /plugin/ prefix because they also start with it
        // and would otherwise count as panel pages.
        if (path.StartsWith("/plugin/authorize/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Only the path is matched, ignoring case; a same-site page outside these prefixes returns
        // false.
        return path.StartsWith("/plugin/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/login/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/logout/", StringComparison.OrdinalIgnoreCase);
    }

    public bool IsSameSite(Uri uri)
    {
        return uri != null && uri.IsAbsoluteUri
            && string.Equals(uri.Scheme, SiteUrl.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, SiteUrl.Host, StringComparison.OrdinalIgnoreCase)
            && uri.Port == SiteUrl.Port;
    }

    [DataContract]
    private sealed class SettingsFile
    {
        /// <summary>
        /// Only this key is read; other keys in the file are ignored.
        /// </summary>
        [DataMember(Name = "siteUrl")]
        public string SiteUrl { get; set; }
    }
}
