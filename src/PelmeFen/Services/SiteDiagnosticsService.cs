/*
 * Builds a read-only health report for one hosted website and collects every check as a finding in
 * a SiteDiagnosticReport. RunAsync loads the site record, validates its hostname against its
 * domain, checks that its saved directory is exclusive, and stops there unless live checks are
 * enabled. In live mode it asks public DNS, inspects the managed IIS site when the Windows
 * provider is configured, probes HTTP and HTTPS together, then derives HTTPS-enforcement, HSTS,
 * mixed-content and SQLite data-folder findings from those results. Repairs are never performed
 * here; findings only carry links built by RepairUrl or edit pages.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Services;

/// <summary>
/// Performs only non-mutating public and management-plane checks for a scoped website.
/// </summary>
public class SiteDiagnosticsService(AppDbContext db, IConfiguration config, SiteInspectionService inspection, ISiteNetworkDiagnostics network, IWindowsCommandRunner windows)
{
    /// <summary>
    /// With the Windows provider this defers entirely to the command runner; otherwise live checks
    /// need a Linux host, Mode exactly "Live" and EnableCommandExecution true. The string
    /// comparisons are exact, and a missing boolean key reads as false.
    /// </summary>
    public bool LiveEnabled => config["HostingAgent:Provider"] == nameof(AgentProvider.Windows)
        ? windows.Enabled
        : OperatingSystem.IsLinux() && config["HostingAgent:Mode"] == nameof(AgentMode.Live) && config.GetValue<bool>("HostingAgent:EnableCommandExecution");

    /// <summary>
    /// Builds the link to the repair preparation page. The action values passed in this method are
    /// "runtime", "https", "mixed-content" and "data-permissions"; id and action are inserted as
    /// given, without URL encoding.
    /// </summary>
    public static string RepairUrl(int id, string action) => $"/HostingOperations/Prepare?module=SiteRepairs&resourceId={id}&operation={action}";

    /// <summary>
    /// Findings are appended in a fixed order, and later stages reuse earlier state: dns gates the
    /// probes, iis gates several repair links, and the probe results gate the HTTPS follow-up
    /// checks. Two early returns cut the report short, after an invalid identity and when live
    /// checks are off.
    /// </summary>
    public async Task<SiteDiagnosticReport> RunAsync(int appId, CancellationToken cancellationToken = default)
    {
        // An unknown id throws instead of returning an empty report, so callers must handle
        // InvalidOperationException. The query is untracked because nothing here is saved back.
        var app = await db.HostingApps.AsNoTracking().Include(x => x.DomainRecord)
            .SingleOrDefaultAsync(x => x.Id == appId) ?? throw new InvalidOperationException("Website not found.");
        // LiveEnabled is read once here for the report, and again below to decide whether to
        // continue.
        var report = new SiteDiagnosticReport { AppId = app.Id, Hostname = app.BindingHost, Live = LiveEnabled };
        string ConfigureUrl() => $"/HostingOperations/Prepare?module=Websites&resourceId={app.Id}&operation=configure";

        // The hostname must be a domain containing a dot, not an IP literal, and equal to or a
        // subdomain of its domain record. Example: domain "example.com" accepts
        // "shop.example.com", but rejects "badexample.com" because the suffix tested is
        // ".example.com".
        var validIdentity = HostingInput.IsDomain(app.BindingHost) && app.BindingHost.Contains('.') &&
            !IPAddress.TryParse(app.BindingHost, out _) && app.DomainRecord is not null &&
            (app.BindingHost.Equals(app.DomainRecord.DomainName, StringComparison.OrdinalIgnoreCase) ||
             app.BindingHost.EndsWith("." + app.DomainRecord.DomainName, StringComparison.OrdinalIgnoreCase));
        report.Findings.Add(new("hosting", "Hosting record", validIdentity ? "Pass" : "Fail",
            validIdentity ? $"{app.BindingHost} is registered with HTTP port {app.HttpPort}."
                : "The website hostname is invalid or does not belong to its selected domain.",
            "Review the hostname, public HTTP port and deployed application settings.", $"/HostingApps/Edit/{app.Id}", "Edit hosting"));
        // A failed identity ends the report here, so no other check runs against a hostname that
        // may not belong to this site.
        if (!validIdentity) return report;

        // Review the tracked location before any optional check's early return, so
        // a live or management-plane fault cannot hide a potentially destructive
        // directory collision.
        if (!string.IsNullOrWhiteSpace(app.PhysicalPath))
        {
            try
            {
                // A collision is reported by EnsureExclusiveAsync throwing
                // InvalidOperationException; any other exception type escapes RunAsync. The
                // location label depends on the provider: "IIS" for Windows, the other server
                // label otherwise.
                await new HostingPaths(db, config).EnsureExclusiveAsync(app, new HostingLocation(
                    config["HostingAgent:Provider"] == nameof(AgentProvider.Windows) ? "IIS" : "Nginx",
                    app.HostingRootFolder, app.PhysicalPath, "Saved hosting settings"));
                report.Findings.Add(new("directory-isolation", "Website directory isolation", "Pass",
                    "The saved directory does not overlap another registered or managed site's directory."));
            }
            catch (InvalidOperationException ex)
            {
                // The exception message becomes the finding detail, so it names the conflict
                // directly.
                report.Findings.Add(new("directory-isolation", "Website directory isolation", "Fail", ex.Message,
                    "Use a unique {host} folder. Updating a directory must not copy or overwrite another site's application files; review and apply the IIS configuration after correcting the saved path.", $"/HostingApps/Edit/{app.Id}", "Review website directory"));
            }
        }

        // In simulation mode the report holds only the identity, directory and mode findings.
        if (!LiveEnabled)
        {
            report.Findings.Add(new("mode", "Live checks", "Not checked", "Simulation mode: no DNS requests, website connections, IIS inspection or server changes were made.",
                "Enable the matching server provider, Live mode and command execution to perform real diagnostics.", "/ServerSetup", "Server setup"));
            return report;
        }
        report.Findings.Add(new("mode", "Execution mode", "Pass", "Live read-only checks are enabled. Repairs always require a separate approved operation."));

        // Ask a public authority, not the local resolver, whether clients can reach
        // this hostname. A missing hosts/Windows DNS entry creates false confidence.
        var dns = await network.ResolveAsync(app.BindingHost, cancellationToken);
        // Resolved with zero addresses still falls into the failure branch below.
        if (dns.Status == SiteDnsStatus.Resolved && dns.Addresses.Count > 0)
        {
            report.Findings.Add(new("dns", "Public DNS", "Pass", $"Addresses: {string.Join(", ", dns.Addresses)}. Authoritative nameservers: {(dns.NameServers.Count == 0 ? "not returned" : string.Join(", ", dns.NameServers))}"));
            // Those resolved addresses may be a CDN/proxy. Compare only with this
            // site's real public IP, never with unrelated local adapter addresses.
            var expected = new List<string>();
            // The saved real IP is used only when it parses and is public. Otherwise every public
            // unicast address on the local adapters becomes a candidate, which can add duplicates.
            if (IPAddress.TryParse(app.RealIpAddress, out var saved) && PublicSiteNetworkDiagnostics.IsPublicAddress(saved))
                expected.Add(saved.ToString());
            else foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                        if (PublicSiteNetworkDiagnostics.IsPublicAddress(ip.Address)) expected.Add(ip.Address.ToString());
            if (expected.Count > 0)
                report.Findings.Add(new("dns-target", "DNS target", dns.Addresses.All(expected.Contains) ? "Pass" : "Warning",
                    $"Expected hosting address(es): {string.Join(", ", expected.Distinct())}.", "If DNS uses a CDN or proxy, verify its origin. Otherwise update the A/AAAA record at the authoritative DNS provider."));
        }
        else
        {
            // NXDOMAIN and SERVFAIL get fixed explanations. Any other status uses the resolver's
            // error text, or a generic message when that text is empty.
            var dnsDetail = dns.Status == SiteDnsStatus.Nxdomain ? "NXDOMAIN: public DNS says this hostname does not exist."
                : dns.Status == SiteDnsStatus.ServFail ? "SERVFAIL: nameservers may be refusing the zone, unreachable or incorrectly delegated."
                : string.IsNullOrEmpty(dns.Error) ? "Public DNS returned no address." : dns.Error;
            report.Findings.Add(new("dns", "Public DNS", "Fail", dnsDetail,
                "Create or correct the DNS zone and A/AAAA records at the authoritative provider. Local Windows DNS records do not update external nameservers.",
                $"/SubDomains?domainId={app.DomainRecordId}", "Review DNS records"));
        }

        // An HTTP response can't be proven to be the deployed site if another SNI-less
        // binding handles the hostname. Compare managed IIS state before checking HTTP.
        WindowsSiteInspection? iis = null;
        if (config["HostingAgent:Provider"] == nameof(AgentProvider.Windows))
        {
            try
            {
                // The default path applies only when the key is absent.
                var acmeExecutable = config["HostingAgent:WinAcmeExecutable"] ?? @"C:\Program Files\win-acme\wacs.exe";
                // A relative path yields Warning even if the file exists, because the path must be
                // fully qualified.
                var acmeReady = Path.IsPathFullyQualified(acmeExecutable) && File.Exists(acmeExecutable);
                report.Findings.Add(new("acme-client", "Let's Encrypt client", acmeReady ? "Pass" : "Warning",
                    acmeReady ? "win-acme executable found at " + acmeExecutable : "win-acme was not found at " + acmeExecutable,
                    "Install the official win-acme client and set HostingAgent:WinAcmeExecutable to its absolute wacs.exe path. Existing certificates can still serve HTTPS without issuing a new certificate.", "/ServerSetup", "Review server setup"));

                // If inspection throws, iis stays null, and every later check that needs IIS state
                // drops its repair link. Findings added earlier in this try block remain in the
                // report.
                iis = await inspection.InspectAsync(app);
                report.Findings.Add(new("identity", "Managed IIS identity", "Pass", $"IIS site ID {iis.SiteId}; content directory {iis.Path}."));
                report.Findings.Add(new("name", "IIS site name", iis.SiteName.Equals(app.BindingHost, StringComparison.OrdinalIgnoreCase) ? "Pass" : "Warning",
                    $"Current site name: {iis.SiteName}", "Configure renames this tracked site to its hostname without creating a duplicate.", ConfigureUrl(), "Review configuration"));
                // Both states must equal "Started" exactly; any other value, including a different
                // casing, fails.
                report.Findings.Add(new("state", "Website and application pool",
                    iis.State == "Started" && iis.PoolState == "Started" ? "Pass" : "Fail",
                    $"Website: {iis.State}; pool {iis.PoolName}: {iis.PoolState}.", "Configure and start the managed website. Review any reported IIS startup failure.", ConfigureUrl(), "Review configure & start"));
                // When the saved port is not 80, the link goes to the edit page so the port is
                // fixed first. Otherwise it goes to the configure operation.
                report.Findings.Add(new("http-binding", "HTTP hostname binding", iis.HttpBinding ? "Pass" : "Fail",
                    iis.HttpBinding ? $"This site explicitly handles {app.BindingHost} on HTTP port 80." : "This site has no hostname-specific HTTP binding on port 80.",
                    "Set the public HTTP port to 80, then configure hosting. Port 443 is used for HTTPS.", app.HttpPort != 80 ? $"/HostingApps/Edit/{app.Id}" : ConfigureUrl(), app.HttpPort == 80 ? "Review configuration" : "Edit HTTP port"));
                // Pass requires both a hostname-specific HTTPS binding and SNI.
                report.Findings.Add(new("https-binding", "HTTPS routing and SNI", iis.HttpsBinding && iis.Sni ? "Pass" : "Fail",
                    iis.HttpsBinding ? iis.Sni ? "Hostname-specific HTTPS binding with SNI is configured." : "The HTTPS binding does not use SNI."
                        : "No HTTPS binding exists for this hostname. Requests may reach another default site, including Plesk.",
                    "Issue or install a certificate on this website. Do not remove another site's default binding.", $"/Ssl/Install?appId={app.Id}", "Install certificate"));

                // A redirect to 8443 is harmless evidence that Plesk owns the address;
                // it is not this hostname's certificate, chain or private key.
                var valid = false; var certDetail = "No certificate is bound to this hostname.";
                // Bad base64 throws FormatException and unreadable DER throws
                // CryptographicException; both are caught below as an inspection failure, while
                // iis keeps its value.
                if (!string.IsNullOrEmpty(iis.CertificateDer))
                {
                    using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(iis.CertificateDer));
                    // Valid means the name matches, wildcards allowed, the private key is present,
                    // and the current UTC time lies in [NotBefore, NotAfter). A certificate that
                    // expired yesterday therefore fails, although its subject and expiry still
                    // appear in the detail.
                    valid = cert.MatchesHostname(app.BindingHost, allowWildcards: true) &&
                        iis.CertificateHasPrivateKey && cert.NotBefore.ToUniversalTime() <= DateTime.UtcNow && cert.NotAfter.ToUniversalTime() > DateTime.UtcNow;
                    certDetail = $"{cert.Subject}; expires {cert.NotAfter.ToUniversalTime():yyyy-MM-dd}. Hostname, dates and private-key availability checked.";
                }
                report.Findings.Add(new("certificate", "Bound TLS certificate", valid ? "Pass" : "Fail", certDetail,
                    "Use Let's Encrypt or import a currently valid certificate and matching private key.", $"/Ssl/LetsEncrypt?appId={app.Id}", "Review free certificate"));

                // Entry-point checks run only when Platform is exactly "ASP.NET Core".
                if (app.Platform == "ASP.NET Core")
                {
                    // Example: the configured "Shop.Web.dll" exists but the application name is
                    // "Shop", so wrongDll is true and the result is Warning.
                    var wrongDll = iis.AssemblyExists && !app.ApplicationName.Equals(Path.GetFileNameWithoutExtension(iis.Assembly), StringComparison.OrdinalIgnoreCase);
                    // A named but missing DLL counts as repairable only when exactly one published
                    // entry point exists, so the replacement is unambiguous.
                    var missingDll = !iis.AssemblyExists && !string.IsNullOrEmpty(iis.Assembly) && iis.EntryPoints.Count == 1;
                    // wrongDll needs the file to exist and missingDll needs it absent, so they
                    // never hold together. The runtime repair link appears only in the missingDll
                    // case.
                    report.Findings.Add(new("runtime", "ASP.NET Core entry point", wrongDll ? "Warning" : iis.AssemblyExists ? "Pass" : "Fail",
                        !string.IsNullOrEmpty(iis.Assembly)
                            ? $"Configured DLL: {iis.Assembly}. {(iis.AssemblyExists ? "The file exists." : "The file is missing.")} Published entry points: {string.Join(", ", iis.EntryPoints)}{(wrongDll ? ". The panel application name differs from this DLL." : "")}"
                            : "A simple dotnet DLL entry point could not be determined from web.config.",
                        wrongDll ? $"Update the panel application name to {Path.GetFileNameWithoutExtension(iis.Assembly)} before reconfiguring hosting, so future configuration keeps the deployed entry point."
                        : missingDll ? "A single published application was found. Review replacing the missing DLL reference; web.config is backed up and the site's pool is recycled."
                        : "Publish your application and its web.config. With multiple candidates or custom startup arguments, choose the entry point manually.",
                        wrongDll || !missingDll ? $"/HostingApps/Edit/{app.Id}" : RepairUrl(app.Id, "runtime"), missingDll ? "Review DLL repair" : "Edit runtime settings"));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or FormatException)
            {
                // Only the listed exception types become a finding. InvalidOperationException
                // shows its own message, the others a generic access hint, and any other type
                // propagates.
                report.Findings.Add(new("inspection", "IIS inspection", "Fail", ex is InvalidOperationException ? ex.Message :
                    "IIS or website metadata could not be read. Check management tools, process privileges and file access.", "Reconcile the managed IIS identity before requesting repairs.", ConfigureUrl(), "Review configuration"));
            }
        }
        else report.Findings.Add(new("iis", "Windows-specific checks", "Not checked", "IIS identity, DLL and App_Data permission inspection require the Windows provider. Public DNS and website checks still run."));

        // Both probes run concurrently and only after a successful resolution. Index 0 is HTTP and
        // index 1 is HTTPS; the loop labels and the results[0] and results[1] reads below depend
        // on that order.
        var results = dns.Status == SiteDnsStatus.Resolved && dns.Addresses.Count > 0
            ? await Task.WhenAll(network.ProbeAsync(app.BindingHost, false, dns.Addresses, cancellationToken), network.ProbeAsync(app.BindingHost, true, dns.Addresses, cancellationToken))
            : null;
        // A pre-existing 8443 login redirect proves Plesk, not the deployed site.
        static bool PanelLogin(SiteWebResult result) => result.Redirect.Contains("login_up.php", StringComparison.OrdinalIgnoreCase) ||
            result.Redirect.Contains(":8443", StringComparison.OrdinalIgnoreCase);
        // PanelLogin flags a redirect to a login_up.php page or to port 8443 as a panel login
        // page.
        if (results is null)
            report.Findings.Add(new("website", "Public website response", "Not checked", "Fix public DNS before testing HTTP or HTTPS."));
        else for (var i = 0; i < results.Length; i++)
        {
            var result = results[i];
            var rawOk = result.Status is >= 200 and < 400; var panel = PanelLogin(result);
            report.Findings.Add(new(i == 0 ? "http" : "https", i == 0 ? "Public HTTP response" : "Public HTTPS response",
                panel ? "Fail" : rawOk ? "Pass" : "Fail",
                result.Status.HasValue ? $"HTTP {result.Status}{(string.IsNullOrEmpty(result.Redirect) ? "" : $"; redirects to {result.Redirect}")}" : result.Error,
                panel ? "The response redirects to a hosting panel. Review the hostname-specific site bindings."
                : rawOk ? "A reachable HTTP response does not guarantee every application feature is healthy."
                : "Check IIS bindings, the deployed runtime, application logs and required write access. HTTPS checks keep certificate validation enabled."));
        }
        if (results is not null)
        {
            var http = results[0]; var https = results[1];
            // Enforcement, HSTS, mixed-content and browser findings appear only when HTTPS
            // answered with 2xx or 3xx.
            if (https.Status is >= 200 and < 400)
            {
                var httpRedirected = http.Status is >= 300 and < 400 && http.Redirect.StartsWith($"https://{app.BindingHost}/", StringComparison.OrdinalIgnoreCase);
                // Site-specific redirects and HSTS are deterministic only for Native
                // IIS. Every HTTP hostname must be one explicitly tracked binding,
                // because '*' would also change other SNI-less IIS sites.
                var canEnforce = iis?.NativeHstsSupported == true && iis.HttpHostnames.All(IsThisSite) &&
                    iis.HttpsBinding && iis.Sni && !string.IsNullOrEmpty(iis.CertificateDer);
                // canEnforce needs an inspected site with native HSTS support, HTTPS binding, SNI
                // and a bound certificate, and every HTTP hostname must be this site's; an empty
                // hostname list passes All. It decides only whether repair links are offered.
                report.Findings.Add(new("https-enforcement", "Force HTTPS", httpRedirected ? "Pass" : "Warning",
                    httpRedirected ? "HTTP requests redirect to this hostname over HTTPS." : "HTTP is not confirmed to redirect to HTTPS. A valid certificate does not force browsers to use it.",
                    "Review enabling a site-specific redirect and HSTS after confirming HTTPS works.", canEnforce ? RepairUrl(app.Id, "https") : null, canEnforce ? "Review HTTPS enforcement" : null));

                // Captures the digits of a max-age directive at the start of the header or after a
                // semicolon, allowing whitespace around "=".
                const string MaxAgePattern = "(?:^|;)\\s*max-age\\s*=\\s*(\\d+)";
                var maxAge = Regex.Match(https.Hsts, MaxAgePattern, RegexOptions.IgnoreCase);
                // "max-age=31536000; includeSubDomains" passes. "max-age=0", a missing directive,
                // or digits too large for long give Warning.
                var hstsOk = maxAge.Success && long.TryParse(maxAge.Groups[1].Value, out var age) && age > 0;
                report.Findings.Add(new("hsts", "Strict Transport Security", hstsOk ? "Pass" : "Warning",
                    !hstsOk ? "The HTTPS response has no active positive-max-age Strict-Transport-Security policy." : "HSTS: " + https.Hsts,
                    "HSTS tells browsers to return over HTTPS. This is separate from certificate trust and does not by itself fix an invalid certificate.",
                    canEnforce && !hstsOk ? RepairUrl(app.Id, "https") : null, canEnforce && !hstsOk ? "Review HTTPS and HSTS" : null));

                // An upgrade-insecure-requests directive in the CSP softens insecure references
                // from Fail to Warning.
                var safeMixed = https.ContentSecurityPolicy.Contains("upgrade-insecure-requests", StringComparison.OrdinalIgnoreCase);
                // A non-HTML response is Not checked and zero references pass. The repair link
                // also needs a completed IIS inspection.
                report.Findings.Add(new("mixed-content", "Insecure resource references",
                    !https.HtmlScanned ? "Not checked" : https.InsecureReferences == 0 ? "Pass" : safeMixed ? "Warning" : "Fail",
                    !https.HtmlScanned ? "The response was not HTML; resource references were not scanned." :
                    $"Found {https.InsecureReferences} potential HTTP/ws references in the first 256 KB of the public HTTPS HTML response.",
                    "This public unauthenticated scan cannot inspect resources loaded after login or by JavaScript. Use Chrome DevTools > Security and Network on the affected page. An upgrade policy may help, but endpoints must support HTTPS/wss.",
                    https.InsecureReferences > 0 && !safeMixed && iis is not null ? RepairUrl(app.Id, "mixed-content") : null,
                    https.InsecureReferences > 0 && !safeMixed && iis is not null ? "Review resource upgrade policy" : null));
                // Always Not checked, since browser state cannot be seen from the server. Its link
                // is offered whenever no upgrade policy exists and IIS was inspected, even with
                // zero insecure references.
                report.Findings.Add(new("browser-security", "Browser security state", "Not checked",
                    "Server-side HTTPS checks passed. A browser's certificate exception, stale connection, device clock/trust store or authenticated-page resources may still cause Not secure.",
                    $"Open a new private window at https://{app.BindingHost}/. Check the client date/time and Chrome DevTools Security for the exact reason. Do not bypass certificate warnings or install an unknown root. Missing organization fields in a domain-validation certificate are normal.",
                    !safeMixed && iis is not null ? RepairUrl(app.Id, "mixed-content") : null,
                    !safeMixed && iis is not null ? "Review optional resource upgrade policy" : null));
            }
        }
        // The data-folder check runs only after a completed IIS inspection that found App_Data
        // database files.
        if (iis is not null && iis.DataFiles.Count > 0)
        {
            // Both a 5xx probe and the startup error code "SqliteReadonly" are needed. With no
            // probe results, "== true" turns the null into false.
            var readonlyFailure = results?.Any(p => p.Status >= 500) == true && iis.StartupError == "SqliteReadonly";
            // The permission repair is offered only when a database is configured and the Modify
            // grant is absent, so an existing grant never gets a duplicate.
            var actionable = readonlyFailure && iis.DataDatabaseConfigured && !iis.DataModifyGranted;
            // Fail for an established readonly failure, Pass when the grant exists, otherwise
            // Warning.
            report.Findings.Add(new("database", "SQLite data directory", readonlyFailure ? "Fail" : iis.DataModifyGranted ? "Pass" : "Warning",
                $"App_Data databases: {string.Join(", ", iis.DataFiles)}. Explicit pool Modify grant: {(iis.DataModifyGranted ? "present" : "not found")}{(readonlyFailure ? ". Recent startup event reports a readonly database." : ". No current readonly startup failure was established.")}",
                actionable ? "Review granting this site's pool Modify only inside App_Data so SQLite can write its database and journal files. The existing ACL is backed up."
                    : "Inspect the effective connection string and permissions if the app fails. Group permissions, explicit denies or environment overrides may affect effective access; no test files are created.",
                actionable ? RepairUrl(app.Id, "data-permissions") : null, actionable ? "Review data-folder permissions" : null));
        }
        return report;

        // Case-insensitive match against the site hostname, used by canEnforce to reject bindings
        // shared with other hostnames.
        bool IsThisSite(string host) => host.Equals(app.BindingHost, StringComparison.OrdinalIgnoreCase);
    }
}
