/*
 * Carries dashboard totals for domains, applications, mailboxes, certificates and renewals, plus
 * lists of webspaces, recent applications and deployments, and domains and certificates due for
 * renewal.
 */
namespace PelmeFen.Models;

public class DashboardViewModel
{
    public int DomainCount { get; set; }
    public int ApplicationCount { get; set; }
    public int MailboxCount { get; set; }
    public int CertificateCount { get; set; }
    /// <summary>
    /// RenewalCount is a separate number; nothing here ties it to the two renewal lists.
    /// </summary>
    public int RenewalCount { get; set; }
    public List<DomainOverview> Webspaces { get; set; } = [];
    public List<HostingApp> RecentApplications { get; set; } = [];
    public List<LinuxDeploymentJob> RecentDeployments { get; set; } = [];
    public string Platform { get; set; } = string.Empty;
    public List<DomainRecord> DomainRenewals { get; set; } = [];
    public List<CertificateRecord> CertificateRenewals { get; set; } = [];
}
