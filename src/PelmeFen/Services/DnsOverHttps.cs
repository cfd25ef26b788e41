using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace PelmeFen.Services;

/// <summary>
/// Queries a public DNS-over-HTTPS resolver through its JSON API. The two resolver endpoints are
/// the settings HostingAgent:GoogleDnsResolver and HostingAgent:CloudflareDnsResolver.
/// </summary>
public static class DnsOverHttps
{
    public static string GoogleResolver(IConfiguration config) => config["HostingAgent:GoogleDnsResolver"] ?? "https://dns.google/resolve";
    public static string CloudflareResolver(IConfiguration config) => config["HostingAgent:CloudflareDnsResolver"] ?? "https://cloudflare-dns.com/dns-query";

    /// <summary>
    /// Returns the response code and the data of the answers of the asked type (CNAME steps are
    /// left out). Transport and JSON failures are thrown to the caller.
    /// </summary>
    public static async Task<(int Status, List<string> Data)> QueryAsync(HttpClient http, string endpoint, string name, string type, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, endpoint + "?name=" + Uri.EscapeDataString(name) + "&type=" + type);
        // Cloudflare answers JSON only when asked for it; Google accepts the same header.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-json"));
        using var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var data = new List<string>();
        var wanted = type switch { "A" => 1, "NS" => 2, "TXT" => 16, "AAAA" => 28, _ => throw new ArgumentOutOfRangeException(nameof(type)) };
        if (json.RootElement.TryGetProperty("Answer", out var answers))
            foreach (var answer in answers.EnumerateArray())
                if (answer.GetProperty("type").GetInt32() == wanted) data.Add(answer.GetProperty("data").GetString() ?? "");
        return (json.RootElement.GetProperty("Status").GetInt32(), data);
    }
}
