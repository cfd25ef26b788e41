using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

// Live tests put their stand-in programs first on the process-wide PATH, so classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelmeFen.Tests;

/// <summary>
/// The panel as Program.cs joins it, on a SQLite file of its own in a fresh temporary folder.
/// Settings may be added before the first client is created.
/// </summary>
public class PanelFactory : WebApplicationFactory<Program>
{
    public const string SetupToken = "test-setup-token-0123456789abcdef";
    public const string Password = "correct horse battery";
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("pelmefen-").FullName;
    public Dictionary<string, string> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", "Data Source=" + Path.Combine(DataFolder, "panel.db"));
        builder.UseSetting("Authentication:SetupToken", SetupToken);
        foreach (var setting in Settings) builder.UseSetting(setting.Key, setting.Value);
    }

    /// <summary>
    /// A client signed in as the first administrator, creating it on first use.
    /// </summary>
    public async Task<HttpClient> SignedInClientAsync()
    {
        var client = CreateClient();
        var setup = await client.GetAsync("/Account/Setup");
        if (setup.RequestMessage!.RequestUri!.AbsolutePath.EndsWith("/Setup"))
            await client.PostFormAsync("/Account/Setup", new() { ["SetupToken"] = SetupToken, ["UserName"] = "admin", ["Password"] = Password });
        else
            await client.PostFormAsync("/Account/Login", new() { ["UserName"] = "admin", ["Password"] = Password });
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing) try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}

public static class FormPosting
{
    /// <summary>
    /// Opens the page at formUrl (postUrl when not given), takes its antiforgery token and posts
    /// the fields to postUrl.
    /// </summary>
    public static async Task<HttpResponseMessage> PostFormAsync(this HttpClient client, string postUrl, Dictionary<string, string> fields, string? formUrl = null)
    {
        var page = await client.GetStringAsync(formUrl ?? postUrl);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        fields["__RequestVerificationToken"] = token;
        return await client.PostAsync(postUrl, new FormUrlEncodedContent(fields));
    }

    public static async Task<string> ReadPageAsync(this HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {text[..Math.Min(text.Length, 2000)]}");
        return WebUtility.HtmlDecode(text);
    }
}
