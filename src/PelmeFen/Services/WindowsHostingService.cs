/*
 * Turns a request naming a module, a row id and an action into a ServerPlan for a Windows server:
 * a readable preview plus a deferred Apply callback. BuildAsync picks one builder per module. Each
 * builder loads its database row, checks the action and the row's state through Require, and
 * builds a payload that the preview shows and Apply later sends to IIS, Windows DNS, Windows
 * Firewall or win-acme through the command runner, or to SmarterMail through its client. Apply
 * then writes tracking rows and statuses back through the same AppDbContext and saves them. Checks
 * run once when the plan is built, and Apply repeats only the ones that depend on server state.
 */
using PelmeFen.Data;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Models;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PelmeFen.Services;

/// <summary>
/// The primary-constructor parameters are captured by every builder and by the Apply lambdas they
/// return, so the entities a builder loads stay tracked by this same db context until Apply saves
/// them.
/// </summary>
public class WindowsHostingService(AppDbContext db, IConfiguration config, IWindowsCommandRunner runner, SmarterMailClient mail, HostingPaths hostingPaths) {
    /// <summary>
    /// Passes the runner's own flag through, so callers can check whether plans may be executed
    /// before offering Apply.
    /// </summary>
    public bool ExecutionEnabled => runner.Enabled;
    /// <summary>
    /// Reads "HostingAgent:" plus the key. For example, Setting("WindowsDnsServer", "localhost")
    /// reads HostingAgent:WindowsDnsServer and returns "localhost" only when that key is absent.
    /// </summary>
    string Setting(string key, string fallback) => config["HostingAgent:" + key] ?? fallback;
    /// <summary>
    /// Every validation in this class goes through Require, so a failed rule surfaces as an
    /// InvalidOperationException carrying the user-facing message, and no later step of the builder
    /// or Apply runs.
    /// </summary>
    static void Require(bool valid, string message) { if (!valid) throw new InvalidOperationException(message); }
    /// <summary>
    /// Normalises slashes and trims trailing separators from the root, then uses root\hostname when
    /// no physical path is given. For example, root "D:/Sites/" and hostname "shop.example.com"
    /// become "D:\Sites" and "D:\Sites\shop.example.com".
    /// </summary>
    public static string WebsitePath(string root, string physicalPath, string hostname) {
        root = root.Replace('/', '\\').TrimEnd('\\');
        var path = string.IsNullOrWhiteSpace(physicalPath) ? root + '\\' + hostname : physicalPath.Replace('/', '\\');
        // The root must begin with a drive letter, colon and backslash. The path must start with
        // the root plus a separator, which keeps "D:\SitesOld" from passing as a child of
        // "D:\Sites" and also rejects the root itself.
        Require(Regex.IsMatch(root, @"^[a-zA-Z]:\\") && path.StartsWith(root + '\\', StringComparison.OrdinalIgnoreCase), "Website files must be below HostingAgent:WindowsRoot on a local Windows drive.");
        // Skipping the first three characters drops the "X:\" prefix, so the drive's colon is not
        // caught by the colon check on the next line.
        var relative = path[3..];
        // Rejects control characters, wildcards, quotes, pipes and any further colon (alternate
        // data streams). It also rejects segments that are ".." or end in a space or dot, names
        // that Windows would otherwise resolve to a different location.
        Require(!relative.Any(c => char.IsControl(c) || ":*?\"<>|".Contains(c)) && !path.Split('\\').Any(s => s == ".." || s.EndsWith(' ') || s.EndsWith('.')), "Use a local Windows path without traversal, wildcard, or alternate-stream characters.");
        // On Windows, the part after the root and its separator is handed to ManagedFiles.Child
        // together with the root. On other systems, the already checked string is returned
        // unchanged.
        return OperatingSystem.IsWindows() ? ManagedFiles.Child(root, path[(root.Length + 1)..]) : path;
    }
    /// <summary>
    /// Script output may carry surrounding whitespace or a leading byte-order mark, so both are
    /// stripped before parsing. Clone is required because the JsonDocument is disposed when the
    /// method returns, and an uncloned RootElement would refer to freed memory.
    /// </summary>
    static JsonElement Json(string output) { using var document = JsonDocument.Parse(output.Trim().TrimStart('\uFEFF')); return document.RootElement.Clone(); }
    /// <summary>
    /// This is not an async method, so an unknown module throws immediately when BuildAsync is
    /// called rather than returning a faulted task.
    /// </summary>
    public Task<ServerPlan> BuildAsync(string module, int id, string action) => module switch {
        "Websites" => Website(id, action), "DNS" => Dns(id, action), "DNSZone" => Zone(id, action), "SSL" => Certificate(id, action), "Firewall" => Firewall(id, action), "Email" => Mailbox(id, action), "MailDomain" => MailDomain(id, action), _ => throw new InvalidOperationException("Unknown Windows hosting module.")
    };

