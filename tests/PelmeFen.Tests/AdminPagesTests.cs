/*
 * Signs in through PanelFactory and exercises admin pages end to end. Settings, IP addresses and
 * name servers are created, edited and deleted through their forms, then read back from the
 * database with panel.Read to check what was stored. The IP address and name server tests also
 * check that exactly one row is default at each checked point, with the flag moving to a newly
 * added default and back to the seeded row. Two more tests check the activity log entry for an
 * added setting, and the worker approval on the server setup page, which records nothing until its
 * checkbox is sent.
 */
using Microsoft.EntityFrameworkCore;

namespace PelmeFen.Tests;

public class AdminPagesTests
{
    [Fact]
    public async Task SettingIsAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var list = await (await client.SubmitAsync(await client.GetStringAsync("/Settings/Create"), "/Settings/Create", new() { ["Category"] = "Backups", ["SettingKey"] = "RetentionDays", ["SettingValue"] = "30" })).ReadPageAsync();
        Assert.Contains("RetentionDays", list);
        var id = panel.Read(db => db.HostingSettings.Single(x => x.SettingKey == "RetentionDays").Id);

        var edit = $"/Settings/Edit/{id}";
        // Only SettingValue is posted, yet the assertion below expects Category to stay Backups.
        await (await client.SubmitAsync(await client.GetStringAsync(edit), edit, new() { ["SettingValue"] = "45" })).ReadPageAsync();
        // A count of 5 means four settings already existed when the factory started, and the edit
        // added no row.
        Assert.Equal(("Backups", "45", 5), panel.Read(db => (db.HostingSettings.Single(x => x.Id == id).Category, db.HostingSettings.Single(x => x.Id == id).SettingValue, db.HostingSettings.Count())));

