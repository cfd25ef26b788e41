/*
 * Plain data shapes for hosting management: DNS zone and published-record rows, stored mailbox
 * password hashes, certificate request forms, an operation review, and site diagnostic results.
 * The request forms rely only on their data annotation attributes for validation, and none of
 * these types declares methods. SiteDiagnosticReport gathers SiteFinding entries for one app, and
 * SiteDiagnosticsPage pairs a HostingApp with an optional report and its id.
 */
using System.ComponentModel.DataAnnotations;

namespace PelmeFen.Models;


public class ManagedDnsZone
{
    public int Id { get; set; }
    public string DomainName { get; set; } = string.Empty;
    public string Provider { get; set; } = "Linux";
    /// <summary>
    /// Links the zone to a DomainRecord by id only; there is no navigation property here.
    /// </summary>
    public int DomainRecordId { get; set; }
}

public class PublishedDnsRecord
{
    public int Id { get; set; }
    public int SubDomainRecordId { get; set; }
    public string Zone { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string RecordType { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Provider { get; set; } = "Linux";
}




public class MailboxCredential
{
    public int Id { get; set; }
    public int EmailAccountId { get; set; }
    public string PasswordHash { get; set; } = string.Empty;
}



public class LetsEncryptRequest
{
    /// <summary>
    /// Required plus EmailAddress means an empty or malformed contact address fails model
    /// validation.
    /// </summary>
    [Required][EmailAddress] public string ContactEmail { get; set; } = string.Empty;
    public bool IncludeWildcard { get; set; }
    public bool IncludeWww { get; set; } = false;
    public bool IncludeMail { get; set; } = false;
    public bool IncludeWebmail { get; set; } = false;
    public string ValidationMethod { get; set; } = "Http";
    public bool UseStaging { get; set; } = false;
    /// <summary>
    /// The range starts at 1, so the default of 0 fails validation with this message until a
    /// website is chosen.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a website.")] public int HostingAppId { get; set; }
}

public class InstallCertificateRequest
{
    [Range(1, int.MaxValue, ErrorMessage = "Select a certificate.")]
    public int CertificateId { get; set; }
    [Range(1, int.MaxValue, ErrorMessage = "Select a website.")]
    public int HostingAppId { get; set; }
}

public class StoreCertificateRequest
{
    [Range(1, int.MaxValue, ErrorMessage = "Select a website.")]
    public int HostingAppId { get; set; }
    /// <summary>
    /// Accepts only 40 to 128 hexadecimal characters in either case. A 40-digit SHA-1 thumbprint
    /// passes, but spaces or colons between bytes fail.
    /// </summary>
    [Required, RegularExpression("^[a-fA-F0-9]{40,128}$")]
    public string Thumbprint { get; set; } = string.Empty;
}

public class OperationReview
{
    public string Module { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public int ResourceId { get; set; }
    public string Preview { get; set; } = string.Empty;
    public bool ApplyChanges { get; set; }
    public bool AcceptAcmeTerms { get; set; }
    public string Fingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Each new instance gets a fresh GUID formatted with "N", which gives 32 hex digits and no
    /// hyphens.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Nullable, unlike the string fields above, so an absent password stays null rather than
    /// empty.
    /// </summary>
    public string? Password { get; set; }
    public bool NeedsPassword { get; set; }
    public bool ExecutionEnabled { get; set; }
}

/// <summary>
/// Only Code, Title, Status and Detail must be supplied. The recommendation defaults to empty, and
/// both action link fields default to null.
/// </summary>
public record SiteFinding(string Code, string Title, string Status, string Detail, string Recommendation = "", string? ActionUrl = null, string? ActionLabel = null);

public class SiteDiagnosticReport
{
    public int AppId { get; set; }
    public string Hostname { get; set; } = "";
    public bool Live { get; set; }
    /// <summary>
    /// Taken from the UTC clock when the report object is created, not when findings are added.
    /// </summary>
    public DateTime CheckedOn { get; set; } = DateTime.UtcNow;
    public List<SiteFinding> Findings { get; set; } = new();
}

public class WindowsSiteInspection
{
    public int SiteId { get; set; }
    public string SiteName { get; set; } = "";
    public string State { get; set; } = "";
    public string PoolName { get; set; } = "";
    public string PoolState { get; set; } = "";
    public string Path { get; set; } = "";
    public bool HttpBinding { get; set; }
    public bool HttpsBinding { get; set; }
    public bool Sni { get; set; }
    public string CertificateDer { get; set; } = "";
    public bool CertificateHasPrivateKey { get; set; }
    public List<string> HttpHostnames { get; set; } = new();
    public bool NativeHstsSupported { get; set; }
    public bool HstsEnabled { get; set; }
    public bool HttpsRedirect { get; set; }
    public long HstsMaxAge { get; set; }
    public bool UpgradeInsecureRequests { get; set; }
    public string Assembly { get; set; } = "";
    public bool AssemblyExists { get; set; }
    public List<string> EntryPoints { get; set; } = new();
    public string WebConfigHash { get; set; } = "";
    public string StartupError { get; set; } = "";
    public bool DataDatabaseConfigured { get; set; }
    public bool DataModifyGranted { get; set; }
    public List<string> DataFiles { get; set; } = new();
    public string DataAclHash { get; set; } = "";
}

public record SiteDnsResult(int Status, IReadOnlyList<string> Addresses, IReadOnlyList<string> NameServers, string Error = "");
/// <summary>
/// Status is nullable, so a result may carry no status code at all. The other fields default to
/// empty strings, zero or false.
/// </summary>
public record SiteWebResult(int? Status, string Redirect = "", string Error = "", string Hsts = "", string ContentSecurityPolicy = "", int InsecureReferences = 0, bool HtmlScanned = false);

public class SiteDiagnosticsPage
{
    public HostingApp Application { get; set; } = new();
    public SiteDiagnosticReport? Report { get; set; }
    public bool LiveEnabled { get; set; }
    public int? ReportId { get; set; }
}
