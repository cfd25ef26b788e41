/*
 * Contract for resolving a site hostname and probing it over HTTP or HTTPS against resolved
 * addresses.
 */
using PelmeFen.Models;

namespace PelmeFen.Services;

public interface ISiteNetworkDiagnostics
{
    Task<SiteDnsResult> ResolveAsync(string hostname, CancellationToken cancellationToken = default);
    Task<SiteWebResult> ProbeAsync(string hostname, bool https, IReadOnlyList<string> addresses, CancellationToken cancellationToken = default);
}
