/*
 * Drives the domain, DNS-record, domain-setup and domain-status pages over HTTP, then reads the
 * results back from the database. Plain tests use the seeded example.com on a default
 * PanelFactory. Setup tests use LivePanel, whose LiveLinux calls are recorded in Calls and can be
 * made to fail with Fail and restored with Mend. StartLiveSetupAsync first points the Linux
 * Default folder profile under the panel root and then starts a setup through the form. The
 * stepping tests then read the setup's state back through DomainSetupService.Read, from the
 * HostingOperations row of module DomainSetup whose ResourceId is the domain's id. The small
 * helpers return 0 for a missing row instead of throwing, which lets the delete tests assert
 * removal.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Data;
using PelmeFen.Services;

namespace PelmeFen.Tests;

public class DomainPagesTests
{
    [Fact]
    public async Task DomainDetailsShowsItsApplicationsRecordsAndServerActions()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var page = await (await client.GetAsync($"/Domains/Details/{DomainId(panel, "example.com")}")).ReadPageAsync();
        // The details page shows the seeded app, the seeded record value, and a DNSZone server
        // action, but no mail-domain action for this domain.
        Assert.Contains("Demo Website", page);
        Assert.Contains("192.0.2.10", page);
        Assert.Contains("module=DNSZone", page);
        Assert.DoesNotContain("module=MailDomain", page);
    }

    [Fact]
    public async Task TheTopBarSearchListsOnlyTheMatchingDomains()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var form = await (await client.GetAsync("/Domains/Create")).ReadPageAsync();
        await client.SubmitAsync(form, "/Domains/Create", new() { ["DomainName"] = "shop.example.org", ["OwnerName"] = "Shop Owner" });
        var home = await (await client.GetAsync("/")).ReadPageAsync();
        // The search form on the home page that targets /Domains is reused, with only its q field
        // set to "shop OWN".
        var search = FormPosting.FormFields(home, "/Domains").Select(x => x.Key == "q" ? new(x.Key, "shop OWN") : x);
        var page = await (await client.GetAsync("/Domains?" + await new FormUrlEncodedContent(search).ReadAsStringAsync())).ReadPageAsync();
        Assert.Contains("Results for <strong>shop OWN</strong>", page);
        Assert.Contains("<strong>shop.example.org</strong>", page);
        // The query in mixed case must list only shop.example.org, whose name and owner match, and
        // leave out example.com.
        Assert.DoesNotContain("<strong>example.com</strong>", page);
    }

    [Fact]
    public async Task AddingADomainRefusesANonDomainAndTheSameNameTwice()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var form = await (await client.GetAsync("/Domains/Create")).ReadPageAsync();
        // A value with a scheme, spaces and a path is not a domain name and is refused.
        var refused = await (await client.SubmitAsync(form, "/Domains/Create", new() { ["DomainName"] = "https://not a domain/" })).ReadPageAsync();
        Assert.Contains("Enter a valid domain without a URL scheme or path.", refused);

        // The name is stored in lower case and without its trailing dot, so
        // "New-Shop.Example.NET." is listed as new-shop.example.net.
        var list = await (await client.SubmitAsync(form, "/Domains/Create", new() { ["DomainName"] = "New-Shop.Example.NET.", ["OwnerName"] = "Shop Owner" })).ReadPageAsync();
        Assert.Contains("new-shop.example.net", list);
        // A second add with the already lower-cased name is refused as a duplicate.
        var twice = await (await client.SubmitAsync(form, "/Domains/Create", new() { ["DomainName"] = "new-shop.example.net" })).ReadPageAsync();
        Assert.Contains("This domain already exists.", twice);
    }

    [Fact]
    public async Task EditingADomainKeepsTheFieldsItDoesNotChange()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = DomainId(panel, "example.com");
        using (var scope = panel.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            (await db.Domains.FindAsync(id))!.Notes = "Renewal handled by the customer.";
            await db.SaveChangesAsync();
        }
        var form = await (await client.GetAsync($"/Domains/Edit/{id}")).ReadPageAsync();
        // Only Registrar gets a new value. Notes, owner and expiry date must keep what they had.
        await (await client.SubmitAsync(form, $"/Domains/Edit/{id}", new() { ["Registrar"] = "Other Registrar" })).ReadPageAsync();
        var saved = Domain(panel, id);
        Assert.Equal("Other Registrar", saved.Registrar);
        Assert.Equal("Renewal handled by the customer.", saved.Notes);
        Assert.Equal("Demo Customer", saved.OwnerName);
        Assert.NotNull(saved.ExpiryDate);
    }

    [Fact]
    public async Task DeletingADomainIsRefusedWhileRecordsUseItAndWorksWhenFree()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        // example.com has related seeded records, so the delete is refused and the domain still
        // exists.
        var refused = await (await client.PostFormAsync($"/Domains/Delete/{DomainId(panel, "example.com")}", new(), "/Domains")).ReadPageAsync();
        Assert.Contains("Remove the related services or applied server configuration before deleting this record.", refused);
        Assert.True(DomainId(panel, "example.com") > 0);

        var form = await (await client.GetAsync("/Domains/Create")).ReadPageAsync();
        await client.SubmitAsync(form, "/Domains/Create", new() { ["DomainName"] = "free.example.org" });
        await (await client.PostFormAsync($"/Domains/Delete/{DomainId(panel, "free.example.org")}", new(), "/Domains")).ReadPageAsync();
        // A domain with nothing attached is deleted, so DomainId falls back to 0.
        Assert.Equal(0, DomainId(panel, "free.example.org"));
    }

    [Fact]
    public async Task DnsRecordsOfADomainAreListed()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var page = await (await client.GetAsync($"/SubDomains?domainId={DomainId(panel, "example.com")}")).ReadPageAsync();
        Assert.Contains("192.0.2.10", page);
        // Each listed record links to a DNS hosting operation for that record.
        Assert.Contains("module=DNS&resourceId=", page);
    }

    [Fact]
    public async Task AddingADnsRecordRefusesAValueWrongForItsType()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var domainId = DomainId(panel, "example.com");
        var form = await (await client.GetAsync($"/SubDomains/Create?domainId={domainId}")).ReadPageAsync();
        // A host name as the value of an A record is refused because it is not an IPv4 address.
        var refused = await (await client.SubmitAsync(form, "/SubDomains/Create", new() { ["HostName"] = "shop", ["RecordType"] = "A", ["TargetValue"] = "shop.example.net" })).ReadPageAsync();
        Assert.Contains("A records require an IPv4 address.", refused);

        // The same value as a CNAME target is accepted and then shows in the domain's record list.
        await (await client.SubmitAsync(form, "/SubDomains/Create", new() { ["HostName"] = "shop", ["RecordType"] = "CNAME", ["TargetValue"] = "shops.example.net" })).ReadPageAsync();
        Assert.Contains("shops.example.net", await (await client.GetAsync($"/SubDomains?domainId={domainId}")).ReadPageAsync());
    }

    [Fact]
    public async Task EditingADnsRecordSavesIt()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = RecordId(panel, "www");
        var form = await (await client.GetAsync($"/SubDomains/Edit/{id}")).ReadPageAsync();
        await (await client.SubmitAsync(form, $"/SubDomains/Edit/{id}", new() { ["TargetValue"] = "192.0.2.44", ["Ttl"] = "600" })).ReadPageAsync();
        var record = panel.Read(db => db.SubDomains.Single(x => x.Id == id));
        // Value and TTL take the new input, while the host name and the owning domain stay the
        // same.
        Assert.Equal(("192.0.2.44", 600, "www", DomainId(panel, "example.com")), (record.TargetValue, record.Ttl, record.HostName, record.DomainRecordId));
    }

    [Fact]
    public async Task DeletingADnsRecordRemovesIt()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = RecordId(panel, "www");
        // After the delete no www record is left, so RecordId returns 0.
        await (await client.PostFormAsync($"/SubDomains/Delete/{id}", new(), "/SubDomains")).ReadPageAsync();
        Assert.Equal(0, RecordId(panel, "www"));
    }

    [Fact]
    public async Task InSimulationOnlyADomainOnlySetupStartsAndItsUncheckedServicesArriveAsFalse()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var form = await (await client.GetAsync("/DomainSetup/Create")).ReadPageAsync();
        var fields = new Dictionary<string, string> { ["DomainName"] = "quiet.example.org", ["WebsiteAddress"] = "192.0.2.20", ["NameServers"] = "ns1.example.net", ["ApproveSetup"] = "true" };
        // With every service checked, a panel that is not live refuses to start a complete setup.
        var refused = await (await client.SubmitAsync(form, "/DomainSetup/Create", fields)).ReadPageAsync();
        Assert.Contains("Live execution is disabled. Enable the configured hosting provider before starting complete setup.", refused);

        // The extra names are sent unchecked, so the three service settings must arrive as false.
        // A setup with only the domain then starts and succeeds.
        var progress = await (await client.SubmitAsync(form, "/DomainSetup/Create", fields, "CreateHosting", "CreateDns", "CreateCertificate")).ReadPageAsync();
        Assert.Contains("Setting up quiet.example.org", progress);
        var state = SetupState(panel, Setup(panel, "quiet.example.org").Id);
        Assert.False(state.Settings.CreateHosting || state.Settings.CreateDns || state.Settings.CreateCertificate);
        Assert.Equal("Succeeded", Setup(panel, "quiet.example.org").Status);
    }

    [Fact]
    public async Task LiveSetupRunsHostingZoneDnsAndCertificateOneByOne()
    {
        using var panel = LivePanel();
        var client = await panel.SignedInClientAsync();
        // The "run" action opens the details page with auto-run on, which the page marks with
        // data-auto-run and the setup script.
        var id = await StartLiveSetupAsync(panel, client, "live.example.org", "run");
        var page = await (await client.GetAsync($"/DomainSetup/Details/{id}?run=all")).ReadPageAsync();
        Assert.Contains("data-auto-run=\"true\"", page);
        Assert.Contains("/js/domain-setup.js", page);
        // Each of the four rounds posts the expectedStep value found in the current page's hidden
        // field, which may be negative. This runs the four steps one at a time.
        for (var round = 0; round < 4; round++)
        {
            var expected = Regex.Match(page, "name=\"expectedStep\" type=\"hidden\" value=\"(-?\\d+)\"").Groups[1].Value;
            page = await (await client.SubmitAsync(page, $"/DomainSetup/Next/{id}", new() { ["expectedStep"] = expected })).ReadPageAsync();
        }
        var status = JsonDocument.Parse(await client.GetStringAsync($"/DomainSetup/Status/{id}")).RootElement;
        Assert.Equal("Succeeded", status.GetProperty("status").GetString());
        var steps = status.GetProperty("steps").EnumerateArray().ToDictionary(x => x.GetProperty("key").GetString()!, x => x.GetProperty("status").GetString());
        Assert.Equal(["Succeeded", "Succeeded", "Succeeded", "Succeeded"], new[] { steps["hosting"], steps["zone"], steps["dns"], steps["certificate"] });
        // The first word of each recorded call is the tool that was run. The tools must appear in
        // step order: web server, zone check, DNS update, certificate. The call list is shown if
        // they do not.
        var calls = panel.Calls.Split('\n').Select(x => x.Split(' ')[0]).ToList();
        Assert.True(calls.IndexOf("nginx") < calls.IndexOf("named-checkzone") && calls.IndexOf("named-checkzone") < calls.IndexOf("nsupdate") && calls.IndexOf("nsupdate") < calls.IndexOf("certbot"), string.Join(",", calls));
    }

    [Fact]
    public async Task WithRequiredApprovalTheSetupWaitsUntilApprovedForItsOwnRequest()
    {
        // With domain approval required, the setup must not run until the domain is approved.
        using var panel = LivePanel(("HostingAgent:RequireDomainApproval", "true"));
        var client = await panel.SignedInClientAsync();
        var id = await StartLiveSetupAsync(panel, client, "approve.example.org", "start", "CreateDns", "CreateCertificate");
        var page = await (await client.GetAsync($"/DomainSetup/Details/{id}")).ReadPageAsync();
        var waiting = await (await client.SubmitAsync(page, $"/DomainSetup/Next/{id}", new())).ReadPageAsync();
        Assert.Contains("Approve this domain's selected services in the portal before continuing.", waiting);

        // A random requestId does not match the setup's own request, so the approval is refused.
        var otherRequest = await (await client.SubmitAsync(page, $"/DomainSetup/ApproveDomain/{id}", new() { ["approveDomain"] = "true", ["requestId"] = Guid.NewGuid().ToString("N") })).ReadPageAsync();
        Assert.Contains("Setup changed or is running; review its saved selections first.", otherRequest);
        // Approving with the page's own request goes through, and the page turns auto-run on.
        var approved = await (await client.SubmitAsync(page, $"/DomainSetup/ApproveDomain/{id}", new() { ["approveDomain"] = "true" })).ReadPageAsync();
        Assert.Contains("Domain setup approved by admin", approved);
        Assert.Contains("data-auto-run=\"true\"", approved);
        // After approval a single Next runs hosting, the only service left checked.
        await (await client.SubmitAsync(approved, $"/DomainSetup/Next/{id}", new())).ReadPageAsync();
        Assert.Equal("Succeeded", Step(panel, id, "hosting"));
    }

    [Fact]
    public async Task ContinuingOneStepRunsOnlyThatStep()
    {
        using var panel = LivePanel();
        var client = await panel.SignedInClientAsync();
        var id = await StartLiveSetupAsync(panel, client, "step.example.org", "start");
        var page = await (await client.GetAsync($"/DomainSetup/Details/{id}")).ReadPageAsync();
        // form: 1 posts the second form on the page. Asking for the zone step runs only that step,
        // so hosting stays Pending.
        await (await client.SubmitAsync(page, $"/DomainSetup/ContinueStep/{id}", new() { ["stepKey"] = "zone" }, form: 1)).ReadPageAsync();
        Assert.Equal(("Succeeded", "Pending"), (Step(panel, id, "zone"), Step(panel, id, "hosting")));
    }

    [Fact]
    public async Task AFailedStepIsRetriedOnlyWithConsent()
    {
        using var panel = LivePanel();
        var client = await panel.SignedInClientAsync();
        var id = await StartLiveSetupAsync(panel, client, "retry.example.org", "start", "CreateDns", "CreateCertificate");
        // The nginx call is made to fail with an error message, so the hosting step fails.
        panel.Fail("nginx", "nginx: [emerg] unknown directive");
        var page = await (await client.GetAsync($"/DomainSetup/Details/{id}")).ReadPageAsync();
        page = await (await client.SubmitAsync(page, $"/DomainSetup/Next/{id}", new())).ReadPageAsync();
        Assert.Equal("Failed", Step(panel, id, "hosting"));
        Assert.Contains("Retry this item", page);

        // nginx works again, but the retry must still be approved explicitly.
        panel.Mend("nginx");
        var refused = await (await client.SubmitAsync(page, $"/DomainSetup/ContinueStep/{id}", new() { ["stepKey"] = "hosting" }, form: 0)).ReadPageAsync();
        Assert.Contains("Approve retrying this failed selected item first.", refused);
        // With approveRetry set, the same ContinueStep runs hosting again, and this time it
        // succeeds.
        await (await client.SubmitAsync(page, $"/DomainSetup/ContinueStep/{id}", new() { ["stepKey"] = "hosting", ["approveRetry"] = "true" }, form: 0)).ReadPageAsync();
        Assert.Equal("Succeeded", Step(panel, id, "hosting"));
    }

    [Fact]
    public async Task WithARequiredWorkerAFailedStepIsNotQueuedForRetryHere()
    {
        using var panel = LivePanel(("HostingAgent:RequireAgentForSetup", "true"));
        var client = await panel.SignedInClientAsync();
        var id = await StartLiveSetupAsync(panel, client, "worker.example.org", "start", "CreateDns", "CreateCertificate");
        using (var scope = panel.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var operation = db.HostingOperations.Single(x => x.Id == id);
            // The hosting step is marked Failed in the serialised state stored in Output, without
            // running it.
            var state = DomainSetupService.Read(operation);
            state.Steps.Single(x => x.Key == "hosting").Status = "Failed";
            operation.Output = JsonSerializer.Serialize(state);
            await db.SaveChangesAsync();
        }
        // When the worker is required, an approved retry is not run from the page. The step stays
        // Failed and the pending items are kept.
        var page = await (await client.PostFormAsync($"/DomainSetup/Retry/{id}", new() { ["approveRetry"] = "true" }, $"/DomainSetup/Details/{id}")).ReadPageAsync();
        Assert.Contains("Execution worker is not enabled. Your pending items are saved.", page);
        Assert.Equal("Failed", Step(panel, id, "hosting"));
    }

    [Fact]
    public async Task DomainStatusBoardSearchesFiltersAndSavesComments()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var id = DomainId(panel, "example.com");
        var board = await (await client.GetAsync("/DomainStatus")).ReadPageAsync();
        Assert.Contains($"id=\"domain-{id}\"", board);
        // A search with no match leaves example.com off the board. A case-insensitive search with
        // the attention filter still shows it, and the verification filter hides it.
        Assert.DoesNotContain("example.com", await (await client.GetAsync("/DomainStatus?q=nothing-like-it")).ReadPageAsync());
        Assert.Contains($"id=\"domain-{id}\"", await (await client.GetAsync("/DomainStatus?filter=attention&q=EXAMPLE")).ReadPageAsync());
        Assert.DoesNotContain($"id=\"domain-{id}\"", await (await client.GetAsync("/DomainStatus?filter=verification")).ReadPageAsync());

        // The comment is saved without its surrounding spaces.
        var saved = await (await client.SubmitAsync(board, $"/DomainStatus/Comment/{id}", new() { ["comment"] = "  Customer asked for HTTPS.  " })).ReadPageAsync();
        Assert.Contains("Domain comments saved.", saved);
        // 4001 characters is one more than the 4000 allowed, so this comment is refused and the
        // earlier note is kept.
        var tooLong = await (await client.SubmitAsync(board, $"/DomainStatus/Comment/{id}", new() { ["comment"] = new string('x', 4001) })).ReadPageAsync();
        Assert.Contains("Comments must be at most 4000 characters.", tooLong);
        Assert.Equal("Customer asked for HTTPS.", Domain(panel, id).Notes);
    }

    /// <summary>
    /// The live panel, with a public address for new setups.
    /// </summary>
    static LiveLinux LivePanel(params (string Key, string Value)[] settings)
    {
        // The public IP address is set first, so settings passed by the caller can override it.
        var panel = new LiveLinux();
        panel.Settings["HostingAgent:PublicIpAddress"] = "192.0.2.20";
        foreach (var (key, value) in settings) panel.Settings[key] = value;
        return panel;
    }

    /// <summary>
    /// Points the default Linux folder profile under the panel's website root and starts a setup
    /// through the form.
    /// </summary>
    static async Task<int> StartLiveSetupAsync(LiveLinux panel, HttpClient client, string domain, string submitAction, params string[] uncheck)
    {
        using (var scope = panel.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            (await db.HostingFolderSettings.SingleAsync(x => x.ProfileName == "Linux Default")).HostingRootFolder = Path.Combine(panel.Root, "www");
            await db.SaveChangesAsync();
        }
        var form = await (await client.GetAsync("/DomainSetup/Create")).ReadPageAsync();
        // submitAction picks between "run", which auto-runs, and "start". The names in uncheck are
        // sent as unchecked services.
        var page = await (await client.SubmitAsync(form, "/DomainSetup/Create", new() { ["DomainName"] = domain, ["NameServers"] = "ns1.example.net, ns2.example.net", ["AcceptAcmeTerms"] = "true", ["ApproveSetup"] = "true", ["submitAction"] = submitAction }, uncheck)).ReadPageAsync();
        Assert.Contains("Setting up " + domain, page);
        return Setup(panel, domain).Id;
    }

    /// <summary>
    /// Returns 0 when no domain has this name, which the delete test relies on.
    /// </summary>
    static int DomainId(PanelFactory panel, string name) => panel.Read(db => db.Domains.Where(x => x.DomainName == name).Select(x => x.Id).SingleOrDefault());

    static PelmeFen.Models.DomainRecord Domain(PanelFactory panel, int id) => panel.Read(db => db.Domains.AsNoTracking().Single(x => x.Id == id));

    /// <summary>
    /// Returns 0 when no record has this host name, so the delete test can assert removal.
    /// </summary>
    static int RecordId(PanelFactory panel, string host) => panel.Read(db => db.SubDomains.Where(x => x.HostName == host).Select(x => x.Id).SingleOrDefault());

    static PelmeFen.Models.HostingOperation Setup(PanelFactory panel, string domain) => panel.Read(db =>
    {
        var domainId = db.Domains.Single(x => x.DomainName == domain).Id;
        // The setup operation is found by module DomainSetup and the domain's id as its
        // ResourceId.
        return db.HostingOperations.AsNoTracking().Single(x => x.Module == "DomainSetup" && x.ResourceId == domainId);
    });

    /// <summary>
    /// The setup state is read from its HostingOperations row by DomainSetupService.Read.
    /// </summary>
    static PelmeFen.Models.DomainSetupState SetupState(PanelFactory panel, int id) => panel.Read(db => DomainSetupService.Read(db.HostingOperations.AsNoTracking().Single(x => x.Id == id)));

    /// <summary>
    /// Returns a step's status by its key, such as hosting, zone, dns or certificate.
    /// </summary>
    static string Step(PanelFactory panel, int id, string key) => SetupState(panel, id).Steps.Single(x => x.Key == key).Status;
}
