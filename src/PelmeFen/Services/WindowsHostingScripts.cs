/*
 * Holds PowerShell scripts as string constants for IIS websites, DNS zones, DNS records, Windows
 * Firewall rules and IIS HTTPS certificates. Each script reads its request from a variable named
 * $p, which it never assigns, so the caller must define $p before running the text. $p.Action
 * picks what the script does. A refused or failed request ends in a thrown error. Each success
 * path that reaches the end writes a single compressed JSON object describing the result.
 */
namespace PelmeFen.Services;

/// <summary>
/// The scripts share no functions; each one imports its own module and defines its own helpers.
/// Most of them treat an action they do not recognise as an error rather than a no-op. The
/// exception is Certificate, which treats every action other than install as a read of the current
/// HTTPS binding. Remove paths report a small JSON object with removed=true instead of re-reading
/// the deleted object. All other paths read the object back after the change, so the output
/// reflects what the server holds.
/// </summary>
public static class WindowsHostingScripts {
    /// <summary>
    /// Configures or operates one IIS site. The owned site is found by ExpectedSiteId, else by
    /// PreviousSiteName, else by SiteName, and a different site holding the requested name is never
    /// adopted. For configure, all checks run before the directory, pool or site is touched, so a
    /// rejected request changes nothing. The path check treats equal or nested directories as
    /// overlapping. It appends '\' before comparing, so C:\sites\a and C:\sites\ab are separate but
    /// C:\sites\a\b overlaps. The welcome page is written only into an empty directory. An existing
    /// web.config is replaced only when it starts with the PelmeFen marker comment. The old
    /// HTTP binding is removed before the new one is added. The site is renamed last, so the
    /// earlier IIS paths use its current name. Remove tolerates an already missing site and keeps
    /// the website files. Stop and disable behave the same here.
    /// </summary>
    public const string Website = """
function Resolve-IisSite($sites, $request) {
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
@{siteName=$s.Name;siteId=$s.Id;poolName=$poolName;state=[string]$s.State;path=[string]$s.PhysicalPath} | ConvertTo-Json -Compress
""";

    /// <summary>
    /// Creates, checks or removes a DNS zone on the server named by $p.Server. Create refuses a
    /// zone that already exists. It adds a file-backed primary zone whose file is the zone name
    /// plus '.dns', for example example.com gives example.com.dns, and dynamic updates are turned
    /// off. Check only confirms that the zone exists. Remove requires $p.IsManaged but does not
    /// look the zone up first. For create and check, the zone is fetched again afterwards, and its
    /// name, type, directory-integration flag and paused flag are returned.
    /// </summary>
    public const string Zone = """
Import-Module DnsServer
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
else { Get-DnsServerZone -Name $p.Zone -ComputerName $p.Server | Select-Object ZoneName,ZoneType,IsDsIntegrated,IsPaused | ConvertTo-Json -Compress }
""";

    /// <summary>
    /// Looks up, publishes or removes one DNS record. Lookup returns the matching records and exits
    /// before anything changes. Otherwise, the old records are those matching $p.Previous by zone,
    /// name and type, and also by value. TXT values must match exactly. A and AAAA values are
    /// compared as parsed addresses, so 2001:db8::1 equals 2001:0db8:0:0:0:0:0:1. Other values are
    /// compared ignoring case and one trailing dot. The old records are deleted before the new one
    /// is added. If anything in the try block fails, including an unsupported action, the deleted
    /// records are re-added and the error is rethrown. An MX value such as '10 mail.example.com'
    /// splits into preference 10 and exchange mail.example.com. An SRV value is read as priority,
    /// weight, port and target, and TTL is in seconds.
    /// </summary>
    public const string Dns = """
Import-Module DnsServer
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
@{updated=$true;zone=$p.Zone;name=$p.Name;type=$p.Type;action=$p.Action} | ConvertTo-Json -Compress
""";


    /// <summary>
    /// Manages only rules named PelmeFen-&lt;Id&gt; in the PelmeFen group, and refuses a
    /// same-named rule from any other group. Remove succeeds even when the rule is gone. Inbound
    /// rules set the local port and outbound rules set the remote port. An update drops DisplayName
    /// and Group because Set-NetFirewallRule takes NewDisplayName, so the group stays as created.
    /// </summary>
    public const string Firewall = """
Import-Module NetSecurity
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
Get-NetFirewallRule -Name $name | Select-Object Name,DisplayName,Enabled,Direction,Action | ConvertTo-Json -Compress
""";

    /// <summary>
    /// Installs or reads the certificate on a site's HTTPS binding for port 443 and $p.Hostname.
    /// When ExpectedSiteId is set, the site is found by Id and its current name replaces
    /// $p.SiteName. If no site has that Id, the script stops before any binding changes. Install
    /// either reuses a certificate already in LocalMachine\My by thumbprint, or imports a base64
    /// PFX with a machine-wide, persisted key. From the PFX, the first certificate with a private
    /// key becomes the leaf. Other certificates that are not self-signed go to the CA store, so
    /// self-signed roots are skipped. A missing binding is created with SslFlags 1, which turns on
    /// SNI, and then the certificate is attached. A read converts a byte-array hash to hex, so
    /// bytes AB 01 become AB01. Validity dates are returned as UTC round-trip strings.
    /// </summary>
    public const string Certificate = """
Import-Module WebAdministration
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
@{thumbprint=$certificate.Thumbprint;subject=$certificate.Subject;issuer=$certificate.Issuer;notBefore=$certificate.NotBefore.ToUniversalTime().ToString('o');notAfter=$certificate.NotAfter.ToUniversalTime().ToString('o')} | ConvertTo-Json -Compress
""";
}
