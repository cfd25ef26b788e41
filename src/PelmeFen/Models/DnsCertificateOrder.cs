/*
 * Models a DNS-validated ACME certificate order for a hosting app, together with the records
 * exchanged during it. DnsAcmeStart carries the account and certificate keys, the order URL, the
 * expiry and the proofs to publish. DnsAcmeUpdate reports a later status, the proofs, and either
 * the certificate PEM or an error. On the order, proofs are stored as JSON text in ProofsJson.
 * DnsTxtObservation holds TXT values seen through Google and Cloudflare lookups.
 */
namespace PelmeFen.Models;

public class DnsCertificateOrder
{
    public int Id { get; set; }
    public int HostingAppId { get; set; }
    public bool Staging { get; set; }
    public int? CertificateRecordId { get; set; }
    public DateTime? ExpiresOn { get; set; }
    public string Names { get; set; } = "";
    public string ContactEmail { get; set; } = "";
    public string Status { get; set; } = "Draft";
    public string Message { get; set; } = "Review the requested hostnames before starting.";
    public string OrderUrl { get; set; } = "";
    public string ProtectedAccountKey { get; set; } = "";
    public string ProtectedCertificateKey { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON array, so an order with no proofs still holds valid JSON.
    /// </summary>
    public string ProofsJson { get; set; } = "[]";
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
}

public record DnsCertificateProof(
    string Hostname,
    string Name,
    string Value,
    string Status,
    bool Published = false);

public record DnsAcmeStart(
    string AccountKey,
    string CertificateKey,
    string OrderUrl,
    DateTime? Expires,
    IReadOnlyList<DnsCertificateProof> Proofs);

public record DnsAcmeUpdate(
    string Status,
    IReadOnlyList<DnsCertificateProof> Proofs,
    string CertificatePem = "",
    string Error = "");

public record DnsTxtObservation(
    IReadOnlyList<string> Google,
    IReadOnlyList<string> Cloudflare,
    string Error = "")
{
    /// <summary>
    /// True only when both lists hold the exact value, compared case-sensitively. For example,
    /// Google ["abc"] with Cloudflare [] returns false, and so does Google ["abc"] with Cloudflare
    /// ["ABC"].
    /// </summary>
    public bool Contains(string value)
    {
        return Google.Contains(value, StringComparer.Ordinal)
            && Cloudflare.Contains(value, StringComparer.Ordinal);
    }
}

public class DnsOrderPage
{
    public DnsCertificateOrder Order { get; set; } = new();
    /// <summary>
    /// Defaults to an empty array, so a page can enumerate the proofs without a null check.
    /// </summary>
    public IReadOnlyList<DnsCertificateProof> Proofs { get; set; } = Array.Empty<DnsCertificateProof>();
    public bool LiveEnabled { get; set; }
}
