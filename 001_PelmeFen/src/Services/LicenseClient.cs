using System.Net.Http.Json;
using System.Text.Json;
using PelmeFen.Licensing.Contracts;

namespace PelmeFen.Services;

/// <summary>
/// Asks the licence server at Licensing:ServerUrl to activate this installation and keeps the
/// installation id and the last accepted activation in files under App_Data.
/// </summary>
public class LicenseClient(HttpClient http, IConfiguration configuration, IHostEnvironment environment)
{
    private string AppData => Path.Combine(environment.ContentRootPath, "App_Data");
    private string ActivationFile => Path.Combine(AppData, "activation.json");

    /// <summary>
    /// Made on first use and read from its file afterwards.
    /// </summary>
    public string InstallationId
    {
        get
        {
            var file = Path.Combine(AppData, "installation-id");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(AppData);
                File.WriteAllText(file, Guid.NewGuid().ToString("N"));
            }
            return File.ReadAllText(file).Trim();
        }
    }

    public string PortalUrl => configuration["Licensing:PortalUrl"] ?? "";

    public LicenseStatus Status()
    {
        if (!File.Exists(ActivationFile)) return new(false, "", "This installation is not activated.", null);
        var reply = JsonSerializer.Deserialize<StoredActivation>(File.ReadAllText(ActivationFile))!.Reply;
        return new(reply.Expires is null || reply.Expires > DateTimeOffset.UtcNow, reply.Plan, reply.Message, reply.Expires);
    }

    public async Task Activate(string licenseKey, string label)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) throw new InvalidOperationException("Enter a licence key.");
        await Send("activate", new ActivationRequest(InstallationId, licenseKey, label));
    }

    public async Task Refresh()
    {
        if (!File.Exists(ActivationFile)) throw new InvalidOperationException("This installation is not activated.");
        var stored = JsonSerializer.Deserialize<StoredActivation>(await File.ReadAllTextAsync(ActivationFile))!;
        await Send("refresh", stored.Request);
    }

    /// <summary>
    /// A refusal throws with the server's own message; an acceptance replaces the stored activation.
    /// </summary>
    private async Task Send(string path, ActivationRequest request)
    {
        var server = configuration["Licensing:ServerUrl"] ?? throw new InvalidOperationException("Set Licensing:ServerUrl to the licensing server's address.");
        using var response = await http.PostAsJsonAsync(new Uri(new Uri(server.TrimEnd('/') + "/"), path), request);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<ActivationReply>() ?? throw new HttpRequestException("The licensing server sent no reply.");
        if (!reply.Accepted) throw new InvalidOperationException(reply.Message);
        Directory.CreateDirectory(AppData);
        await File.WriteAllTextAsync(ActivationFile, JsonSerializer.Serialize(new StoredActivation(request, reply)));
    }

    private record StoredActivation(ActivationRequest Request, ActivationReply Reply);
}