    /// <summary>
    /// Builds an IIS plan for one hosting app. A ProvisionedWebsite row marks the app as managed,
    /// and every action except configure requires that row to exist already.
    /// </summary>
    async Task<ServerPlan> Website(int id, string action) {
        // DomainRecord is included because the binding-host check below compares the host against
        // the domain name.
        var app = await db.HostingApps.Include(x => x.DomainRecord).SingleOrDefaultAsync(x => x.Id == id) ?? throw new InvalidOperationException("Application not found.");
        Require(action is "configure" or "rename" or "status" or "remove" or "start" or "stop" or "restart" or "disable", "Unsupported IIS operation.");
        // The binding host must be the domain itself or a name under it. The "." prefix on the
        // suffix test keeps "badexample.com" from passing for "example.com".
        Require(HostingInput.IsDomain(app.BindingHost) && app.DomainRecord != null && (app.BindingHost == app.DomainRecord.DomainName || app.BindingHost.EndsWith("." + app.DomainRecord.DomainName, StringComparison.OrdinalIgnoreCase)), "Enter a binding hostname belonging to the selected domain.");
        var existing = await db.ProvisionedWebsites.SingleOrDefaultAsync(x => x.HostingAppId == id);
        // A website row owned by another provider blocks every action here, including status.
        Require(existing == null || existing.Provider == "Windows", "This application is managed by another hosting provider.");
        Require(action == "configure" || existing != null, "Configure this application as a managed IIS website first.");
        // Configure and rename take the site name from the binding host, lower-cased and without a
        // trailing dot, so "Shop.Example.com." becomes "shop.example.com". Other actions keep the
        // tracked name, because the script resolves the site by that name or by its id.
        var siteName = action is "configure" or "rename" ? app.BindingHost.TrimEnd('.').ToLowerInvariant() : existing!.SiteName;
        // The stored pool name wins. Older rows without one fall back to their tracked site name,
        // and a first configure falls back to the new site name, so pool and site share a name in
        // that case.
        var poolName = string.IsNullOrWhiteSpace(existing?.ApplicationPoolName) ? existing?.SiteName ?? siteName : existing!.ApplicationPoolName!;
        // The location supplies both Path, which is sent to IIS, and Root, which is recorded on
        // the app and the website row after configure.
        var location = await hostingPaths.ResolveAsync(app);
        var path = location.Path;
        // Only configure claims the directory. The same check runs again inside Apply, because
        // time can pass between showing the preview and applying it.
        if (action == "configure") await hostingPaths.EnsureExclusiveAsync(app, location);
        var port = app.HttpPort;
        // HttpPort feeds both the IIS binding "*:port:host" and the reverse-proxy port comparison
        // in WebConfig.
        Require(port is > 0 and <= 65535, "Choose a valid public HTTP port.");
        // This local holds the web.config text.
        var webConfig = action == "configure" ? WebConfig(app) : null;
        // IisScript reads these fields under the same names. previousSiteName, previousHost and
        // previousPort let configure find the tracked site and replace its old binding. isManaged
        // tells the script whether an existing site may be adopted. webConfig is null for static
        // sites and for every action other than configure, and the script then leaves web.config
        // alone.
        var payload = new { action, siteName, previousSiteName = existing?.SiteName, poolName, expectedSiteId = existing?.IisSiteId, isManaged = existing != null, hostname = app.BindingHost, app.HttpPort, path, platform = app.Platform, previousHost = existing?.Hostname, previousPort = existing?.HttpPort, webConfig, welcomePage = app.Platform == "Static Site" ? HostingPaths.WelcomePage(app.BindingHost) : null, phpExecutable = Setting("PhpCgiExecutable", @"C:\PHP\php-cgi.exe") };
        var preview = "Windows IIS: " + action + "\n" + JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }) + "\n\nAn isolated application pool uses ApplicationPoolIdentity with read/execute access. Existing application web.config files are preserved. ASP.NET Core needs the Hosting Bundle; PHP needs FastCGI; Node.js/Python reverse proxying needs ARR, URL Rewrite, and a running backend. Configure renames the tracked site to the hostname, enables automatic startup, and starts its application pool and website. Success requires IIS to report Started. Removing an IIS site retains website content.";
        // Apply ignores its argument, and NeedsPassword is left unset, because IIS operations take
        // no secret.
        return new ServerPlan {
            Preview = preview,
            Apply = async _ => {
                if (action == "configure") await hostingPaths.EnsureExclusiveAsync(app, location);
                // Rows saved without an IIS site id are first resolved by name through a status
                // call. The id and pool name are stored before the main action so that it targets
                // the site by id. Remove skips this step because the site may already be gone.
                if (existing != null && existing.IisSiteId is not int && action != "remove") {
                    // With isManaged true and no expectedSiteId, Resolve-IisSite looks the site up
                    // by its tracked name and throws if IIS no longer has it, which stops Apply
                    // before any change.
                    var resolved = Json(await runner.RunScriptAsync(IisScript, new { action = "status", siteName = existing.SiteName, poolName, isManaged = true }, false));
                    existing.IisSiteId = resolved.GetProperty("siteId").GetInt32();
                    existing.ApplicationPoolName = poolName;
                    await db.SaveChangesAsync();
                }
                // The `with` copy replaces only expectedSiteId, picking up an id that the lookup
                // above may have just stored. Every other field stays as shown in the preview.
                var result = await runner.RunScriptAsync(IisScript, payload with { expectedSiteId = existing?.IisSiteId }, false);
                // Configure, start and restart must end with IIS reporting Started. Otherwise
                // Require throws before any tracking change below, so the app keeps its previous
                // deployment status.
                if (action is "configure" or "start" or "restart") Require(Json(result).GetProperty("state").GetString() == "Started", "IIS did not report the website as Started. Inspect binding conflicts and the application pool, then retry Configure.");
                // Remove deletes only the tracking row and marks the app stopped. The script
                // removes the site and its pool but leaves the content directory in place.
                if (action == "remove") { db.ProvisionedWebsites.Remove(existing!); app.DeploymentStatus = "Stopped"; }
                else {
                    if (action == "configure") {
                        // A first configure creates the tracking row. It is added to the context
                        // only while its Id is still 0, meaning it has not been saved yet.
                        existing ??= new ProvisionedWebsite { HostingAppId = id };
                        if (existing.Id == 0) db.ProvisionedWebsites.Add(existing);
                        // The IIS site id is taken from the script's JSON output, so later actions
                        // can find the site by id even after it has been renamed.
                        existing.SiteName = siteName; existing.Hostname = app.BindingHost; existing.HttpPort = app.HttpPort; existing.IisSiteId = Json(result).GetProperty("siteId").GetInt32(); existing.ApplicationPoolName = poolName; existing.HostingRootFolder = location.Root; existing.PhysicalPath = path; existing.WebServer = "IIS";
                        app.HostingRootFolder = location.Root; app.ReverseProxyProfile = "Windows IIS"; app.PhysicalPath = path; app.OperatingSystem = "Windows IIS"; app.ServiceOrAppPoolName = poolName;
                    }
                    // Rename updates the stored name and re-reads the site id, so the row matches
                    // the name the script has just assigned.
                    if (action == "rename") { existing!.SiteName = siteName; existing.ApplicationPoolName = poolName; existing.IisSiteId = Json(result).GetProperty("siteId").GetInt32(); app.ServiceOrAppPoolName = poolName; }
                    // Status and rename leave the deployment status alone. Stop and disable set
                    // Stopped, and configure, start and restart, which have already been confirmed
                    // Started, set Running.
                    if (action != "status" && action != "rename") app.DeploymentStatus = action is "stop" or "disable" ? "Stopped" : "Running";
                }
                // All tracking and app changes from this action are saved together, only after the
                // script has succeeded.
                await db.SaveChangesAsync();
                return result;
            }
        };
    }
    /// <summary>
    /// Returns the web.config text that configure sends to the script. The leading marker comment
    /// is what later allows IisScript to overwrite this file while preserving any web.config that
    /// lacks it.
    /// </summary>
    string WebConfig(HostingApp app) {
        var webServer = new XElement("system.webServer");
        // Static sites return null before anything is added, so the payload's webConfig is null
        // and the script writes no web.config for them.
        if (app.Platform == "Static Site") return null!;
        if (app.Platform == "ASP.NET Core") {
            // The name must start with a letter or digit and be at most 101 characters of letters,
            // digits, underscore, dot, space or hyphen, because it is placed inside the quoted DLL
            // path on the arguments attribute.
            Require(Regex.IsMatch(app.ApplicationName, @"^[a-zA-Z0-9][a-zA-Z0-9_. -]{0,100}$"), "Use a valid assembly base name for this ASP.NET Core application.");
            webServer.Add(new XElement("handlers", new XElement("add", new XAttribute("name", "aspNetCore"), new XAttribute("path", "*"), new XAttribute("verb", "*"), new XAttribute("modules", "AspNetCoreModuleV2"), new XAttribute("resourceType", "Unspecified"))));
            // Runs the app in-process under the ASP.NET Core Module. For ApplicationName "Shop"
            // the arguments attribute holds "\".\\Shop.dll\"", and XAttribute escapes the quotes
            // when it is serialised.
            webServer.Add(new XElement("aspNetCore", new XAttribute("processPath", "dotnet"), new XAttribute("arguments", $"\".\\{app.ApplicationName}.dll\""), new XAttribute("stdoutLogEnabled", "false"), new XAttribute("hostingModel", "inprocess")));
        } else if (app.Platform == "PHP") {
            // The handler uses the same PhpCgiExecutable setting as the payload's phpExecutable,
            // which IisScript checks for existence before configuring a PHP site.
            webServer.Add(new XElement("handlers", new XElement("add", new XAttribute("name", "PHP-FastCGI"), new XAttribute("path", "*.php"), new XAttribute("verb", "GET,HEAD,POST"), new XAttribute("modules", "FastCgiModule"), new XAttribute("scriptProcessor", Setting("PhpCgiExecutable", @"C:\PHP\php-cgi.exe")), new XAttribute("resourceType", "Either"))));
        } else {
            // Every other platform must be Node.js or Python with a backend port from 1 to 65535
            // that differs from the public HTTP port IIS listens on.
            Require(app.Platform is "Node.js" or "Python" && app.Port is > 0 and <= 65535 && app.Port != app.HttpPort, "Use a supported platform and a backend port different from the public HTTP port.");
            webServer.Add(new XElement("rewrite",
                new XElement("rules", new XElement("rule", new XAttribute("name", "PelmeFen reverse proxy"), new XAttribute("stopProcessing", "true"), new XElement("match", new XAttribute("url", "(.*)")), new XElement("action", new XAttribute("type", "Rewrite"), new XAttribute("url", "http://127.0.0.1:" + app.Port + "/{R:1}"))))));
        }
        // XElement's ToString produces the indented element, and the marker prefix must match
        // exactly the string IisScript tests with StartsWith.
        return "<!-- Managed by PelmeFen -->\n" + new XElement("configuration", webServer);
    }

    /// <summary>
    /// Manages the authoritative zone for one domain row. The ManagedDnsZone row records which
    /// zones this panel created, and only those zones may be removed.
    /// </summary>
    async Task<ServerPlan> Zone(int id, string action) {
        var domain = await db.Domains.FindAsync(id) ?? throw new InvalidOperationException("Domain not found.");
        Require(HostingInput.IsDomain(domain.DomainName), "Enter a valid domain name.");
        Require(action is "create" or "check" or "remove", "Unsupported Windows DNS zone operation.");
        var existing = await db.ManagedDnsZones.SingleOrDefaultAsync(x => x.DomainRecordId == id);
        Require(existing == null || existing.Provider == "Windows", "This zone is tracked by another provider. Remove it using that provider before switching.");
        // Create refuses a zone that is already tracked. The script separately refuses a zone that
        // exists on the server without being tracked.
        Require(action != "create" || existing == null, "This zone is already tracked. Use Check or manage individual records.");
        Require(action != "remove" || existing != null, "Only a panel-created Windows DNS zone can be removed.");
        // A zone cannot be removed while any published record row still names it, so records have
        // to be removed first.
        Require(action != "remove" || !await db.PublishedDnsRecords.AnyAsync(x => x.Zone == domain.DomainName), "Remove published records before removing their authoritative zone.");
        // isManaged is passed to the script as a second guard on remove. The server name comes
        // from HostingAgent:WindowsDnsServer and defaults to localhost.
        var payload = new { zone = domain.DomainName, action, server = Setting("WindowsDnsServer", "localhost"), isManaged = existing != null };
        return new ServerPlan {
            Preview = $"Windows DNS {action} primary zone\n{JsonSerializer.Serialize(payload)}\nUses DnsServer PowerShell cmdlets. Creates a file-backed primary zone with dynamic updates disabled. Configure public NS/SOA, delegation, and glue addresses for your DNS topology. Removal stops serving this zone.",
            Apply = async _ => {
                // The script looks up the zone first. Create throws if the zone already exists and
                // otherwise adds a file-backed primary zone with dynamic updates off. Check only
                // requires the zone to exist. Remove requires IsManaged. The output is the zone's
                // summary as JSON, or a removed flag after a removal.
                var output = await runner.RunScriptAsync(@"Import-Module DnsServer
$zone = Get-DnsServerZone -Name $p.Zone -ComputerName $p.Server -ErrorAction SilentlyContinue
switch ($p.Action) {
    'create' {
        if ($zone) { throw 'The authoritative zone already exists. Existing zones must be managed deliberately outside automatic zone creation.' }
        Add-DnsServerPrimaryZone -Name $p.Zone -ZoneFile ($p.Zone + '.dns') -DynamicUpdate None -ComputerName $p.Server | Out-Null
    }
    'check' { if (-not $zone) { throw 'The DNS zone does not exist.' } }
    'remove' {
        if (-not $p.IsManaged) { throw 'Only panel-created zones can be removed.' }
        Remove-DnsServerZone -Name $p.Zone -ComputerName $p.Server -Force
    }
    default { throw 'Unsupported DNS zone operation.' }
}
if ($p.Action -eq 'remove') { @{removed=$true} | ConvertTo-Json -Compress }
else { Get-DnsServerZone -Name $p.Zone -ComputerName $p.Server | Select-Object ZoneName,ZoneType,IsDsIntegrated,IsPaused | ConvertTo-Json -Compress }", payload, false);
                // The tracking row is added or removed only after the script has returned. A
                // script failure propagates out of Apply and leaves the database unchanged.
                if (action == "create") db.ManagedDnsZones.Add(new ManagedDnsZone { DomainRecordId = id, DomainName = domain.DomainName, Provider = "Windows" });
                if (action == "remove") db.ManagedDnsZones.Remove(existing!);
                await db.SaveChangesAsync();
                return output;
            }
        };
    }

    static string RelativeName(string host, string zone) { host = host.TrimEnd('.'); return host == "@" || host.Equals(zone, StringComparison.OrdinalIgnoreCase) ? "@" : host.EndsWith("." + zone, StringComparison.OrdinalIgnoreCase) ? host[..^(zone.Length + 1)] : host; }
    /// <summary>
    /// Publishes, removes or looks up one record. The PublishedDnsRecord row remembers exactly
    /// which value was last published, so an update replaces only that value and not the whole
    /// record set.
    /// </summary>
    async Task<ServerPlan> Dns(int id, string action) {
        var record = await db.SubDomains.Include(x => x.DomainRecord).SingleOrDefaultAsync(x => x.Id == id) ?? throw new InvalidOperationException("DNS record not found.");
        Require(action is "publish" or "remove" or "lookup", "Unsupported Windows DNS operation.");
        Require(record.DomainRecord != null && HostingInput.IsDomain(record.DomainRecord.DomainName), "Select a valid domain.");
        var error = HostingInput.DnsError(record);
        // DnsError returns an empty string for a valid record, and otherwise the message that
        // Require throws.
        Require(error.Length == 0, error);
        var previous = await db.PublishedDnsRecords.SingleOrDefaultAsync(x => x.SubDomainRecordId == id);
        // Lookup is allowed even when another provider tracks the record. Publish and remove are
        // not.
        Require(action == "lookup" || previous == null || previous.Provider == "Windows", "This record is tracked by another DNS provider. Remove it there before switching.");
        Require(action != "remove" || previous != null, "There is no tracked published value to remove.");
        Require(action != "publish" || record.Status != "Disabled", "Enable this record before publishing it.");
        var zone = record.DomainRecord!.DomainName;
        var name = RelativeName(record.HostName, zone);
        // A fully qualified owner, written with a trailing dot, must be the zone or a name under
        // it. Relative names are treated as already inside the zone by RelativeName.
        Require(!record.HostName.EndsWith('.') || record.HostName.TrimEnd('.') == zone || record.HostName.TrimEnd('.').EndsWith("." + zone, StringComparison.OrdinalIgnoreCase), "A fully qualified DNS owner must belong to its zone.");
        // The previous value carries its own stored zone and host, converted back to relative
        // form, so the script removes the old value from where it was actually published even if
        // the record has since changed.
        var payload = new { action, zone, name, type = record.RecordType, value = record.TargetValue, ttl = record.Ttl, server = Setting("WindowsDnsServer", "localhost"), previous = previous == null ? null : new { zone = previous.Zone, name = RelativeName(previous.Host, previous.Zone), type = previous.RecordType, value = previous.Value } };
        var preview = $"Windows DNS record operation\n{JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true })}\nUses Get/Add/Remove-DnsServerResourceRecord. Only the previously tracked value is removed during an update; other values in the record set are retained.";
        return new ServerPlan {
            Preview = preview,
            Apply = async _ => {
                // The script reads each existing record's data as text and selects only the old
                // records whose value matches the tracked one: TXT exactly, A and AAAA as parsed
                // addresses, and other types case-insensitively without trailing dots. Those
                // records are removed and then the new one is added. If adding fails, the removed
                // records are added back and the error is rethrown. MX and SRV values are split on
                // whitespace, so "10 mail.example.com" gives preference 10 and the exchange name.
                var output = await runner.RunScriptAsync(@"Import-Module DnsServer
function Get-DataValue($record) {
    $data = $record.RecordData
    switch ($record.RecordType) {
        'A' { return [string]$data.IPv4Address }
        'AAAA' { return [string]$data.IPv6Address }
        'CNAME' { return [string]$data.HostNameAlias }
        'NS' { return [string]$data.NameServer }
        'MX' { return ([string]$data.Preference + ' ' + [string]$data.MailExchange) }
        'SRV' { return ([string]$data.Priority + ' ' + [string]$data.Weight + ' ' + [string]$data.Port + ' ' + [string]$data.DomainName) }
        'TXT' { return ($data.DescriptiveText -join '') }
    }
}
function Test-DataValue($record, $expected) {
    $actual = Get-DataValue $record
    if ($record.RecordType -eq 'TXT') { return [string]::Equals($actual, $expected, [StringComparison]::Ordinal) }
    if ($record.RecordType -in @('A','AAAA')) { return ([Net.IPAddress]::Parse($actual)).Equals([Net.IPAddress]::Parse($expected)) }
    return $actual.TrimEnd('.') -ieq $expected.TrimEnd('.')
}
if ($p.Action -eq 'lookup') {
    Get-DnsServerResourceRecord -ZoneName $p.Zone -Name $p.Name -RRType $p.Type -ComputerName $p.Server | Select-Object HostName,RecordType,TimeToLive,RecordData | ConvertTo-Json -Depth 5 -Compress
    exit 0
}
$oldRecords = @()
if ($p.Previous) {
    $old = $p.Previous
    $oldRecords = @(Get-DnsServerResourceRecord -ZoneName $old.Zone -Name $old.Name -RRType $old.Type -ComputerName $p.Server -ErrorAction SilentlyContinue | Where-Object { Test-DataValue $_ $old.Value })
}
try {
    foreach ($record in $oldRecords) { Remove-DnsServerResourceRecord -ZoneName $old.Zone -InputObject $record -ComputerName $p.Server -Force }
    if ($p.Action -eq 'publish') {
        $parameters = @{ZoneName=$p.Zone;Name=$p.Name;ComputerName=$p.Server;TimeToLive=[TimeSpan]::FromSeconds($p.Ttl);ErrorAction='Stop'}
        $value = [string]$p.Value
        $parts = $value -split '\s+'
        switch ($p.Type) {
            'A' { Add-DnsServerResourceRecord @parameters -A -IPv4Address $value | Out-Null }
            'AAAA' { Add-DnsServerResourceRecord @parameters -AAAA -IPv6Address $value | Out-Null }
            'CNAME' { Add-DnsServerResourceRecord @parameters -CName -HostNameAlias $value | Out-Null }
            'NS' { Add-DnsServerResourceRecord @parameters -NS -NameServer $value | Out-Null }
            'MX' { Add-DnsServerResourceRecord @parameters -MX -Preference ([UInt16]$parts[0]) -MailExchange $parts[1] | Out-Null }
            'SRV' { Add-DnsServerResourceRecord @parameters -Srv -Priority ([UInt16]$parts[0]) -Weight ([UInt16]$parts[1]) -Port ([UInt16]$parts[2]) -DomainName $parts[3] | Out-Null }
            'TXT' { Add-DnsServerResourceRecord @parameters -Txt -DescriptiveText $value | Out-Null }
            default { throw 'Unsupported DNS record type.' }
        }
    } elseif ($p.Action -ne 'remove') { throw 'Unsupported DNS operation.' }
} catch {
    foreach ($record in $oldRecords) { Add-DnsServerResourceRecord -ZoneName $old.Zone -InputObject $record -ComputerName $p.Server -ErrorAction Continue | Out-Null }
    throw
}
@{updated=$true;zone=$p.Zone;name=$p.Name;type=$p.Type;action=$p.Action} | ConvertTo-Json -Compress", payload, false);
                // Remove drops the tracking row only after the script has removed the matching
                // value from the server.
                if (action == "remove") db.PublishedDnsRecords.Remove(previous!);
                if (action == "publish") {
                    // The first publish creates the tracking row, and it is added to the context
                    // only while its Id is still 0.
                    previous ??= new PublishedDnsRecord { SubDomainRecordId = id, Provider = "Windows" };
                    if (previous.Id == 0) db.PublishedDnsRecords.Add(previous);
                    previous.Zone = zone; previous.Host = name == "@" ? zone + "." : name + "." + zone + "."; previous.RecordType = record.RecordType; previous.Value = record.TargetValue;
                }
                await db.SaveChangesAsync();
                return output;
            }
        };
    }

    /// <summary>
    /// Applies or removes one FirewallRule row as a Windows Firewall rule in the PelmeFen group, or
    /// reports status for the whole group.
    /// </summary>
    async Task<ServerPlan> Firewall(int id, string action) {
        Require(action is "apply" or "remove" or "status", "Unsupported Windows Firewall operation.");
        // Status needs no database row: the id is ignored, and the payload carries only the
        // action. The script returns before the per-rule logic and lists every firewall profile
        // plus each rule in the PelmeFen group.
        if (action == "status") return new() { Preview = "Get-NetFirewallProfile; Get-NetFirewallRule -Group PelmeFen\nShows Windows Firewall profiles and rules created by this panel.", Apply = _ => runner.RunScriptAsync(@"Import-Module NetSecurity
if ($p.Action -eq 'status') {
    @{profiles=@(Get-NetFirewallProfile | Select-Object Name,Enabled,DefaultInboundAction,DefaultOutboundAction);managedRules=@(Get-NetFirewallRule -Group PelmeFen -ErrorAction SilentlyContinue | Select-Object Name,DisplayName,Enabled,Direction,Action)} | ConvertTo-Json -Depth 5 -Compress
    exit 0
}
$name = 'PelmeFen-' + $p.Id
$rule = Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue
if ($rule -and $rule.Group -ne 'PelmeFen') { throw 'An unmanaged firewall rule has this name.' }
if ($p.Action -eq 'remove') { if ($rule) { $rule | Remove-NetFirewallRule }; @{removed=$true} | ConvertTo-Json -Compress; exit 0 }
if ($p.Action -ne 'apply') { throw 'Unsupported firewall operation.' }
$parameters = @{Name=$name;DisplayName=$p.Name;Group='PelmeFen';Direction=$p.Direction;Action=$p.RuleAction;Protocol=$p.Protocol;RemoteAddress=$p.RemoteAddress;Profile='Any';Enabled='True'}
if ($p.Direction -eq 'Inbound') { $parameters.LocalPort=[string]$p.Port } else { $parameters.RemotePort=[string]$p.Port }
if ($rule) {
    $parameters.Remove('DisplayName')
    $parameters.Remove('Group')
    $parameters.NewDisplayName=$p.Name
    Set-NetFirewallRule @parameters
} else { New-NetFirewallRule @parameters | Out-Null }
Get-NetFirewallRule -Name $name | Select-Object Name,DisplayName,Enabled,Direction,Action | ConvertTo-Json -Compress", new { action }, false) };
        var rule = await db.FirewallRules.FindAsync(id) ?? throw new InvalidOperationException("Firewall rule not found.");
        var errors = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
        // The rule row is validated against its data annotations, with every property checked, and
        // all failure messages are joined into one error.
        Require(System.ComponentModel.DataAnnotations.Validator.TryValidateObject(rule, new(rule), errors, true), string.Join(" ", errors.Select(x => x.ErrorMessage)));
        Require(action != "apply" || rule.Enabled, "Enable the rule before applying it.");
        // Stored values are mapped to NetSecurity names. "in" becomes Inbound and anything else
        // Outbound, "allow" becomes Allow and anything else Block, and a source of "any" becomes
        // the address keyword Any.
        var payload = new { action, id = rule.Id, name = rule.Name, direction = rule.Direction == "in" ? "Inbound" : "Outbound", ruleAction = rule.Action == "allow" ? "Allow" : "Block", protocol = rule.Protocol.ToUpperInvariant(), port = rule.Port, remoteAddress = rule.Source == "any" ? "Any" : rule.Source };
        var preview = $"Windows Firewall: {action}\n{JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true })}\nUses the PelmeFen rule group. Incoming rules match the local port; outgoing rules match the remote destination port. Block rules can override allow rules. Firewall profile activation and Group Policy remain server-managed.";
        // Rules are named "PelmeFen-" plus the row id, and a rule with that name outside the
        // PelmeFen group stops the script. Set-NetFirewallRule cannot change the group, so on
        // update Group is dropped and the display name goes through NewDisplayName. Remove
        // succeeds when the rule is already gone.
        return new ServerPlan { Preview = preview, Apply = async _ => { var output = await runner.RunScriptAsync(@"Import-Module NetSecurity
if ($p.Action -eq 'status') {
    @{profiles=@(Get-NetFirewallProfile | Select-Object Name,Enabled,DefaultInboundAction,DefaultOutboundAction);managedRules=@(Get-NetFirewallRule -Group PelmeFen -ErrorAction SilentlyContinue | Select-Object Name,DisplayName,Enabled,Direction,Action)} | ConvertTo-Json -Depth 5 -Compress
    exit 0
}
$name = 'PelmeFen-' + $p.Id
$rule = Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue
if ($rule -and $rule.Group -ne 'PelmeFen') { throw 'An unmanaged firewall rule has this name.' }
if ($p.Action -eq 'remove') { if ($rule) { $rule | Remove-NetFirewallRule }; @{removed=$true} | ConvertTo-Json -Compress; exit 0 }
if ($p.Action -ne 'apply') { throw 'Unsupported firewall operation.' }
$parameters = @{Name=$name;DisplayName=$p.Name;Group='PelmeFen';Direction=$p.Direction;Action=$p.RuleAction;Protocol=$p.Protocol;RemoteAddress=$p.RemoteAddress;Profile='Any';Enabled='True'}
if ($p.Direction -eq 'Inbound') { $parameters.LocalPort=[string]$p.Port } else { $parameters.RemotePort=[string]$p.Port }
if ($rule) {
    $parameters.Remove('DisplayName')
    $parameters.Remove('Group')
    $parameters.NewDisplayName=$p.Name
    Set-NetFirewallRule @parameters
} else { New-NetFirewallRule @parameters | Out-Null }
Get-NetFirewallRule -Name $name | Select-Object Name,DisplayName,Enabled,Direction,Action | ConvertTo-Json -Compress", payload, false);
            // Only apply and remove reach this point, because status returned earlier. The status
            // is recorded only after the script has succeeded.
            rule.AppliedStatus = action == "remove" ? "Removed" : "Applied";
            await db.SaveChangesAsync();
            return output;
        } };
    }

    /// <summary>
    /// Issues or renews a certificate through win-acme, installs one from the machine store or from
    /// PEM files, or checks the current HTTPS binding. Each result is read back from IIS and copied
    /// onto the certificate row.
    /// </summary>
    async Task<ServerPlan> Certificate(int id, string action) {
        var certificate = await db.Certificates.Include(x => x.DomainRecord).SingleOrDefaultAsync(x => x.Id == id) ?? throw new InvalidOperationException("Certificate record not found.");
        Require(action is "issue" or "renew" or "install" or "check", "Unsupported Windows certificate operation.");
        // Staging certificates can only be checked, never bound to a site.
        Require(!certificate.IsStaging || action == "check", "Staging certificates cannot be installed in production.");
        // DNS-validated certificates can only be installed or checked here, because this path
        // performs only self-hosted HTTP validation.
        Require(certificate.ValidationMethod != "Dns01" || action is "install" or "check", "Renew this certificate through the DNS certificate workflow; fresh TXT validation is required.");
        Require(action is "install" or "check" || HostingInput.IsDomain(certificate.CommonName), "Enter a concrete certificate hostname; wildcard ACME issuance needs a DNS challenge provider.");
        // The app must share the certificate's domain. It is the linked app when HostingAppId is
        // set, and otherwise the app whose binding host equals the common name.
        var app = await db.HostingApps.FirstOrDefaultAsync(x => x.DomainRecordId == certificate.DomainRecordId && (certificate.HostingAppId != null ? x.Id == certificate.HostingAppId : x.BindingHost == certificate.CommonName)) ?? throw new InvalidOperationException("Register a website matching this certificate hostname first.");
        var site = await db.ProvisionedWebsites.SingleOrDefaultAsync(x => x.HostingAppId == app.Id);
        Require(site == null || site.Provider == "Windows", "This website is managed by another provider.");
        // Without a tracking row, the name falls back to the lower-cased binding host, the same
        // form Website gives new sites. Apply still requires the row.
        var siteName = site?.SiteName ?? app.BindingHost.ToLowerInvariant();
        // The default renewal id is "pelmefen-cert-" plus the row id, e.g.
        // "pelmefen-cert-42". A stored id is reused, so renew targets the same renewal.
        var renewalId = string.IsNullOrEmpty(certificate.AcmeRenewalId) ? "pelmefen-cert-" + id : certificate.AcmeRenewalId;
        // The machine "My" store is where win-acme is told to place certificates and where
        // CertificateScript installs and reads them.
        var preview = "Windows certificate: " + action + "\nHostname: " + certificate.CommonName + "\nIIS site: " + siteName + "\nStore: Cert:\\LocalMachine\\My\n";
        if (action is "issue" or "renew") {
            // The alternative names are a comma-separated list, and when it is blank the common
            // name is the only name covered.
            var names = string.IsNullOrWhiteSpace(certificate.SubjectAlternativeNames) ? new[] { certificate.CommonName } : certificate.SubjectAlternativeNames.Split(',');
            // At most ten names, none a wildcard, and each must belong to the certificate's domain
            // according to CertificateNames.BelongsTo.
            Require(certificate.DomainRecord != null && names.Length <= 10 && names.All(n => !n.StartsWith("*.") && CertificateNames.BelongsTo(n, certificate.DomainRecord.DomainName)), "HTTP certificate names must be concrete hostnames belonging to the selected domain. Use DNS validation for wildcards.");
            preview += "Certificate coverage: " + string.Join(", ", names) + "\n";
            // A contact address on the certificate row takes precedence over
            // HostingAgent:AcmeEmail. Either way, it must be a valid address without control
            // characters.
            var email = string.IsNullOrWhiteSpace(certificate.AcmeContactEmail) ? Setting("AcmeEmail", "") : certificate.AcmeContactEmail;
            Require(new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(email) && !email.Any(char.IsControl), "Set HostingAgent:AcmeEmail before requesting certificates.");
            preview += "ACME endpoint: https://acme-v02.api.letsencrypt.org/\nContact: " + email + "\n";
            // The preview shows a short form of the command. The arguments actually passed in
            // Apply also include the site id, terms acceptance, the contact address and the ACME
            // endpoint.
            preview += action == "issue" ? $"win-acme --source manual --host {certificate.CommonName} --validation selfhosting --store certificatestore --certificatestore My --installation iis --id {renewalId}\nHTTP-01 requires public DNS and port 80 reachability. win-acme installs the certificate into IIS and maintains its renewal task." : $"win-acme --renew --id {renewalId}\nRenews this panel-created ACME renewal when due; imported certificates require their issuer's renewal workflow.";
        } else preview += "Certificate source: " + certificate.CertificatePath + "\nValidate hostname, validity, and key; install into the machine store and add an SNI HTTPS binding on port 443. Private keys and PFX passwords are not recorded.\n";
        return new ServerPlan { Preview = preview, Apply = async _ => {
            // The IIS site is required only when applying, so the preview can still be shown
            // before the website has been configured.
            Require(site != null, "Configure the matching IIS website before applying certificate operations.");
            string output;
            if (action is "issue" or "renew") {
                // A status call resolves the live IIS site, by stored id when there is one and
                // otherwise by name, and its id becomes win-acme's installation target.
                var status = Json(await runner.RunScriptAsync(IisScript, new { action = "status", siteName, expectedSiteId = site.IisSiteId, isManaged = true }, false));
                var iisSiteId = status.GetProperty("siteId").GetInt64().ToString();
                // Renew needs only the stored renewal id. Issue passes the comma-separated
                // alternative names as the host list, or the common name when there are none, and
                // installs into the resolved site id.
                var args = action == "renew" ? new[] { "--renew", "--id", renewalId, "--baseuri", "https://acme-v02.api.letsencrypt.org/" }
                    : new[] { "--source", "manual", "--host", string.IsNullOrWhiteSpace(certificate.SubjectAlternativeNames) ? certificate.CommonName : certificate.SubjectAlternativeNames, "--validation", "selfhosting", "--store", "certificatestore", "--certificatestore", "My", "--installation", "iis", "--installationsiteid", iisSiteId, "--id", renewalId, "--accepttos", "--emailaddress", string.IsNullOrWhiteSpace(certificate.AcmeContactEmail) ? Setting("AcmeEmail", "") : certificate.AcmeContactEmail, "--baseuri", "https://acme-v02.api.letsencrypt.org/" };
                await runner.RunWinAcmeAsync(args);
                // The renewal id is kept on the row so that a later renew targets the same
                // win-acme renewal. It is saved together with the check results below.
                certificate.AcmeRenewalId = renewalId;
                // After win-acme finishes, the HTTPS binding on port 443 for the binding host is
                // read back to find the certificate it now uses.
                output = await runner.RunScriptAsync(CertificateScript, new { action = "check", siteName, expectedSiteId = site.IisSiteId, hostname = app.BindingHost }, false);
            } else if (action == "install") {
                // A store path is used by thumbprint: its last segment must be 40 to 128 hex
                // characters and is validated against the host before the script binds it.
                if (certificate.CertificatePath.StartsWith(@"Cert:\LocalMachine\My\", StringComparison.OrdinalIgnoreCase)) {
                    var thumbprint = certificate.CertificatePath.Split('\\').Last();
                    Require(Regex.IsMatch(thumbprint, "^[A-Fa-f0-9]{40,128}$"), "Invalid certificate thumbprint.");
                    new WindowsCertificateStore().Validate(thumbprint, app.BindingHost);
                    output = await runner.RunScriptAsync(CertificateScript, new { action = "install", siteName, expectedSiteId = site.IisSiteId, hostname = app.BindingHost, thumbprint }, true);
                } else {
                    // The PEM pair is loaded only to verify that it covers the host, wildcards
                    // included, and is currently valid in UTC. The using statement disposes it
                    // after the check.
                    using var imported = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(certificate.CertificatePath, certificate.PrivateKeyPath);
                    Require(imported.MatchesHostname(app.BindingHost, allowWildcards: true) && imported.NotBefore.ToUniversalTime() <= DateTime.UtcNow && imported.NotAfter.ToUniversalTime() > DateTime.UtcNow, "The imported certificate must cover this hostname and be currently valid.");
                    // 32 random bytes in hex give a 64-character password that protects the PFX
                    // only while it travels to the script. It is never stored.
                    var password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                    output = await runner.RunScriptAsync(CertificateScript, new { action = "install", siteName, expectedSiteId = site.IisSiteId, hostname = app.BindingHost, pfx = Convert.ToBase64String(CertificateMaterial.ExportPfxWithChain(certificate.CertificatePath, certificate.PrivateKeyPath, app.BindingHost, password)), pfxPassword = password }, true);
                }
            } else output = await runner.RunScriptAsync(CertificateScript, new { action = "check", siteName, expectedSiteId = site.IisSiteId, hostname = app.BindingHost }, false);
            // Every branch returns CertificateScript JSON with thumbprint, issuer and UTC validity
            // dates, and those values replace the row's previous ones.
            var result = Json(output);
            certificate.ValidFrom = result.GetProperty("notBefore").GetDateTime(); certificate.ValidTo = result.GetProperty("notAfter").GetDateTime(); certificate.Issuer = result.GetProperty("issuer").GetString() ?? "";
            // For ACME results and for certificates that came from the store, the path is
            // rewritten to the store path of the bound thumbprint and the key path is cleared.
            // PEM-imported rows keep their file paths.
            if (action is "issue" or "renew" || certificate.CertificatePath.StartsWith("Cert:", StringComparison.OrdinalIgnoreCase)) { certificate.CertificatePath = @"Cert:\LocalMachine\My\" + result.GetProperty("thumbprint").GetString(); certificate.PrivateKeyPath = ""; }
            // Status is derived from the dates just read: Active only while now falls inside the
            // validity window, and Expired otherwise, including before it starts.
            certificate.Status = certificate.ValidTo > DateTime.UtcNow && certificate.ValidFrom <= DateTime.UtcNow ? "Active" : "Expired";
            await db.SaveChangesAsync(); return output;
        } };
    }

    /// <summary>
    /// Drives a SmarterMail mailbox for one EmailAccount row. The ProvisionedMailbox row marks
    /// mailboxes created through this panel, and every action except provision and check requires
    /// that row.
    /// </summary>
    async Task<ServerPlan> Mailbox(int id, string action) {
        // Remove is treated as disable, so the mailbox and its messages stay in SmarterMail.
        if (action == "remove") action = "disable";
        Require(action is "provision" or "password" or "sync" or "disable" or "check", "Unsupported SmarterMail operation.");
        var account = await db.EmailAccounts.Include(x => x.DomainRecord).SingleOrDefaultAsync(x => x.Id == id) ?? throw new InvalidOperationException("Mailbox record not found.");
        Require(account.DomainRecord != null && new System.ComponentModel.DataAnnotations.EmailAddressAttribute().IsValid(account.EmailAddress) && account.EmailAddress.EndsWith($"@{account.DomainRecord.DomainName}", StringComparison.OrdinalIgnoreCase), "Use an email address belonging to its selected domain.");
        // The attribute check above has accepted the address, so the first element is the local
        // part and the second is the domain used for the token and API calls.
        var address = account.EmailAddress.Split('@');
        Require(Regex.IsMatch(address[0], "^[a-zA-Z0-9][a-zA-Z0-9._+-]{0,63}$"), "Use a valid local mailbox name.");
        // Accepts 1 to 6 digits followed by MB or GB, case-insensitive, with optional space. "5
        // GB" gives 5 × 1024 = 5120 MiB, and "500 MB" gives 500.
        var quota = Regex.Match(account.MailboxSize, @"^([1-9][0-9]{0,5})\s*(MB|GB)$", RegexOptions.IgnoreCase);
        Require(quota.Success, "Enter a quota such as 500 MB or 5 GB.");
        long quotaMib = long.Parse(quota.Groups[1].Value) * (quota.Groups[2].Value.Equals("GB", StringComparison.OrdinalIgnoreCase) ? 1024 : 1);
        var quotaUnit = config["SmarterMail:QuotaUnit"] ?? "MiB";
        Require(quotaUnit is "MiB" or "Bytes", "Set SmarterMail:QuotaUnit to MiB or Bytes according to the installed API documentation.");
        // In bytes, 5120 MiB becomes 5120 × 1048576 = 5368709120. The arithmetic is done in long
        // because such a value would not fit in an int.
        long apiQuota = quotaUnit == "Bytes" ? quotaMib * 1048576 : quotaMib;
        var existing = await db.ProvisionedMailboxes.SingleOrDefaultAsync(x => x.EmailAccountId == id);
        Require(action is "provision" or "check" || existing != null, "Provision this mailbox through the panel first.");
        Require(action != "provision" || existing == null, "This mailbox is already provisioned. Use password or sync instead.");
        // Only provision and password take a password, and the flag tells the caller to prompt for
        // one before calling Apply.
        var needsPassword = action is "provision" or "password";
        var preview = "SmarterMail REST API: " + action + "\nServer: " + (config["SmarterMail:BaseUrl"] ?? "not configured") + "\nMailbox: " + account.EmailAddress + "\nDisplay name: " + account.DisplayName + "\nQuota: " + account.MailboxSize + " (API maxSize=" + apiQuota + " " + quotaUnit + ")\nAccount state: " + account.Status + "\nForce password change: " + account.ForcePasswordChange + "\nAuthenticate as the configured system administrator and impersonate this domain's administrator. Passwords and access tokens are transmitted over HTTPS and never saved in the panel. Disable retains the mailbox and messages in SmarterMail. Validate API endpoint paths and maxSize units against your installed SmarterMail build.";
        return new ServerPlan { NeedsPassword = needsPassword, Preview = preview, Apply = async password => {
            // The password is checked only when applying, because it is supplied then and never
            // becomes part of the plan.
            if (needsPassword) Require(password != null && password.Length is >= 12 and <= 128 && !password.Any(char.IsControl), "Use a mailbox password of 12-128 characters.");
            // The token is issued for the mailbox's domain and is passed to each mailbox call
            // below.
            var token = await mail.DomainToken(address[1]);
            // Check returns before any database change and leaves the mailbox settings untouched.
            if (action == "check") { await mail.CheckMailbox(token, address[1], account.EmailAddress); return "SmarterMail confirmed this mailbox exists; no settings were changed."; }
            // Provision creates the mailbox and saves the tracking row at once. Control then
            // continues to UpdateMailbox, which applies the display name, quota and enabled state
            // to the new mailbox.
            if (action == "provision") { await mail.CreateMailbox(token, address[1], address[0], password!, account.ForcePasswordChange); existing = new ProvisionedMailbox { EmailAccountId = id, EmailAddress = account.EmailAddress }; db.ProvisionedMailboxes.Add(existing); await db.SaveChangesAsync(); }
            if (action == "password") await mail.SetPassword(token, address[1], account.EmailAddress, password!, account.ForcePasswordChange);
            else await mail.UpdateMailbox(token, address[1], account.EmailAddress, account.DisplayName, apiQuota, action != "disable" && account.Status == "Active");
            // Any action that reaches here sets the tracked state: Disabled for disable or for an
            // account that is not Active, and Provisioned otherwise.
            existing!.State = action == "disable" || account.Status != "Active" ? "Disabled" : "Provisioned";
            if (action == "disable") account.Status = "Disabled";
            await db.SaveChangesAsync();
            return "SmarterMail accepted the " + action + " operation for " + account.EmailAddress + ". Passwords and tokens were not recorded.";
        } };
    }

    /// <summary>
    /// Creates or checks a SmarterMail domain. No tracking row is written, and create prompts for
    /// the initial administrator's password.
    /// </summary>
    async Task<ServerPlan> MailDomain(int id, string action) {
        Require(action is "create" or "check", "Unsupported SmarterMail domain operation.");
        var domain = await db.Domains.FindAsync(id) ?? throw new InvalidOperationException("Domain not found.");
        Require(HostingInput.IsDomain(domain.DomainName), "Enter a valid domain name.");
        var localAdmin = config["SmarterMail:DefaultDomainAdmin"] ?? "admin";
        // The administrator name defaults to "admin" and must be 1 to 64 letters, digits,
        // underscores or hyphens, because it becomes the local part of that administrator's
        // address.
        Require(Regex.IsMatch(localAdmin, "^[a-zA-Z0-9_-]{1,64}$"), "Configure a valid initial SmarterMail domain administrator name.");
        var root = config["SmarterMail:DomainRoot"] ?? @"C:\SmarterMail\Domains";
        // The storage path is the configured root without trailing backslashes, followed by the
        // domain name. With the default root and "example.com" it is
        // C:\SmarterMail\Domains\example.com.
        var path = root.TrimEnd('\\') + '\\' + domain.DomainName;
        return new ServerPlan { NeedsPassword = action == "create", Preview = "SmarterMail domain " + action + "\nDomain: " + domain.DomainName + "\nRemote SmarterMail storage path: " + path + "\nInitial domain administrator: " + localAdmin + "@" + domain.DomainName + "\nA new domain requires an initial administrator password. The panel does not retain that password. DNS/MX, TLS, mail ports, and delivery policies remain separately managed.", Apply = async password => {
            // Domain operations authenticate through mail.Authenticate, not through a token for
            // the domain, which may not exist yet.
            var token = await mail.Authenticate();
            // The password rule matches the mailbox rule: 12 to 128 characters without control
            // characters.
            if (action == "create") { Require(password != null && password.Length is >= 12 and <= 128 && !password.Any(char.IsControl), "Use an initial mail administrator password of 12-128 characters."); await mail.CreateDomain(token, domain.DomainName, path, localAdmin, password); }
            else await mail.CheckDomain(token, domain.DomainName);
            return "SmarterMail accepted the domain " + action + " operation.";
        } };
    }

    /// <summary>
    /// Resolve-IisSite refuses unmanaged requests whose site name is already taken. For managed
    /// ones it finds the owned site by expected id or by tracked name, and refuses a configure or
    /// rename whose target name belongs to a different site. Configure rejects directories
    /// overlapping another site's directory and duplicate bindings such as "*:80:shop.example.com".
    /// It creates the directory, writes the welcome page only into an empty one, sets up the pool
    /// and folder access, and writes web.config only when the file is missing or carries the
    /// marker. Every action ends by printing the site's name, id, pool, state and path as JSON.
    /// </summary>
    const string IisScript = @"function Resolve-IisSite($sites, $request) {
    $target = $sites | Where-Object { $_.Name -eq $request.SiteName } | Select-Object -First 1
    if (-not $request.IsManaged) {
        if ($target) { throw 'An IIS site with the requested hostname already exists outside this panel.' }
        return $null
    }
    if ($request.ExpectedSiteId) { $owned = $sites | Where-Object { [long]$_.Id -eq [long]$request.ExpectedSiteId } | Select-Object -First 1 }
    else {
        $trackedName = if ($request.PreviousSiteName) { $request.PreviousSiteName } else { $request.SiteName }
        $owned = $sites | Where-Object { $_.Name -eq $trackedName } | Select-Object -First 1
    }
    if (-not $owned -and $request.Action -ne 'remove') { throw 'The tracked IIS website was not found. Inspect the server before recreating its hosting.' }
    if ($request.Action -in @('configure','rename') -and $target -and (-not $owned -or $target.Id -ne $owned.Id)) {
        throw 'Another IIS website already uses this hostname as its site name. It will not be overwritten or adopted.'
    }
    return $owned
}
function Assert-ExclusiveIisPath($sites, $ownedSite, $targetPath) {
    $target = [IO.Path]::GetFullPath([Environment]::ExpandEnvironmentVariables($targetPath)).TrimEnd('\')
    foreach ($other in $sites) {
        if ($ownedSite -and $other.Id -eq $ownedSite.Id) { continue }
        if (-not $other.PhysicalPath) { continue }
        $existing = [IO.Path]::GetFullPath([Environment]::ExpandEnvironmentVariables([string]$other.PhysicalPath)).TrimEnd('\')
        if ($target.Equals($existing,[StringComparison]::OrdinalIgnoreCase) -or $target.StartsWith($existing+'\',[StringComparison]::OrdinalIgnoreCase) -or $existing.StartsWith($target+'\',[StringComparison]::OrdinalIgnoreCase)) {
            throw ('The website directory overlaps IIS site '+$other.Name+'. Choose a separate directory before configuring hosting. No website files were changed.')
        }
    }
}
function Start-ManagedIisSite($siteName, $applicationPool) {
    try {
        if ((Get-WebAppPoolState -Name $applicationPool).Value -ne 'Started') { Start-WebAppPool -Name $applicationPool -ErrorAction Stop }
        if ((Get-WebsiteState -Name $siteName).Value -ne 'Started') { Start-Website -Name $siteName -ErrorAction Stop }
        if ((Get-WebAppPoolState -Name $applicationPool).Value -ne 'Started' -or (Get-WebsiteState -Name $siteName).Value -ne 'Started') {
            throw 'IIS did not report both the website and application pool as Started.'
        }
    } catch { throw ('IIS could not start website ' + $siteName + ': ' + $_.Exception.Message + ' Check binding conflicts, IIS services, and the application pool event log, then retry Configure.') }
}
Import-Module WebAdministration
$sites = @(Get-Website)
$site = Resolve-IisSite $sites $p
$name = if ($site) { $site.Name } else { $p.SiteName }
$poolName = if ($p.PoolName) { $p.PoolName } else { $name }
if ($p.Action -eq 'configure') {
    Assert-ExclusiveIisPath $sites $site $p.Path
    $binding = '*:' + $p.HttpPort + ':' + $p.Hostname
    $conflict = $sites | Where-Object { -not $site -or $_.Id -ne $site.Id } | ForEach-Object { $_.Bindings.Collection } | Where-Object { $_.protocol -eq 'http' -and $_.bindingInformation -eq $binding }
    if ($conflict) { throw 'Another IIS site already uses this HTTP binding.' }
    if ($p.Platform -eq 'PHP' -and -not (Test-Path -LiteralPath $p.PhpExecutable)) { throw 'Configure a PHP CGI executable and register FastCGI with IIS first.' }
    if ($p.Platform -in @('Node.js','Python')) {
        $proxy = Get-WebConfigurationProperty -PSPath 'MACHINE/WEBROOT/APPHOST' -Filter 'system.webServer/proxy' -Name enabled
        if (-not $proxy.Value) { throw 'Install ARR and URL Rewrite and enable ARR proxying before configuring this reverse-proxy application.' }
    }
    $pool = Get-Item ('IIS:\AppPools\' + $poolName) -ErrorAction SilentlyContinue
    if ($pool -and -not $p.IsManaged) { throw 'An application pool with this name already exists outside this panel.' }
    New-Item -ItemType Directory -Path $p.Path -Force | Out-Null
    if ($p.WelcomePage -and -not (Get-ChildItem -LiteralPath $p.Path -Force | Select-Object -First 1)) {
        [IO.File]::WriteAllText((Join-Path $p.Path 'index.html'), $p.WelcomePage, (New-Object Text.UTF8Encoding($false)))
    }
    if (-not $pool) { New-WebAppPool -Name $poolName | Out-Null }
    Set-ItemProperty ('IIS:\AppPools\' + $poolName) -Name managedRuntimeVersion -Value ''
    Set-ItemProperty ('IIS:\AppPools\' + $poolName) -Name processModel.identityType -Value 4
    $acl = Get-Acl -LiteralPath $p.Path
    $rule = New-Object System.Security.AccessControl.FileSystemAccessRule(('IIS AppPool\' + $poolName), 'ReadAndExecute', 'ContainerInherit,ObjectInherit', 'None', 'Allow')
    $acl.SetAccessRule($rule)
    Set-Acl -LiteralPath $p.Path -AclObject $acl
    if ($p.WebConfig) {
        $webConfigPath = Join-Path $p.Path 'web.config'
        if (-not (Test-Path -LiteralPath $webConfigPath) -or (Get-Content -LiteralPath $webConfigPath -Raw).StartsWith('<!-- Managed by PelmeFen -->')) {
            [IO.File]::WriteAllText($webConfigPath, $p.WebConfig, (New-Object Text.UTF8Encoding($false)))
        }
    }
    if (-not $site) { New-Website -Name $p.SiteName -Port $p.HttpPort -HostHeader $p.Hostname -PhysicalPath $p.Path -ApplicationPool $poolName | Out-Null; $name = $p.SiteName }
    else {
        Set-ItemProperty ('IIS:\Sites\' + $name) -Name physicalPath -Value $p.Path
        Set-ItemProperty ('IIS:\Sites\' + $name) -Name applicationPool -Value $poolName
        if ($p.PreviousHost -and ($p.PreviousHost -ne $p.Hostname -or $p.PreviousPort -ne $p.HttpPort)) {
            Remove-WebBinding -Name $name -Protocol http -Port $p.PreviousPort -HostHeader $p.PreviousHost -ErrorAction SilentlyContinue
        }
        if (-not (Get-WebBinding -Name $name -Protocol http -Port $p.HttpPort -HostHeader $p.Hostname)) {
            New-WebBinding -Name $name -Protocol http -Port $p.HttpPort -HostHeader $p.Hostname
        }
        if ($name -ne $p.SiteName) { Set-ItemProperty ('IIS:\Sites\' + $name) -Name name -Value $p.SiteName; $name = $p.SiteName }
    }
    Set-WebConfigurationProperty -PSPath 'MACHINE/WEBROOT/APPHOST' -Location $name -Filter 'system.webServer/security/authentication/anonymousAuthentication' -Name userName -Value ''
    Set-ItemProperty ('IIS:\Sites\' + $name) -Name serverAutoStart -Value $true
    Start-ManagedIisSite $name $poolName
} else {
    if ($p.Action -eq 'remove') {
        if (-not $p.IsManaged) { throw 'Only a managed IIS website can be removed.' }
        if ($site) { Remove-Website -Name $name }
        if (Test-Path ('IIS:\AppPools\' + $poolName)) { Remove-WebAppPool -Name $poolName }
        @{removed=$true;contentRetained=$true} | ConvertTo-Json -Compress
        exit 0
    }
    if (-not $site -or -not $p.IsManaged) { throw 'Configure this managed IIS website first.' }
    switch ($p.Action) {
        'rename' { if ($name -ne $p.SiteName) { Set-ItemProperty ('IIS:\Sites\' + $name) -Name name -Value $p.SiteName; $name = $p.SiteName } }
        'start' { Start-ManagedIisSite $name $poolName }
        'stop' { if ((Get-WebsiteState -Name $name).Value -eq 'Started') { Stop-Website -Name $name } }
        'disable' { if ((Get-WebsiteState -Name $name).Value -eq 'Started') { Stop-Website -Name $name } }
        'restart' { Restart-WebAppPool -Name $poolName; if ((Get-WebsiteState -Name $name).Value -ne 'Started') { Start-Website -Name $name } }
        'status' { }
        default { throw 'Unsupported IIS operation.' }
    }
}
$s = Get-Website -Name $name
@{siteName=$s.Name;siteId=$s.Id;poolName=$poolName;state=[string]$s.State;path=[string]$s.PhysicalPath} | ConvertTo-Json -Compress";

    /// <summary>
    /// When a site id is known, the site is found by id and its current name replaces SiteName, so
    /// renamed sites are still bound correctly. Install either uses a store thumbprint or imports
    /// the PFX, adds non-self-signed chain members to the CA store and the keyed certificate to My,
    /// then ensures an SNI HTTPS binding on port 443. Check reads that binding's certificate hash,
    /// turning a byte array into hex. Both print thumbprint, subject, issuer and UTC dates as JSON.
    /// </summary>
    const string CertificateScript = @"Import-Module WebAdministration
if ($p.ExpectedSiteId) {
    $ownedSite = Get-Website | Where-Object { [long]$_.Id -eq [long]$p.ExpectedSiteId } | Select-Object -First 1
    if (-not $ownedSite) { throw 'The tracked IIS website was not found. Certificate bindings were not changed.' }
    $p.SiteName = $ownedSite.Name
}
if ($p.Action -eq 'install') {
    if ($p.Thumbprint) { $certificate = Get-Item ('Cert:\LocalMachine\My\' + $p.Thumbprint) -ErrorAction Stop }
    else {
    $bytes = [Convert]::FromBase64String($p.Pfx)
    $bundle = New-Object System.Security.Cryptography.X509Certificates.X509Certificate2Collection
    $bundle.Import($bytes, $p.PfxPassword, [Security.Cryptography.X509Certificates.X509KeyStorageFlags]::MachineKeySet -bor [Security.Cryptography.X509Certificates.X509KeyStorageFlags]::PersistKeySet)
    $certificate = $bundle | Where-Object { $_.HasPrivateKey } | Select-Object -First 1
    if (-not $certificate) { throw 'No certificate with a private key was supplied.' }
    $intermediates = New-Object Security.Cryptography.X509Certificates.X509Store('CA','LocalMachine')
    try {
        $intermediates.Open([Security.Cryptography.X509Certificates.OpenFlags]::ReadWrite)
        foreach ($entry in $bundle) { if ($entry.Thumbprint -ne $certificate.Thumbprint -and $entry.Subject -ne $entry.Issuer) { $intermediates.Add($entry) } }
    } finally { $intermediates.Close() }
    $store = New-Object Security.Cryptography.X509Certificates.X509Store('My','LocalMachine')
    try { $store.Open([Security.Cryptography.X509Certificates.OpenFlags]::ReadWrite); $store.Add($certificate) } finally { $store.Close() }
    }
    if (-not (Get-WebBinding -Name $p.SiteName -Protocol https -Port 443 -HostHeader $p.Hostname)) { New-WebBinding -Name $p.SiteName -Protocol https -Port 443 -HostHeader $p.Hostname -SslFlags 1 }
    (Get-WebBinding -Name $p.SiteName -Protocol https -Port 443 -HostHeader $p.Hostname).AddSslCertificate($certificate.Thumbprint, 'My')
} else {
    $binding = Get-WebBinding -Name $p.SiteName -Protocol https -Port 443 -HostHeader $p.Hostname | Select-Object -First 1
    if (-not $binding) { throw 'No HTTPS binding exists for this site and hostname.' }
    $thumbprint = $binding.certificateHash
    if ($thumbprint -is [byte[]]) { $thumbprint = [BitConverter]::ToString($thumbprint).Replace('-','') }
    $certificate = Get-Item ('Cert:\LocalMachine\My\' + $thumbprint) -ErrorAction Stop
}
@{thumbprint=$certificate.Thumbprint;subject=$certificate.Subject;issuer=$certificate.Issuer;notBefore=$certificate.NotBefore.ToUniversalTime().ToString('o');notAfter=$certificate.NotAfter.ToUniversalTime().ToString('o')} | ConvertTo-Json -Compress";
}
