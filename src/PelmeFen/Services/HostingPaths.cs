/*
 * Decides which web server and directory a hosting app uses, and guards that choice. ResolveAsync
 * prefers values stored on an already provisioned website, then the app's folder profile, then
 * configuration defaults. It also checks the engine against the configured HostingAgent provider.
 * EnsureExclusiveAsync compares the resolved path with every other app and provisioned site using
 * Overlaps. FolderName expands a profile's folder pattern into a relative folder name, and
 * WelcomePage builds a placeholder HTML page for a host.
 */
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using System.Text.RegularExpressions;

namespace PelmeFen.Services;

public class HostingPaths(AppDbContext db, IConfiguration config)
{
    public static string Engine(string operatingSystem) => operatingSystem switch { "Windows IIS" => "IIS", "Linux Nginx" => "Nginx", "Linux Apache" => "Apache", _ => throw new InvalidOperationException("Select a Windows IIS, Linux Nginx, or Linux Apache hosting profile.") };
    /// <summary>
    /// Only IIS passes under the Windows provider and only Nginx or Apache under Linux; any other
    /// or missing provider value rejects every engine.
    /// </summary>
    public bool Compatible(string engine) => config["HostingAgent:Provider"] == "Windows" ? engine == "IIS" : config["HostingAgent:Provider"] == "Linux" && (engine == "Nginx" || engine == "Apache");

