using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Tests;

public class HostingPagesTests
{
    [Fact]
    public async Task HostingIsPreviewedAndCreationIsRefusedInSimulation()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var fields = Fields(await client.GetStringAsync("/Hosting/Create?domainId=1"), "/Hosting/Create");
        fields["Hostname"] = "shop.example.com";
        fields["submitAction"] = "preview";
        var preview = await (await client.PostFormAsync("/Hosting/Create", new(fields))).ReadPageAsync();
        Assert.Contains("Hostname: shop.example.com", preview);
        Assert.Contains("PREVIEW ONLY", preview);

        fields["submitAction"] = "create";
        Assert.Contains("Live Linux execution is disabled.", await (await client.PostFormAsync("/Hosting/Create", new(fields))).ReadPageAsync());
        Assert.False(Db(panel).HostingApps.Any(x => x.BindingHost == "shop.example.com"));
    }

    [Fact]
    public async Task HostnameOutsideTheDomainIsRefused()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var fields = Fields(await client.GetStringAsync("/Hosting/Create?domainId=1"), "/Hosting/Create");
        fields["Hostname"] = "shop.example.org";
        fields["submitAction"] = "preview";
        var page = await (await client.PostFormAsync("/Hosting/Create", fields)).ReadPageAsync();
        Assert.Contains("Enter the selected domain name or a subdomain belonging to it.", page);
        Assert.DoesNotContain("PREVIEW ONLY", page);
    }

    [Fact]
    public async Task HostingIsCreatedAndConfiguredLive()
    {
        using var panel = new LiveLinux();
        var client = await panel.SignedInClientAsync();
        var profileId = await AddProfileAsync(client, panel, "Test sites", Path.Combine(panel.Root, "www"));
        var fields = Fields(await client.GetStringAsync($"/Hosting/Create?domainId=1&profileId={profileId}"), "/Hosting/Create");
        fields["Hostname"] = "shop.example.com";
        fields["submitAction"] = "create";
        var details = await (await client.PostFormAsync("/Hosting/Create", fields, "/Hosting/Create")).ReadPageAsync();
        Assert.Contains("Succeeded", details);
        Assert.Contains("Nginx hosting created", details);

        var app = Db(panel).HostingApps.Single(x => x.BindingHost == "shop.example.com");
        Assert.Equal("Configured", app.DeploymentStatus);
        Assert.True(File.Exists(Path.Combine(panel.Root, "nginx", $"pelmefen-{app.Id}.conf")));
        Assert.True(File.Exists(Path.Combine(panel.Root, "www", "shop.example.com", "index.html")));
    }

    [Fact]
    public async Task ApplicationsAreListedSearchedAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        Assert.Contains("Demo Website", await (await client.GetAsync("/HostingApps?q=DEMO")).ReadPageAsync());
        Assert.Contains("No applications found.", await (await client.GetAsync("/HostingApps?q=nothing-like-it")).ReadPageAsync());

        var fields = Fields(await client.GetStringAsync("/HostingApps/Create?domainId=1"), "/HostingApps/Create");
        fields["ApplicationName"] = "Shop";
        fields["BindingHost"] = "shop.example.com";
        Assert.Contains("Shop", await (await client.PostFormAsync("/HostingApps/Create", fields)).ReadPageAsync());
        var shop = Db(panel).HostingApps.Single(x => x.ApplicationName == "Shop");

        var demo = Db(panel).HostingApps.Single(x => x.ApplicationName == "Demo Website");
        fields = Fields(await client.GetStringAsync($"/HostingApps/Edit/{demo.Id}"), $"/HostingApps/Edit/{demo.Id}");
        fields["ApplicationName"] = "Demo renamed";
        await (await client.PostFormAsync($"/HostingApps/Edit/{demo.Id}", fields)).ReadPageAsync();
        var renamed = Db(panel).HostingApps.Single(x => x.Id == demo.Id);
        Assert.Equal(("Demo renamed", "Running", demo.CreatedOn, demo.PhysicalPath), (renamed.ApplicationName, renamed.DeploymentStatus, renamed.CreatedOn, renamed.PhysicalPath));

        await client.PostFormAsync($"/HostingApps/Delete/{shop.Id}", new(), "/HostingApps");
        Assert.False(Db(panel).HostingApps.Any(x => x.Id == shop.Id));
    }

    [Fact]
    public async Task ConfiguredApplicationCannotBeDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var demo = Db(panel).HostingApps.Single(x => x.ApplicationName == "Demo Website");
        var page = await (await client.PostFormAsync($"/HostingApps/Delete/{demo.Id}", new(), "/HostingApps")).ReadPageAsync();
        Assert.Contains("Remove the related services or applied server configuration before deleting this record.", page);
        Assert.True(Db(panel).HostingApps.Any(x => x.Id == demo.Id));
    }

    [Fact]
    public async Task FolderProfilesAreAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = await AddProfileAsync(client, panel, "Second Linux", "/srv/sites");
        Assert.Contains("Second Linux", await (await client.GetAsync("/HostingFolders")).ReadPageAsync());

        var fields = Fields(await client.GetStringAsync($"/HostingFolders/Edit/{id}"), $"/HostingFolders/Edit/{id}");
        fields["ProfileName"] = "Second Linux renamed";
        await (await client.PostFormAsync($"/HostingFolders/Edit/{id}", fields)).ReadPageAsync();
        Assert.Equal("Second Linux renamed", Db(panel).HostingFolderSettings.Single(x => x.Id == id).ProfileName);

        await client.PostFormAsync($"/HostingFolders/Delete/{id}", new(), "/HostingFolders");
        Assert.False(Db(panel).HostingFolderSettings.Any(x => x.Id == id));
    }

    [Fact]
    public async Task DefaultFlagMovesBetweenProfilesOfOneServerPlatform()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var seeded = Db(panel).HostingFolderSettings.Single(x => x.ProfileName == "Linux Default");
        var id = await AddProfileAsync(client, panel, "Second Linux", "/srv/sites");
        Assert.False(Db(panel).HostingFolderSettings.Single(x => x.Id == seeded.Id).IsDefault);

        var fields = Fields(await client.GetStringAsync($"/HostingFolders/Edit/{seeded.Id}"), $"/HostingFolders/Edit/{seeded.Id}");
        fields["IsDefault"] = "true";
        await (await client.PostFormAsync($"/HostingFolders/Edit/{seeded.Id}", fields)).ReadPageAsync();
        var defaults = Db(panel).HostingFolderSettings.Where(x => x.OperatingSystem == "Linux Nginx" && x.IsDefault).Select(x => x.Id).ToList();
        Assert.Equal([seeded.Id], defaults);
    }

    [Fact]
    public async Task RelativeLinuxRootIsRefused()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var fields = Fields(await client.GetStringAsync("/HostingFolders/Create"), "/HostingFolders/Create");
        (fields["ProfileName"], fields["OperatingSystem"], fields["HostingRootFolder"]) = ("Relative", "Linux Nginx", "var/www");
        var page = await (await client.PostFormAsync("/HostingFolders/Create", fields)).ReadPageAsync();
        Assert.Contains("Enter an absolute Linux folder path without traversal or special characters.", page);
        Assert.False(Db(panel).HostingFolderSettings.Any(x => x.ProfileName == "Relative"));
    }

    [Fact]
    public async Task ReferencedProfileCannotBeDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = await AddProfileAsync(client, panel, "Used profile", "/srv/sites");
        using (var scope = panel.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.HostingApps.Single(x => x.ApplicationName == "Demo Website").HostingFolderSettingId = id;
            db.SaveChanges();
        }
        var page = await (await client.PostFormAsync($"/HostingFolders/Delete/{id}", new(), "/HostingFolders")).ReadPageAsync();
        Assert.Contains("Remove the related services or applied server configuration before deleting this record.", page);
        Assert.True(Db(panel).HostingFolderSettings.Any(x => x.Id == id));
    }

    [Fact]
    public async Task MailAccountsAreAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        Assert.Contains("admin@example.com", await (await client.GetAsync("/Emails?domainId=1")).ReadPageAsync());
        var fields = Fields(await client.GetStringAsync("/Emails/Create?domainId=1"), "/Emails/Create");
        fields["EmailAddress"] = "Sales@Example.com";
        Assert.Contains("sales@example.com", await (await client.PostFormAsync("/Emails/Create", fields)).ReadPageAsync());
        var account = Db(panel).EmailAccounts.Single(x => x.EmailAddress == "sales@example.com");

        fields = Fields(await client.GetStringAsync($"/Emails/Edit/{account.Id}"), $"/Emails/Edit/{account.Id}");
        fields["DisplayName"] = "Sales team";
        await (await client.PostFormAsync($"/Emails/Edit/{account.Id}", fields)).ReadPageAsync();
        var edited = Db(panel).EmailAccounts.Single(x => x.Id == account.Id);
        Assert.Equal(("Sales team", account.CreatedOn, account.ForcePasswordChange), (edited.DisplayName, edited.CreatedOn, edited.ForcePasswordChange));

        await client.PostFormAsync($"/Emails/Delete/{account.Id}", new(), "/Emails");
        Assert.False(Db(panel).EmailAccounts.Any(x => x.Id == account.Id));
    }

    [Fact]
    public async Task MailAddressOutsideItsDomainIsRefused()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var fields = Fields(await client.GetStringAsync("/Emails/Create?domainId=1"), "/Emails/Create");
        fields["EmailAddress"] = "sales@example.org";
        var page = await (await client.PostFormAsync("/Emails/Create", fields)).ReadPageAsync();
        Assert.Contains("The email address must belong to the selected domain.", page);
        Assert.False(Db(panel).EmailAccounts.Any(x => x.EmailAddress == "sales@example.org"));
    }

    [Fact]
    public async Task FirewallRulesAreAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = await AddRuleAsync(client, panel, "Web");
        var fields = Fields(await client.GetStringAsync($"/Firewall/Edit/{id}"), "/Firewall/Save");
        fields["Port"] = "8443";
        Assert.Contains("8443", await (await client.PostFormAsync("/Firewall/Save", fields, $"/Firewall/Edit/{id}")).ReadPageAsync());
        Assert.Equal(8443, Db(panel).FirewallRules.Single(x => x.Id == id).Port);

        await client.PostFormAsync($"/Firewall/Delete/{id}", new(), "/Firewall");
        Assert.False(Db(panel).FirewallRules.Any(x => x.Id == id));
    }

    [Fact]
    public async Task AppliedFirewallRuleCannotBeChangedOrDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = await AddRuleAsync(client, panel, "Web");
        var fields = Fields(await client.GetStringAsync($"/Firewall/Edit/{id}"), "/Firewall/Save");
        using (var scope = panel.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.FirewallRules.Single(x => x.Id == id).AppliedStatus = "Applied";
            db.SaveChanges();
        }
        fields["Port"] = "8443";
        Assert.Contains("Remove the applied server rule before changing its definition.", await (await client.PostFormAsync("/Firewall/Save", fields, $"/Firewall/Edit/{id}")).ReadPageAsync());
        Assert.Contains("Remove the server rule before deleting its saved definition.", await (await client.PostFormAsync($"/Firewall/Delete/{id}", new(), "/Firewall")).ReadPageAsync());
        Assert.Equal(443, Db(panel).FirewallRules.Single(x => x.Id == id).Port);
    }

    [Fact]
    public async Task OperationIsPreparedFromItsLinkSavedAsSimulationAndLogged()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = await AddRuleAsync(client, panel, "Web");
        var list = await (await client.GetAsync("/Firewall")).ReadPageAsync();
        var link = Regex.Match(list, $"href=\"(/HostingOperations/Prepare\\?module=Firewall&resourceId={id}&operation=apply)\"").Groups[1].Value;
        var review = await (await client.GetAsync(link)).ReadPageAsync();
        Assert.Contains("proto tcp", review);

        var details = await (await client.PostFormAsync("/HostingOperations/Execute", Fields(review, "/HostingOperations/Execute"), link)).ReadPageAsync();
        Assert.Contains("Simulated", details);
        Assert.Contains("SIMULATION ONLY", details);
        Assert.Equal("Not applied", Db(panel).FirewallRules.Single(x => x.Id == id).AppliedStatus);
        var operation = Db(panel).HostingOperations.Single(x => x.Module == "Firewall");
        Assert.Contains($"/HostingOperations/Details/{operation.Id}", await (await client.GetAsync("/HostingOperations")).ReadPageAsync());
    }

    [Fact]
    public async Task RepeatedRequestIdReturnsTheSameOperation()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var link = "/HostingOperations/Prepare?module=Firewall&resourceId=0&operation=status";
        var fields = Fields(await client.GetStringAsync(link), "/HostingOperations/Execute");
        var first = await client.PostFormAsync("/HostingOperations/Execute", new(fields), link);
        var second = await client.PostFormAsync("/HostingOperations/Execute", new(fields), link);
        Assert.Equal(first.RequestMessage!.RequestUri, second.RequestMessage!.RequestUri);
        Assert.Single(Db(panel).HostingOperations.Where(x => x.RequestId == fields["RequestId"]));
    }

    [Fact]
    public async Task OperationIsExecutedLive()
    {
        using var panel = new LiveLinux();
        var client = await panel.SignedInClientAsync();
        var demo = Db(panel).HostingApps.Single(x => x.ApplicationName == "Demo Website");
        var list = await (await client.GetAsync("/HostingApps")).ReadPageAsync();
        var link = Regex.Match(list, $"href=\"(/HostingOperations/Prepare\\?module=Websites&resourceId={demo.Id}&operation=restart)\"").Groups[1].Value;
        Assert.Contains("Succeeded", await LiveLinux.ExecuteAsync(client, await client.GetAsync(link)));
        Assert.Contains("systemctl restart pelmefen-example.service --no-pager\n", panel.Calls);
    }

    [Fact]
    public async Task WindowsPlansArePreviewedAndSavedAsSimulations()
    {
        using var panel = new PanelFactory();
        panel.Settings["HostingAgent:Provider"] = "Windows";
        var client = await panel.SignedInClientAsync();
        var db = Db(panel);
        var plans = new[]
        {
            ("Websites", db.HostingApps.Single(x => x.ApplicationName == "Demo Website").Id, "configure", "Windows IIS: configure"),
            ("DNS", db.SubDomains.Single(x => x.HostName == "www").Id, "publish", "Windows DNS record operation"),
            ("Email", db.EmailAccounts.Single(x => x.EmailAddress == "admin@example.com").Id, "provision", "SmarterMail REST API: provision")
        };
        foreach (var (module, id, action, preview) in plans)
        {
            var link = $"/HostingOperations/Prepare?module={module}&resourceId={id}&operation={action}";
            var review = await (await client.GetAsync(link)).ReadPageAsync();
            Assert.Contains(preview, review);
            var details = await (await client.PostFormAsync("/HostingOperations/Execute", Fields(review, "/HostingOperations/Execute"), link)).ReadPageAsync();
            Assert.Contains("SIMULATION ONLY", details);
        }
        Assert.All(Db(panel).HostingOperations.ToList(), x => Assert.Equal("Simulated", x.Status));
        Assert.False(Db(panel).ProvisionedWebsites.Any() || Db(panel).PublishedDnsRecords.Any() || Db(panel).ProvisionedMailboxes.Any());
    }

    [Fact]
    public async Task WebsiteFilesAreBrowsedUploadedDownloadedAndDeleted()
    {
        using var panel = new LiveLinux();
        var client = await panel.SignedInClientAsync();
        var site = Path.Combine(panel.Root, "www", "files.example.com");
        Directory.CreateDirectory(Path.Combine(site, "css"));
        File.WriteAllText(Path.Combine(site, "css", "site.css"), "body{}");
        int id;
        using (var scope = panel.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var app = new HostingApp { DomainRecordId = 1, ApplicationName = "Files", BindingHost = "files.example.com", OperatingSystem = "Linux Nginx" };
            db.HostingApps.Add(app);
            db.SaveChanges();
            id = app.Id;
        }
        var root = await (await client.GetAsync($"/WebFiles/Index/{id}")).ReadPageAsync();
        Assert.Contains($"/WebFiles/Index/{id}?relative=css", root);
        var css = await (await client.GetAsync($"/WebFiles/Index/{id}?relative=css")).ReadPageAsync();
        Assert.Contains($"/WebFiles/Index/{id}?relative=\"", css);
        Assert.Equal("body{}", await client.GetStringAsync($"/WebFiles/Download/{id}?relative=css%2Fsite.css"));

        Assert.Contains("Succeeded", await (await UploadAsync(client, id, "css", "extra.css", "p{}"u8.ToArray())).ReadPageAsync());
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("js/app.js").Open())) writer.Write("run()");
        Assert.Contains("Succeeded", await (await UploadAsync(client, id, "", "bundle.zip", zip.ToArray())).ReadPageAsync());
        Assert.Equal("p{}", File.ReadAllText(Path.Combine(site, "css", "extra.css")));
        Assert.Equal("run()", File.ReadAllText(Path.Combine(site, "js", "app.js")));

        var listing = $"/WebFiles/Index/{id}?relative=css";
        Assert.Contains("SIMULATION ONLY", await (await client.PostFormAsync("/WebFiles/Delete", new() { ["id"] = $"{id}", ["relative"] = "css/site.css" }, listing)).ReadPageAsync());
        Assert.True(File.Exists(Path.Combine(site, "css", "site.css")));
        await (await client.PostFormAsync("/WebFiles/Delete", new() { ["id"] = $"{id}", ["relative"] = "css/site.css", ["applyChanges"] = "true" }, listing)).ReadPageAsync();
        Assert.False(File.Exists(Path.Combine(site, "css", "site.css")));
    }

    private static AppDbContext Db(PanelFactory panel) =>
        panel.Services.CreateScope().ServiceProvider.GetRequiredService<AppDbContext>();

    private static async Task<int> AddProfileAsync(HttpClient client, PanelFactory panel, string name, string root)
    {
        var fields = Fields(await client.GetStringAsync("/HostingFolders/Create"), "/HostingFolders/Create");
        (fields["ProfileName"], fields["OperatingSystem"], fields["HostingRootFolder"], fields["IsDefault"]) = (name, "Linux Nginx", root, "true");
        await (await client.PostFormAsync("/HostingFolders/Create", fields)).ReadPageAsync();
        return Db(panel).HostingFolderSettings.Single(x => x.ProfileName == name).Id;
    }

    private static async Task<int> AddRuleAsync(HttpClient client, PanelFactory panel, string name)
    {
        var fields = Fields(await client.GetStringAsync("/Firewall/Create"), "/Firewall/Save");
        fields["Name"] = name;
        await (await client.PostFormAsync("/Firewall/Save", fields, "/Firewall/Create")).ReadPageAsync();
        return Db(panel).FirewallRules.Single(x => x.Name == name).Id;
    }

    private static async Task<HttpResponseMessage> UploadAsync(HttpClient client, int id, string relative, string fileName, byte[] content)
    {
        var page = await client.GetStringAsync($"/WebFiles/Index/{id}");
        var form = new MultipartFormDataContent
        {
            { new StringContent(Fields(page, "/WebFiles/Upload")["__RequestVerificationToken"]), "__RequestVerificationToken" },
            { new StringContent(id.ToString()), "id" },
            { new StringContent(relative), "relative" },
            { new StringContent("true"), "applyChanges" },
            { new ByteArrayContent(content), "upload", fileName }
        };
        return await client.PostAsync("/WebFiles/Upload", form);
    }

    /// <summary>
    /// The values a browser would post from the form whose action is the given path: inputs
    /// (checked boxes only, a box's hidden false only when unchecked) and each select's chosen
    /// option.
    /// </summary>
    private static Dictionary<string, string> Fields(string page, string action)
    {
        var form = Regex.Match(page, $"<form[^>]*action=\"{Regex.Escape(action)}\"[^>]*>(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        string? Attribute(string tag, string name) { var m = Regex.Match(tag, $"\\s{name}=\"([^\"]*)\""); return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null; }
        var fields = new Dictionary<string, string>();
        foreach (Match input in Regex.Matches(form, "<input[^>]*>"))
        {
            var name = Attribute(input.Value, "name");
            if (name is null || fields.ContainsKey(name) || Attribute(input.Value, "type") == "file") continue;
            if (Attribute(input.Value, "type") == "checkbox" && !input.Value.Contains("checked")) continue;
            fields[name] = Attribute(input.Value, "value") ?? "";
        }
        foreach (Match select in Regex.Matches(form, "<select([^>]*)>(.*?)</select>", RegexOptions.Singleline))
        {
            var options = Regex.Matches(select.Groups[2].Value, "<option([^>]*)>([^<]*)</option>");
            var chosen = options.FirstOrDefault(x => x.Groups[1].Value.Contains("selected")) ?? options.First();
            fields[Attribute(select.Groups[1].Value, "name")!] = Attribute(chosen.Groups[1].Value, "value") ?? WebUtility.HtmlDecode(chosen.Groups[2].Value);
        }
        return fields;
    }
}
