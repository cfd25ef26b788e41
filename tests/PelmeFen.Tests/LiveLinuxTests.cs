/*
 * Runs HostingControlService jobs live against a LiveLinux panel, whose files live under Root and
 * whose commands are recorded in Calls. Each test gets its own panel, one service scope, and the
 * domain example.org saved in the constructor. The service and the AppDbContext come from that
 * same scope, so entities the test adds are the ones the jobs read and update. Run builds a job
 * for a module, id and action, applies it with an optional password, and returns its output.
 * Dispose releases the scope before the panel that owns its services.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Tests;

/// <summary>
/// The jobs of HostingControlService live on Linux, through the stand-ins.
/// </summary>
public class LiveLinuxTests : IDisposable
{
    readonly LiveLinux panel = new();
    readonly IServiceScope scope;
    readonly AppDbContext db;
    readonly HostingControlService hosting;
    /// <summary>
    /// The zone test expects this name server to get an A record pointing at 127.0.0.1.
    /// </summary>
    readonly DomainRecord domain = new() { DomainName = "example.org", NameServers = "ns1.example.org" };
    string Root => panel.Root;

    public LiveLinuxTests()
    {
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
    }

    /// <summary>
    /// BuildAsync only prepares the job; nothing is changed until Apply runs it.
    /// </summary>
    async Task<string> Run(string module, int id, string action, string password = "")
        => await (await hosting.BuildAsync(module, id, action)).Apply(password);

    async Task<HostingApp> Website()
    {
        // The binding host, not the domain, names the certificate folder and server_name used in
        // the tests below.
        var app = new HostingApp { DomainRecordId = domain.Id, ApplicationName = "Shop", Platform = "Static Site", OperatingSystem = "Linux Nginx", BindingHost = "www.example.org" };
        db.HostingApps.Add(app);
        await db.SaveChangesAsync();
        return app;
    }

    [Fact]
    public async Task ZoneCreateWritesTheZoneAndReconfiguresBind()
    {
        await Run("DNSZone", domain.Id, "create");
        var zoneFile = Path.Combine(Root, "zones", "db.example.org");
        // The zone file is named db.<domain> under Root/zones.
        Assert.Contains("ns1.example.org. IN A 127.0.0.1", File.ReadAllText(zoneFile));
        Assert.Contains($"zone \"example.org\" {{ type primary; file \"{zoneFile}\";", File.ReadAllText(Path.Combine(Root, "pelmefen-zones.conf")));
        // The zone and the configuration are both checked, in this order, before BIND is told to
        // reconfigure.
        Assert.Contains($"named-checkzone example.org {zoneFile}\nnamed-checkconf\nrndc reconfig\n", panel.Calls);
        Assert.True(await db.ManagedDnsZones.AnyAsync(x => x.DomainRecordId == domain.Id));
    }

    [Fact]
    public async Task PublishedRecordIsFoundByLookup()
    {
        var record = new SubDomainRecord { DomainRecordId = domain.Id, HostName = "www", RecordType = "A", TargetValue = "192.0.2.20" };
        db.SubDomains.Add(record);
        await db.SaveChangesAsync();
        await Run("DNS", record.Id, "publish");
        Assert.Contains("www.example.org A 3600 192.0.2.20", File.ReadAllText(panel.Records));
        // Publishing appends the record to panel.Records. A lookup then reads it back as a
        // tab-separated answer with a trailing dot on the name.
        Assert.Contains("www.example.org.\t3600\tIN\tA\t192.0.2.20", await Run("DNS", record.Id, "lookup"));
    }

    [Fact]
    public async Task CertificateRequestedAndInstalledThroughThePagesReachesTheSiteFile()
    {
        var app = await Website();
        await Run("Websites", app.Id, "configure");
        var client = await panel.SignedInClientAsync();
        var issue = await client.PostFormAsync("/Ssl/LetsEncrypt", new() { ["HostingAppId"] = app.Id.ToString(), ["ContactEmail"] = "hostmaster@example.org", ["ValidationMethod"] = "Http" }, $"/Ssl/LetsEncrypt?appId={app.Id}");
        // acceptTerms must be passed for the Let's Encrypt request to run.
        Assert.Contains("Succeeded", await LiveLinux.ExecuteAsync(client, issue, acceptTerms: true));
        var certificate = await db.Certificates.AsNoTracking().SingleAsync(x => x.HostingAppId == app.Id);
        Assert.Equal("Active", certificate.Status);
        Assert.Equal(Path.Combine(Root, "letsencrypt", "www.example.org", "fullchain.pem"), certificate.CertificatePath);
        // A new certificate has to be valid for more than 80 days.
        Assert.True(certificate.ValidTo > DateTime.UtcNow.AddDays(80));

        var install = await client.PostFormAsync("/Ssl/Install", new() { ["CertificateId"] = certificate.Id.ToString(), ["HostingAppId"] = app.Id.ToString() }, $"/Ssl/Install?certificateId={certificate.Id}");
        Assert.Contains("Succeeded", await LiveLinux.ExecuteAsync(client, install));
        // The site file is named pelmefen-<app id>.conf. Once the certificate is installed, it
        // gains a 443 block that points at the stored key path.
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
        // The line holds an SHA512-CRYPT hash with uid and gid 5000, never the plain password
        // passed to Run.
        Assert.Matches(@"^info@example\.org:\{SHA512-CRYPT\}\$6\$[^:]+:5000:5000::", File.ReadAllText(Path.Combine(Root, "mail", "users")));
        Assert.Contains("info@example.org example.org/info/Maildir/", File.ReadAllText(Path.Combine(Root, "mail", "mailboxes.db")));
        Assert.True(Directory.Exists(Path.Combine(Root, "vmail", "example.org", "info", "Maildir", "new")));
        Assert.Contains("postfix check\ndoveconf -n\nsystemctl reload postfix\nsystemctl reload dovecot\n", panel.Calls);
    }

    [Fact]
    public async Task AppliedFirewallRuleShowsInStatus()
    {
        var rule = new FirewallRule { Name = "Admin", Port = 8443 };
        db.FirewallRules.Add(rule);
        await db.SaveChangesAsync();
        await Run("Firewall", rule.Id, "apply");
        // Checked on the tracked rule itself: the job updated it through the same context.
        Assert.Equal("Applied", rule.AppliedStatus);
        // The status action reads the whole firewall, so id 0 is passed. Each applied rule carries
        // a PelmeFen-<rule id> comment.
        Assert.Matches($@"8443/tcp +ALLOW IN +Anywhere +# PelmeFen-{rule.Id}", await Run("Firewall", 0, "status"));
    }

    [Fact]
    public async Task FailedConfigTestRestoresTheSiteFile()
    {
        var app = await Website();
        var siteFile = Path.Combine(Root, "nginx", $"pelmefen-{app.Id}.conf");
        File.WriteAllText(siteFile, "# Managed by PelmeFen\nprevious\n");
        // Fail makes the nginx command fail with this text, so the configuration test after
        // writing the site file fails.
        panel.Fail("nginx", "nginx: [emerg] unknown directive");
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => Run("Websites", app.Id, "configure"));
        Assert.Contains("nginx: [emerg] unknown directive", failure.Message);
        // The earlier managed file must come back byte for byte, and no service reload may be
        // attempted after the failed test.
        Assert.Equal("# Managed by PelmeFen\nprevious\n", File.ReadAllText(siteFile));
        Assert.DoesNotContain("systemctl", panel.Calls);
    }
}