        Assert.DoesNotContain("RetentionDays", await (await client.PostFormAsync($"/Settings/Delete/{id}", new(), "/Settings")).ReadPageAsync());
    }

    [Fact]
    public async Task IpAddressIsAddedEditedAndDeletedWithTheDefaultMoving()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        // Single requires exactly one seeded address before this test adds its own.
        var seeded = panel.Read(db => db.IpAddressSettings.Single().Id);

        Assert.Contains("198.51.100.20", await (await client.SubmitAsync(await client.GetStringAsync("/IpAddresses/Create"), "/IpAddresses/Create", new() { ["IpAddress"] = "198.51.100.20", ["Purpose"] = "Staging sites", ["IsDefault"] = "true" })).ReadPageAsync());
        var added = panel.Read(db => db.IpAddressSettings.Single(x => x.IpAddress == "198.51.100.20").Id);
        // Single on IsDefault proves the new default took the flag from the seeded row instead of
        // sharing it.
        Assert.Equal(added, panel.Read(db => db.IpAddressSettings.Single(x => x.IsDefault).Id));

        var edit = $"/IpAddresses/Edit/{added}";
        await (await client.SubmitAsync(await client.GetStringAsync(edit), edit, new() { ["ServerName"] = "web-stage-01", ["IsDefault"] = "false", ["IsActive"] = "false" })).ReadPageAsync();
        // AsNoTracking makes the query return stored values rather than an instance the context
        // already tracks.
        var row = panel.Read(db => db.IpAddressSettings.AsNoTracking().Single(x => x.Id == added));
        // Purpose was not posted in the edit and is expected to keep its value from creation.
        Assert.Equal(("web-stage-01", "Staging sites", false, false), (row.ServerName, row.Purpose, row.IsDefault, row.IsActive));

        var seededEdit = $"/IpAddresses/Edit/{seeded}";
        await (await client.SubmitAsync(await client.GetStringAsync(seededEdit), seededEdit, new() { ["IsDefault"] = "true" })).ReadPageAsync();
        // Setting the flag back on the seeded row leaves it as the only default.
        Assert.Equal(seeded, panel.Read(db => db.IpAddressSettings.Single(x => x.IsDefault).Id));

        Assert.DoesNotContain("198.51.100.20", await (await client.PostFormAsync($"/IpAddresses/Delete/{added}", new(), "/IpAddresses")).ReadPageAsync());
    }

    [Fact]
    public async Task NameServerIsAddedEditedAndDeletedWithTheDefaultMoving()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var seeded = panel.Read(db => db.NameServerSettings.Single().Id);

        Assert.Contains("Local BIND", await (await client.SubmitAsync(await client.GetStringAsync("/NameServers/Create"), "/NameServers/Create", new() { ["ProviderName"] = "Local BIND", ["PrimaryNameServer"] = "ns1.example.net", ["IsDefault"] = "true" })).ReadPageAsync());
        var added = panel.Read(db => db.NameServerSettings.Single(x => x.ProviderName == "Local BIND").Id);
        Assert.Equal(added, panel.Read(db => db.NameServerSettings.Single(x => x.IsDefault).Id));

        var edit = $"/NameServers/Edit/{added}";
        // Only SecondaryNameServer is posted; the assertion expects the primary and the default
        // flag to survive unchanged.
        await (await client.SubmitAsync(await client.GetStringAsync(edit), edit, new() { ["SecondaryNameServer"] = "ns2.example.net" })).ReadPageAsync();
        var row = panel.Read(db => db.NameServerSettings.AsNoTracking().Single(x => x.Id == added));
        Assert.Equal(("ns1.example.net", "ns2.example.net", true), (row.PrimaryNameServer, row.SecondaryNameServer, row.IsDefault));

        var seededEdit = $"/NameServers/Edit/{seeded}";
        await (await client.SubmitAsync(await client.GetStringAsync(seededEdit), seededEdit, new() { ["IsDefault"] = "true" })).ReadPageAsync();
        Assert.Equal(seeded, panel.Read(db => db.NameServerSettings.Single(x => x.IsDefault).Id));

        Assert.DoesNotContain("Local BIND", await (await client.PostFormAsync($"/NameServers/Delete/{added}", new(), "/NameServers")).ReadPageAsync());
    }

    [Fact]
    public async Task ActivityLogShowsWhoChangedWhat()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        // Posts straight to the create endpoint without fetching the form first, unlike the other
        // tests.
        await client.PostFormAsync("/Settings/Create", new() { ["Category"] = "General", ["SettingKey"] = "Motd", ["SettingValue"] = "Hello", ["Description"] = "" });
        var page = await (await client.GetAsync("/Activity")).ReadPageAsync();
        // The log row must show entity type, action, a fixed message and the signed-in user in
        // adjacent cells, so any change to the table's markup breaks this match.
        Assert.Matches(@"<td>HostingSetting</td><td>Added</td><td>Hosting panel record changed.</td><td>admin</td>", page);
    }

    [Fact]
    public async Task ServerSetupRecordsTheWorkerApprovalOnlyWithTheBoxChecked()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var page = await (await client.GetAsync("/ServerSetup")).ReadPageAsync();
        Assert.Contains("Runtime platform", page);
        Assert.Contains("id=\"hosting-worker\"", page);

        // An empty form stands for the unchecked box, and the refusal must record no
        // WorkerPermission operation.
        var refused = await (await client.PostFormAsync("/ServerSetup/ApproveWorker", new(), "/ServerSetup")).ReadPageAsync();
        Assert.Contains("Select the permission checkbox to record approval.", refused);
        Assert.False(panel.Read(db => db.HostingOperations.Any(x => x.Module == "WorkerPermission")));

        var approved = await (await client.PostFormAsync("/ServerSetup/ApproveWorker", new() { ["approveWorker"] = "true" }, "/ServerSetup")).ReadPageAsync();
        Assert.Contains("Permission recorded.", approved);
        Assert.Contains("Approved — installation pending", approved);
        // Single also shows that one approval records exactly one operation.
        Assert.Equal("Approved — installation pending", panel.Read(db => db.HostingOperations.Single(x => x.Module == "WorkerPermission").Status));
    }
}
