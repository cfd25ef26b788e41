/*
 * Validates and packages certificate material held as PEM files. It decides whether a record
 * points at usable material, checks a PEM certificate and key pair against a hostname and the
 * current time, and turns a pair plus the CA certificates in its file into a password-protected
 * PFX.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PelmeFen.Services;

public static class CertificateMaterial
{
    public const string LetsEncryptDirectory = "https://acme-v02.api.letsencrypt.org/directory";
    public const string LetsEncryptBaseUri = "https://acme-v02.api.letsencrypt.org/";

    /// <summary>
    /// A Windows store path under LocalMachine\My needs no key file; any other certificate path
    /// counts only when a non-blank private key path accompanies it.
    /// </summary>
    public static bool HasMaterial(Models.CertificateRecord record)
        => !string.IsNullOrWhiteSpace(record.CertificatePath)
            && (record.CertificatePath.StartsWith(@"Cert:\LocalMachine\My\", StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrWhiteSpace(record.PrivateKeyPath));

    public static void ValidatePem(Models.CertificateRecord record, string hostname)
    {
        using var certificate = X509Certificate2.CreateFromPemFile(record.CertificatePath, record.PrivateKeyPath);
        // NotAfter uses <=, so a certificate expiring exactly now is rejected, as is one not yet
        // valid, one without a key or one whose names don't match the hostname (wildcards
        // allowed).
        if (!certificate.HasPrivateKey || !certificate.MatchesHostname(hostname, allowWildcards: true)
            || certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow
            || certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
            throw new InvalidOperationException("The certificate/key pair must cover the selected website and be currently valid.");
    }

    public static byte[] ExportPfxWithChain(string certificatePath, string privateKeyPath, string hostname, string password)
    {
        using var certificate = X509Certificate2.CreateFromPemFile(certificatePath, privateKeyPath);
        if (!certificate.MatchesHostname(hostname, allowWildcards: true)
            || certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow
            || certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
            throw new InvalidOperationException("The imported certificate must cover this website and be currently valid.");
        var collection = new X509Certificate2Collection();
        // The certificate file is parsed again as a collection so intermediates stored after the
        // leaf, as in a full-chain PEM, can be picked up.
        collection.ImportFromPem(File.ReadAllText(certificatePath));
        try
        {
            var export = new X509Certificate2Collection { certificate };
            // Only CA certificates (basic constraints with the CA flag) are added; the leaf is
            // skipped by thumbprint because the parsed copy is a separate object.
            foreach (var item in collection)
                if (item.Thumbprint != certificate.Thumbprint && item.Extensions.OfType<X509BasicConstraintsExtension>().Any(x => x.CertificateAuthority))
                    export.Add(item);
            return export.Export(X509ContentType.Pfx, password) ?? throw new CryptographicException("Could not prepare the certificate chain for installation.");
        }
        finally { foreach (var item in collection) item.Dispose(); }
    }
}
