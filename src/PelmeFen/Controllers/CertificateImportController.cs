/*
 * Imports TLS certificates for a hosted domain, either from a PFX bundle or from separate PEM
 * certificate and key files. Each GET action prefills the form from an optional domain id. Each
 * POST action checks that the hostname belongs to the chosen domain and that the upload size is
 * within limits, then loads the certificate and key. It writes a PKCS#8 key file and a PEM chain
 * into a fresh directory, saves a CertificateRecord, and redirects to the Ssl Install page. On
 * failure the form is shown again with the domain list reloaded.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace PelmeFen.Controllers;

/// <summary>
/// Uses the EF context for domains and certificates, configuration for the storage root, and the
/// content root as the fallback base directory.
/// </summary>
public class CertificateImportController(AppDbContext db, IConfiguration configuration, IWebHostEnvironment environment, ILogger<CertificateImportController> logger) : Controller
{
    /// <summary>
    /// Prefills the form when the domain is found; otherwise it uses id 0 and an empty hostname.
    /// </summary>
    public async Task<IActionResult> Pfx(int? domainId)
    {
        await LoadDomains();
        var domain = domainId.HasValue ? await db.Domains.FindAsync(domainId.Value) : null;
        return View(new PfxImportRequest { DomainRecordId = domain?.Id ?? 0, Hostname = domain?.DomainName ?? "" });
    }

    /// <summary>
    /// The 600,000-byte request limit sits above the 524,288-byte file limit, which leaves room for
    /// the other form fields.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken, RequestSizeLimit(600_000)]
    public async Task<IActionResult> Pfx(PfxImportRequest item)
    {
        var domain = await db.Domains.FindAsync(item.DomainRecordId);
        if (domain is null || !HostingInput.IsDomain(item.Hostname) || (!item.Hostname.Equals(domain.DomainName, StringComparison.OrdinalIgnoreCase) && !item.Hostname.EndsWith("." + domain.DomainName, StringComparison.OrdinalIgnoreCase)))
            ModelState.AddModelError(nameof(PfxImportRequest.Hostname), "Choose an existing domain and a hostname belonging to it.");
        if (item.PfxFile is not { Length: > 0 and <= 512 * 1024 }) ModelState.AddModelError(nameof(PfxImportRequest.PfxFile), "Choose a PFX file no larger than 512 KiB.");
        if (ModelState.IsValid)
        {
            // Declared outside the try so the finally block can dispose every imported
            // certificate, including the leaf, on success and on failure.
            var collection = new X509Certificate2Collection();
            try
            {
                using var data = new MemoryStream(); await item.PfxFile.CopyToAsync(data);
                // Exportable allows the key to be written out as PEM. EphemeralKeySet keeps the
                // imported keys out of persistent key storage.
                collection.Import(data.ToArray(), item.PfxPassword, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
                // SingleOrDefault also throws InvalidOperationException when two certificates
                // match, so an ambiguous PFX ends in the same catch as a PFX with no match.
                var leaf = collection.Cast<X509Certificate2>().SingleOrDefault(c => c.HasPrivateKey && c.MatchesHostname(item.Hostname, allowWildcards: true)) ?? throw new InvalidOperationException("The PFX must contain one matching certificate with a private key.");
                var key = ExportPrivateKeyPem(leaf);
                // The chain file lists the leaf first, followed by every other certificate in the
                // bundle, found by comparing thumbprints.
                var chain = leaf.ExportCertificatePem() + "\n" + string.Join('\n', collection.Cast<X509Certificate2>().Where(c => c.Thumbprint != leaf.Thumbprint).Select(c => c.ExportCertificatePem()));
                var root = configuration["HostingAgent:CertificateRoot"];
                // Falls back to App_Data/certificates under the content root when no root is
                // configured.
                if (string.IsNullOrWhiteSpace(root)) root = Path.Combine(environment.ContentRootPath, "App_Data", "certificates");
                // Each import gets its own directory named by a 32-hex-digit GUID, so a new import
                // never overwrites earlier files.
                var directory = ManagedFiles.Child(root, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                // On Linux the directory is limited to its owner (read, write and execute only).
                if (OperatingSystem.IsLinux()) System.IO.File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                var keyPath = Path.Combine(directory, "privkey.pem"); var certPath = Path.Combine(directory, "fullchain.pem");
                await ManagedFiles.WriteAsync(keyPath, key, secret: true);
                await ManagedFiles.WriteAsync(certPath, chain);
                // CommonName stores the lowercased requested hostname, not the certificate
                // subject. Status compares UTC validity dates with now: a past NotAfter gives
                // "Expired", a future NotBefore gives "Pending", and anything else gives "Active".
                var record = new CertificateRecord { DomainRecordId = item.DomainRecordId, CommonName = item.Hostname.ToLowerInvariant(), CertificateType = "Imported PFX", Issuer = leaf.Issuer, ValidFrom = leaf.NotBefore.ToUniversalTime(), ValidTo = leaf.NotAfter.ToUniversalTime(), CertificatePath = certPath, PrivateKeyPath = keyPath, Status = leaf.NotAfter.ToUniversalTime() <= DateTime.UtcNow ? "Expired" : leaf.NotBefore.ToUniversalTime() > DateTime.UtcNow ? "Pending" : "Active" };
                // record.Id is read after SaveChangesAsync so the redirect carries the stored id.
                db.Certificates.Add(record); await db.SaveChangesAsync(); TempData["Message"] = "PFX certificate imported. Use Install on website to bind it in IIS. The PFX password was not retained."; return RedirectToAction("Install", "Ssl", new { certificateId = record.Id });
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or IOException or UnauthorizedAccessException)
            { logger.LogWarning(ex, "PFX certificate import failed. Uploaded data and passwords are excluded."); ModelState.AddModelError(string.Empty, "PFX import failed. Check the password, hostname, certificate/key pair, and storage permissions."); }
            finally { foreach (var certificate in collection) certificate.Dispose(); }
        }
        // Clearing the password and its ModelState entry keeps the posted password from being
        // rendered back into the form.
        item.PfxPassword = null; ModelState.Remove(nameof(PfxImportRequest.PfxPassword)); await LoadDomains(); return View(item);
    }

    public async Task<IActionResult> Create(int? domainId)
    { await LoadDomains(); var domain = domainId.HasValue ? await db.Domains.FindAsync(domainId.Value) : null; return View(new CertificateImportRequest { DomainRecordId = domain?.Id ?? 0, Hostname = domain?.DomainName ?? "" }); }
    [HttpPost, ValidateAntiForgeryToken, RequestSizeLimit(600_000)]
    public async Task<IActionResult> Create(CertificateImportRequest item)
    {
        var domain = await db.Domains.FindAsync(item.DomainRecordId);
        if (domain is null) ModelState.AddModelError(nameof(CertificateImportRequest.DomainRecordId), "Select an existing domain.");
        // && binds tighter than ||, so when the domain is missing only the hostname format is
        // checked here; the domain error was already added above.
        if (!HostingInput.IsDomain(item.Hostname) || domain is not null && !item.Hostname.Equals(domain.DomainName, StringComparison.OrdinalIgnoreCase) && !item.Hostname.EndsWith("." + domain.DomainName, StringComparison.OrdinalIgnoreCase)) ModelState.AddModelError(nameof(CertificateImportRequest.Hostname), "Enter a hostname belonging to the selected domain.");
        if (item.CertificateFile is not { Length: > 0 and <= 256 * 1024 } || item.PrivateKeyFile is not { Length: > 0 and <= 256 * 1024 }) ModelState.AddModelError(string.Empty, "Choose PEM certificate and unencrypted private-key files, each no larger than 256 KiB.");
        if (ModelState.IsValid)
        {
            try
            {
                using var certReader = new StreamReader(item.CertificateFile.OpenReadStream()); using var keyReader = new StreamReader(item.PrivateKeyFile.OpenReadStream());
                var pem = await certReader.ReadToEndAsync(); var key = await keyReader.ReadToEndAsync();
                // Rejects any certificate file that contains a private-key block, so key material
                // comes only from the key file.
                if (pem.Contains("PRIVATE KEY")) throw new InvalidOperationException("The certificate file must contain only public certificates.");
                // CreateFromPem pairs the certificate with the key and throws
                // CryptographicException for a mismatched or unreadable key, which the catch turns
                // into a generic message.
                using var certificate = X509Certificate2.CreateFromPem(pem, key);
                if (!certificate.MatchesHostname(item.Hostname, allowWildcards: true)) throw new InvalidOperationException("The certificate does not cover the selected hostname.");
                using var rsa = certificate.GetRSAPrivateKey(); using var ec = certificate.GetECDsaPrivateKey();
                // RSA is tried before ECDSA. Whatever PEM key format was uploaded, the stored key
                // is rewritten as PKCS#8.
                var normalizedKey = rsa?.ExportPkcs8PrivateKeyPem() ?? ec?.ExportPkcs8PrivateKeyPem() ?? throw new InvalidOperationException("Use an RSA or ECDSA certificate and matching key.");
                var root = configuration["HostingAgent:CertificateRoot"]; if (string.IsNullOrWhiteSpace(root)) root = Path.Combine(environment.ContentRootPath, "App_Data", "certificates");
                var directory = ManagedFiles.Child(root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory);
                if (OperatingSystem.IsLinux()) System.IO.File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                var certPath = Path.Combine(directory, "fullchain.pem"); var keyPath = Path.Combine(directory, "privkey.pem");
                // The key and the certificate PEM are both written before the record is saved, and
                // the certificate PEM is stored exactly as uploaded.
                await ManagedFiles.WriteAsync(keyPath, normalizedKey, secret: true); await ManagedFiles.WriteAsync(certPath, pem);
                var record = new CertificateRecord { DomainRecordId = item.DomainRecordId, CommonName = item.Hostname.ToLowerInvariant(), CertificateType = "Imported PEM", Issuer = certificate.Issuer, ValidFrom = certificate.NotBefore.ToUniversalTime(), ValidTo = certificate.NotAfter.ToUniversalTime(), CertificatePath = certPath, PrivateKeyPath = keyPath, Status = certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow ? "Expired" : certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow ? "Pending" : "Active" };
                db.Certificates.Add(record); await db.SaveChangesAsync(); TempData["Message"] = "Certificate and matching key imported. Use Server actions to install the certificate on its website."; return RedirectToAction("Install", "Ssl", new { certificateId = record.Id });
            }
            catch (Exception ex) when (ex is CryptographicException or InvalidOperationException or IOException or UnauthorizedAccessException) { ModelState.AddModelError(string.Empty, ex is CryptographicException ? "Invalid PEM certificate, encrypted key, or mismatched private key." : ex.Message); }
        }
        // Also reached after a caught exception. Non-cryptographic errors show their own message,
        // such as the InvalidOperationException texts thrown above.
        await LoadDomains(); return View(item);
    }
    /// <summary>
    /// Both GET and failed POST views need this list, ordered by domain name, with Id as the value
    /// and DomainName as the text.
    /// </summary>
    private async Task LoadDomains() => ViewBag.Domains = new SelectList(await db.Domains.AsNoTracking().OrderBy(x => x.DomainName).ToListAsync(), "Id", "DomainName");

    /// <summary>
    /// Returns an unencrypted PKCS#8 PEM for the certificate's RSA or ECDSA key, using a round trip
    /// through encrypted export when plain export throws.
    /// </summary>
    private static string ExportPrivateKeyPem(X509Certificate2 certificate)
    {
        using AsymmetricAlgorithm key = (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey() ?? throw new InvalidOperationException("Use an RSA or ECDSA certificate.");
        try { return key.ExportPkcs8PrivateKeyPem(); }
        catch (CryptographicException)
        {
            // 32 random bytes become a 64-character hex password used only for this round trip.
            var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // Encrypts with AES-256-CBC, using SHA-256 key derivation with 100,000 iterations.
            var bytes = key.ExportEncryptedPkcs8PrivateKey(password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000));
            try
            {
                // The key is reimported into a freshly created RSA or ECDSA object, whose
                // plaintext PKCS#8 export is then returned. The finally block zeroes the encrypted
                // bytes.
                if (key is RSA) { using var imported = RSA.Create(); imported.ImportEncryptedPkcs8PrivateKey(password, bytes, out _); return imported.ExportPkcs8PrivateKeyPem(); }
                using var importedEc = ECDsa.Create(); importedEc.ImportEncryptedPkcs8PrivateKey(password, bytes, out _); return importedEc.ExportPkcs8PrivateKeyPem();
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
    }
}
