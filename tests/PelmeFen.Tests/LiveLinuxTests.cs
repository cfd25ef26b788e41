using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Tests;

/// <summary>
/// The panel live on Linux through its real startup, with stubs/bin first on PATH and every
/// folder it writes in a temporary folder.
/// </summary>
public class LiveLinuxTests : IDisposable
{
    static readonly string Stubs = FindStubs();
    static readonly string[] Variables = ["PATH", "PELMEFEN_STUB_LOG", "PELMEFEN_DNS_RECORDS", "HostingAgent__LetsEncryptRoot", "HostingAgent__NginxConfigRoot"];
    readonly Dictionary<string, string?> saved = Variables.ToDictionary(x => x, Environment.GetEnvironmentVariable);
    readonly PanelFactory panel = new();
    readonly IServiceScope scope;
    readonly AppDbContext db;
    readonly HostingControlService hosting;
    readonly DomainRecord domain = new() { DomainName = "example.org", NameServers = "ns1.example.org" };
    string Root => panel.DataFolder;
    string Log => Path.Combine(Root, "log");
    string Calls => File.ReadAllText(Path.Combine(Log, "calls.log"));

    public LiveLinuxTests()
    {
        foreach (var folder in new[] { "www", "nginx", "zones", "letsencrypt", "mail", "vmail", "log" }) Directory.CreateDirectory(Path.Combine(Root, folder));
        File.WriteAllText(Path.Combine(Root, "pelmefen.key"), "key \"pelmefen\" { algorithm hmac-sha256; secret \"c3RhbmQtaW4=\"; };\n");
        foreach (var (key, value) in new Dictionary<string, string>
        {
            ["Provider"] = "Linux", ["Mode"] = "Live", ["EnableCommandExecution"] = "true",
            ["LinuxRoot"] = Path.Combine(Root, "www"), ["NginxConfigRoot"] = Path.Combine(Root, "nginx"),
            ["DnsZoneRoot"] = Path.Combine(Root, "zones"), ["DnsZoneInclude"] = Path.Combine(Root, "pelmefen-zones.conf"),
            ["DnsKeyFile"] = Path.Combine(Root, "pelmefen.key"), ["DnsNameserverAddress"] = "127.0.0.1",
            ["LetsEncryptRoot"] = Path.Combine(Root, "letsencrypt"), ["MailConfigRoot"] = Path.Combine(Root, "mail"),
            ["MailRoot"] = Path.Combine(Root, "vmail"), ["AcmeEmail"] = "hostmaster@example.org",
        }) panel.Settings["HostingAgent:" + key] = value;
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + saved["PATH"]);
        Environment.SetEnvironmentVariable("PELMEFEN_STUB_LOG", Log);
        Environment.SetEnvironmentVariable("PELMEFEN_DNS_RECORDS", Path.Combine(Root, "records"));
        Environment.SetEnvironmentVariable("HostingAgent__LetsEncryptRoot", Path.Combine(Root, "letsencrypt"));
        Environment.SetEnvironmentVariable("HostingAgent__NginxConfigRoot", Path.Combine(Root, "nginx"));
        scope = panel.Services.CreateScope();
        db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        hosting = scope.ServiceProvider.GetRequiredService<HostingControlService>();
        db.Domains.Add(domain);
        db.SaveChanges();
    }

    public void Dispose()
    {
        scope.Dispose();
        panel.Dispose();
        foreach (var (key, value) in saved) Environment.SetEnvironmentVariable(key, value);
    }

    static string FindStubs()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "stubs", "bin"))) return Path.Combine(folder.FullName, "stubs", "bin");
        throw new DirectoryNotFoundException("stubs/bin not found above the test folder.");
    }

    async Task<string> Run(string module, int id, string action, string password = "")
        => await (await hosting.BuildAsync(module, id, action)).Apply(password);

    async Task<HostingApp> Website()
    {
        var app = new HostingApp { DomainRecordId = domain.Id, ApplicationName = "Shop", Platform = "Static Site", OperatingSystem = "Linux Nginx", BindingHost = "www.example.org" };
        db.HostingApps.Add(app);
        await db.SaveChangesAsync();
        return app;
    }

    [Fact]
    public async Task WebsiteConfigureWritesTheSiteFileAndReloadsNginx()
    {
        var app = await Website();
        await Run("Websites", app.Id, "configure");
        Assert.Contains("server_name www.example.org;", File.ReadAllText(Path.Combine(Root, "nginx", $"pelmefen-{app.Id}.conf")));
        Assert.True(File.Exists(Path.Combine(Root, "www", "www.example.org", "index.html")));
        Assert.Contains("nginx -t\nsystemctl reload nginx\n", Calls);
        Assert.Equal("Configured", app.DeploymentStatus);
    }

    [Fact]
    public async Task ZoneCreateWritesTheZoneAndReconfiguresBind()
    {
        await Run("DNSZone", domain.Id, "create");
        var zoneFile = Path.Combine(Root, "zones", "db.example.org");
        Assert.Contains("ns1.example.org. IN A 127.0.0.1", File.ReadAllText(zoneFile));
        Assert.Contains($"zone \"example.org\" {{ type primary; file \"{zoneFile}\";", File.ReadAllText(Path.Combine(Root, "pelmefen-zones.conf")));
        Assert.Contains($"named-checkzone example.org {zoneFile}\nnamed-checkconf\nrndc reconfig\n", Calls);
        Assert.True(await db.ManagedDnsZones.AnyAsync(x => x.DomainRecordId == domain.Id));
    }

    [Fact]
    public async Task PublishedRecordIsFoundByLookup()
    {
        var record = new SubDomainRecord { DomainRecordId = domain.Id, HostName = "www", RecordType = "A", TargetValue = "192.0.2.20" };
        db.SubDomains.Add(record);
        await db.SaveChangesAsync();
        await Run("DNS", record.Id, "publish");
        Assert.Contains("www.example.org A 3600 192.0.2.20", File.ReadAllText(Path.Combine(Root, "records")));
        Assert.Contains("www.example.org.\t3600\tIN\tA\t192.0.2.20", await Run("DNS", record.Id, "lookup"));
    }

    /// <summary>
    /// Runs the operation on the review page a form post led to, live, as its Execute form posts it.
    /// </summary>
    static async Task<string> ExecuteLive(HttpClient client, HttpResponseMessage review, bool acceptTerms = false)
    {
        var fields = Regex.Matches(await review.ReadPageAsync(), "<input type=\"hidden\"[^>]* name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        fields["ApplyChanges"] = "true";
        if (acceptTerms) fields["AcceptAcmeTerms"] = "true";
        return await (await client.PostFormAsync("/HostingOperations/Execute", fields, review.RequestMessage!.RequestUri!.PathAndQuery)).ReadPageAsync();
    }

    [Fact]
    public async Task CertificateRequestedAndInstalledThroughThePagesReachesTheSiteFile()
    {
        var app = await Website();
        await Run("Websites", app.Id, "configure");
        var client = await panel.SignedInClientAsync();
        var issue = await client.PostFormAsync("/Ssl/LetsEncrypt", new() { ["HostingAppId"] = app.Id.ToString(), ["ContactEmail"] = "hostmaster@example.org", ["ValidationMethod"] = "Http" }, $"/Ssl/LetsEncrypt?appId={app.Id}");
        Assert.Contains("Succeeded", await ExecuteLive(client, issue, acceptTerms: true));
        var certificate = await db.Certificates.AsNoTracking().SingleAsync(x => x.HostingAppId == app.Id);
        Assert.Equal("Active", certificate.Status);
        Assert.Equal(Path.Combine(Root, "letsencrypt", "www.example.org", "fullchain.pem"), certificate.CertificatePath);
        Assert.True(certificate.ValidTo > DateTime.UtcNow.AddDays(80));

        var install = await client.PostFormAsync("/Ssl/Install", new() { ["CertificateId"] = certificate.Id.ToString(), ["HostingAppId"] = app.Id.ToString() }, $"/Ssl/Install?certificateId={certificate.Id}");
        Assert.Contains("Succeeded", await ExecuteLive(client, install));
        var site = File.ReadAllText(Path.Combine(Root, "nginx", $"pelmefen-{app.Id}.conf"));
        Assert.Contains("listen 443 ssl;", site);
        Assert.Contains("ssl_certificate_key " + certificate.PrivateKeyPath + ";", site);
    }

    [Fact]
    public async Task ProvisionedMailboxGetsMapsAndAHashedPassword()
    {
        var account = new EmailAccount { DomainRecordId = domain.Id, EmailAddress = "info@example.org", MailboxSize = "1 GB" };
        db.EmailAccounts.Add(account);
        await db.SaveChangesAsync();
        await Run("Email", account.Id, "provision", "a mailbox password");
        Assert.Matches(@"^info@example\.org:\{SHA512-CRYPT\}\$6\$[^:]+:5000:5000::", File.ReadAllText(Path.Combine(Root, "mail", "users")));
        Assert.Contains("info@example.org example.org/info/Maildir/", File.ReadAllText(Path.Combine(Root, "mail", "mailboxes.db")));
        Assert.True(Directory.Exists(Path.Combine(Root, "vmail", "example.org", "info", "Maildir", "new")));
        Assert.Contains("postfix check\ndoveconf -n\nsystemctl reload postfix\nsystemctl reload dovecot\n", Calls);
    }

    [Fact]
    public async Task AppliedFirewallRuleShowsInStatus()
    {
        var rule = new FirewallRule { Name = "Admin", Port = 8443 };
        db.FirewallRules.Add(rule);
        await db.SaveChangesAsync();
        await Run("Firewall", rule.Id, "apply");
        Assert.Equal("Applied", rule.AppliedStatus);
        Assert.Matches($@"8443/tcp +ALLOW IN +Anywhere +# PelmeFen-{rule.Id}", await Run("Firewall", 0, "status"));
    }

    [Fact]
    public async Task DeploymentRunsAllItsSteps()
    {
        var publish = Directory.CreateDirectory(Path.Combine(Root, "publish")).FullName;
        File.WriteAllText(Path.Combine(publish, "Shop.dll"), "published");
        var units = Directory.CreateDirectory(Path.Combine(Root, "units")).FullName;
        db.LinuxServerSettings.Single().SystemdFolder = units;
        var job = new LinuxDeploymentJob { ApplicationName = "Shop", ServiceName = "shop", ApplicationPort = 5020, SourceFolder = publish, TargetFolder = Path.Combine(Root, "www", "shop") };
        db.LinuxDeploymentJobs.Add(job);
        await db.SaveChangesAsync();
        var client = await panel.SignedInClientAsync();
        var page = await (await client.PostFormAsync($"/LinuxDeployments/RunAll/{job.Id}", new(), $"/LinuxDeployments/Details/{job.Id}")).ReadPageAsync();
        Assert.Contains("All Steps Executed", page);
        Assert.Contains("Active: active (running)", page);
        Assert.Equal("published", File.ReadAllText(Path.Combine(Root, "www", "shop", "Shop.dll")));
        Assert.True(File.Exists(Path.Combine(units, "shop.service")));
        Assert.Contains("systemctl daemon-reload\nsystemctl enable shop\nsystemctl start shop\nsystemctl status shop --no-pager\n", Calls);
    }

    [Fact]
    public async Task FailedConfigTestRestoresTheSiteFile()
    {
        var app = await Website();
        var siteFile = Path.Combine(Root, "nginx", $"pelmefen-{app.Id}.conf");
        File.WriteAllText(siteFile, "# Managed by PelmeFen\nprevious\n");
        File.WriteAllText(Path.Combine(Log, "nginx.fail"), "nginx: [emerg] unknown directive");
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => Run("Websites", app.Id, "configure"));
        Assert.Contains("nginx: [emerg] unknown directive", failure.Message);
        Assert.Equal("# Managed by PelmeFen\nprevious\n", File.ReadAllText(siteFile));
        Assert.DoesNotContain("systemctl", Calls);
    }
}
