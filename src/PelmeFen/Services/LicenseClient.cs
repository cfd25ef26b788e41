using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using PelmeFen.Licensing.Contracts;

namespace PelmeFen.Services;

/// <summary>
/// Asks the licence server at Licensing:ServerUrl to activate this installation and keeps the
/// installation id and the last accepted activation in files under App_Data, the activation
/// protected with the panel's Data Protection keys.
/// </summary>
public class LicenseClient(HttpClient http, IConfiguration configuration, IHostEnvironment environment, IDataProtectionProvider dataProtection)
{
    public const string ActivationPurpose = "PelmeFen.Licensing.Activation";
    private IDataProtector Protector => dataProtection.CreateProtector(ActivationPurpose);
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

    /// <summary>
    /// A stored activation that cannot be unprotected counts as none.
    /// </summary>
    public LicenseStatus Status()
    {
        var notActivated = new LicenseStatus(false, "", "This installation is not activated.", null);
        if (!File.Exists(ActivationFile)) return notActivated;
        ActivationReply reply;
        try { reply = ReadStored().Reply; }
        catch (CryptographicException) { return notActivated; }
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
        await Send("refresh", ReadStored().Request);
    }

    /// <summary>
    /// A refusal throws with the server's own message, and a refused refresh ends the stored
    /// activation first; an acceptance replaces the stored activation.
    /// </summary>
    private async Task Send(string path, ActivationRequest request)
    {
        var server = configuration["Licensing:ServerUrl"] ?? throw new InvalidOperationException("Set Licensing:ServerUrl to the licensing server's address.");
        using var response = await http.PostAsJsonAsync(new Uri(new Uri(server.TrimEnd('/') + "/"), path), request);
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<ActivationReply>() ?? throw new HttpRequestException("The licensing server sent no reply.");
        if (!reply.Accepted)
        {
            if (path == "refresh") File.Delete(ActivationFile);
            throw new InvalidOperationException(reply.Message);
        }
        Directory.CreateDirectory(AppData);
        await File.WriteAllTextAsync(ActivationFile, Protector.Protect(JsonSerializer.Serialize(new StoredActivation(request, reply))));
    }

    private StoredActivation ReadStored() => JsonSerializer.Deserialize<StoredActivation>(Protector.Unprotect(File.ReadAllText(ActivationFile)))!;

    private record StoredActivation(ActivationRequest Request, ActivationReply Reply);
}
