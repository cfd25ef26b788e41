/*
 * Builds a reviewable plan for one of four IIS website repairs and returns it as a ServerPlan: a
 * text preview plus an Apply delegate that performs the change later. BuildAsync requires live
 * Windows execution, a recent diagnostic report that recommends the exact repair, and a live
 * inspection of the site from SiteInspectionService, then checks the preconditions of the chosen
 * action. The inspection snapshot `state` is captured by the Apply closure, which inspects the
 * site again and refuses to run if any compared value has changed since review. Apply then runs
 * one PowerShell script that repeats the key checks, backs up the original configuration or ACL,
 * makes the change and recycles the site's pool. For runtime repairs, the panel's stored
 * application name is updated afterwards.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Services;

public class SiteRemediationService(AppDbContext db, IConfiguration config, IWindowsCommandRunner runner, SiteInspectionService inspection, IHostEnvironment environment)
{
    /// <summary>
    /// Every failed check throws InvalidOperationException with a user-facing message, so a
    /// returned plan means all preconditions held at build time.
    /// </summary>
    public async Task<ServerPlan> BuildAsync(int appId, string action)
    {
        if (config["HostingAgent:Provider"] != "Windows" || !runner.Enabled) throw new InvalidOperationException("Run live Windows diagnostics before reviewing a site repair. Simulation cannot inspect or repair IIS files or permissions.");
        // "https" and "mixed-content" share the default branch of the switch below, because both
        // need the same hostname and certificate checks.
        if (action is not ("runtime" or "data-permissions" or "https" or "mixed-content")) throw new InvalidOperationException("Unsupported site repair.");
        // The entity is loaded with tracking, unlike the report query. Apply later sets
        // ApplicationName on it and saves through the same context.
        var app = await db.HostingApps.SingleOrDefaultAsync(a => a.Id == appId) ?? throw new InvalidOperationException("Website not found.");
        // This snapshot is what the preview describes and what Apply compares against, so it fixes
        // the reviewed state.
        var state = await inspection.InspectAsync(app);
        // Only the newest completed "check" operation for this site within the last 30 minutes
        // counts, with the highest Id winning. A check that completed 31 minutes ago is rejected.
        var report = await db.HostingOperations.AsNoTracking().Where(o => o.Module == "SiteDiagnostics" && o.ResourceId == appId && o.Action == "check" && o.CompletedOn > DateTime.UtcNow.AddMinutes(-30)).OrderByDescending(o => o.Id).FirstOrDefaultAsync() ?? throw new InvalidOperationException("Run diagnostics for this website first. Repair recommendations expire after 30 minutes.");
        SiteDiagnosticReport? recommendation;
        // Deserializing the JSON literal null yields null rather than throwing; the
        // null-conditional check on the next condition rejects that case.
        try { recommendation = JsonSerializer.Deserialize<SiteDiagnosticReport>(report.Output); }
        catch (JsonException) { throw new InvalidOperationException("Run diagnostics again to generate a valid repair recommendation."); }
        // The report must come from a live run, belong to this app, name its current binding host
        // (compared case-sensitively), and contain a finding whose ActionUrl equals the repair URL
        // for this exact action.
        if (recommendation?.Live != true || recommendation.AppId != appId || recommendation.Hostname != app.BindingHost || !recommendation.Findings.Any(f => f.ActionUrl == SiteDiagnosticsService.RepairUrl(appId, action))) throw new InvalidOperationException("The latest diagnostic report does not recommend this repair. Run diagnostics and review the findings.");
        // All four actions require the web.config hash, including the ACL-only data-permissions
        // repair, because the script checks that hash before any action runs.
        if (string.IsNullOrEmpty(state.WebConfigHash)) throw new InvalidOperationException("A readable web.config is required before applying this repair.");
        string card;
        // The assembly stays empty unless the action is runtime, but it is always passed to the
        // script.
        string assembly = "";
        switch (action)
        {
            case "runtime":
                // The site must be ASP.NET Core, name a DLL that no longer exists, and publish
                // exactly one entry point. Zero or two or more candidates are rejected as
                // ambiguous.
                if (app.Platform != "ASP.NET Core" || state.AssemblyExists || string.IsNullOrEmpty(state.Assembly) || state.EntryPoints.Count != 1) throw new InvalidOperationException("A runtime repair requires one published application and a missing configured DLL. Review custom or ambiguous deployments manually.");
                assembly = state.EntryPoints.Single();
                // The name must be a plain file name with no path separators, starting with a
                // letter, digit or underscore and ending in ".dll". "My App.dll" passes, but
                // "..\x.dll" and "sub\x.dll" fail. The script repeats this pattern before using
                // the value.
                if (!Regex.IsMatch(assembly, @"^[a-zA-Z0-9_][a-zA-Z0-9_. -]*\.dll$")) throw new InvalidOperationException("Invalid published entry point.");
                card = $"Replace missing {state.Assembly} with {assembly} in web.config. Update the panel's application name to {Path.GetFileNameWithoutExtension(assembly)} so future configuration uses that assembly.";
                break;
            case "data-permissions":
                // All four conditions must hold: no explicit Modify grant yet, a declared
                // database, at least one data file, and the last startup error recorded as
                // "SqliteReadonly".
                if (state.DataModifyGranted || !state.DataDatabaseConfigured || state.DataFiles.Count == 0 || state.StartupError != "SqliteReadonly") throw new InvalidOperationException("Data permission repair requires a declared App_Data SQLite database, a recent readonly startup error and a missing explicit pool Modify grant.");
                card = $"Grant IIS AppPool\\{state.PoolName} Modify permission to {state.Path}\\App_Data and its child files/directories only. This allows database and journal writes. Do not broaden website-root or machine-wide permissions.";
                break;
            default:
                // Any HTTP hostname other than the binding host blocks the repair, compared
                // case-insensitively. This is because both changes apply to the whole IIS site,
                // not to one hostname.
                if (state.HttpHostnames.Any(h => !h.Equals(app.BindingHost, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("This site also handles other HTTP hostnames. Review TLS coverage for every alias and use a host-specific policy before changing the entire site.");
                if (!state.HttpsBinding || !state.Sni || !state.CertificateHasPrivateKey || string.IsNullOrEmpty(state.CertificateDer)) throw new InvalidOperationException("Install a valid hostname-specific HTTPS certificate before enforcing secure connections.");
                // The certificate is rebuilt from its base64 DER text and disposed after the
                // check. Its validity window is compared in UTC, and a certificate whose NotAfter
                // equals the current time already counts as expired.
                using (var certificate = new X509Certificate2(Convert.FromBase64String(state.CertificateDer)))
                    if (!certificate.MatchesHostname(app.BindingHost, allowWildcards: true, allowCommonName: true) || certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow || certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow) throw new InvalidOperationException("A currently valid matching certificate is required.");
                if (action == "https")
                {
                    // Without native HSTS support the https action is refused here rather than
                    // partly applied by the script.
                    if (!state.NativeHstsSupported) throw new InvalidOperationException("Native IIS HSTS needs IIS 10 version 1709 or later. Configure HTTPS redirection manually on this server.");
                    card = "Enable native IIS HTTP-to-HTTPS redirection and HSTS with a minimum max-age of 86400 seconds for this site only. Existing longer max-age, includeSubDomains and preload settings are preserved. A browser may remember HTTPS for at least one day; do not enable until all site content works on HTTPS.";
                }
                else
                {
                    // If the directive is already present, adding it again would change nothing,
                    // so the action is refused and the remaining insecure URLs must be corrected
                    // at their source.
                    if (state.UpgradeInsecureRequests) throw new InvalidOperationException("The mixed-content upgrade policy is already configured. Correct remaining HTTP/ws resource URLs in the application or third-party endpoints.");
                    card = "Add upgrade-insecure-requests to the site's Content-Security-Policy header while preserving existing directives. This asks browsers to upgrade HTTP/ws resources to HTTPS/wss. Resources without secure endpoints can fail to load; correct their source URLs manually. Authenticated pages still need browser testing.";
                }
                break;
        }
        // The configured root, or by default App_Data/site-repair-backups under the panel's
        // content root, is normalized to a full path so that the prefix checks below compare
        // absolute paths.
        var configuredBackupRoot = Path.GetFullPath(config["HostingAgent:RepairBackupRoot"] ?? Path.Combine(environment.ContentRootPath, "App_Data", "site-repair-backups"));
        // The site path is trimmed and given one trailing separator before the prefix test, so
        // that "C:\sites\a2\bk" is not mistaken for a folder inside "C:\sites\a". Equality and
        // prefix are both tested because the root may be the folder itself or any folder inside
        // it.
        if (configuredBackupRoot.Equals(state.Path, StringComparison.OrdinalIgnoreCase) || configuredBackupRoot.StartsWith(state.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || configuredBackupRoot.Equals(Path.Combine(environment.ContentRootPath, "wwwroot"), StringComparison.OrdinalIgnoreCase) || configuredBackupRoot.StartsWith(Path.Combine(environment.ContentRootPath, "wwwroot") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Repair backups must be outside the website directory and the panel public web root.");
        ManagedFiles.Child(configuredBackupRoot, "validation");
        // Entry points are sorted so the serialized inspection reads the same for the same set.
        // The hashes shown are the ones Apply enforces.
        var preview = $"Site repair: {action}\nWebsite: {app.BindingHost}\nIIS site: {state.SiteName} (ID {state.SiteId})\nDirectory: {state.Path}\nApplication pool: {state.PoolName}\n\n{card}\n\nBack up the original configuration or ACL in a protected folder under {configuredBackupRoot}.\nRecycle only this site's pool; active requests may be interrupted. Re-run diagnostics after the repair to verify the outcome.\n\nReviewed web.config SHA256: {state.WebConfigHash}\nReviewed data ACL SHA256: {state.DataAclHash}\nInspection: {JsonSerializer.Serialize(new { state.SiteId, state.SiteName, state.Path, state.PoolName, state.Assembly, state.AssemblyExists, EntryPoints = state.EntryPoints.OrderBy(x => x).ToArray(), state.DataDatabaseConfigured, state.DataModifyGranted, state.StartupError, state.HttpHostnames, state.NativeHstsSupported, state.HstsEnabled, state.HttpsRedirect, state.HstsMaxAge, state.UpgradeInsecureRequests, state.CertificateDer })}";
        // The Apply closure captures state, app, assembly and configuredBackupRoot from this call,
        // so it always acts on the reviewed snapshot, however much later it runs.
        return new ServerPlan
        {
            Preview = preview,
            Apply = async _ =>
            {
                // The runner is checked again because it may have been disabled between review and
                // apply.
                if (!runner.Enabled) throw new InvalidOperationException("Live execution is disabled.");
                var current = await inspection.InspectAsync(app);
                // Hostnames, data files and entry points are compared as sorted sequences so that
                // order does not count, with hostnames compared case-insensitively. The
                // certificate is compared by its DER text, and web.config and the App_Data ACL by
                // their hashes.
                if (current.SiteId != state.SiteId || !current.HttpHostnames.OrderBy(h => h).SequenceEqual(state.HttpHostnames.OrderBy(h => h), StringComparer.OrdinalIgnoreCase) || current.SiteName != state.SiteName || current.Path != state.Path || current.PoolName != state.PoolName || current.WebConfigHash != state.WebConfigHash || current.Assembly != state.Assembly || current.AssemblyExists != state.AssemblyExists || current.DataAclHash != state.DataAclHash || current.HstsEnabled != state.HstsEnabled || current.HttpsRedirect != state.HttpsRedirect || current.HstsMaxAge != state.HstsMaxAge || current.UpgradeInsecureRequests != state.UpgradeInsecureRequests || current.CertificateDer != state.CertificateDer || current.DataDatabaseConfigured != state.DataDatabaseConfigured || current.DataModifyGranted != state.DataModifyGranted || !current.DataFiles.OrderBy(x => x).SequenceEqual(state.DataFiles.OrderBy(x => x)) || !current.EntryPoints.OrderBy(x => x).SequenceEqual(state.EntryPoints.OrderBy(x => x))) throw new InvalidOperationException("Server configuration changed after review. Run diagnostics and review a fresh repair plan.");
                // Each apply gets a new folder named by a 32-digit hex GUID, so repeated repairs
                // never overwrite earlier backups.
                var backup = ManagedFiles.Child(configuredBackupRoot, Guid.NewGuid().ToString("N"));
                // The script reads the values of the object passed below through $p. It rechecks
                // the site's identity, rejects reparse points, and matches the web.config hash
                // before it writes anything. The backup folder has inheritance disabled and grants
                // full control only to LocalSystem, Administrators and the running identity. The
                // https branch saves the HSTS settings and sets max-age to at least 86400, so 0
                // becomes 86400 and 31536000 is kept. The mixed-content branch appends the
                // directive, so "default-src 'self';" becomes "default-src 'self';
                // upgrade-insecure-requests".
                var result = await runner.RunScriptAsync("""
                Import-Module WebAdministration
                $site=Get-Website | Where-Object { [long]$_.Id -eq [long]$p.SiteId } | Select-Object -First 1
                if (-not $site -or $site.Name -ne $p.SiteName -or $site.PhysicalPath -ne $p.Path -or $site.ApplicationPool -ne $p.PoolName) { throw 'IIS identity changed. Run diagnostics and review a fresh repair plan.' }
                foreach ($path in @($p.Path,(Join-Path $p.Path 'web.config'),(Join-Path $p.Path 'App_Data'))) { if ((Test-Path -LiteralPath $path) -and ((Get-Item -LiteralPath $path).Attributes -band [IO.FileAttributes]::ReparsePoint)) { throw 'Repair targets cannot be reparse points.' } }
                $configPath=Join-Path $p.Path 'web.config'
                if ($p.ConfigHash -and (Get-FileHash -LiteralPath $configPath -Algorithm SHA256).Hash -ne $p.ConfigHash) { throw 'web.config changed. Run diagnostics and review a fresh repair plan.' }
                New-Item -ItemType Directory -Path $p.Backup -Force | Out-Null
                $backupAcl=New-Object Security.AccessControl.DirectorySecurity
                $backupAcl.SetAccessRuleProtection($true,$false)
                foreach ($sid in @('S-1-5-18','S-1-5-32-544')) { $backupAcl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule((New-Object Security.Principal.SecurityIdentifier($sid)),'FullControl','ContainerInherit,ObjectInherit','None','Allow'))) }
                $backupAcl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule([Security.Principal.WindowsIdentity]::GetCurrent().User,'FullControl','ContainerInherit,ObjectInherit','None','Allow')))
                Set-Acl -LiteralPath $p.Backup -AclObject $backupAcl
                if ($p.Action -eq 'https') {
                    $manager=New-Object Microsoft.Web.Administration.ServerManager
                    try {
                        $target=$manager.Sites | Where-Object { $_.Id -eq $p.SiteId } | Select-Object -First 1
                        $hsts=$target.GetChildElement('hsts')
                        if ([bool]$hsts['enabled'] -ne [bool]$p.HstsEnabled -or [bool]$hsts['redirectHttpToHttps'] -ne [bool]$p.HttpsRedirect -or [long]$hsts['max-age'] -ne [long]$p.HstsMaxAge) { throw 'HTTPS policy changed. Review a fresh plan.' }
                        $binding=Get-WebBinding -Name $site.Name -Protocol https -Port 443 -HostHeader $p.Hostname
                        if (-not $binding -or ([int]$binding.sslFlags -band 1) -ne 1) { throw 'A hostname-specific SNI HTTPS binding is required.' }
                        @{enabled=[bool]$hsts['enabled'];redirectHttpToHttps=[bool]$hsts['redirectHttpToHttps'];maxAge=[long]$hsts['max-age'];includeSubDomains=[bool]$hsts['includeSubDomains'];preload=[bool]$hsts['preload']} | ConvertTo-Json | Set-Content -LiteralPath (Join-Path $p.Backup 'hsts-original.json') -Encoding UTF8
                        $hsts['enabled']=$true;$hsts['redirectHttpToHttps']=$true;$hsts['max-age']=[uint32][Math]::Max(86400,[long]$hsts['max-age'])
                        $manager.CommitChanges()
                    } finally { $manager.Dispose() }
                } elseif ($p.Action -eq 'mixed-content') {
                    Copy-Item -LiteralPath $configPath -Destination (Join-Path $p.Backup 'web.config')
                    [xml]$xml=Get-Content -LiteralPath $configPath -Raw
                    $server=$xml.SelectSingleNode('//system.webServer')
                    if (-not $server) { $server=$xml.CreateElement('system.webServer');$xml.DocumentElement.AppendChild($server) | Out-Null }
                    $protocol=$server.SelectSingleNode('httpProtocol');if(-not $protocol){$protocol=$xml.CreateElement('httpProtocol');$server.AppendChild($protocol) | Out-Null}
                    $headers=$protocol.SelectSingleNode('customHeaders');if(-not $headers){$headers=$xml.CreateElement('customHeaders');$protocol.AppendChild($headers) | Out-Null}
                    $header=$headers.SelectSingleNode("add[@name='Content-Security-Policy']")
                    if(-not $header){$header=$xml.CreateElement('add');$header.SetAttribute('name','Content-Security-Policy');$headers.AppendChild($header) | Out-Null}
                    $existing=[string]$header.value
                    if($existing -notmatch '(?:^|;)\s*upgrade-insecure-requests(?:\s*;|\s*$)') { $header.SetAttribute('value',($existing.Trim().TrimEnd(';')+'; upgrade-insecure-requests').TrimStart(';').Trim()) }
                    $xml.Save($configPath)
                } elseif ($p.Action -eq 'runtime') {
                    if ($p.Assembly -notmatch '^[a-zA-Z0-9_][a-zA-Z0-9_. -]*\.dll$') { throw 'Invalid runtime entry point.' }
                    $base=[IO.Path]::GetFileNameWithoutExtension($p.Assembly)
                    foreach ($file in @($p.Assembly,($base+'.runtimeconfig.json'),($base+'.deps.json'))) {
                        $target=Join-Path $p.Path $file
                        if (-not (Test-Path -LiteralPath $target) -or ((Get-Item -LiteralPath $target).Attributes -band [IO.FileAttributes]::ReparsePoint)) { throw 'The reviewed published application files changed.' }
                    }
                    Copy-Item -LiteralPath $configPath -Destination (Join-Path $p.Backup 'web.config')
                    [xml]$xml=Get-Content -LiteralPath $configPath -Raw
                    $cspHeader=$xml.SelectSingleNode("//system.webServer/httpProtocol/customHeaders/add[@name='Content-Security-Policy']")
                    if ($cspHeader) { $upgradeRequests=[string]$cspHeader.value -match '(?:^|;)\s*upgrade-insecure-requests(?:\s*;|\s*$)' }
                    $node=$xml.SelectSingleNode('//aspNetCore')
                    if (-not $node -or $node.processPath -ne 'dotnet') { throw 'Unexpected application startup configuration.' }
                    $oldArgument=([string]$node.arguments).Trim().Trim('"')
                    if ($oldArgument -match '^\.\\([a-zA-Z0-9_][a-zA-Z0-9_. -]*\.dll)$' -and (Test-Path -LiteralPath (Join-Path $p.Path $Matches[1]))) { throw 'The startup DLL now exists. Review a fresh repair plan.' }
                    $node.SetAttribute('arguments','".\'+$p.Assembly+'"')
                    $xml.Save($configPath)
                } elseif ($p.Action -eq 'data-permissions') {
                    $data=Join-Path $p.Path 'App_Data'
                    $acl=Get-Acl -LiteralPath $data
                    $sha=[Security.Cryptography.SHA256]::Create()
                    try { $hash=[BitConverter]::ToString($sha.ComputeHash([Text.Encoding]::UTF8.GetBytes($acl.Sddl))).Replace('-','') } finally { $sha.Dispose() }
                    if ($hash -ne $p.DataAclHash) { throw 'App_Data permissions changed. Review a fresh plan.' }
                    $acl.Sddl | Set-Content -LiteralPath (Join-Path $p.Backup 'app-data-acl.sddl') -Encoding UTF8
                    $acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule(('IIS AppPool\'+$site.ApplicationPool),'Modify','ContainerInherit,ObjectInherit','None','Allow')))
                    Set-Acl -LiteralPath $data -AclObject $acl
                } else { throw 'Unsupported site repair.' }
                Restart-WebAppPool -Name $site.ApplicationPool
                @{site=$site.Name;siteId=[int]$site.Id;action=$p.Action;backup=$p.Backup;applicationPool=$site.ApplicationPool} | ConvertTo-Json -Compress
                """, new
                {
                    Action = action,
                    state.SiteId,
                    state.SiteName,
                    state.Path,
                    state.PoolName,
                    ConfigHash = state.WebConfigHash,
                    DataAclHash = state.DataAclHash,
                    Assembly = assembly,
                    Backup = backup,
                    Hostname = app.BindingHost,
                    state.HstsEnabled,
                    state.HttpsRedirect,
                    state.HstsMaxAge
                });
                // This runs only after RunScriptAsync returns, and it stores the assembly name
                // without its extension. For example, "Shop.Web.dll" becomes "Shop.Web", which
                // keeps later configuration pointing at the DLL just written into web.config.
                if (action == "runtime") { app.ApplicationName = Path.GetFileNameWithoutExtension(assembly); await db.SaveChangesAsync(); }
                // The script's compact JSON summary of the site, action, backup folder and pool is
                // returned first, followed by a reminder to verify the repair.
                return result + "\nRepair applied. Re-run diagnostics to verify the application response.";
            }
        };
    }
}
