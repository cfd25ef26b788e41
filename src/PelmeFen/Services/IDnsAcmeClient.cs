/*
 * Contracts for a DNS-validated ACME certificate flow, started and then advanced by order URL, and
 * for TXT record lookups.
 */
using PelmeFen.Models;

namespace PelmeFen.Services;

public interface IDnsAcmeClient
{
    Task<DnsAcmeStart> StartAsync(string email, string[] names, bool staging, string accountKey);
    Task<DnsAcmeUpdate> AdvanceAsync(string accountKey, string certificateKey, string orderUrl, bool staging, bool submit);
}

public interface IDnsTxtLookup
{
    Task<DnsTxtObservation> LookupAsync(string name);
}
