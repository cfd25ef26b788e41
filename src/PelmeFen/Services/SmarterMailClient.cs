/*
 * Wraps a SmarterMail HTTP API for getting tokens, impersonating a domain administrator, and
 * creating or updating domains and mailboxes. Every call goes through Send, which resolves a
 * relative path against the configured HTTPS base URL, adds an optional bearer token and domain
 * header, and rejects failed status codes, oversized bodies and bodies whose "success" is false.
 * Callers first get a token from Authenticate (system level) or DomainToken (authenticate, then
 * impersonate the domain's admin) and pass it to the mutation and check methods. Each endpoint
 * path can be overridden in configuration, with a built-in fallback.
 */
using Microsoft.Extensions.Configuration;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace PelmeFen.Services;

public class SmarterMailClient
{
    private readonly HttpClient httpClient;

    private readonly IConfiguration configuration;

    public SmarterMailClient(HttpClient client, IConfiguration configuration)
    {
        httpClient = client;
        this.configuration = configuration;
    }

    /// <summary>
    /// Reads SmarterMail:Endpoints:{key} and falls back when it is unset; for example, "GetUser"
    /// with no setting gives "api/v1/settings/domain/get-user".
    /// </summary>
    private string Endpoint(string key, string fallback)
    {
        return configuration["SmarterMail:Endpoints:" + key] ?? fallback;
    }

    /// <summary>
    /// Re-read on every request, and rejects values that are not absolute, are not https, or carry
    /// user info, a query or a fragment.
    /// </summary>
    private Uri BaseUri()
    {
        if (!Uri.TryCreate(configuration["SmarterMail:BaseUrl"], UriKind.Absolute, out Uri result) || result.Scheme != "https" || !string.IsNullOrEmpty(result.UserInfo) || !string.IsNullOrEmpty(result.Query) || !string.IsNullOrEmpty(result.Fragment))
        {
            throw new InvalidOperationException("Set SmarterMail:BaseUrl to the HTTPS URL of your SmarterMail server.");
        }
        // The trailing slash makes new Uri(base, path) append instead of replacing the last
        // segment: a base ending in /sm becomes /sm/, so "api/v1/x" resolves to /sm/api/v1/x
        // rather than /api/v1/x.
        return new Uri(result.AbsoluteUri.TrimEnd('/') + "/");
    }

