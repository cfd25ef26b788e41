using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Tests;

public class HostingPagesTests
{
    /// <summary>
    /// One form and one hostname are used for both submits, and only submitAction differs. Preview
    /// echoes the hostname with a PREVIEW ONLY marker, while create under PanelFactory is refused
    /// with the disabled-execution message. The final database check proves the refused create
    /// wrote no HostingApps row for the host.
    /// </summary>
    [Fact]
    public async Task HostingIsPreviewedAndCreationIsRefusedInSimulation()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var form = await client.GetStringAsync("/Hosting/Create?domainId=1");
        var preview = await (await client.SubmitAsync(form, "/Hosting/Create", new() { ["Hostname"] = "shop.example.com", ["submitAction"] = "preview" })).ReadPageAsync();
        Assert.Contains("Hostname: shop.example.com", preview);
        Assert.Contains("PREVIEW ONLY", preview);

        Assert.Contains("Live Linux execution is disabled.", await (await client.SubmitAsync(form, "/Hosting/Create", new() { ["Hostname"] = "shop.example.com", ["submitAction"] = "create" })).ReadPageAsync());
        Assert.False(panel.Read(db => db.HostingApps.Any(x => x.BindingHost == "shop.example.com")));
    }

    /// <summary>
    /// shop.example.org is neither example.com nor a subdomain of it, so validation rejects it
    /// before any preview is built. The missing PREVIEW ONLY marker shows that rejection happens
    /// first.
    /// </summary>
    [Fact]
    public async Task HostnameOutsideTheDomainIsRefused()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var form = await client.GetStringAsync("/Hosting/Create?domainId=1");
        var page = await (await client.SubmitAsync(form, "/Hosting/Create", new() { ["Hostname"] = "shop.example.org", ["submitAction"] = "preview" })).ReadPageAsync();
        Assert.Contains("Enter the selected domain name or a subdomain belonging to it.", page);
        Assert.DoesNotContain("PREVIEW ONLY", page);
    }

    [Fact]
    public async Task HostingIsCreatedAndConfiguredLive()
    {
        // LiveLinux lets create really run. A folder profile rooted at panel.Root/www is added
        // first and passed as profileId, so the generated site lands inside the test's own root
        // and not in a system folder.
        using var panel = new LiveLinux();
        var client = await panel.SignedInClientAsync();
        var profileId = await AddProfileAsync(client, panel, "Test sites", Path.Combine(panel.Root, "www"));
        var form = await client.GetStringAsync($"/Hosting/Create?domainId=1&profileId={profileId}");
        var details = await (await client.SubmitAsync(form, "/Hosting/Create", new() { ["Hostname"] = "shop.example.com", ["submitAction"] = "create" })).ReadPageAsync();
        // The checks follow the result of a real create: the success page, the app marked
        // Configured, an nginx file named pelmefen-{Id}.conf, a starter index.html under
        // www/hostname, and the config test running directly before the reload, matched as one
        // contiguous string.
        Assert.Contains("Succeeded", details);
        Assert.Contains("Nginx hosting created", details);

        var app = panel.Read(db => db.HostingApps.Single(x => x.BindingHost == "shop.example.com"));
        Assert.Equal("Configured", app.DeploymentStatus);
        Assert.True(File.Exists(Path.Combine(panel.Root, "nginx", $"pelmefen-{app.Id}.conf")));
        Assert.True(File.Exists(Path.Combine(panel.Root, "www", "shop.example.com", "index.html")));
        Assert.Contains("nginx -t\nsystemctl reload nginx\n", panel.Calls);
    }

    /// <summary>
    /// The search term DEMO still finds "Demo Website", so the listing search must ignore case. A
    /// term with no match must render the empty-state message rather than an empty table.
    /// </summary>
    [Fact]
    public async Task ApplicationsAreListedSearchedAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        Assert.Contains("Demo Website", await (await client.GetAsync("/HostingApps?q=DEMO")).ReadPageAsync());
        Assert.Contains("No applications found.", await (await client.GetAsync("/HostingApps?q=nothing-like-it")).ReadPageAsync());

        var form = await client.GetStringAsync("/HostingApps/Create?domainId=1");
        Assert.Contains("Shop", await (await client.SubmitAsync(form, "/HostingApps/Create", new() { ["ApplicationName"] = "Shop", ["BindingHost"] = "shop.example.com" })).ReadPageAsync());
        var shop = panel.Read(db => db.HostingApps.Single(x => x.ApplicationName == "Shop"));

        var demo = panel.Read(db => db.HostingApps.Single(x => x.ApplicationName == "Demo Website"));
        form = await client.GetStringAsync($"/HostingApps/Edit/{demo.Id}");
        // Only ApplicationName is overridden. The tuple comparison then proves the edit leaves
        // DeploymentStatus, CreatedOn and PhysicalPath exactly as seeded, so editing must not
        // reset fields set by the server.
        await (await client.SubmitAsync(form, $"/HostingApps/Edit/{demo.Id}", new() { ["ApplicationName"] = "Demo renamed" })).ReadPageAsync();
        var renamed = panel.Read(db => db.HostingApps.Single(x => x.Id == demo.Id));
        Assert.Equal(("Demo renamed", "Running", demo.CreatedOn, demo.PhysicalPath), (renamed.ApplicationName, renamed.DeploymentStatus, renamed.CreatedOn, renamed.PhysicalPath));

        // The app created through the page carries no server configuration, so it can be deleted.
        // The seeded Demo Website cannot, as the next test shows.
        await client.PostFormAsync($"/HostingApps/Delete/{shop.Id}", new(), "/HostingApps");
        Assert.False(panel.Read(db => db.HostingApps.Any(x => x.Id == shop.Id)));
    }

    /// <summary>
    /// The seeded Demo Website has status Running, so delete is refused with the guard message and
    /// the row stays in the database.
    /// </summary>
    [Fact]
    public async Task ConfiguredApplicationCannotBeDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var demo = panel.Read(db => db.HostingApps.Single(x => x.ApplicationName == "Demo Website"));
        var page = await (await client.PostFormAsync($"/HostingApps/Delete/{demo.Id}", new(), "/HostingApps")).ReadPageAsync();
        Assert.Contains("Remove the related services or applied server configuration before deleting this record.", page);
        Assert.True(panel.Read(db => db.HostingApps.Any(x => x.Id == demo.Id)));
    }

    [Fact]
    public async Task FolderProfilesAreAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        // AddProfileAsync always submits IsDefault=true, so this profile also becomes the Linux
        // Nginx default. The rename only overrides ProfileName.
        var id = await AddProfileAsync(client, panel, "Second Linux", "/srv/sites");
        Assert.Contains("Second Linux", await (await client.GetAsync("/HostingFolders")).ReadPageAsync());

        var form = await client.GetStringAsync($"/HostingFolders/Edit/{id}");
        await (await client.SubmitAsync(form, $"/HostingFolders/Edit/{id}", new() { ["ProfileName"] = "Second Linux renamed" })).ReadPageAsync();
        Assert.Equal("Second Linux renamed", panel.Read(db => db.HostingFolderSettings.Single(x => x.Id == id).ProfileName));

        await client.PostFormAsync($"/HostingFolders/Delete/{id}", new(), "/HostingFolders");
        Assert.False(panel.Read(db => db.HostingFolderSettings.Any(x => x.Id == id)));
    }

    /// <summary>
    /// Adding a second Linux Nginx profile marked default clears the flag on the seeded "Linux
    /// Default". Setting it back on the seeded profile must then leave exactly one default for that
    /// OperatingSystem, and that default must be the seeded id, so the flag moves rather than
    /// multiplies.
    /// </summary>
    [Fact]
    public async Task DefaultFlagMovesBetweenProfilesOfOneServerPlatform()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var seeded = panel.Read(db => db.HostingFolderSettings.Single(x => x.ProfileName == "Linux Default"));
        var id = await AddProfileAsync(client, panel, "Second Linux", "/srv/sites");
        Assert.False(panel.Read(db => db.HostingFolderSettings.Single(x => x.Id == seeded.Id).IsDefault));

        var form = await client.GetStringAsync($"/HostingFolders/Edit/{seeded.Id}");
        await (await client.SubmitAsync(form, $"/HostingFolders/Edit/{seeded.Id}", new() { ["IsDefault"] = "true" })).ReadPageAsync();
        var defaults = panel.Read(db => db.HostingFolderSettings.Where(x => x.OperatingSystem == "Linux Nginx" && x.IsDefault).Select(x => x.Id).ToList());
        Assert.Equal([seeded.Id], defaults);
    }

    /// <summary>
    /// "var/www" has no leading slash, so it is not absolute and must be rejected. No profile with
    /// that name may be saved.
    /// </summary>
    [Fact]
    public async Task RelativeLinuxRootIsRefused()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var form = await client.GetStringAsync("/HostingFolders/Create");
        var page = await (await client.SubmitAsync(form, "/HostingFolders/Create", new() { ["ProfileName"] = "Relative", ["OperatingSystem"] = "Linux Nginx", ["HostingRootFolder"] = "var/www" })).ReadPageAsync();
        Assert.Contains("Enter an absolute Linux folder path without traversal or special characters.", page);
        Assert.False(panel.Read(db => db.HostingFolderSettings.Any(x => x.ProfileName == "Relative")));
    }

    [Fact]
    public async Task ReferencedProfileCannotBeDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = await AddProfileAsync(client, panel, "Used profile", "/srv/sites");
        // The reference is set straight through AppDbContext in a separate scope, which gives a
        // short-lived context. It is disposed once SaveChanges has run and before the delete
        // request is sent.
        using (var scope = panel.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.HostingApps.Single(x => x.ApplicationName == "Demo Website").HostingFolderSettingId = id;
            db.SaveChanges();
        }
        // Because an app now points at the profile, delete is refused with the same guard message
        // used for configured apps, and the profile remains.
        var page = await (await client.PostFormAsync($"/HostingFolders/Delete/{id}", new(), "/HostingFolders")).ReadPageAsync();
        Assert.Contains("Remove the related services or applied server configuration before deleting this record.", page);
        Assert.True(panel.Read(db => db.HostingFolderSettings.Any(x => x.Id == id)));
    }

    [Fact]
    public async Task MailAccountsAreAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        Assert.Contains("admin@example.com", await (await client.GetAsync("/Emails?domainId=1")).ReadPageAsync());
        var form = await client.GetStringAsync("/Emails/Create?domainId=1");
        Assert.Contains("sales@example.com", await (await client.SubmitAsync(form, "/Emails/Create", new() { ["EmailAddress"] = "Sales@Example.com" })).ReadPageAsync());
        var account = panel.Read(db => db.EmailAccounts.Single(x => x.EmailAddress == "sales@example.com"));

        form = await client.GetStringAsync($"/Emails/Edit/{account.Id}");
        // Only DisplayName is overridden, and the tuple proves CreatedOn and ForcePasswordChange
        // come through the edit unchanged.
        await (await client.SubmitAsync(form, $"/Emails/Edit/{account.Id}", new() { ["DisplayName"] = "Sales team" })).ReadPageAsync();
        var edited = panel.Read(db => db.EmailAccounts.Single(x => x.Id == account.Id));
        Assert.Equal(("Sales team", account.CreatedOn, account.ForcePasswordChange), (edited.DisplayName, edited.CreatedOn, edited.ForcePasswordChange));

        await client.PostFormAsync($"/Emails/Delete/{account.Id}", new(), "/Emails");
        Assert.False(panel.Read(db => db.EmailAccounts.Any(x => x.Id == account.Id)));
    }

    [Fact]
    public async Task MailAddressOutsideItsDomainIsRefused()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var form = await client.GetStringAsync("/Emails/Create?domainId=1");
        // The domain part must equal the selected domain. A different top-level domain fails with
        // the domain message and nothing is stored.
        var page = await (await client.SubmitAsync(form, "/Emails/Create", new() { ["EmailAddress"] = "sales@example.org" })).ReadPageAsync();
        Assert.Contains("The email address must belong to the selected domain.", page);
        Assert.False(panel.Read(db => db.EmailAccounts.Any(x => x.EmailAddress == "sales@example.org")));
    }

    [Fact]
    public async Task FirewallRulesAreAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        // AddRuleAsync submits only Name, so the port comes from the create form's defaults. The
        // applied-rule test below shows that default is 443.
        var id = await AddRuleAsync(client, panel, "Web");
        var form = await client.GetStringAsync($"/Firewall/Edit/{id}");
        // Edits post to /Firewall/Save, the same action AddRuleAsync uses for creation, and the
        // new port must appear both on the returned page and in the row.
        Assert.Contains("8443", await (await client.SubmitAsync(form, "/Firewall/Save", new() { ["Port"] = "8443" })).ReadPageAsync());
        Assert.Equal(8443, panel.Read(db => db.FirewallRules.Single(x => x.Id == id).Port));

        await client.PostFormAsync($"/Firewall/Delete/{id}", new(), "/Firewall");
        Assert.False(panel.Read(db => db.FirewallRules.Any(x => x.Id == id)));
    }

    [Fact]
    public async Task AppliedFirewallRuleCannotBeChangedOrDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = await AddRuleAsync(client, panel, "Web");
        // The edit form is fetched before the rule is marked Applied, so it still carries the old
        // values. Then both save and delete are refused and the port stays at its 443 default.
        var form = await client.GetStringAsync($"/Firewall/Edit/{id}");
        using (var scope = panel.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            db.FirewallRules.Single(x => x.Id == id).AppliedStatus = "Applied";
            db.SaveChanges();
        }
        Assert.Contains("Remove the applied server rule before changing its definition.", await (await client.SubmitAsync(form, "/Firewall/Save", new() { ["Port"] = "8443" })).ReadPageAsync());
        Assert.Contains("Remove the server rule before deleting its saved definition.", await (await client.PostFormAsync($"/Firewall/Delete/{id}", new(), "/Firewall")).ReadPageAsync());
        Assert.Equal(443, panel.Read(db => db.FirewallRules.Single(x => x.Id == id).Port));
    }

    [Fact]
    public async Task OperationIsPreparedFromItsLinkSavedAsSimulationAndLogged()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = await AddRuleAsync(client, panel, "Web");
        var list = await (await client.GetAsync("/Firewall")).ReadPageAsync();
        // The Prepare link is taken from the firewall list, with ? escaped and the rule id built
        // in, so the test proves the list renders an apply link for exactly this rule.
        var link = Regex.Match(list, $"href=\"(/HostingOperations/Prepare\\?module=Firewall&resourceId={id}&operation=apply)\"").Groups[1].Value;
        var review = await (await client.GetAsync(link)).ReadPageAsync();
        Assert.Contains("proto tcp", review);

        // The review page's form is submitted with no overrides. The result is saved as Simulated,
        // AppliedStatus stays "Not applied", and the operation history then links to its details
        // page.
        var details = await (await client.SubmitAsync(review, "/HostingOperations/Execute", new())).ReadPageAsync();
        Assert.Contains("Simulated", details);
        Assert.Contains("SIMULATION ONLY", details);
        Assert.Equal("Not applied", panel.Read(db => db.FirewallRules.Single(x => x.Id == id).AppliedStatus));
        var operation = panel.Read(db => db.HostingOperations.Single(x => x.Module == "Firewall"));
        Assert.Contains($"/HostingOperations/Details/{operation.Id}", await (await client.GetAsync("/HostingOperations")).ReadPageAsync());
    }

    [Fact]
    public async Task RepeatedRequestIdReturnsTheSameOperation()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        // resourceId=0 with the status operation does not need any saved rule to exist.
        var link = "/HostingOperations/Prepare?module=Firewall&resourceId=0&operation=status";
        var review = await client.GetStringAsync(link);
        // The RequestId is read from the review form, and both submits reuse that same form, so
        // they carry the same RequestId. Both end at the same URI, and only one HostingOperations
        // row holds that id.
        var requestId = FormPosting.FormFields(review, "/HostingOperations/Execute").First(x => x.Key == "RequestId").Value;
        var first = await client.SubmitAsync(review, "/HostingOperations/Execute", new());
        var second = await client.SubmitAsync(review, "/HostingOperations/Execute", new());
        Assert.Equal(first.RequestMessage!.RequestUri, second.RequestMessage!.RequestUri);
        Assert.Single(panel.Read(db => db.HostingOperations.Where(x => x.RequestId == requestId).ToList()));
    }

    [Fact]
    public async Task OperationIsExecutedLive()
    {
        using var panel = new LiveLinux();
        var client = await panel.SignedInClientAsync();
        var demo = panel.Read(db => db.HostingApps.Single(x => x.ApplicationName == "Demo Website"));
        var list = await (await client.GetAsync("/HostingApps")).ReadPageAsync();
        // The restart link for the demo app is taken from the applications list, and
        // LiveLinux.ExecuteAsync completes it from the review response.
        var link = Regex.Match(list, $"href=\"(/HostingOperations/Prepare\\?module=Websites&resourceId={demo.Id}&operation=restart)\"").Groups[1].Value;
        Assert.Contains("Succeeded", await LiveLinux.ExecuteAsync(client, await client.GetAsync(link)));
        // Restarting the demo app must run systemctl restart on pelmefen-example.service with
        // --no-pager, followed by a newline in the recorded calls.
        Assert.Contains("systemctl restart pelmefen-example.service --no-pager\n", panel.Calls);
    }

    [Fact]
    public async Task WindowsPlansArePreviewedAndSavedAsSimulations()
    {
        using var panel = new PanelFactory();
        // The provider is switched to Windows before the signed-in client is created, and the rest
        // of the test depends on Windows plans being produced.
        panel.Settings["HostingAgent:Provider"] = "Windows";
        var client = await panel.SignedInClientAsync();
        // Each tuple holds a module, a seeded resource id, an operation, and the text its Windows
        // review page must show. All three ids are read in one database call.
        var plans = panel.Read(db => new[]
        {
            ("Websites", db.HostingApps.Single(x => x.ApplicationName == "Demo Website").Id, "configure", "Windows IIS: configure"),
            ("DNS", db.SubDomains.Single(x => x.HostName == "www").Id, "publish", "Windows DNS record operation"),
            ("Email", db.EmailAccounts.Single(x => x.EmailAddress == "admin@example.com").Id, "provision", "SmarterMail REST API: provision")
        });
        foreach (var (module, id, action, preview) in plans)
        {
            var link = $"/HostingOperations/Prepare?module={module}&resourceId={id}&operation={action}";
            var review = await (await client.GetAsync(link)).ReadPageAsync();
            Assert.Contains(preview, review);
            var details = await (await client.SubmitAsync(review, "/HostingOperations/Execute", new())).ReadPageAsync();
            Assert.Contains("SIMULATION ONLY", details);
        }
        // Every operation saved by the loop must be Simulated. The provisioned website, DNS and
        // mailbox tables must all stay empty, so nothing counted as actually done.
        Assert.All(panel.Read(db => db.HostingOperations.ToList()), x => Assert.Equal("Simulated", x.Status));
        Assert.False(panel.Read(db => db.ProvisionedWebsites.Any() || db.PublishedDnsRecords.Any() || db.ProvisionedMailboxes.Any()));
    }

    [Fact]
    public async Task WebsiteFilesAreBrowsedUploadedDownloadedAndDeleted()
    {
        using var panel = new LiveLinux();
        var client = await panel.SignedInClientAsync();
        // The site folder and css/site.css are created on disk before the app row exists. The app
        // row has no folder profile, so the file pages must resolve it to www/files.example.com
        // under the test root.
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
        // The root listing must link into css, and the css listing must link back up with an empty
        // relative value, which is why the expected text ends right after relative= with the
        // closing quote.
        Assert.Contains($"/WebFiles/Index/{id}?relative=css", root);
        var css = await (await client.GetAsync($"/WebFiles/Index/{id}?relative=css")).ReadPageAsync();
        Assert.Contains($"/WebFiles/Index/{id}?relative=\"", css);
        // The slash in the relative path is sent URL-encoded as %2F, and the download must still
        // return the raw file content.
        Assert.Equal("body{}", await client.GetStringAsync($"/WebFiles/Download/{id}?relative=css%2Fsite.css"));

        Assert.Contains("Succeeded", await (await UploadAsync(client, id, "css", "extra.css", "p{}"u8.ToArray())).ReadPageAsync());
        // leaveOpen is true so the memory stream outlives the archive. The archive has to be
        // disposed before ToArray so its entries and directory are fully written.
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("js/app.js").Open())) writer.Write("run()");
        // The zip is uploaded to the site root and must be extracted there, so js/app.js appears
        // as a real file rather than bundle.zip being stored.
        Assert.Contains("Succeeded", await (await UploadAsync(client, id, "", "bundle.zip", zip.ToArray())).ReadPageAsync());
        Assert.Equal("p{}", File.ReadAllText(Path.Combine(site, "css", "extra.css")));
        Assert.Equal("run()", File.ReadAllText(Path.Combine(site, "js", "app.js")));

        var listing = $"/WebFiles/Index/{id}?relative=css";
        // Without applyChanges the delete only returns a SIMULATION ONLY page and the file stays.
        // Sending applyChanges=true then really removes it.
        Assert.Contains("SIMULATION ONLY", await (await client.PostFormAsync("/WebFiles/Delete", new() { ["id"] = $"{id}", ["relative"] = "css/site.css" }, listing)).ReadPageAsync());
        Assert.True(File.Exists(Path.Combine(site, "css", "site.css")));
        await (await client.PostFormAsync("/WebFiles/Delete", new() { ["id"] = $"{id}", ["relative"] = "css/site.css", ["applyChanges"] = "true" }, listing)).ReadPageAsync();
        Assert.False(File.Exists(Path.Combine(site, "css", "site.css")));
    }

    /// <summary>
    /// Always creates a Linux Nginx profile marked as default, then finds it by name. The name must
    /// be unique in the table, or Single throws.
    /// </summary>
    private static async Task<int> AddProfileAsync(HttpClient client, PanelFactory panel, string name, string root)
    {
        var form = await client.GetStringAsync("/HostingFolders/Create");
        await (await client.SubmitAsync(form, "/HostingFolders/Create", new() { ["ProfileName"] = name, ["OperatingSystem"] = "Linux Nginx", ["HostingRootFolder"] = root, ["IsDefault"] = "true" })).ReadPageAsync();
        return panel.Read(db => db.HostingFolderSettings.Single(x => x.ProfileName == name).Id);
    }

    /// <summary>
    /// Posts only Name to /Firewall/Save and finds the rule by that name, so names must not repeat
    /// within a test.
    /// </summary>
    private static async Task<int> AddRuleAsync(HttpClient client, PanelFactory panel, string name)
    {
        var form = await client.GetStringAsync("/Firewall/Create");
        await (await client.SubmitAsync(form, "/Firewall/Save", new() { ["Name"] = name })).ReadPageAsync();
        return panel.Read(db => db.FirewallRules.Single(x => x.Name == name).Id);
    }

    /// <summary>
    /// Builds the multipart body by hand because it carries a file. The anti-forgery token is
    /// copied from the upload form on the index page.
    /// </summary>
    private static async Task<HttpResponseMessage> UploadAsync(HttpClient client, int id, string relative, string fileName, byte[] content)
    {
        var page = await client.GetStringAsync($"/WebFiles/Index/{id}");
        // applyChanges is always true, so uploads really write to disk. An empty relative value
        // targets the site root.
        var form = new MultipartFormDataContent
        {
            { new StringContent(FormPosting.FormFields(page, "/WebFiles/Upload").First(x => x.Key == "__RequestVerificationToken").Value), "__RequestVerificationToken" },
            { new StringContent(id.ToString()), "id" },
            { new StringContent(relative), "relative" },
            { new StringContent("true"), "applyChanges" },
            { new ByteArrayContent(content), "upload", fileName }
        };
        return await client.PostAsync("/WebFiles/Upload", form);
    }
}
