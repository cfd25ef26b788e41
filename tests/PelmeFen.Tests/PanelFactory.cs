using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Data;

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

    /// <summary>
    /// Reads from the panel's database in a scope of its own.
    /// </summary>
    public T Read<T>(Func<AppDbContext, T> read)
    {
        using var scope = Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<AppDbContext>());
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

    /// <summary>
    /// Posts the form on the page (the n-th one with that action) as a browser would: its fields as
    /// rendered, with the changes applied and the named checkboxes left unchecked, so those post only
    /// what the form itself carries for them.
    /// </summary>
    public static Task<HttpResponseMessage> SubmitAsync(this HttpClient client, string page, string action, Dictionary<string, string> changes, params string[] uncheck) => client.SubmitAsync(page, action, changes, 0, uncheck);

    public static Task<HttpResponseMessage> SubmitAsync(this HttpClient client, string page, string action, Dictionary<string, string> changes, int form, params string[] uncheck)
    {
        var fields = FormFields(page, action, form, uncheck);
        foreach (var change in changes)
        {
            fields.RemoveAll(x => x.Key == change.Key);
            fields.Add(new(change.Key, change.Value));
        }
        return client.PostAsync(action, new FormUrlEncodedContent(fields));
    }

    /// <summary>
    /// The fields a browser would post from the n-th form on the page whose action is the given path:
    /// inputs (checked boxes only, each followed by the hidden false the form carries for it), each
    /// select's chosen option and the textareas.
    /// </summary>
    public static List<KeyValuePair<string, string>> FormFields(string page, string action, int form = 0, params string[] uncheck)
    {
        var forms = Regex.Matches(page, "<form[^>]*action=\"" + Regex.Escape(action) + "\"[^>]*>(.*?)</form>", RegexOptions.Singleline);
        Assert.True(forms.Count > form, "No form posts to " + action);
        var html = forms[form].Groups[1].Value;
        var fields = new List<KeyValuePair<string, string>>();
        foreach (Match input in Regex.Matches(html, "<input[^>]*>"))
        {
            var (name, type) = (Attribute(input.Value, "name"), Attribute(input.Value, "type"));
            if (name == null || type == "submit") continue;
            if (type is "checkbox" && (!Regex.IsMatch(input.Value, "\\schecked") || uncheck.Contains(name))) continue;
            fields.Add(new(name, Attribute(input.Value, "value") ?? ""));
        }
        foreach (Match select in Regex.Matches(html, "<select[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
        {
            var options = Regex.Matches(select.Groups[2].Value, "(<option[^>]*>)([^<]*)");
            var chosen = options.FirstOrDefault(x => x.Groups[1].Value.Contains("selected")) ?? options.FirstOrDefault();
            if (chosen != null) fields.Add(new(select.Groups[1].Value, Attribute(chosen.Groups[1].Value, "value") ?? WebUtility.HtmlDecode(chosen.Groups[2].Value)));
        }
        foreach (Match area in Regex.Matches(html, "<textarea[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
            fields.Add(new(area.Groups[1].Value, WebUtility.HtmlDecode(area.Groups[2].Value.TrimStart('\n'))));
        return fields;
    }

    static string? Attribute(string tag, string name)
    {
        var match = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
    }
}
