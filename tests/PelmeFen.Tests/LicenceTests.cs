/*
 * Tests licence activation end to end: each test starts its own panel, signs in, and drives the
 * Activation pages, sometimes against a LicenseServerStandIn started on a free local port. The
 * panel keeps its activation in App_Data/activation.json under the content root. Tests that write
 * or expect that file delete it in a finally block, so a leftover file cannot change what a later
 * panel shows. A file written through data protection with LicenseClient.ActivationPurpose is
 * shown as the stored plan. A plain JSON file is shown as not active.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelmeFen.Services;
using PelmeFen.Stubs.LicenseServer;

namespace PelmeFen.Tests;

public class LicenceTests
{
    /// <summary>
    /// The licence-server stand-in listening on a free local port, and its address.
    /// </summary>
    private static async Task<(WebApplication Server, string Url)> StartStandInAsync()
    {
        // Port 0 lets the operating system pick a free port. Urls is read only after StartAsync,
        // so Single yields the one address that was actually bound.
        var server = LicenseServerStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        return (server, server.Urls.Single());
    }

    /// <summary>
    /// Builds a fresh panel for each activation, posts the licenceKey and label fields, and returns
    /// the resulting page text. The panel is disposed only after the page has been read. A null
    /// serverUrl keeps the panel's own licensing setting. EmptyKeyIsRefused uses that, because an
    /// empty key is refused before any server is needed.
    /// </summary>
    private static async Task<string> ActivateAsync(string? serverUrl, string licenseKey)
    {
        using var panel = new PanelFactory();
        if (serverUrl != null) panel.Settings["Licensing:ServerUrl"] = serverUrl;
        var client = await panel.SignedInClientAsync();
        return await (await client.PostFormAsync("/Activation/Activate", new() { ["licenseKey"] = licenseKey, ["label"] = "test panel" }, "/Activation")).ReadPageAsync();
    }

    [Fact]
    public async Task ActivationRefusedShowsTheServersMessage()
    {
        var (server, url) = await StartStandInAsync();
        // Disposing the discard at the end of the test stops the server, even when an assertion
        // fails.
        await using var _ = server;
        var page = await ActivateAsync(url, "PF-TEST-KEY");
        // The server's refusal text must reach the page unchanged, and the status must stay "Not
        // active".
        Assert.Contains(LicenseServerStandIn.ActivationRefusal, page);
        Assert.Contains("Not active", page);
    }

    [Fact]
    public async Task EmptyKeyIsRefused() => Assert.Contains("Enter a licence key.", await ActivateAsync(null, ""));

    [Fact]
    public async Task UnreachableServerGivesTheUnavailableMessage()
    {
        var (server, url) = await StartStandInAsync();
        // The server is stopped right after it is started, so the URL is well formed but nothing
        // answers. The panel must show its unavailable message instead of an error.
        await server.DisposeAsync();
        Assert.Contains("The licensing server is unavailable. Try again when connected.", await ActivateAsync(url, "PF-TEST-KEY"));
    }

    [Fact]
    public async Task HandWrittenActivationFileShowsNotActive()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var file = ActivationFile(panel);
        // This is plain JSON that was never passed through data protection. Even though it claims
        // Accepted, the panel must ignore it and show "Not active" rather than "Forged plan".
        File.WriteAllText(file, """{"Reply":{"Accepted":true,"Plan":"Forged plan"}}""");
        try { Assert.Contains("Not active", await (await client.GetAsync("/Activation")).ReadPageAsync()); }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task RefusedRefreshEndsTheStoredActivation()
    {
        var (server, url) = await StartStandInAsync();
        await using var _ = server;
        using var panel = new PanelFactory();
        panel.Settings["Licensing:ServerUrl"] = url;
        var client = await panel.SignedInClientAsync();
        var file = ActivationFile(panel);
        // Protecting with the same purpose the panel uses makes the file readable to it, as the
        // "Stored plan" assertion confirms.
        var protector = panel.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector(LicenseClient.ActivationPurpose);
        File.WriteAllText(file, protector.Protect("""{"Request":{"LicenseKey":"PF-TEST-KEY"},"Reply":{"Accepted":true,"Plan":"Stored plan"}}"""));
        try
        {
            Assert.Contains("Stored plan", await (await client.GetAsync("/Activation")).ReadPageAsync());
            // Refresh sends the stored key PF-TEST-KEY to the server, which refuses it as in the
            // first test. The panel must then drop the stored activation, and the file must be
            // gone.
            var page = await (await client.PostFormAsync("/Activation/Refresh", new(), "/Activation")).ReadPageAsync();
            Assert.Contains("Could not renew activation. Check your connection and licensing account.", page);
            Assert.Contains("Not active", page);
            Assert.False(File.Exists(file));
        }
        finally { File.Delete(file); }
    }

    private static string ActivationFile(PanelFactory panel) => Path.Combine(panel.Services.GetRequiredService<IHostEnvironment>().ContentRootPath, "App_Data", "activation.json");
}
