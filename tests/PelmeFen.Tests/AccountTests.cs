/*
 * Drives the panel's account pages through an in-process HTTP client. The flows are first-run
 * setup with the configured token, logout, a refused and then an accepted login, rejection of a
 * wrong setup token, and the domains list with its search. Each test creates and disposes its own
 * PanelFactory.
 */
namespace PelmeFen.Tests;

public class AccountTests
{
    [Fact]
    public async Task FirstAdministratorSignsInAndReachesTheDashboard()
    {
        using var panel = new PanelFactory();
        var client = panel.CreateClient();
        // The path is read from the final request, so it shows where the redirects from the root
        // ended; with no administrator yet, that is the setup page.
        Assert.EndsWith("/Account/Setup", (await client.GetAsync("/")).RequestMessage!.RequestUri!.AbsolutePath);
        var dashboard = await (await client.PostFormAsync("/Account/Setup", new() { ["SetupToken"] = PanelFactory.SetupToken, ["UserName"] = "admin", ["Password"] = PanelFactory.Password })).ReadPageAsync();
        Assert.Contains("Recent applications", dashboard);
        Assert.Contains("example.com", dashboard);

        await client.PostFormAsync("/Account/Logout", new(), "/");
        var refused = await (await client.PostFormAsync("/Account/Login", new() { ["UserName"] = "admin", ["Password"] = "wrong password!" })).ReadPageAsync();
        Assert.Contains("Invalid username or password.", refused);
        // The correct password after a refused attempt still signs in, so one failure does not
        // block the account.
        var signedIn = await (await client.PostFormAsync("/Account/Login", new() { ["UserName"] = "admin", ["Password"] = PanelFactory.Password })).ReadPageAsync();
        Assert.Contains("Recent applications", signedIn);
    }

    [Fact]
    public async Task WrongSetupTokenIsRefused()
    {
        using var panel = new PanelFactory();
        var client = panel.CreateClient();
        var page = await (await client.PostFormAsync("/Account/Setup", new() { ["SetupToken"] = "not-the-token-at-all-0000000", ["UserName"] = "admin", ["Password"] = PanelFactory.Password })).ReadPageAsync();
        Assert.Contains("does not match this application's configured setup token", page);
        // The root still leads to setup after the refusal, which shows the wrong token created no
        // administrator.
        Assert.EndsWith("/Account/Setup", (await client.GetAsync("/")).RequestMessage!.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task DomainsPageListsAndSearchesTheSeededWorkspace()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var page = await (await client.GetAsync("/Domains")).ReadPageAsync();
        Assert.Contains("example.com", page);
        Assert.Contains("data-workspace-tab", page);
        Assert.Contains("Results for", await (await client.GetAsync("/Domains?q=example")).ReadPageAsync());
        Assert.Contains("No domains found", await (await client.GetAsync("/Domains?q=nothing-like-it")).ReadPageAsync());
    }
}
