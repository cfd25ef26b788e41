/*
 * Serves the certificate tools page for one stored certificate and the downloads and checks
 * launched from it. Index and CheckDnssec both build a CertificateToolsPage with the mail
 * hostname, whether the leaf certificate covers it, and a TLSA value from CertificateExport.
 * CheckDnssec also asks a resolver over HTTP for a DNSSEC verdict and renders the same Index view.
 * PublicPem and Pfx return files; on a handled failure they put a message in TempData and redirect
 * to Index.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Controllers;

/// <summary>
/// Turns off response caching for every action, so downloads and live check results are not stored
/// by browsers or proxies.
/// </summary>
[ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
public class CertificateToolsController(AppDbContext db, IHttpClientFactory http, HostingControlService hosting) : Controller
{
    public async Task<IActionResult> Index(int id)
    {
        // The domain is included because the mail hostname comes from its name; a null domain
        // still yields just "mail.".
        var cert = await db.Certificates.AsNoTracking().Include(c => c.DomainRecord).SingleOrDefaultAsync(c => c.Id == id);
        if (cert is null) return NotFound();
        var page = new CertificateToolsPage { Certificate = cert, MailHostname = "mail." + cert.DomainRecord?.DomainName };
        try
        {
            using var leaf = CertificateExport.Leaf(cert);
            // True only when the hostname matches, the current UTC time is between NotBefore
            // inclusive and NotAfter exclusive, and the certificate is not a staging one.
            page.MailCovered = leaf.MatchesHostname(page.MailHostname) && leaf.NotBefore.ToUniversalTime() <= DateTime.UtcNow && leaf.NotAfter.ToUniversalTime() > DateTime.UtcNow && !cert.IsStaging;
            page.TlsaValue = CertificateExport.Tlsa(leaf);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        {
            // Only these four exception types are handled, and the page still renders without the
            // coverage and TLSA results; any other exception propagates.
            ViewBag.CertificateError = "Certificate material could not be read. Import or issue it before downloading or preparing mail security records.";
        }
        return View(page);
    }

    public async Task<IActionResult> PublicPem(int id)
    {
        var cert = await db.Certificates.FindAsync(id);
        if (cert is null) return NotFound();
        try { return File(Encoding.ASCII.GetBytes(CertificateExport.PublicPem(cert)), "application/x-pem-file", $"certificate-{id}-chain.pem"); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        { TempData["Message"] = "Public certificate download failed. Check material availability and access."; return RedirectToAction("Index", new { id }); }
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Pfx(CertificateExportRequest item)
    {
        // Both checks add model errors, so they are combined with any attribute validation
        // failures in the single IsValid test below.
        if (!item.ApprovePrivateKeyExport) ModelState.AddModelError(string.Empty, "Explicitly approve exporting the private key.");
        if (item.Password.Any(char.IsControl)) ModelState.AddModelError(nameof(item.Password), "Use a password without control characters.");
        if (!ModelState.IsValid) { TempData["Message"] = "Private-key export needs explicit approval and a password of 12–128 characters."; return RedirectToAction("Index", new { id = item.CertificateId }); }
        var cert = await db.Certificates.FindAsync(item.CertificateId);
        if (cert is null) return NotFound();
        // The finally block below clears the posted password and its ModelState entry on every
        // path through this try; the early returns above it skip that step.
        try
        {
            // The export runs before the audit entry is added, so a failed export leaves no audit
            // row, and the row is saved before the file is returned.
            var bytes = CertificateExport.Pfx(cert, item.Password);
            db.AuditLogs.Add(new AuditLog { Module = "CertificateExport", Action = "PFX download", Details = $"Administrator approved a password-protected certificate/private-key export. Passwords and key bytes are excluded.", PerformedBy = User.Identity?.Name ?? "Administrator" });
            await db.SaveChangesAsync();
            return File(bytes, "application/x-pkcs12", $"certificate-{cert.Id}.pfx");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        { TempData["Message"] = "PFX export failed. The key may be non-exportable; use the original certificate/key pair or PFX from your issuer."; return RedirectToAction("Index", new { id = item.CertificateId }); }
        finally { item.Password = ""; ModelState.Remove(nameof(item.Password)); }
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> CheckDnssec(int id)
    {
        // With execution disabled no request is made and the user is simply redirected with a
        // message.
        if (!hosting.ExecutionEnabled)
        {
            TempData["Message"] = "Live checks are disabled; DNSSEC was not queried in simulation mode.";
            return RedirectToAction("Index", new { id });
        }

        var cert = await db.Certificates.AsNoTracking().Include(c => c.DomainRecord).SingleOrDefaultAsync(c => c.Id == id);
        if (cert?.DomainRecord is null) return NotFound();
        var page = new CertificateToolsPage
        {
            Certificate = cert,
            MailHostname = "mail." + cert.DomainRecord.DomainName
        };

        try
        {
            using var client = http.CreateClient("CertificateDns");
            // The relative query string is resolved against the named client's base address;
            // do=true asks for DNSSEC data with the domain's SOA answer.
            var body = await client.GetStringAsync("?name=" + Uri.EscapeDataString(cert.DomainRecord.DomainName) + "&type=SOA&do=true");
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // Both the expected Status code and an AD flag of true are needed; a missing AD
            // property leaves the result false.
            page.DnssecVerified = root.GetProperty("Status").GetInt32() == SiteDnsStatus.Resolved && root.TryGetProperty("AD", out var ad) && ad.GetBoolean();
            page.DnssecMessage = page.DnssecVerified
                ? "The validating resolver authenticated this zone's DNSSEC response. Confirm the mail server presents this certificate before publishing any TLSA record."
                : "DNSSEC authentication was not established. Do not publish DANE TLSA records as a security fix until the zone and parent DS delegation are correctly signed.";

            using var leaf = CertificateExport.Leaf(cert);
            page.MailCovered = leaf.MatchesHostname(page.MailHostname) && leaf.NotBefore.ToUniversalTime() <= DateTime.UtcNow && leaf.NotAfter.ToUniversalTime() > DateTime.UtcNow && !cert.IsStaging;
            page.TlsaValue = CertificateExport.Tlsa(leaf);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or System.Security.Cryptography.CryptographicException or IOException or InvalidOperationException)
        {
            // A failure after the DNS step leaves DnssecVerified as already computed, while this
            // message replaces the earlier one.
            page.DnssecMessage = "DNSSEC or certificate inspection was unavailable. No records were published.";
        }
        return View("Index", page);
    }
}
