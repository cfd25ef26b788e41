/*
 * Binds a single-form domain setup: it creates or reuses a domain, then optionally adds hosting,
 * DNS, a mailbox, a mail domain and a certificate, each switched by its own flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PelmeFen.Models;

public class DomainSetupRequest
{
    /// <summary>
    /// Zero passes this range, while any negative value fails it.
    /// </summary>
    [Range(0, int.MaxValue)]
    public int ExistingDomainId { get; set; }

    [Required]
    public string DomainName { get; set; } = "";
    public string OwnerName { get; set; } = "";
    public string Registrar { get; set; } = "";
    public string NameServers { get; set; } = "";

    /// <summary>
    /// Hosting, DNS, mail domain and certificate are on by default; mailbox and separate mail
    /// server are off.
    /// </summary>
    public bool CreateHosting { get; set; } = true;
    [Required]
    [RegularExpression("^(Static Site|ASP.NET Core|PHP|Node\\.js|Python)$")]
    public string Platform { get; set; } = "Static Site";
    public string WebsiteAddress { get; set; } = "";
    /// <summary>
    /// Unlike CreateHostingRequest, this has no range rule, so 0 passes validation.
    /// </summary>
    public int FolderProfileId { get; set; }

    public bool CreateDns { get; set; } = true;
    public bool CreateMailbox { get; set; }
    public bool UseSeparateMailServer { get; set; }
    public bool CreateMailDomain { get; set; } = true;
    public string MailHostname { get; set; } = "";
    public string MailAddress { get; set; } = "";

    /// <summary>
    /// Defaults to false, even though CreateCertificate defaults to true.
    /// </summary>
    public bool AcceptAcmeTerms { get; set; }
    public bool CreateCertificate { get; set; } = true;
    public string ContactEmail { get; set; } = "";

    /// <summary>
    /// Uses the same 32-hex pattern as CreateHostingRequest, which a fresh Guid in "N" format
    /// satisfies.
    /// </summary>
    [Required]
    [RegularExpression("^[a-f0-9]{32}$")]
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
    public bool ApproveSetup { get; set; }
}
