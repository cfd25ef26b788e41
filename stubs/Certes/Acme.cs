// Stand-in for the Certes ACME library: order, authorization and challenge contexts, written from
// PelmeFen's callers. Each call is answered by the in-process stand-in CA (StandInCa.cs).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Certes.Acme.Resource;

namespace Certes.Acme;

public static class WellKnownServers
{
    public static Uri LetsEncryptV2 { get; } = new("https://acme-v02.api.letsencrypt.org/directory");
    public static Uri LetsEncryptStagingV2 { get; } = new("https://acme-staging-v02.api.letsencrypt.org/directory");
}

/// <summary>
/// Takes the HttpClient the real client would send with, but hands every request to the stand-in
/// CA of the directory instead: the real certificate authority can't be reached from here.
/// </summary>
public class AcmeHttpClient
{
    internal StandInCa Ca { get; }
    public AcmeHttpClient(Uri directoryUri, HttpClient http) => Ca = StandInCa.For(directoryUri);
}

public interface IOrderContext
{
    Uri Location { get; }
    Task<IEnumerable<AuthorizationContext>> Authorizations();
    Task<Order> Resource();
    Task<Order> Finalize(CsrInfo csr, IKey key);
    Task<CertificateChain> Download(string? preferredChain = null);
}

internal sealed class OrderContext(AcmeContext acme, Uri location) : IOrderContext
{
    public Uri Location { get; } = location;
    private Key Account => (Key)acme.AccountKey;

    public Task<IEnumerable<AuthorizationContext>> Authorizations() =>
        Task.FromResult(Enumerable.Range(0, acme.Ca.AuthorizationCount(Account, Location)).Select(i => new AuthorizationContext(acme, Location, i)));

    public Task<Order> Resource() => Task.FromResult(acme.Ca.Order(Account, Location));

    /// <summary>Builds a CSR signed with the certificate key: CN from csr, every order name as a SAN.</summary>
    public async Task<Order> Finalize(CsrInfo csr, IKey key)
    {
        var order = await Resource();
        var subject = new X500DistinguishedName("CN=" + csr.CommonName);
        var request = ((Key)key).Algorithm switch
        {
            ECDsa ec => new CertificateRequest(subject, ec, HashAlgorithmName.SHA256),
            var a => new CertificateRequest(subject, (RSA)a, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        };
        var names = new SubjectAlternativeNameBuilder();
        foreach (var identifier in order.Identifiers) names.AddDnsName(identifier.Value);
        request.CertificateExtensions.Add(names.Build());
        return acme.Ca.Finalize(Account, Location, request.CreateSigningRequest());
    }

    /// <summary>The stand-in CA has a single chain, so a preferred chain name changes nothing.</summary>
    public Task<CertificateChain> Download(string? preferredChain = null) =>
        Task.FromResult(new CertificateChain(acme.Ca.Download(Account, Location)));
}

public sealed class AuthorizationContext
{
    private readonly AcmeContext _acme; private readonly Uri _order; private readonly int _index;
    internal AuthorizationContext(AcmeContext acme, Uri order, int index) { _acme = acme; _order = order; _index = index; }

    public Task<Authorization> Resource() => Task.FromResult(_acme.Ca.Authorization((Key)_acme.AccountKey, _order, _index));

    /// <summary>The authorization's dns-01 challenge; the stand-in CA offers one for every name.</summary>
    public Task<ChallengeContext?> Dns() =>
        Task.FromResult<ChallengeContext?>(new ChallengeContext(_acme, _order, _index, _acme.Ca.Token((Key)_acme.AccountKey, _order, _index)));
}

public sealed class ChallengeContext
{
    private readonly AcmeContext _acme; private readonly Uri _order; private readonly int _index;
    internal ChallengeContext(AcmeContext acme, Uri order, int index, string token) { _acme = acme; _order = order; _index = index; Token = token; }

    public string Token { get; }
    public Task<Challenge> Resource() => Task.FromResult(_acme.Ca.Challenge((Key)_acme.AccountKey, _order, _index, false));
    public Task<Challenge> Validate() => Task.FromResult(_acme.Ca.Challenge((Key)_acme.AccountKey, _order, _index, true));
}

public sealed class CertificateChain
{
    private readonly string _pem;
    internal CertificateChain(string pem) => _pem = pem;
    /// <summary>PEM of the leaf, then its issuer.</summary>
    public string ToPem() => _pem;
}
