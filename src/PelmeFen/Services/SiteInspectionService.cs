/*
 * Reports the live IIS state of a hosted app's website on Windows. It loads the app's
 * provisioned-website record and requires a Windows provider with a captured IIS site id. It then
 * resolves the app's folder and runs a PowerShell script through the command runner, passing the
 * site id, path and hostname. The script checks that the site still matches, gathers bindings,
 * certificate, HSTS, web.config, entry-point, App_Data and recent module-event details, and prints
 * one compressed JSON object. That JSON is deserialized into a WindowsSiteInspection and rejected
 * if its site id or path disagree with the record.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Services;

/// <summary>
/// Reads the database and the server but writes nothing back to the database; each call produces a
/// fresh inspection snapshot.
/// </summary>
public class SiteInspectionService
{
    private readonly AppDbContext _db;
    private readonly HostingPaths _paths;
    /// <summary>
    /// Runs the inspection script; its text output is treated as the JSON the script prints at the
    /// end.
    /// </summary>
    private readonly IWindowsCommandRunner _runner;
    public SiteInspectionService(AppDbContext db, HostingPaths paths, IWindowsCommandRunner runner) { _db = db; _paths = paths; _runner = runner; }
    /// <summary>
    /// Fails with InvalidOperationException when there is no usable Windows ownership record, when
    /// deserialization yields null, or when the reported site id or path differ from the expected
    /// ones.
    /// </summary>
    public async Task<WindowsSiteInspection> InspectAsync(HostingApp app)
    {
        // SingleOrDefaultAsync yields null when the app has no record and throws if it has more
        // than one; AsNoTracking suffices because the record is only read.
        var ownership = await _db.ProvisionedWebsites.AsNoTracking().SingleOrDefaultAsync(x => x.HostingAppId == app.Id);
        // A null record makes the null-conditional comparison true, so it throws here, and the
        // short-circuit guarantees the record is non-null before IisSiteId is read.
        if (ownership?.Provider != "Windows" || ownership.IisSiteId is null) throw new InvalidOperationException("Configure this website to capture its managed IIS identity before running server inspections or repairs.");
        // The resolved path must equal the IIS physical path and is the base for web.config,
        // appsettings and App_Data lookups; dataDatabaseConfigured is true only when
        // DefaultConnection, taken from appsettings.json or overridden by the file for
        // ASPNETCORE_ENVIRONMENT or DOTNET_ENVIRONMENT (default Production), points at
        // App_Data/<name>.db among the listed files.
        var location = await _paths.ResolveAsync(app);
        // The script stops with an error when the site id no longer exists, when its physical path
        // differs, or when the site directory, web.config or App_Data is a reparse point; other
        // lookups fall back to empty or false values. Entry points come from each
        // *.runtimeconfig.json whose base name, found by cutting the 19-character suffix
        // (App.runtimeconfig.json gives App), has App.dll and App.deps.json beside it. The startup
        // error is set only when one of up to three module events from the last 15 minutes for
        // this site, within three seconds of the first, reports a readonly database write.
        var script = """
Import-Module WebAdministration
$site = Get-Website | Where-Object { [long]$_.Id -eq [long]$p.SiteId } | Select-Object -First 1
if (-not $site) { throw 'The tracked IIS site no longer exists. Review its ownership before repairing it.' }
if ($site.PhysicalPath -ne $p.Path) { throw 'The tracked website path differs from IIS. Reconcile the hosting record before inspecting files.' }
if ((Get-Item -LiteralPath $p.Path).Attributes -band [IO.FileAttributes]::ReparsePoint) { throw 'Website directory must not be a reparse point.' }
$poolState = (Get-WebAppPoolState -Name $site.ApplicationPool).Value
$httpHostnames=@(Get-WebBinding -Name $site.Name -Protocol http | ForEach-Object { ([string]$_.bindingInformation).Split(':')[-1] } | Sort-Object -Unique)
$http = @(Get-WebBinding -Name $site.Name -Protocol http -Port 80 -HostHeader $p.Hostname)
$https = @(Get-WebBinding -Name $site.Name -Protocol https -Port 443 -HostHeader $p.Hostname)
$certificateDer=''; $hasKey=$false
if ($https.Count -gt 0 -and $https[0].certificateHash) {
    $hash=$https[0].certificateHash
    if ($hash -is [byte[]]) { $hash=[BitConverter]::ToString($hash).Replace('-','') }
    $store=if ($https[0].certificateStoreName) { $https[0].certificateStoreName } else { 'My' }
    $certificate=Get-Item ('Cert:\LocalMachine\'+$store+'\'+$hash) -ErrorAction SilentlyContinue
    if ($certificate) { $certificateDer=[Convert]::ToBase64String($certificate.RawData); $hasKey=$certificate.HasPrivateKey }
}
$nativeHsts=$false;$hstsEnabled=$false;$httpsRedirect=$false;$hstsAge=0;$upgradeRequests=$false
try { $manager=New-Object Microsoft.Web.Administration.ServerManager;try { $nativeSite=$manager.Sites | Where-Object { $_.Id -eq $site.Id } | Select-Object -First 1; $hsts=$nativeSite.GetChildElement('hsts');$hstsEnabled=[bool]$hsts['enabled'];$httpsRedirect=[bool]$hsts['redirectHttpToHttps'];$hstsAge=[long]$hsts['max-age'];$nativeHsts=$true } finally { $manager.Dispose() } } catch { $nativeHsts=$false }
$configPath=Join-Path $p.Path 'web.config'; $assembly=''; $assemblyExists=$false; $configHash=''
if (Test-Path -LiteralPath $configPath) {
    if ((Get-Item -LiteralPath $configPath).Attributes -band [IO.FileAttributes]::ReparsePoint) { throw 'web.config must not be a reparse point.' }
    $configHash=(Get-FileHash -LiteralPath $configPath -Algorithm SHA256).Hash
    [xml]$xml=Get-Content -LiteralPath $configPath -Raw
    $cspHeader=$xml.SelectSingleNode("//system.webServer/httpProtocol/customHeaders/add[@name='Content-Security-Policy']")
    if ($cspHeader) { $upgradeRequests=[string]$cspHeader.value -match '(?:^|;)\s*upgrade-insecure-requests(?:\s*;|\s*$)' }
    $node=$xml.SelectSingleNode('//aspNetCore')
    if ($node -and $node.processPath -eq 'dotnet') {
        $argument=([string]$node.arguments).Trim().Trim('"')
        if ($argument -match '^\.\\([a-zA-Z0-9_][a-zA-Z0-9_. -]*\.dll)$') { $assembly=$Matches[1]; $assemblyExists=Test-Path -LiteralPath (Join-Path $p.Path $assembly) }
    }
}
$entries=@(Get-ChildItem -LiteralPath $p.Path -Filter '*.runtimeconfig.json' -File | Where-Object { -not ($_.Attributes -band [IO.FileAttributes]::ReparsePoint) } | ForEach-Object {
    $base=$_.Name.Substring(0,$_.Name.Length-19)
    if ($base -match '^[a-zA-Z0-9_][a-zA-Z0-9_. -]*$' -and (Test-Path -LiteralPath (Join-Path $p.Path ($base+'.dll'))) -and (Test-Path -LiteralPath (Join-Path $p.Path ($base+'.deps.json')))) { $base+'.dll' }
})
$dataPath=Join-Path $p.Path 'App_Data'; $dataFiles=@(); $dataModify=$false; $aclHash=''
if (Test-Path -LiteralPath $dataPath) {
    if ((Get-Item -LiteralPath $dataPath).Attributes -band [IO.FileAttributes]::ReparsePoint) { throw 'App_Data must not be a reparse point.' }
    $dataFiles=@(Get-ChildItem -LiteralPath $dataPath -Filter '*.db' -File | Where-Object { -not ($_.Attributes -band [IO.FileAttributes]::ReparsePoint) } | ForEach-Object Name)
    $acl=Get-Acl -LiteralPath $dataPath
    $sha=[Security.Cryptography.SHA256]::Create()
    try { $aclHash=[BitConverter]::ToString($sha.ComputeHash([Text.Encoding]::UTF8.GetBytes($acl.Sddl))).Replace('-','') } finally { $sha.Dispose() }
    $identity='IIS APPPOOL\'+$site.ApplicationPool
    $dataModify=@($acl.Access | Where-Object { $_.IdentityReference.Value -eq $identity -and $_.AccessControlType -eq 'Allow' -and ($_.FileSystemRights -band [Security.AccessControl.FileSystemRights]::Modify) -eq [Security.AccessControl.FileSystemRights]::Modify -and ($_.InheritanceFlags -band [Security.AccessControl.InheritanceFlags]::ObjectInherit) }).Count -gt 0
}
$dataConfigured=$false
$settingsPath=Join-Path $p.Path 'appsettings.json'
if ((Test-Path -LiteralPath $settingsPath) -and -not ((Get-Item -LiteralPath $settingsPath).Attributes -band [IO.FileAttributes]::ReparsePoint)) {
    try {
        $settings=Get-Content -LiteralPath $settingsPath -Raw | ConvertFrom-Json
        $connection=[string]$settings.ConnectionStrings.DefaultConnection
        $environment='Production'
        if ($node -and $node.environmentVariables) {
            $environmentEntry=$node.environmentVariables.environmentVariable | Where-Object { $_.name -in @('ASPNETCORE_ENVIRONMENT','DOTNET_ENVIRONMENT') } | Select-Object -First 1
            if ($environmentEntry -and $environmentEntry.value -match '^[a-zA-Z0-9_-]+$') { $environment=[string]$environmentEntry.value }
        }
        $environmentSettings=Join-Path $p.Path ('appsettings.'+$environment+'.json')
        if ((Test-Path -LiteralPath $environmentSettings) -and -not ((Get-Item -LiteralPath $environmentSettings).Attributes -band [IO.FileAttributes]::ReparsePoint)) {
            $overlay=Get-Content -LiteralPath $environmentSettings -Raw | ConvertFrom-Json
            if ($overlay.ConnectionStrings.DefaultConnection) { $connection=[string]$overlay.ConnectionStrings.DefaultConnection }
        }
        if ($connection) {
            $builder=New-Object System.Data.Common.DbConnectionStringBuilder
            $builder.ConnectionString=$connection
            foreach ($key in @('Data Source','DataSource','Filename')) {
                if ($builder.ContainsKey($key)) {
                    $source=([string]$builder[$key]).Replace('\','/')
                    if ($source -match '^(?:\./)?App_Data/([a-zA-Z0-9_][a-zA-Z0-9_. -]*\.db)$' -and $dataFiles -contains $Matches[1]) { $dataConfigured=$true }
                }
            }
        }
    } catch { $dataConfigured=$false }
}
$startupError=''
$events=Get-WinEvent -FilterHashtable @{LogName='Application';ProviderName='IIS AspNetCore Module V2';StartTime=(Get-Date).AddMinutes(-15)} -MaxEvents 30 -ErrorAction SilentlyContinue
$relevant=@($events | Where-Object { $_.Message.Contains('/W3SVC/'+$site.Id+'/') } | Select-Object -First 3)
foreach ($event in $relevant) { if ($event.TimeCreated -ge $relevant[0].TimeCreated.AddSeconds(-3) -and $event.Message -match '(?i)attempt to write a readonly database') { $startupError='SqliteReadonly'; break } }
@{siteName=$site.Name;siteId=[int]$site.Id;state=[string]$site.State;poolName=$site.ApplicationPool;poolState=[string]$poolState;path=$site.PhysicalPath;httpBinding=($http.Count -gt 0);httpsBinding=($https.Count -gt 0);sni=($https.Count -gt 0 -and ([int]$https[0].sslFlags -band 1) -eq 1);certificateDer=$certificateDer;certificateHasPrivateKey=$hasKey;httpHostnames=@($httpHostnames);nativeHstsSupported=$nativeHsts;hstsEnabled=$hstsEnabled;httpsRedirect=$httpsRedirect;hstsMaxAge=$hstsAge;upgradeInsecureRequests=$upgradeRequests;assembly=$assembly;assemblyExists=[bool]$assemblyExists;entryPoints=@($entries);webConfigHash=$configHash;startupError=$startupError;dataFiles=@($dataFiles);dataDatabaseConfigured=[bool]$dataConfigured;dataModifyGranted=[bool]$dataModify;dataAclHash=$aclHash} | ConvertTo-Json -Depth 4 -Compress
""";
        // SiteId, Path and Hostname become the $p fields the script reads. Hostname selects the
        // port 80 and port 443 bindings behind httpBinding and httpsBinding, while httpHostnames
        // lists the host part of every HTTP binding.
        var output = await _runner.RunScriptAsync(script, new { SiteId = ownership.IisSiteId.Value, location.Path, Hostname = app.BindingHost }, false);
        // PowerShell output can carry surrounding whitespace or a leading byte-order mark, either
        // of which would make the JSON parse fail.
        var clean = output.Trim().TrimStart('\uFEFF');
        // The script emits camelCase keys such as siteId and dataAclHash, so case-insensitive
        // matching maps them onto the model's properties; a literal JSON null gives null and
        // becomes an exception.
        var result = JsonSerializer.Deserialize<WindowsSiteInspection>(clean, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidOperationException("IIS inspection returned no result.");
        // Re-checks the identity after the script runs, so a site renumbered or repointed
        // meanwhile is refused; the path comparison ignores case because Windows paths are
        // case-insensitive.
        if (result.SiteId != ownership.IisSiteId.Value || !result.Path.Equals(location.Path, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("IIS identity or path changed. Reconcile the hosting record first.");
        return result;
    }
}
