using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using PelmeFen.Models;

namespace PelmeFen.Services;

/// <summary>
/// Looks a site up in public DNS and probes it over the network, as a visitor would.
/// </summary>
public class PublicSiteNetworkDiagnostics(HttpClient http, IConfiguration config) : ISiteNetworkDiagnostics
{
    /// <summary>
    /// A, AAAA and NS from the public resolver (HostingAgent:GoogleDnsResolver), never the local
    /// one. The nameservers are those of the nearest enclosing name that has NS records. A failure
    /// to reach the resolver gives Status -1 (no DNS response code) and its error.
    /// </summary>
    public async Task<SiteDnsResult> ResolveAsync(string hostname, CancellationToken cancellationToken = default)
    {
        var resolver = DnsOverHttps.GoogleResolver(config);
        try
        {
            var a = await DnsOverHttps.QueryAsync(http, resolver, hostname, "A", cancellationToken);
            var aaaa = await DnsOverHttps.QueryAsync(http, resolver, hostname, "AAAA", cancellationToken);
            var addresses = a.Data.Concat(aaaa.Data).ToList();
            var nameServers = new List<string>();
            for (var zone = hostname; nameServers.Count == 0 && zone.Contains('.'); zone = zone[(zone.IndexOf('.') + 1)..])
                nameServers = (await DnsOverHttps.QueryAsync(http, resolver, zone, "NS", cancellationToken)).Data.Select(x => x.TrimEnd('.')).ToList();
            return new SiteDnsResult(addresses.Count > 0 || a.Status != SiteDnsStatus.Resolved ? a.Status : aaaa.Status, addresses, nameServers);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new SiteDnsResult(-1, [], [], $"The public DNS resolver could not be queried: {ex.Message}");
        }
    }

    /// <summary>
    /// GET / at each address in turn (port 80 or 443, or the port an address carries, as in
    /// 127.0.0.1:8080) with Host and SNI set to the hostname, until one answers. Redirects are not
    /// followed and certificates are validated. Status is null when no address answered.
    /// </summary>
    public async Task<SiteWebResult> ProbeAsync(string hostname, bool https, IReadOnlyList<string> addresses, CancellationToken cancellationToken = default)
    {
        var errors = new List<string>();
        foreach (var address in addresses)
        {
            if (!IPEndPoint.TryParse(address, out var endpoint)) { errors.Add($"{address}: not an IP address."); continue; }
            if (endpoint.Port == 0) endpoint.Port = https ? 443 : 80;
            using var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                UseCookies = false,
                ConnectTimeout = TimeSpan.FromSeconds(5),
                ConnectCallback = async (_, token) =>
                {
                    var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try { await socket.ConnectAsync(endpoint, token); return new NetworkStream(socket, true); }
                    catch { socket.Dispose(); throw; }
                }
            };
            using var client = new HttpClient(handler);
            // The time limit covers the headers and the part of the body that is read.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                // The URL carries the hostname, so it becomes the Host header and the TLS server name.
                var url = new UriBuilder(https ? "https" : "http", hostname, endpoint.Port, "/").Uri;
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, limit.Token);
                string Header(string name) => response.Headers.TryGetValues(name, out var values) ? string.Join(", ", values) : "";
                var html = response.Content.Headers.ContentType?.MediaType is "text/html" or "application/xhtml+xml";
                var insecure = 0;
                if (html)
                {
                    // Only the first 256 KB of the body is read.
                    var buffer = new byte[256 * 1024];
                    var length = 0;
                    await using var body = await response.Content.ReadAsStreamAsync(limit.Token);
                    for (int read; length < buffer.Length && (read = await body.ReadAsync(buffer.AsMemory(length), limit.Token)) > 0;) length += read;
                    insecure = Regex.Count(Encoding.UTF8.GetString(buffer, 0, length), @"\b(?:http|ws)://", RegexOptions.IgnoreCase);
                }
                return new SiteWebResult((int)response.StatusCode, response.Headers.Location?.OriginalString ?? "", "", Header("Strict-Transport-Security"),
                    Header("Content-Security-Policy"), insecure, html);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                errors.Add($"{address}: {(ex is OperationCanceledException ? "no answer within the time limit" : (ex.InnerException ?? ex).Message)}");
            }
        }
        return new SiteWebResult(null, Error: errors.Count == 0 ? "No address to probe." : "No answer. " + string.Join(" ", errors));
    }

    /// <summary>
    /// False for loopback, private, shared (CGNAT), link-local, unique-local, multicast,
    /// unspecified and documentation addresses.
    /// </summary>
    public static bool IsPublicAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return false;
        var b = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
            return !(b[0] == 10 || b[0] == 172 && (b[1] & 0xF0) == 16 || b[0] == 192 && b[1] == 168
                || b[0] == 100 && (b[1] & 0xC0) == 64 || b[0] == 169 && b[1] == 254 || b[0] >= 224
                || b[0] == 192 && b[1] == 0 && b[2] == 2 || b[0] == 198 && b[1] == 51 && b[2] == 100 || b[0] == 203 && b[1] == 0 && b[2] == 113);
        return !(address.IsIPv6LinkLocal || (b[0] & 0xFE) == 0xFC || address.IsIPv6Multicast
            || b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0D && b[3] == 0xB8);
    }
}
