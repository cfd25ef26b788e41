using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using PelmeFen.Stubs.LicenseServer;

namespace PelmeFen.Tests;

public class LicenceTests
{
    /// <summary>
    /// The licence-server stand-in listening on a free local port, and its address.
    /// </summary>
    private static async Task<(WebApplication Server, string Url)> StartStandInAsync()
    {
        var server = LicenseServerStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        return (server, server.Urls.Single());
    }

    private static async Task<string> ActivateAsync(string serverUrl, string licenseKey)
    {
        using var panel = new PanelFactory();
        panel.Settings["Licensing:ServerUrl"] = serverUrl;
        var client = await panel.SignedInClientAsync();
        return await (await client.PostFormAsync("/Activation/Activate", new() { ["licenseKey"] = licenseKey, ["label"] = "test panel" }, "/Activation")).ReadPageAsync();
    }

    [Fact]
    public async Task ActivationRefusedShowsTheServersMessage()
    {
        var (server, url) = await StartStandInAsync();
        await using var _ = server;
        var page = await ActivateAsync(url, "PF-TEST-KEY");
        Assert.Contains(LicenseServerStandIn.ActivationRefusal, page);
        Assert.Contains("Not active", page);
    }

    [Fact]
    public async Task EmptyKeyIsRefused()
    {
        var (server, url) = await StartStandInAsync();
        await using var _ = server;
        Assert.Contains("Enter a licence key.", await ActivateAsync(url, ""));
    }

    [Fact]
    public async Task UnreachableServerGivesTheUnavailableMessage()
    {
        var (server, url) = await StartStandInAsync();
        await server.DisposeAsync();
        Assert.Contains("The licensing server is unavailable. Try again when connected.", await ActivateAsync(url, "PF-TEST-KEY"));
    }

    [Fact]
    public async Task RefreshSaysTheActivationCouldNotBeRenewed()
    {
        var (server, url) = await StartStandInAsync();
        await using var _ = server;
        using var panel = new PanelFactory();
        panel.Settings["Licensing:ServerUrl"] = url;
        var client = await panel.SignedInClientAsync();
        var page = await (await client.PostFormAsync("/Activation/Refresh", new(), "/Activation")).ReadPageAsync();
        Assert.Contains("Could not renew activation. Check your connection and licensing account.", page);
    }

    [Fact]
    public async Task InstallationIdStaysTheSameAcrossTwoClients()
    {
        using var panel = new PanelFactory();
        var first = await panel.SignedInClientAsync();
        var second = await panel.SignedInClientAsync();
        string IdOn(string page) => Regex.Match(page, "<code id=\"installation-id\">([^<]+)</code>").Groups[1].Value;
        var id = IdOn(await (await first.GetAsync("/Activation")).ReadPageAsync());
        Assert.NotEmpty(id);
        Assert.Equal(id, IdOn(await (await second.GetAsync("/Activation")).ReadPageAsync()));
    }
}
