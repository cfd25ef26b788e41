/*
 * Turns a hosting request, given as a module, a record id and an action, into a ServerPlan: a text
 * Preview of what will change plus an Apply delegate that carries it out. BuildAsync sends site
 * repairs and the Windows provider elsewhere, and routes Linux work to one planner per module:
 * websites, DNS records, BIND zones, certificates, mail and the UFW firewall. Each planner reads
 * rows through the shared AppDbContext, validates them, and builds command arguments or
 * configuration text. Apply then runs commands through IServerCommandRunner and rewrites files
 * through ApplyFiles, which rolls back on failure. Tracking rows are saved only after those steps
 * succeed.
 */
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Licensing.Contracts;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace PelmeFen.Services;

public class HostingControlService {
    /// <summary>
    /// The repair service is optional, so only the SiteRepairs module depends on it being present;
    /// every other module works without it.
    /// </summary>
    private readonly AppDbContext db; private readonly IConfiguration config; private readonly IServerCommandRunner runner; private readonly WindowsHostingService windows; private readonly HostingPaths hostingPaths; private readonly SiteRemediationService? siteRepairs;
    public HostingControlService(AppDbContext db, IConfiguration config, IServerCommandRunner runner, WindowsHostingService windows, HostingPaths hostingPaths, SiteRemediationService? siteRepairs = null) { this.db=db; this.config=config; this.runner=runner; this.windows=windows; this.hostingPaths=hostingPaths; this.siteRepairs=siteRepairs; }
    /// <summary>
    /// Whether live execution is on follows the configured provider: the Windows service's flag
    /// when the provider is "Windows", otherwise the Linux command runner's flag.
    /// </summary>
    public bool ExecutionEnabled => config["HostingAgent:Provider"]=="Windows" ? windows.ExecutionEnabled : runner.Enabled;
    /// <summary>
    /// Reads a key under the "HostingAgent:" section and returns the fallback only when the key is
    /// absent. An empty configured value is returned as is.
    /// </summary>
    private string Setting(string name, string fallback)=> config["HostingAgent:"+name] ?? fallback;
    private string WebRoot=> Setting("LinuxRoot", "/var/www/pelmefen/sites");
    private string NginxRoot=> Setting("NginxConfigRoot","/etc/nginx/conf.d");
    /// <summary>
    /// Every validation failure in this class goes through here as an InvalidOperationException
    /// carrying a user-facing message, so callers can catch one exception type.
    /// </summary>
    private static void Require(bool condition,string message){ if(!condition) throw new InvalidOperationException(message); }
    /// <summary>
    /// Accepts only absolute paths built from letters, digits, '_', '.', '/' and '-', and rejects
    /// any segment that is exactly "..". For example, "/var/lib/a..b" passes because its segment is
    /// "a..b", while "/etc/../x" and any path containing a space throw. It returns the input
    /// unchanged, so it can be used inline when building text.
    /// </summary>
    private static string SafePath(string value){ Require(value.StartsWith('/') && Regex.IsMatch(value,"^/[a-zA-Z0-9_./-]+$") && !value.Split('/').Contains(".."), "Use an absolute Linux path containing letters, digits, /, _, -, or dots."); return value; }
    private static string Fqdn(SubDomainRecord record,string domain) {
        if(record.HostName=="@") return domain+".";
        if(record.HostName.EndsWith('.')){ Require(record.HostName.EndsWith("."+domain+".",StringComparison.OrdinalIgnoreCase),"The record hostname must belong to its zone."); return record.HostName; }
        return record.HostName.EndsWith("."+domain,StringComparison.OrdinalIgnoreCase)?record.HostName+".":record.HostName+"."+domain+".";
    }
    /// <summary>
    /// Formats a record value for nsupdate after trimming spaces. TXT values are wrapped in quotes,
    /// with backslashes doubled and quotes escaped, so a"b becomes "a\"b". CNAME, NS, MX and SRV
    /// values end with exactly one dot, so "mail.site.test.." becomes "mail.site.test.". All other
    /// types are passed through unchanged.
    /// </summary>
    private static string DnsValue(SubDomainRecord record){ var value=record.TargetValue.Trim(); return record.RecordType=="TXT"?"\""+value.Replace("\\","\\\\").Replace("\"","\\\"")+"\"":record.RecordType is "CNAME" or "NS" or "MX" or "SRV"?value.TrimEnd('.')+".":value; }
    public async Task<ServerPlan> BuildAsync(string module,int id,string action) {
        // Site repairs are checked before the provider setting, so they are dispatched the same
        // way whether the host is Windows or Linux.
        if(module=="SiteRepairs") return await (siteRepairs ?? throw new InvalidOperationException("Site repair service is unavailable.")).BuildAsync(id,action);
        if(config["HostingAgent:Provider"]=="Windows") return await windows.BuildAsync(module,id,action);
        // Any provider value other than "Windows" or "Linux", including a missing one, stops here
        // before a Linux planner runs.
        Require(config["HostingAgent:Provider"]=="Linux","Set HostingAgent:Provider to Windows or Linux.");
        return module switch{"Websites"=>await WebsitePlan(id,action),"DNS"=>await DnsPlan(id,action),"DNSZone"=>await ZonePlan(id,action),"SSL"=>await CertificatePlan(id,action),"Email"=>await MailPlan(id,action),"Firewall"=>await FirewallPlan(id,action),_=>throw new InvalidOperationException("Unknown hosting module.")};
    }
    private async Task<ServerPlan> ZonePlan(int id,string action) {
        var domain=await db.Domains.FindAsync(id)??throw new InvalidOperationException("Domain not found.");
        Require(HostingInput.IsDomain(domain.DomainName),"Enter a valid domain name.");
        // "check" is allowed whether or not the zone is already tracked. "create" and "remove"
        // also require the zone to be untracked or tracked, as the checks further down enforce.
        Require(action is "create" or "check" or "remove","Unsupported zone operation.");
        var existing=await db.ManagedDnsZones.SingleOrDefaultAsync(x=>x.DomainRecordId==id);
        Require(existing==null || existing.Provider=="Linux","This zone is tracked by another provider.");
        var zoneRoot=Setting("DnsZoneRoot","/var/lib/bind/pelmefen");
        // Zone files are named "db." plus the domain inside the zone root. Both the file and the
        // include path are checked with SafePath before any text or command uses them.
        var zoneFile=ManagedFiles.Child(zoneRoot,"db."+domain.DomainName);
        var includeFile=Setting("DnsZoneInclude","/etc/bind/pelmefen-zones.conf");
        SafePath(zoneFile); SafePath(includeFile);
        if(action=="check") return new ServerPlan{Preview="named-checkzone -j "+domain.DomainName+" "+zoneFile,Apply=async _=>await runner.RunAsync("named-checkzone",["-j",domain.DomainName,zoneFile])};
        // The planner creates a zone only once; later content changes go through DnsPlan's
        // nsupdate path, so rewriting a live dynamic zone file here is avoided.
        Require(action!="create" || existing==null,"This zone is already managed. Use DNS record publishing to change its content.");
        Require(action!="remove" || existing!=null,"This zone is not managed by the panel.");
        // Removing a zone is refused while any published record still names it; creating never
        // queries this table.
        var hasRecords = action=="remove" && await db.PublishedDnsRecords.AnyAsync(x=>x.Zone==domain.DomainName);
        Require(!hasRecords,"Remove all tracked published records before removing the zone.");
        // The domain's own nameserver list wins, and the configured primary is used only when that
        // list is blank. The list may be separated by commas, spaces or semicolons, so
        // "ns1.site.test, ns2.site.test" yields two names.
        var nameserverValue = string.IsNullOrWhiteSpace(domain.NameServers)?Setting("DnsPrimaryNameServer","ns1.example.com"):domain.NameServers;
        var nameServers=nameserverValue.Split(new[]{',',' ',';'}, StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
        Require(nameServers.Length>0 && nameServers.All(HostingInput.IsDomain), "Set valid nameserver hostnames in the domain settings.");
        var keyName=Setting("DnsKeyName","pelmefen");
        Require(HostingInput.IsDomain(keyName),"Configure a valid TSIG key name.");
        // The include file is regenerated from every Linux-tracked zone. The list is adjusted in
        // memory to reflect this action, so the preview already shows the file as it will be after
        // the change.
        var managed=await db.ManagedDnsZones.AsNoTracking().OrderBy(x=>x.DomainName).ToListAsync();
        if(action=="create") managed.Add(new ManagedDnsZone{DomainRecordId=id,DomainName=domain.DomainName});
        else managed.RemoveAll(x=>x.DomainRecordId==id);
        // The first line is the ownership header that Apply checks before overwriting an existing
        // include file. The key file is included so the grant clauses below can name the TSIG key.
        var include="// Managed by PelmeFen\ninclude \""+SafePath(Setting("DnsKeyFile","/etc/bind/pelmefen.key"))+"\";\n";
        // Each zone is declared primary and grants the key holder dynamic updates of A, AAAA,
        // CNAME, MX, TXT, SRV and NS records for names at or below the zone. These are the record
        // types DnsPlan can send.
        foreach(var zone in managed.OrderBy(x=>x.DomainName).ToList()) include+="zone \""+zone.DomainName+"\" { type primary; file \""+SafePath(ManagedFiles.Child(zoneRoot,"db."+zone.DomainName))+"\"; update-policy { grant "+keyName+" zonesub A AAAA CNAME MX TXT SRV NS; }; };\n";
        // The SOA serial is the UTC date as eight digits followed by "00", so a newly created zone
        // starts at revision 00 of that day. The first nameserver becomes the SOA primary, and the
        // domain's hostmaster address becomes the contact.
        var initial="$ORIGIN "+domain.DomainName+".\n$TTL 3600\n@ IN SOA "+nameServers[0].TrimEnd('.')+". hostmaster."+domain.DomainName+". ( "+DateTime.UtcNow.ToString("yyyyMMdd")+"00 3600 900 1209600 300 )\n";
        foreach(var nameServer in nameServers) initial+="@ IN NS "+nameServer.TrimEnd('.')+".\n";
        var nameserverAddress=Setting("DnsNameserverAddress","");
        // Glue is needed only when a nameserver sits inside the zone it serves, such as
        // ns1.site.test for site.test. Glue is generated only on create, because removal writes no
        // zone file.
        if(action=="create" && nameServers.Any(x=>x.TrimEnd('.').EndsWith("."+domain.DomainName,StringComparison.OrdinalIgnoreCase)))
        {
            Require(System.Net.IPAddress.TryParse(nameserverAddress,out var glue), "Set HostingAgent:DnsNameserverAddress for nameservers inside this zone so glue address records can be generated.");
            // Every in-zone nameserver receives the single configured address. The record is A for
            // an IPv4 address and AAAA for an IPv6 address.
            foreach(var nameServer in nameServers.Where(x=>x.TrimEnd('.').EndsWith("."+domain.DomainName,StringComparison.OrdinalIgnoreCase))) initial+=nameServer.TrimEnd('.')+". IN "+(glue.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?"A":"AAAA")+" "+glue+"\n";
        }
        return new ServerPlan{Preview="Write "+includeFile+"\n"+include+(action=="create"?"\nCreate "+zoneFile+"\n"+initial:"\nStop serving the zone; retain its zone and journal files.")+"\nnamed-checkconf\nrndc reconfig\nThe BIND configuration must include the panel-managed include file once.",Apply=async _=>{
            // This ownership check runs at apply time rather than in ApplyFiles, because the
            // include file uses a "//" header while ApplyFiles looks for "#".
            if(File.Exists(includeFile)) Require((await File.ReadAllTextAsync(includeFile)).StartsWith("// Managed by PelmeFen"),"The BIND include file is not owned by this panel.");
            // The zone file is checked again here so that a file appearing between preview and
            // apply is never overwritten.
            Require(action!="create" || !File.Exists(zoneFile),"A zone file already exists. Importing existing dynamic zones is not automatic.");
            var changes=new Dictionary<string,string?>{[includeFile]=include}; if(action=="create")changes[zoneFile]=initial;
            // On create, ownership is handed to bind and the new zone file is checked before
            // named-checkconf and rndc reconfig run. Any failure makes ApplyFiles restore the
            // include file and delete the new zone file.
            await ApplyFiles(changes,async()=>{if(action=="create"){await runner.RunAsync("chown",["bind:bind",zoneRoot,zoneFile]);await runner.RunAsync("named-checkzone",[domain.DomainName,zoneFile]);}await runner.RunAsync("named-checkconf",[]);return await runner.RunAsync("rndc",["reconfig"]);});
            // The database is updated only after ApplyFiles returns, so a failed reload leaves the
            // tracking rows as they were. On remove, existing is non-null because of the earlier
            // check.
            if(action=="create")db.ManagedDnsZones.Add(new ManagedDnsZone{DomainRecordId=id,DomainName=domain.DomainName}); else db.ManagedDnsZones.Remove(existing!);
            await db.SaveChangesAsync(); return action=="create"?"Authoritative zone created and BIND reconfigured. Publish saved DNS records separately and configure delegation/glue with the registrar.":"Managed zone removed from the BIND include. Zone files were retained.";
        }};
    }
    /// <summary>
    /// certificateId is passed only by CertificatePlan's install action. It selects one specific
    /// certificate instead of matching by hostname.
    /// </summary>
    private async Task<ServerPlan> WebsitePlan(int id,string action, int? certificateId = null) {
        Require(runner.Enabled,"Live Linux execution is disabled.");
        var app=await db.HostingApps.Include(x=>x.DomainRecord).SingleOrDefaultAsync(x=>x.Id==id)??throw new InvalidOperationException("Application not found.");
        // The binding host must be the domain itself or a subdomain of it. For domain site.test,
        // "site.test" and "app.site.test" pass, but "othersite.test" fails because the suffix must
        // start with a dot.
        Require(app.DomainRecord!=null && HostingInput.IsDomain(app.BindingHost)&& (app.BindingHost.Equals(app.DomainRecord.DomainName,StringComparison.OrdinalIgnoreCase) || app.BindingHost.EndsWith("."+app.DomainRecord.DomainName,StringComparison.OrdinalIgnoreCase)),"Select an existing domain and a binding hostname belonging to it.");
        // Runtime actions control only the application's systemd unit and never touch web server
        // configuration. "status" leaves the database alone; "stop" records Stopped, and start or
        // restart record Running.
        if(action is "start" or "stop" or "restart" or "status"){Require(HostingInput.IsService(app.ServiceOrAppPoolName),"Set a valid application systemd service name first. This controls the application runtime; website bindings use configure/remove.");var serviceArgs=new[]{action,app.ServiceOrAppPoolName+".service","--no-pager"};return new ServerPlan{Preview="systemctl "+string.Join(' ',serviceArgs),Apply=async _=>{var output=await runner.RunAsync("systemctl",serviceArgs);if(action!="status"){app.DeploymentStatus=action=="stop"?"Stopped":"Running";await db.SaveChangesAsync();}return output;}};}
        Require(action is "configure" or "disable" or "remove","Unsupported website operation.");
        var location=await hostingPaths.ResolveAsync(app);
        // Folder exclusivity is checked here for the preview and again inside Apply, since another
        // site could claim the folder in between.
        if(action=="configure") await hostingPaths.EnsureExclusiveAsync(app,location);
        var apache=location.Engine=="Apache";
        var marker=await db.ProvisionedWebsites.SingleOrDefaultAsync(x=>x.HostingAppId==id);
        Require(marker==null || marker.Provider=="Linux","This website is managed by another hosting provider.");
        // Each app gets its own "pelmefen-<id>.conf" file under the sites directory of Apache or
        // Nginx, depending on the resolved engine.
        var dir=apache?Setting("ApacheConfigRoot","/etc/apache2/sites-enabled"):NginxRoot;
        var path=ManagedFiles.Child(dir,"pelmefen-"+app.Id+".conf");
        // The newest active, unexpired certificate for the app's domain is chosen. Without
        // certificateId, it must match the binding host and must not be a DNS-01 certificate. With
        // certificateId, that exact row is used even if it was validated by DNS-01. When no
        // certificate is found, null is passed to the configuration builder.
        var certificate=await db.Certificates.Where(x=>x.DomainRecordId==app.DomainRecordId && (certificateId!=null? x.Id==certificateId : x.CommonName==app.BindingHost) && x.Status=="Active" && x.ValidTo>DateTime.UtcNow && (certificateId!=null||x.ValidationMethod!="Dns01")).OrderByDescending(x=>x.ValidTo).FirstOrDefaultAsync();
        // "disable" and "remove" both leave desired null, so both delete the managed vhost file
        // and mark the app Stopped.
        var desired=action=="configure"?LinuxWebsiteConfiguration.Build(app,location,Setting("PhpFpmSocket","/run/php/php8.3-fpm.sock"),certificate):null;
        var binary=apache?"apache2ctl":"nginx"; var testArgs=apache?new[]{"configtest"}:new[]{"-t"};
        var service=apache?Setting("ApacheServiceName","apache2"):"nginx";
        Require(HostingInput.IsService(service),"Configure a valid web server service name.");
        return new ServerPlan{Preview=$"{location.Engine} website: {action}\nFolder profile: {location.ProfileName}\nHosting root: {location.Root}\nWebsite directory: {location.Path}\nConfiguration: {path}\n\n{desired??"Remove only this managed virtual-host configuration. Website files are retained."}\n{binary} {string.Join(' ',testArgs)}\nsystemctl reload {service}\n{(apache?"Apache must already listen on the selected public port. PHP requires proxy_fcgi; reverse proxies require proxy and proxy_http; HTTPS requires ssl.\n":"")}An empty static website receives a welcome index.html. Existing website content is preserved.",Apply=async _=>
        {
            Require(runner.Enabled,"Live Linux execution is disabled.");
            if(action=="configure") await hostingPaths.EnsureExclusiveAsync(app,location);
            // The conflict test ignores this app and any app marked Stopped. A second running app
            // on the same hostname and HTTP port blocks configuration, but it never blocks
            // removal.
            Require(desired==null || !await db.HostingApps.AnyAsync(x=>x.Id!=app.Id && x.BindingHost==app.BindingHost && x.HttpPort==app.HttpPort && x.DeploymentStatus!="Stopped"),"Another registered application uses this hostname and HTTP port.");
            // Before the vhost that uses it is written, the certificate and key files are loaded
            // as a pair. The certificate must cover the binding host, wildcards included, and be
            // valid at this moment.
            if(desired!=null && certificate!=null && !string.IsNullOrWhiteSpace(certificate.CertificatePath)){using var x509=X509Certificate2.CreateFromPemFile(certificate.CertificatePath,certificate.PrivateKeyPath);Require(x509.MatchesHostname(app.BindingHost,true,true)&&x509.NotBefore.ToUniversalTime()<=DateTime.UtcNow&&x509.NotAfter.ToUniversalTime()>DateTime.UtcNow,"Use a matching, currently valid certificate/key pair.");}
            if(desired!=null){
                Directory.CreateDirectory(location.Path);
                // The welcome page is written only for static sites whose directory is completely
                // empty, so existing content is never replaced.
                if(app.Platform=="Static Site" && !Directory.EnumerateFileSystemEntries(location.Path).Any())await ManagedFiles.WriteAsync(ManagedFiles.Child(location.Path,"index.html"),HostingPaths.WelcomePage(app.BindingHost));
            }
            // Passing true refuses to overwrite a vhost file that lacks the "# Managed by
            // PelmeFen" header. If the config test or the reload fails, the previous file is
            // restored.
            await ApplyFiles(new(){[path]=desired},async()=>{await runner.RunAsync(binary,testArgs);return await runner.RunAsync("systemctl",["reload",service]);},true);
            // The tracking marker is dropped only after the file removal and reload have
            // succeeded.
            if(desired==null){
                if(marker!=null)db.ProvisionedWebsites.Remove(marker); app.DeploymentStatus="Stopped";
            }else{
                // A marker with Id 0 has not been saved yet, so it is added to the context. A
                // marker loaded from the database is only updated.
                if(marker==null)marker=new ProvisionedWebsite{HostingAppId=id,Provider="Linux"}; if(marker.Id==0)db.ProvisionedWebsites.Add(marker);
                marker.SiteName="pelmefen-"+id; marker.Hostname=app.BindingHost; marker.HttpPort=app.HttpPort; marker.HostingRootFolder=location.Root; marker.PhysicalPath=location.Path; marker.WebServer=location.Engine; app.HostingRootFolder=location.Root; app.PhysicalPath=location.Path; app.OperatingSystem=apache?"Linux Apache":"Linux Nginx"; app.DeploymentStatus="Configured";
            }
            // Marker and app changes are saved in one SaveChangesAsync call, after the web server
            // has accepted the new configuration.
            await db.SaveChangesAsync();
            return desired==null?"Managed website configuration removed. Content retained.":location.Engine+" hosting created: directory prepared, virtual host validated, and server reloaded. Application runtime health is checked separately.";
        }};
    }
    private async Task<ServerPlan> DnsPlan(int id,string action) {
        var record=await db.SubDomains.Include(x=>x.DomainRecord).SingleOrDefaultAsync(x=>x.Id==id)??throw new InvalidOperationException("DNS record not found.");
        Require(record.DomainRecord!=null && HostingInput.IsDomain(record.DomainRecord.DomainName),"Select an existing valid domain.");
        // DnsError returns an empty string when the record is valid, and its message is used as
        // the failure text otherwise.
        var invalid=HostingInput.DnsError(record);Require(invalid.Length==0,invalid);
        var domain=record.DomainRecord.DomainName;
        var host=Fqdn(record,domain);
        var server=Setting("DnsServer","127.0.0.1");Require(HostingInput.IsDomain(server)||System.Net.IPAddress.TryParse(server,out _),"Configure a valid DNS server hostname or IP.");
        // A lookup queries the configured server directly, with a five-second timeout and a single
        // try. It does not need a tracked record.
        if(action=="lookup")return new ServerPlan{Preview=$"dig @{server} {host} {record.RecordType} +noall +answer",Apply=_=>runner.RunAsync("dig",["@"+server,host,record.RecordType,"+noall","+answer","+time=5","+tries=1"],null,false)};
        Require(action is "publish" or "remove","Unsupported DNS operation.");
        // The published row holds the exact host, type and value last sent. It lets a later
        // publish or remove delete precisely that old value, even after the saved record has been
        // edited.
        var published=await db.PublishedDnsRecords.SingleOrDefaultAsync(x=>x.SubDomainRecordId==id);
        Require(published==null || published.Provider=="Linux","This record is tracked by another DNS provider.");
        Require(action!="remove" || published!=null,"This record has no tracked published value to remove.");
        var script="server " + server + "\nzone " + domain + ".\n";
        if(published!=null){Require(published.Zone==domain,"Remove the previously published record before moving it to another zone.");script+=$"update delete {published.Host} {published.RecordType} {published.Value}\n";}
        // Disabled records can still be removed, but they cannot be published.
        if(action=="publish"){Require(record.Status!="Disabled","Enable the DNS record before publishing it.");script+=$"update add {host} {record.Ttl} {record.RecordType} {DnsValue(record)}\n";}
        script+="send\n";
        var keyPath=Setting("DnsKeyFile","/etc/bind/pelmefen.key");
        return new ServerPlan{Preview="nsupdate -k "+keyPath+"\n\n"+script+"\nRequires an existing authoritative BIND zone allowing updates with the configured TSIG key.",Apply=async _=>{
            // The script is passed to nsupdate on standard input, and the TSIG key file authorizes
            // the update.
            var output=await runner.RunAsync("nsupdate",["-v","-k",keyPath],script);
            // On publish, the stored row is overwritten with the newly sent host, type and value,
            // so the next change deletes what is currently served.
            if(action=="remove")db.PublishedDnsRecords.Remove(published!);
            else {published??=new PublishedDnsRecord{SubDomainRecordId=id};if(published.Id==0)db.PublishedDnsRecords.Add(published);published.Zone=domain;published.Host=host;published.RecordType=record.RecordType;published.Value=DnsValue(record);}
            await db.SaveChangesAsync();
            return "Authoritative DNS update accepted. Resolver caches may retain the previous value until TTL expires.\n"+output;
        }};
    }
    private async Task<ServerPlan> CertificatePlan(int id,string action){
        var certificate=await db.Certificates.FindAsync(id)??throw new InvalidOperationException("Certificate record not found.");
        // This check runs before the action check. For issue and renew, the common name must be a
        // concrete, valid hostname, while install skips the test because HTTP validation is not
        // involved.
        Require(action=="install"||(HostingInput.IsDomain(certificate.CommonName)&&!certificate.CommonName.StartsWith("*.")),"HTTP validation requires a concrete hostname. Wildcard issuance needs a separate DNS challenge provider.");
        Require(action is "issue" or "renew" or "install","Unsupported certificate operation.");
        // Staging certificates are refused for every action, including install.
        Require(!certificate.IsStaging,"Staging certificates cannot be installed in production.");
        // DNS-01 certificates can only be installed here; renewing them requires TXT validation
        // that this planner does not perform.
        Require(certificate.ValidationMethod!="Dns01" || action=="install","Use the DNS certificate workflow to renew this certificate with fresh TXT validation.");
        if(action=="install"){
            var website=await db.HostingApps.FirstOrDefaultAsync(x=>x.DomainRecordId==certificate.DomainRecordId && (certificate.HostingAppId!=null? x.Id==certificate.HostingAppId : x.BindingHost==certificate.CommonName))??throw new InvalidOperationException("Register a website with this certificate hostname first.");
            Require(certificate.Status=="Active" && certificate.ValidTo!=null && certificate.ValidTo>DateTime.UtcNow,"Import or issue a valid certificate first.");
            // Install reuses the website planner with this certificate's id. The preview and Apply
            // are exactly those of a "configure" on the matching site, including its checks and
            // rollback.
            var certificateWebsitePlan=await WebsitePlan(website.Id,"configure",certificate.Id);
            return new ServerPlan{Preview="Install the selected active certificate using the website configuration below.\n"+certificateWebsitePlan.Preview,Apply=certificateWebsitePlan.Apply};
        }
        // The certificate's own contact address wins, and the configured AcmeEmail is used when it
        // is blank. Control characters are refused, so the address cannot break the argument list.
        var contact=string.IsNullOrWhiteSpace(certificate.AcmeContactEmail)?Setting("AcmeEmail",""):certificate.AcmeContactEmail; Require(new EmailAddressAttribute().IsValid(contact) && !contact.Any(char.IsControl),"Set HostingAgent:AcmeEmail to your certificate contact address.");
        var app=await db.HostingApps.FirstOrDefaultAsync(x=>x.DomainRecordId==certificate.DomainRecordId && (certificate.HostingAppId!=null? x.Id==certificate.HostingAppId : x.BindingHost==certificate.CommonName));
        // Certbot's authenticator follows the engine of the matching website. When no website
        // matches, the configured LinuxWebServer, defaulting to Nginx, is used.
        var engine=app==null?Setting("LinuxWebServer","Nginx"):(await hostingPaths.ResolveAsync(app)).Engine;
        // Issue requests the common name as the Certbot certificate name. This makes the live
        // folder read back in Apply match the common name. Renew reuses the settings Certbot saved
        // for that name.
        var args=action=="issue"?new[]{engine=="Apache"?"--apache":"--nginx","--non-interactive","--agree-tos","--email",contact,"--cert-name",certificate.CommonName,"-d",certificate.CommonName,"--redirect","--server","https://acme-v02.api.letsencrypt.org/directory"}:["renew","--cert-name",certificate.CommonName,"--non-interactive","--server","https://acme-v02.api.letsencrypt.org/directory"];
        // Each extra name from the comma-separated SAN list becomes another "-d" pair. The common
        // name is skipped because it is already the first domain.
        if(action=="issue" && !string.IsNullOrWhiteSpace(certificate.SubjectAlternativeNames)) args=args.Concat(certificate.SubjectAlternativeNames.Split(',').Where(n=>n!=certificate.CommonName).SelectMany(n=>new[]{"-d",n})).ToArray();
        return new ServerPlan{Preview="certbot "+string.Join(' ',args)+"\nThe hostname must resolve to this server, port 80 must be reachable, and the selected web server must already serve it. Renewal uses Certbot's saved authenticator.",Apply=async _=>{
            var output=await runner.RunAsync("certbot",args);
            var folder=ManagedFiles.Child(Setting("LetsEncryptRoot","/etc/letsencrypt/live"),certificate.CommonName);
            var certPath=Path.Combine(folder,"fullchain.pem");
            // The issued chain is re-read from disk after Certbot exits. Its hostname check and
            // dates then come from the actual file rather than from Certbot's output.
            using var issued=X509Certificate2.CreateFromPem(await File.ReadAllTextAsync(certPath));
            Require(issued.MatchesHostname(certificate.CommonName,true,true),"The issued certificate does not match the requested hostname.");
            // Status is derived from the issued expiry, so a certificate that is already expired
            // is stored as Expired rather than Active.
            certificate.AcmeRenewalId=certificate.CommonName;certificate.CertificatePath=certPath;certificate.PrivateKeyPath=Path.Combine(folder,"privkey.pem"); certificate.ValidFrom=issued.NotBefore.ToUniversalTime(); certificate.ValidTo=issued.NotAfter.ToUniversalTime(); certificate.Issuer=issued.Issuer; certificate.Status=certificate.ValidTo>DateTime.UtcNow?"Active":"Expired";
            await db.SaveChangesAsync(); return output;
        }};
    }
    private async Task<ServerPlan> FirewallPlan(int id,string action){
        // Status ignores id and reads no rule, so it works even when no firewall rule exists.
        if(action=="status")return new ServerPlan{Preview="ufw status verbose",Apply=_=>runner.RunAsync("ufw",["status","verbose"])};
        var rule=await db.FirewallRules.FindAsync(id)??throw new InvalidOperationException("Firewall rule not found.");
        // All data-annotation attributes on the rule are validated, and every error message is
        // joined into one failure text.
        var results=new List<ValidationResult>();Require(Validator.TryValidateObject(rule,new ValidationContext(rule),results,true),string.Join(" ",results.Select(x=>x.ErrorMessage)));
        Require(action is "apply" or "remove","Unsupported firewall operation.");
        Require(action!="apply"||rule.Enabled,"Enable this rule before applying it.");
        var args=new List<string>();
        // Remove prepends "delete" to the same rule specification used to add it, so ufw can match
        // the existing rule.
        if(action=="remove")args.Add("delete");
        args.AddRange([rule.Action,rule.Direction,"proto",rule.Protocol,"from",rule.Direction=="in"?rule.Source:"any","to",rule.Direction=="out"?rule.Source:"any","port",rule.Port.ToString(),"comment","PelmeFen-"+rule.Id]);
        return new ServerPlan{Preview="ufw "+string.Join(' ',args)+"\nRule ordering and UFW activation are managed on the server. Check status before changing access rules.",Apply=async _=>{
            var output=await runner.RunAsync("ufw",args); rule.AppliedStatus=action=="remove"?"Removed":"Applied"; await db.SaveChangesAsync(); return output;
        }};
    }
    private async Task<ServerPlan> MailPlan(int id,string action){
        var account=await db.EmailAccounts.Include(x=>x.DomainRecord).SingleOrDefaultAsync(x=>x.Id==id)??throw new InvalidOperationException("Email account not found.");
        Require(action is "provision" or "password" or "sync" or "remove","Unsupported email operation.");
        // Addresses must already be lowercase. The local part is one to sixty-four characters and
        // starts with a letter or digit.
        Require(Regex.IsMatch(account.EmailAddress,"^[a-z0-9][a-z0-9._+-]{0,63}@[a-z0-9.-]+$"),"Use a mailbox name containing lowercase letters, digits, dots, _, +, or -.");
        // The domain comparison is ordinal and case-sensitive, which matches the lowercase-only
        // rule above.
        Require(account.DomainRecord!=null&&account.EmailAddress.EndsWith("@"+account.DomainRecord.DomainName,StringComparison.Ordinal),"The mailbox must belong to its selected domain.");
        // A quota is one to six digits without a leading zero, then MB or GB in any case,
        // optionally after spaces; "500 MB" and "10gb" both pass.
        Require(Regex.IsMatch(account.MailboxSize,"^[1-9][0-9]{0,5}\\s*(MB|GB)$",RegexOptions.IgnoreCase),"Set a valid mailbox quota.");
        var credential=await db.MailboxCredentials.SingleOrDefaultAsync(x=>x.EmailAccountId==id);
        // Only provision and password actions accept a new password. Sync and remove need an
        // existing credential row.
        var needsPassword=action is "provision" or "password"; Require(needsPassword || credential!=null, "Provision this mailbox first.");
        var root=Setting("MailRoot","/var/vmail");var mapRoot=Setting("MailConfigRoot","/etc/pelmefen/mail");var parts=account.EmailAddress.Split('@');var home=ManagedFiles.Child(root,parts[1]+"/"+parts[0]);
        return new ServerPlan{NeedsPassword=needsPassword,Preview=$"Email: {account.EmailAddress}\nOperation: {action}\nMailbox: {home}/Maildir\nQuota: {account.MailboxSize}\nWrite panel-managed Postfix domains/mailboxes maps and Dovecot passwd file in {mapRoot}.\npostmap the Postfix maps; check Postfix/Dovecot configuration; reload both services.\nNew passwords are hashed via openssl stdin and are never saved or logged in plaintext.\nRequires the virtual-mail configuration described in Docs/HOSTING_OPERATIONS.md. Removal revokes panel-managed access and delivery; existing message files are retained.",Apply=async password=>{
            // The password comes from the Apply argument rather than from the plan, so it never
            // appears in the preview.
            if(needsPassword){Require(password is {Length:>=12 and <=128} && !password.Any(char.IsControl),"Use a mailbox password of 12–128 characters without control characters.");
                // The password reaches openssl on standard input rather than in the argument list.
                // A SHA-512 crypt result must start with "$6$" and contain no whitespace.
                var hash=(await runner.RunAsync("openssl",["passwd","-6","-stdin"],password+"\n",true)).Trim();Require(hash.StartsWith("$6$")&&!hash.Any(char.IsWhiteSpace),"Mailbox password hashing failed.");
                if(credential==null){credential=new MailboxCredential{EmailAccountId=id};}if(credential.Id==0)db.MailboxCredentials.Add(credential);
                // The Dovecot scheme prefix tells the passwd-file reader how the stored hash was
                // made.
                credential.PasswordHash="{SHA512-CRYPT}"+hash;}
                // All mail files are rebuilt from every account and credential in the database.
                // The current account's new hash or removal is applied on top, because those
                // changes are not saved yet.
                var accounts=await db.EmailAccounts.AsNoTracking().OrderBy(x=>x.EmailAddress).ToListAsync();var credentials=await db.MailboxCredentials.AsNoTracking().ToDictionaryAsync(x=>x.EmailAccountId,x=>x.PasswordHash);
                if(action=="remove")credentials.Remove(id);else credentials[id]=credential!.PasswordHash;
                // Mailbox files are owned by a dedicated UID and GID, each 5000 unless configured
                // and never below 1000.
                var uid=config.GetValue<int?>("HostingAgent:MailUid")??5000;var gid=config.GetValue<int?>("HostingAgent:MailGid")??5000;Require(uid>=1000 && gid>=1000,"Configure a dedicated virtual-mail UID and GID of at least 1000.");
                System.Text.StringBuilder maps=new(),auth=new();SortedSet<string> domains=new(StringComparer.Ordinal);
                // Each included account must not be Disabled and must have a credential, and each
                // gets a mailbox map line and a domain entry. Only Active accounts get a Dovecot
                // login line. The quota is upper-cased and stripped of spaces and "B", so "10 GB"
                // becomes "10G" and "500mb" becomes "500M".
                foreach(var c in accounts.Where(x=>x.Status!="Disabled"&&credentials.ContainsKey(x.Id))){Require(Regex.IsMatch(c.EmailAddress,"^[a-z0-9][a-z0-9._+-]{0,63}@[a-z0-9.-]+$")&&Regex.IsMatch(c.MailboxSize,"^[1-9][0-9]{0,5}\\s*(MB|GB)$",RegexOptions.IgnoreCase),"An existing mailbox has invalid settings; correct it before synchronizing mail.");var p=c.EmailAddress.Split('@');domains.Add(p[1]);maps.AppendLine(c.EmailAddress+" "+p[1]+"/"+p[0]+"/Maildir/");if(c.Status=="Active"){var quota=Regex.Replace(c.MailboxSize.ToUpperInvariant(),"\\s|B","");auth.AppendLine($"{c.EmailAddress}:{credentials[c.Id]}:{uid}:{gid}::{ManagedFiles.Child(root,p[1]+"/"+p[0])}::userdb_quota_rule=*:storage={quota}");}}
                // The Maildir folders cur, new and tmp are created and handed to the mail UID and
                // GID, except on remove, which leaves the mailbox files in place.
                if(action!="remove"){foreach(var sub in new[]{"cur","new","tmp"})Directory.CreateDirectory(ManagedFiles.Child(root,parts[1]+"/"+parts[0]+"/Maildir/"+sub));await runner.RunAsync("chown",["-R",uid+":"+gid,home]);}
                var mailboxMap=ManagedFiles.Child(mapRoot,"mailboxes");var domainsMap=ManagedFiles.Child(mapRoot,"domains");var passwdFile=ManagedFiles.Child(mapRoot,"users");
                // The Postfix maps are rebuilt with postmap, and the passwd file is restricted to
                // owner read-write and group read for the dovecot group. Both configurations are
                // checked before Postfix and Dovecot reload. Any failure restores all three text
                // files.
                await ApplyFiles(new(){[mailboxMap]=maps.ToString(),[domainsMap]=string.Join('\n',domains.Select(x=>x+" OK"))+"\n",[passwdFile]=auth.ToString()},async()=>{await runner.RunAsync("postmap",[mailboxMap]);await runner.RunAsync("postmap",[domainsMap]);await runner.RunAsync("chown",["root:dovecot",passwdFile]);if(OperatingSystem.IsLinux())File.SetUnixFileMode(passwdFile,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.GroupRead);await runner.RunAsync("postfix",["check"]);await runner.RunAsync("doveconf",["-n"]);await runner.RunAsync("systemctl",["reload","postfix"]);return await runner.RunAsync("systemctl",["reload","dovecot"]);},secret:true);
                // The credential row is deleted only after the rewritten files and reloads have
                // succeeded; credential is non-null here because of the earlier provisioning
                // check.
                if(action=="remove")db.MailboxCredentials.Remove(credential!);
                // Remove marks the account Disabled, so later rebuilds leave it out even if a
                // credential were added again.
                account.Status=action=="remove"?"Disabled":account.Status;await db.SaveChangesAsync();
                return "Panel-managed mail configuration synchronized. Existing messages were retained. Verify IMAP and SMTP using the configured server hostname.";
        }};
    }
    /// <summary>
    /// Applies a set of whole-file changes, where a null value means delete the file, then runs
    /// validateAndReload. Every original is captured before anything is written. When
    /// requireManagedHeader is true, an existing file lacking the "# Managed by PelmeFen" header
    /// stops the call before any change.
    /// </summary>
    private static async Task ApplyFiles(Dictionary<string,string?> changes,Func<Task<string>> validateAndReload,bool requireManagedHeader=false,bool secret=false){
        Dictionary<string,string?> originals=new();
        // A missing file is recorded as null, so a rollback deletes a file that did not exist
        // before rather than leaving a new one behind.
        foreach(var change in changes){ManagedFiles.Child(Path.GetDirectoryName(change.Key)!,Path.GetFileName(change.Key));var original=File.Exists(change.Key)?await File.ReadAllTextAsync(change.Key):null;Require(!requireManagedHeader||original==null||original.StartsWith("# Managed by PelmeFen"),"Refusing to replace a configuration not owned by this panel.");originals[change.Key]=original;}
        // Writes and deletions happen in dictionary order, and validation runs only after all
        // files are in place; its returned output is not used here.
        try{foreach(var change in changes){if(change.Value==null){if(File.Exists(change.Key))File.Delete(change.Key);}else await ManagedFiles.WriteAsync(change.Key,change.Value,secret);}await validateAndReload();}
        catch(Exception failure){foreach(var original in originals){if(original.Value==null){if(File.Exists(original.Key))File.Delete(original.Key);}else await ManagedFiles.WriteAsync(original.Key,original.Value,secret);}throw new InvalidOperationException("Server configuration validation or reload failed. Managed text files were restored. Generated map databases or a partially reloaded service may need manual recovery. Cause: "+failure.Message,failure);}
    }
}
