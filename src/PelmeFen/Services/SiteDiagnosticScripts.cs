/*
 * Holds two PowerShell scripts for one IIS site. Both read their inputs from `$p`, which neither
 * script assigns, so the caller must define it first. `Inspect` gathers the site's bindings,
 * certificate, HSTS, web.config, entry points, App_Data databases and ACL, and recent startup
 * errors, then prints one compressed JSON object. `Repair` runs one action chosen by `$p.Action`.
 * First it checks values that inspection reported, such as the site name, path, pool, web.config
 * SHA-256 hash, App_Data ACL hash and HSTS settings, and throws on any mismatch. So a repair only
 * goes ahead while the site still matches a fresh inspection.
 */
namespace PelmeFen.Services;

/// <summary>
/// The scripts are raw string literals without a `$` prefix, so they are not interpolated. Their
/// `$` signs, backslashes and quotes reach PowerShell exactly as written.
/// </summary>
public static class SiteDiagnosticScripts
{
    /// <summary>
    /// The script finds the site by `$p.SiteId` and throws if the site is gone, its path differs
    /// from `$p.Path`, or the folder, web.config or App_Data is a reparse point. `entryPoints` cuts
    /// the 19 characters of ".runtimeconfig.json" from each name, so "App.runtimeconfig.json" gives
    /// "App.dll" only if App.dll and App.deps.json also exist. `dataDatabaseConfigured` is true
    /// only when DefaultConnection points at an existing App_Data `.db` file. The environment
    /// overlay can replace that connection; the environment defaults to Production. `startupError`
    /// is set only by a readonly-database message among the first three events for this site,
    /// within three seconds of the first.
    /// </summary>
    public const string Inspect = """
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

    /// <summary>
    /// The script throws before any change if the site's name, path or pool differs from `$p`, or a
    /// target is a reparse point. If `$p.ConfigHash` is set and web.config no longer hashes to it,
    /// it also throws. The backup folder's ACL drops inheritance and grants full control to SYSTEM,
    /// Administrators and the current user. The https action keeps max-age at least 86400, so 300
    /// becomes 86400. The mixed-content action turns an empty CSP into "upgrade-insecure-requests".
    /// The runtime action rewrites the DLL only while the old one is missing. The data-permissions
    /// action adds an inheritable Modify rule for the pool. Each action restarts the pool.
    /// </summary>
    public const string Repair = """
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
""";
}