    private async Task<JsonElement> Send(string path, object? payload, string? token = null, string? domain = null, HttpMethod? method = null)
    {
        // A leading slash, "..", or an absolute URI could make Uri resolution leave the base path
        // or host, so these paths are refused before any request is built.
        if (path.StartsWith('/') || path.Contains("..") || Uri.TryCreate(path, UriKind.Absolute, out _))
        {
            throw new InvalidOperationException("SmarterMail API paths must be relative to the configured HTTPS server.");
        }
        // POST is the default; only CheckDomain asks for GET.
        using var request = new HttpRequestMessage(method ?? HttpMethod.Post, new Uri(BaseUri(), path));
        if (payload != null)
        {
            request.Content = JsonContent.Create(payload);
        }
        if (token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (domain != null)
        {
            request.Headers.Add("x-smartermaildomain", domain);
        }
        using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // The message carries only the status code and never the body.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"SmarterMail API request failed (HTTP {(int)response.StatusCode}). Check API permissions and the endpoint definitions for your installed build.");
        }
        // With ResponseHeadersRead the body is still unread here, so the size cap below governs
        // how much is ever buffered.
        Stream stream = await response.Content.ReadAsStreamAsync();
        await using (stream)
        {
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30.0));
            using MemoryStream limited = new MemoryStream();
            byte[] buffer = new byte[4096];
            int read;
            // The 30-second timeout covers the whole body read, in 4 KiB chunks.
            while ((read = await stream.ReadAsync(buffer.AsMemory(), timeout.Token)) > 0)
            {
                // Checked before writing, so a body of exactly 262144 bytes (256 KiB) is accepted
                // and one byte more throws.
                if (limited.Length + read > 262144)
                {
                    throw new InvalidOperationException("SmarterMail response exceeded the expected size limit.");
                }
                limited.Write(buffer, 0, read);
            }
            using JsonDocument document = JsonDocument.Parse(limited.ToArray());
            // Only an explicit boolean false fails here; a body with no "success" property passes,
            // and SendMutation adds the stricter check.
            if (document.RootElement.TryGetProperty("success", out JsonElement success) && success.ValueKind == JsonValueKind.False)
            {
                throw new InvalidOperationException("SmarterMail rejected the API operation. Inspect SmarterMail's administrative log; response bodies are withheld to protect credentials.");
            }
            // Cloned because the JsonDocument is disposed when this block ends.
            return document.RootElement.Clone();
        }
    }

    /// <summary>
    /// Credentials come from configuration; a whitespace-only user name is rejected, while the
    /// password is rejected only when null or empty. Returns the accessToken property.
    /// </summary>
    public async Task<string> Authenticate()
    {
        string userName = configuration["SmarterMail:UserName"];
        string password = configuration["SmarterMail:Password"];
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("Configure SmarterMail API administrator credentials through server environment variables.");
        }
        return Token(await Send(Endpoint("Authenticate", "api/v1/auth/authenticate-user"), new
        {
            userName,
            password
        }), "accessToken");
    }

    /// <summary>
    /// Throws when the property is missing or its string is null or whitespace, so callers never
    /// get an empty token.
    /// </summary>
    private static string Token(JsonElement json, string name)
    {
        if (!json.TryGetProperty(name, out JsonElement value) || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidOperationException("SmarterMail did not return an authentication token. Check API permissions, authentication policy, and installed-build API documentation.");
        }
        return value.GetString();
    }

    public async Task<string> DomainToken(string domain)
    {
        string token = await Authenticate();
        string adminEmail = configuration["SmarterMail:DomainAdmins:" + domain] ?? (configuration["SmarterMail:DomainAdminTemplate"] ?? "admin@{domain}").Replace("{domain}", domain);
        // The case-insensitive suffix check refuses a configured address that belongs to another
        // domain.
        if (!adminEmail.EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Configure an administrator address for this SmarterMail domain.");
        }
        // The system token plus the domain header requests an impersonation token, read from
        // impersonateAccessToken.
        return Token(await Send(Endpoint("Impersonate", "api/v1/settings/domain/impersonate-user"), new
        {
            usernameOrEmail = adminEmail
        }, token, domain), "impersonateAccessToken");
    }

    /// <summary>
    /// Unlike Send, requires "success" to be present and exactly true.
    /// </summary>
    private async Task SendMutation(string path, object payload, string token, string? domain = null)
    {
        if (!(await Send(path, payload, token, domain)).TryGetProperty("success", out JsonElement value) || value.ValueKind != JsonValueKind.True)
        {
            throw new InvalidOperationException("SmarterMail did not confirm success. Verify the endpoint and response schema against the installed build before retrying.");
        }
    }

    /// <summary>
    /// localPart is sent as emailAddress, and the header, not the payload, selects the domain.
    /// </summary>
    public Task CreateMailbox(string token, string domain, string localPart, string password, bool forceChange)
    {
        return SendMutation(Endpoint("CreateUser", "api/v1/settings/domain/user-put"), new
        {
            domainToCreateForId = 0,
            newUserSettings = new
            {
                emailAddress = localPart,
                password,
                userSettings = new
                {
                    maxMailboxSize = 0,
                    listUserInRestrictedAddressBook = false
                },
                forceChange
            }
        }, token, domain);
    }

    public Task SetPassword(string token, string domain, string email, string password, bool forceChange)
    {
        return SendMutation(Endpoint("UpdateUser", "api/v1/settings/domain/post-user"), new
        {
            emailAddress = email,
            userSettings = new
            {
                password,
                forceChange
            }
        }, token, domain);
    }

    /// <summary>
    /// quota is passed unchanged as maxMailboxSize.
    /// </summary>
    public Task UpdateMailbox(string token, string domain, string email, string displayName, long quota, bool enabled)
    {
        return SendMutation(Endpoint("UpdateMail", "api/v1/settings/domain/post-user-mail"), new
        {
            emailAddress = email,
            settings = new
            {
                accountIsActive = enabled,
                maxMailboxSize = quota,
                displayName
            }
        }, token, domain);
    }

    /// <summary>
    /// The parsed body is discarded; completing without an exception is the whole result.
    /// </summary>
    public Task CheckMailbox(string token, string domain, string email)
    {
        return Send(Endpoint("GetUser", "api/v1/settings/domain/get-user"), new
        {
            usernameOrEmail = email
        }, token, domain, HttpMethod.Post);
    }

    public Task CheckDomain(string token, string domain)
    {
        // Sends no body, unlike every other call.
        return Send(Endpoint("GetDomain", "api/v1/settings/domain/domain"), null, token, domain, HttpMethod.Get);
    }

    /// <summary>
    /// Sent without a domain header, using the token as given; defaultDomain is "mail." plus the
    /// domain, e.g. "mail.a.test".
    /// </summary>
    public Task CreateDomain(string token, string domain, string path, string adminUser, string password)
    {
        return SendMutation(Endpoint("CreateDomain", "api/v1/settings/sysadmin/domain-put"), new
        {
            newDomainSettings = new
            {
                domain,
                domainPath = path,
                defaultDomain = "mail." + domain,
                bindToNetwork = true
            },
            owner = 0,
            ownerEmail = "",
            createAdditionalDomains = false,
            newAdminUser = adminUser,
            newAdminPassword = password
        }, token);
    }
}
