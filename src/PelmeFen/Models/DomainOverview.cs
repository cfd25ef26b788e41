/*
 * Groups one domain with its applications, DNS records, mailboxes and certificates, plus the id
 * and status of a related setup and whether that setup needs continuing.
 */
namespace PelmeFen.Models;

public class DomainOverview
{
    public DomainRecord Domain { get; set; } = new();
    /// <summary>
    /// Null when no setup is linked to the domain.
    /// </summary>
    public int? SetupId { get; set; }
    public bool SetupNeedsContinuation { get; set; }
    public List<HostingApp> Applications { get; set; } = [];
    public List<SubDomainRecord> DnsRecords { get; set; } = [];
    public List<EmailAccount> Mailboxes { get; set; } = [];
    public List<CertificateRecord> Certificates { get; set; } = [];
    public string SetupStatus { get; set; } = "";
}
