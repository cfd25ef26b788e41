/*
 * Loads certificates from the Windows LocalMachine\My store or from PEM files and exports them.
 * Leaf is the shared loader; PublicPem uses it to build a chain for store certificates, and Pfx
 * pairs the private-key leaf with that chain. Returned certificates belong to the caller to
 * dispose.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PelmeFen.Models;

namespace PelmeFen.Services;

public static class CertificateExport
{
    /// <summary>
    /// Store references end in a 40 to 128 hex-digit thumbprint after the last backslash.
    /// </summary>
    public static X509Certificate2 Leaf(CertificateRecord record, bool privateKey = false)
    {
        if (record.CertificatePath.StartsWith("Cert:\\LocalMachine\\My\\", StringComparison.OrdinalIgnoreCase))
        {
            if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("This certificate is in the Windows machine store.");
            var thumb = record.CertificatePath.Split('\\')[^1];
            if (!System.Text.RegularExpressions.Regex.IsMatch(thumb, "^[A-Fa-f0-9]{40,128}$"))
                throw new InvalidOperationException("Invalid machine-store certificate reference.");
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var collection = store.Certificates;
            var found = collection.Cast<X509Certificate2>().FirstOrDefault(x => x.Thumbprint.Equals(thumb, StringComparison.OrdinalIgnoreCase));
            // Every other certificate from the store is disposed so only the returned one stays
            // open.
            foreach (var item in collection) if (!ReferenceEquals(item, found)) item.Dispose();
            return found ?? throw new InvalidOperationException("Certificate not found in the machine store.");
        }
        // An empty path reaches this point because it fails the store prefix test above.
        if (string.IsNullOrWhiteSpace(record.CertificatePath)) throw new InvalidOperationException("This is an inventory-only certificate record.");
        // Without a private key only the first certificate in the PEM text is read; otherwise it
        // is paired with the key file.
        if (!privateKey) return X509Certificate2.CreateFromPem(File.ReadAllText(record.CertificatePath));
        return X509Certificate2.CreateFromPemFile(record.CertificatePath, record.PrivateKeyPath);
    }

    public static string PublicPem(CertificateRecord record)
    {
        // File certificates are returned exactly as stored in the PEM, without chain building.
        if (!record.CertificatePath.StartsWith("Cert:", StringComparison.OrdinalIgnoreCase))
        {
            var collection = new X509Certificate2Collection();
            collection.ImportFromPem(File.ReadAllText(record.CertificatePath));
            try { return string.Join("\n", collection.Cast<X509Certificate2>().Select(c => c.ExportCertificatePem())); }
            finally { foreach (var certificate in collection) certificate.Dispose(); }
        }
        using var leaf = Leaf(record);
        using var chain = new X509Chain();
        // Chain building skips revocation and limits downloads to five seconds; whatever elements
        // it produces are exported with the leaf first and duplicate thumbprints removed.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
        chain.Build(leaf);
        return string.Join("\n", new[] { leaf }.Concat(chain.ChainElements.Cast<X509ChainElement>().Select(e => e.Certificate))
            .DistinctBy(c => c.Thumbprint).Select(c => c.ExportCertificatePem()));
    }

    public static byte[] Pfx(CertificateRecord record, string password)
    {
        using var leaf = Leaf(record, true);
        if (!leaf.HasPrivateKey) throw new InvalidOperationException("This certificate has no exportable private key.");
        var chain = new X509Certificate2Collection();
        chain.ImportFromPem(PublicPem(record));
        try
        {
            var output = new X509Certificate2Collection { leaf };
            // The leaf comes first, followed by the chain without a second copy of the leaf.
            foreach (var c in chain) if (c.Thumbprint != leaf.Thumbprint) output.Add(c);
            return output.Export(X509ContentType.Pfx, password) ?? throw new CryptographicException();
        }
        finally { foreach (var certificate in chain) certificate.Dispose(); }
    }

    /// <summary>
    /// "3 1 1" is a DANE-EE TLSA record: the SHA-256 of the public key info, in lowercase hex.
    /// </summary>
    public static string Tlsa(X509Certificate2 certificate) =>
        "3 1 1 " + Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
}
