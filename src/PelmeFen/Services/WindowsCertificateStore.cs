/*
 * Reads the Windows local machine personal store and lists certificates that have a private key,
 * are within their validity window and, when a hostname is given, match it. Validate finds a
 * thumbprint only within that filtered list, so an expired, keyless or non-matching certificate is
 * refused.
 */
using System.Security.Cryptography.X509Certificates;

namespace PelmeFen.Services;

public class WindowsCertificateStore : IWindowsCertificateStore
{
    public List<StoreCertificateInfo> List(string? hostname = null)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("The Windows certificate store is available only on Windows.");
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        // The collection's certificates are disposed in the finally block; only plain info records
        // leave the method.
        var certificates = store.Certificates;
        try
        {
            return certificates.Cast<X509Certificate2>()
                .Where(c => c.HasPrivateKey && c.NotBefore.ToUniversalTime() <= DateTime.UtcNow && c.NotAfter.ToUniversalTime() > DateTime.UtcNow
                    && (hostname is null || c.MatchesHostname(hostname, allowWildcards: true)))
                .Select(c => new StoreCertificateInfo(c.Thumbprint, c.Subject, c.Issuer, c.NotBefore.ToUniversalTime(), c.NotAfter.ToUniversalTime()))
                .OrderByDescending(c => c.ValidTo).ToList();
        }
        finally { foreach (var item in certificates) item.Dispose(); }
    }

    public StoreCertificateInfo Validate(string thumbprint, string hostname) =>
        List(hostname).SingleOrDefault(c => c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("Select a currently valid machine-store certificate with a private key covering this hostname.");
}
