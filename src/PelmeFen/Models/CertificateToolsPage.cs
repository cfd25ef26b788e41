/*
 * Gathers what a certificate tools page shows: the certificate, a mail hostname with its TLSA
 * value, and whether mail is covered and DNSSEC verified.
 */
namespace PelmeFen.Models;

public class CertificateToolsPage
{
    public CertificateRecord Certificate { get; set; } = new();
    public string MailHostname { get; set; } = "";
    public string TlsaValue { get; set; } = "";
    /// <summary>
    /// This default text matches DnssecVerified starting false.
    /// </summary>
    public string DnssecMessage { get; set; } = "Not checked. Verify DNSSEC at the authoritative provider before publishing TLSA.";
    public bool MailCovered { get; set; }
    public bool DnssecVerified { get; set; }
}