    public async Task<HostingLocation> ResolveAsync(Models.HostingApp app)
    {
        // An Id of 0 or less skips the lookup, so an unsaved app never has a provisioned-website
        // marker.
        var marker = app.Id > 0 ? await db.ProvisionedWebsites.AsNoTracking().SingleOrDefaultAsync(x => x.HostingAppId == app.Id) : null;
        var profile = app.HostingFolderSettingId is null ? null : await db.HostingFolderSettings.AsNoTracking().SingleOrDefaultAsync(x => x.Id == app.HostingFolderSettingId);
        if (app.HostingFolderSettingId is not null && profile is null) throw new InvalidOperationException("The selected hosting folder profile no longer exists.");
        bool windows = config["HostingAgent:Provider"] == "Windows";
        // Precedence: the marker's recorded web server comes first, then the profile's operating
        // system via Engine. For an app without a profile it is IIS on Windows, Apache when the
        // app asks for Linux Apache, or else the configured Linux server, defaulting to Nginx.
        var engine = string.IsNullOrWhiteSpace(marker?.WebServer) ? profile is null ? (windows ? "IIS" : app.OperatingSystem == "Linux Apache" ? "Apache" : config["HostingAgent:LinuxWebServer"] ?? "Nginx") : Engine(profile.OperatingSystem) : marker.WebServer;
        if (!Compatible(engine)) throw new InvalidOperationException(engine == "IIS" ? "IIS hosting requires a Windows hosting instance." : "Nginx and Apache hosting require a Linux hosting instance.");
        // An inactive profile blocks only new hosting; sites that already have a marker keep
        // resolving.
        if (marker is null && profile is not null && !profile.IsActive) throw new InvalidOperationException("Activate this hosting folder profile before creating hosting.");
        // A blank marker root falls back to the configured provider root, not the profile's, even
        // when a profile is set; the profile root is used only before provisioning.
        var root = string.IsNullOrWhiteSpace(marker?.HostingRootFolder) ? marker is not null || profile is null ? config[windows ? "HostingAgent:WindowsRoot" : "HostingAgent:LinuxRoot"] ?? (windows ? @"C:\PelmeFen\Sites" : "/var/www/pelmefen/sites") : profile.HostingRootFolder : marker.HostingRootFolder;
        if (engine == "IIS") return new(engine, root, WindowsHostingService.WebsitePath(root, app.PhysicalPath, app.BindingHost), profile?.ProfileName ?? "Server default");
        if (!Regex.IsMatch(root, "^/[a-zA-Z0-9_./-]+$") || root.Split('/').Contains("..")) throw new InvalidOperationException("Use an absolute Linux hosting root without traversal or special characters.");
        root = root.TrimEnd('/');
        // Example: root "/var/www/sites/" is trimmed to "/var/www/sites", and with no physical
        // path the host a.example gives "/var/www/sites/a.example".
        var path = string.IsNullOrWhiteSpace(app.PhysicalPath) ? root + "/" + app.BindingHost : app.PhysicalPath;
        // Requiring root plus "/" rejects both the root itself and siblings such as
        // "/var/www/sites2/x".
        if (!path.StartsWith(root + "/", StringComparison.Ordinal)) throw new InvalidOperationException("The website path must stay below its selected hosting root.");
        return new(engine, root, ManagedFiles.Child(root, path[(root.Length + 1)..]), profile?.ProfileName ?? "Server default");
    }
    public static bool Overlaps(string first, string second, bool windows)
    {
        string normalize(string value)
        {
            value = value.Replace('\\', '/');
            var parts = new List<string>();
            foreach (var part in value.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".") continue;
                if (part == "..")
                {
                    // A ".." removes the previous segment unless that is a drive such as "C:", and
                    // is dropped when nothing precedes it, so a path cannot climb above its start.
                    if (parts.Count > 0 && !parts[^1].EndsWith(':')) parts.RemoveAt(parts.Count - 1);
                }
                else
                    parts.Add(part);
            }
            return (value.StartsWith('/') ? "/" : "") + string.Join('/', parts);
        }
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
        first = normalize(first); second = normalize(second);
        var comparison = windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The prefix test needs a "/" boundary: "/var/www/a" overlaps "/var/www/a/sub" and
        // "/var/www/a/x/../b/.." but not "/var/www/ab"; Windows paths compare case-insensitively.
        return first.Equals(second, comparison) || first.StartsWith(second + "/", comparison) || second.StartsWith(first + "/", comparison);
    }
    public async Task EnsureExclusiveAsync(Models.HostingApp app, HostingLocation location)
    {
        // Both app records and provisioned websites are checked, excluding rows of this same app,
        // and the first overlap found aborts with the other site's host name.
        var existing = await db.HostingApps.AsNoTracking().Where(x => x.Id != app.Id && x.PhysicalPath != "").Select(x => new { x.BindingHost, x.PhysicalPath }).ToListAsync();
        var managed = await db.ProvisionedWebsites.AsNoTracking().Where(x => x.HostingAppId != app.Id && x.PhysicalPath != "").Select(x => new { BindingHost = x.Hostname, x.PhysicalPath }).ToListAsync();
        foreach (var item in existing.Concat(managed))
            if (Overlaps(location.Path, item.PhysicalPath, location.Engine == "IIS")) throw new InvalidOperationException($"The website directory overlaps another site's directory ({item.BindingHost}). Choose a unique folder profile, preferably using {{host}}. Existing website files will not be reused or overwritten.");
    }

    public static string FolderName(Models.HostingFolderSetting profile, string domain, string hostname, string application)
    {
        var pattern = string.IsNullOrWhiteSpace(profile.MainFolderPattern) ? "{host}" : profile.MainFolderPattern;
        // The application name is lowercased and characters outside a-z, 0-9, '_' and '-' become
        // '-', so "My App" gives "my-app"; domain and host are inserted as given.
        var name = pattern.Replace("{domain}", domain).Replace("{host}", hostname).Replace("{app}", Regex.Replace(application.ToLowerInvariant(), @"[^a-z0-9_-]", "-"));
        // Validation runs after substitution, so it also rejects leftover unknown placeholders,
        // empty or dot segments produced by substituted values, drive colons and leading
        // separators.
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith('/') || name.StartsWith('\\') || name.Contains(':') || name.Contains('{') || name.Contains('}') || name.Split('/', '\\').Any(x => x is "" or "." or "..")) throw new InvalidOperationException("Use a relative folder pattern with {domain}, {host}, or {app}; traversal and absolute paths are not allowed.");
        return name;
    }
    /// <summary>
    /// The host is HTML-encoded in both the title and the heading.
    /// </summary>
    public static string WelcomePage(string host) => $"<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>{System.Net.WebUtility.HtmlEncode(host)}</title><body style=\"font:18px system-ui;max-width:720px;margin:15vh auto;padding:24px\"><h1>Welcome to {System.Net.WebUtility.HtmlEncode(host)}</h1><p>Your website hosting is ready.</p></body></html>";
}
