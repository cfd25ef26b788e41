/*
 * Applies the hostname rules for certificate orders: whether a name lies in a domain, which names
 * an order requests, and whether an issued certificate covers a name.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using PelmeFen.Models;

namespace PelmeFen.Services;

public static class CertificateNames
{
    public static bool BelongsTo(string name, string domain)
    {
        // A wildcard is checked as its base host. For example, "*.shop.example.com" against
        // "example.com" tests "shop.example.com", which ends with ".example.com" and passes.
        var host = name.StartsWith("*.") ? name[2..] : name;
        return HostingInput.IsDomain(host) && (host.Equals(domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }

    public static string[] ForRequest(HostingApp app, LetsEncryptRequest request)
    {
        if (app.DomainRecord == null || !BelongsTo(app.BindingHost, app.DomainRecord.DomainName)) throw new InvalidOperationException("Select a valid domain and website hostname.");
        var domain = app.DomainRecord.DomainName;
        var names = new List<string> { app.BindingHost };
        // The wildcard option adds the apex as well, since "*.domain" does not match the bare
        // domain.
        if (request.IncludeWildcard) { names.Add(domain); names.Add("*." + domain); }
        if (request.IncludeWww) names.Add("www." + domain);
        if (request.IncludeMail) names.Add("mail." + domain);
        if (request.IncludeWebmail) names.Add("webmail." + domain);
        // Distinct keeps the first occurrence, so the binding host stays first, which Active later
        // checks.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static bool Covers(X509Certificate2 certificate, string name)
    {
        if (!name.StartsWith("*."))
            return certificate.MatchesHostname(name, allowWildcards: true);

        // A wildcard name must appear literally, ignoring case, among the SAN DNS entries rather
        // than going through hostname matching.
        return certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .Any(e => e.EnumerateDnsNames().Contains(name, StringComparer.OrdinalIgnoreCase));
    }
}
