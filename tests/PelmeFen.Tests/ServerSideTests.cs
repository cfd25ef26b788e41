/*
 * Checks the Linux-side building blocks without the web pages: path containment in
 * ManagedFiles.Child, ServerCommandRunner execution, site files from LinuxWebsiteConfiguration,
 * service names and service files from LinuxHostingService, and AutomaticHostingService creation.
 * Runner builds a runner from in-memory settings, live or simulated. LivePanelAsync returns a
 * LiveLinux panel with a folder profile under its Root, plus a request for shop.example.com. Its
 * callers own the panel and dispose it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Tests;

public class ServerSideTests
{
    /// <summary>
    /// Only Mode differs between the two runners. EnableCommandExecution is true in both, so the
    /// simulated runner's refusal comes from Mode alone.
    /// </summary>
    static ServerCommandRunner Runner(bool live) => new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["HostingAgent:Provider"] = "Linux",
        ["HostingAgent:Mode"] = live ? "Live" : "Simulation",
        ["HostingAgent:EnableCommandExecution"] = "true"
    }).Build());

    [Fact]
    public void ChildRefusesAnEscapeAndKeepsWindowsRulesForAWindowsRoot()
    {
        // A trailing slash is dropped and "." is the root itself. ".." that climbs above the root
        // is refused.
        Assert.Equal("/srv/sites/a/b", ManagedFiles.Child("/srv/sites", "a/b/"));
        Assert.Equal("/srv/sites", ManagedFiles.Child("/srv/sites", "."));
        Assert.Throws<InvalidOperationException>(() => ManagedFiles.Child("/srv/sites", "a/../../etc"));
        // With a Windows root, forward slashes become backslashes. Both ".." escapes and a path on
        // another drive are refused.
        Assert.Equal(@"C:\PelmeFen\Sites\example.com\www", ManagedFiles.Child(@"C:\PelmeFen\Sites", "example.com/www"));
        Assert.Throws<InvalidOperationException>(() => ManagedFiles.Child(@"C:\PelmeFen\Sites", @"example.com\..\..\Windows"));
        Assert.Throws<InvalidOperationException>(() => ManagedFiles.Child(@"C:\PelmeFen\Sites", @"D:\other"));
    }

    [Fact]
    public async Task RunnerRefusesWhileDisabled()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Runner(live: false).RunAsync("true", []));
        Assert.Equal("Linux live execution is disabled.", error.Message);
    }

    [Fact]
    public async Task RunnerPassesArgumentsAndInputWithoutAShell()
    {
        // Each argument reaches sh as its own argv entry, so "a b;$HOME" is printed as given,
        // neither split nor expanded. cat then echoes the empty input, leaving "a b;$HOME\n".
        Assert.Equal("a b;$HOME\n", await Runner(live: true).RunAsync("sh", ["-c", "printf '%s\\n' \"$1\"; cat", "sh", "a b;$HOME"], ""));
        Assert.Equal("piped", await Runner(live: true).RunAsync("cat", [], "piped"));
    }

    [Fact]
    public async Task RunnerReportsAFailingCommandsOutputUnlessSensitive()
    {
        // The script writes to both streams and exits with 3. The error quotes both unless the
        // call is marked sensitive, in which case the output is withheld.
        string[] failing = ["-c", "echo out; echo err >&2; exit 3"];
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Runner(live: true).RunAsync("sh", failing));
        Assert.Contains("err", error.Message);
        Assert.Contains("out", error.Message);
        var withheld = await Assert.ThrowsAsync<InvalidOperationException>(() => Runner(live: true).RunAsync("sh", failing, null, sensitive: true));
        Assert.DoesNotContain("err", withheld.Message);
        Assert.Contains("withheld", withheld.Message);
    }

    /// <summary>
    /// HttpPort 80 is the port the site listens on, and Port 5000 is where an ASP.NET Core app is
    /// proxied.
    /// </summary>
    static HostingApp App(string platform) => new() { Platform = platform, BindingHost = "shop.example.com", HttpPort = 80, Port = 5000 };

    [Fact]
    public void SiteFileProxiesAnAspNetCoreAppOnNginx()
    {
        var text = LinuxWebsiteConfiguration.Build(App("ASP.NET Core"), new("Nginx", "/srv/sites", "/srv/sites/shop.example.com", "Linux Default"), "/run/php/php8.3-fpm.sock");
        // The site folder becomes root, and without a certificate no 443 listener is written.
        Assert.StartsWith("# Managed by PelmeFen\nserver {\n    listen 80;\n    server_name shop.example.com;\n    root /srv/sites/shop.example.com;\n", text);
        Assert.Contains("proxy_pass http://127.0.0.1:5000;", text);
        Assert.DoesNotContain("443", text);
    }

    [Fact]
    public void SiteFileHandsPhpToFpmOnApacheWithoutAListenLine()
    {
        var text = LinuxWebsiteConfiguration.Build(App("PHP"), new("Apache", "/srv/sites", "/srv/sites/shop.example.com", "Linux Apache"), "/run/php/php8.3-fpm.sock");
        Assert.StartsWith("# Managed by PelmeFen\n<VirtualHost *:80>\n    ServerName shop.example.com\n    DocumentRoot /srv/sites/shop.example.com\n", text);
        Assert.Contains("SetHandler \"proxy:unix:/run/php/php8.3-fpm.sock|fcgi://localhost\"", text);
        // On Apache the port appears only in the VirtualHost header, and PHP goes to the FPM
        // socket rather than through ProxyPass.
        Assert.DoesNotContain("Listen", text);
        Assert.DoesNotContain("ProxyPass", text);
    }

    [Fact]
    public void SiteFileGetsNoHttpsBlockForACertificateWithoutItsKeyFile()
    {
        // This certificate has no PrivateKeyPath, so no HTTPS block can be written and 443 never
        // appears.
        var certificate = new CertificateRecord { CertificatePath = "/etc/pelmefen/certs/shop/fullchain.pem" };
        Assert.DoesNotContain("443", LinuxWebsiteConfiguration.Build(App("Static Site"), new("Nginx", "/srv/sites", "/srv/sites/shop.example.com", "Linux Default"), "/run/php/php8.3-fpm.sock", certificate));
    }

    [Fact]
    public void SiteFileRefusesAPortOutOfRange()
    {
        var app = App("ASP.NET Core");
        // 70000 is above 65535, the largest TCP port, so Build refuses it and the error names the
        // port.
        app.HttpPort = 70000;
        var error = Assert.Throws<InvalidOperationException>(() => LinuxWebsiteConfiguration.Build(app, new("Nginx", "/srv/sites", "/srv/sites/shop.example.com", "Linux Default"), "/run/php/php8.3-fpm.sock"));
        Assert.Contains("port", error.Message);
    }

    /// <summary>
    /// The live panel with a folder profile for its website root, and a request for a new site.
    /// </summary>
    static async Task<(PanelFactory Panel, CreateHostingRequest Request)> LivePanelAsync()
    {
        var panel = new LiveLinux();
        using var scope = panel.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // "{host}" puts the site folder at Root/www/shop.example.com, inside the live panel's
        // folder.
        var profile = new HostingFolderSetting { ProfileName = "Temporary", OperatingSystem = "Linux Nginx", HostingRootFolder = Path.Combine(panel.Root, "www"), MainFolderPattern = "{host}" };
        db.HostingFolderSettings.Add(profile);
        await db.SaveChangesAsync();
        // example.com is seeded in every panel.
        var domain = db.Domains.Single(x => x.DomainName == "example.com");
        return (panel, new CreateHostingRequest { DomainRecordId = domain.Id, FolderProfileId = profile.Id, Hostname = "shop.example.com", Platform = "Static Site" });
    }

    [Fact]
    public async Task CreateReturnsTheSameOperationForARepeatedRequestId()
    {
        var (panel, request) = await LivePanelAsync();
        using (panel)
        {
            int first, second;
            // Each call gets its own scope, so the second call cannot reuse entities the first one
            // tracked. Both pass the same request object and therefore the same RequestId.
            using (var scope = panel.Services.CreateScope()) first = await scope.ServiceProvider.GetRequiredService<AutomaticHostingService>().CreateAsync(request, null);
            using (var scope = panel.Services.CreateScope()) second = await scope.ServiceProvider.GetRequiredService<AutomaticHostingService>().CreateAsync(request, null);
            Assert.Equal(first, second);
            using var check = panel.Services.CreateScope();
            var db = check.ServiceProvider.GetRequiredService<AppDbContext>();
            var operation = await db.HostingOperations.FindAsync(first);
            Assert.Equal(("Websites", request.RequestId), (operation!.Module, operation.RequestId));
            Assert.Equal("shop.example.com", db.HostingApps.Single(x => x.Id == operation.ResourceId).BindingHost);
            Assert.Single(db.HostingApps, x => x.BindingHost == "shop.example.com");
            // The repeated request returns the first operation, which is complete, and only one
            // site exists for the host.
            Assert.NotNull(operation.CompletedOn);
        }
    }

    [Fact]
    public async Task CreateRefusesAChangedApprovedPath()
    {
        var (panel, request) = await LivePanelAsync();
        using (panel)
        {
            using var scope = panel.Services.CreateScope();
            // The approved path differs from the path the folder profile gives. Creation is
            // refused before any app or operation is stored.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => scope.ServiceProvider.GetRequiredService<AutomaticHostingService>().CreateAsync(request, "/srv/elsewhere/shop.example.com"));
            Assert.Equal("Hosting settings changed after approval.", error.Message);
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            Assert.DoesNotContain(db.HostingApps, x => x.BindingHost == "shop.example.com");
            Assert.DoesNotContain(db.HostingOperations, x => x.RequestId == request.RequestId);
        }
    }

    [Fact]
    public void ServiceNamesAreNormalizedFromTheServiceOrApplicationName()
    {
        var linux = new LinuxHostingService(Runner(live: false));
        // An empty service name falls back to the application name: "My Shop!" is lowercased, the
        // space becomes "-" and "!" is dropped. "Shop_API" keeps its underscore.
        Assert.Equal("my-shop", linux.NormalizeServiceName("", "My Shop!"));
        Assert.Equal("shop_api", linux.NormalizeServiceName("Shop_API", "My Shop"));
        // "--" has no letter or digit, so the application name is used. When neither name has one,
        // the result is empty.
        Assert.Equal("blog", linux.NormalizeServiceName("--", "blog"));
        Assert.Equal("", linux.NormalizeServiceName("!!", " - "));
    }

    [Fact]
    public void ServiceFileRefusesSettingsThatWouldBreakIt()
    {
        var linux = new LinuxHostingService(Runner(live: false));
        // A ".." in the target folder is refused first. Then a newline in ServiceUser, which would
        // add an ExecStartPre line to the unit, is refused too.
        var job = new LinuxDeploymentJob { ApplicationName = "ShopApi", ServiceName = "", ApplicationPort = 5005, TargetFolder = "/var/www/../etc" };
        var server = new LinuxServerSetting { ServiceUser = "www-data" };
        Assert.Throws<InvalidOperationException>(() => linux.BuildServiceFile(job, server));
        job.TargetFolder = "/var/www/shopapi";
        server.ServiceUser = "www-data\nExecStartPre=/bin/sh";
        Assert.Throws<InvalidOperationException>(() => linux.BuildServiceFile(job, server));
    }
}
