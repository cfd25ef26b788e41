// Stand-in certificate authority for the Certes stand-in: the real ACME CA can't be reached from
// here. It lives in memory for the life of the process, one per directory URL, and answers what
// AcmeHttpClient hands it. On a validate request it looks the DNS-01 value up itself, in the
// records file the DNS stand-in answers from (PELMEFEN_DNS_RECORDS, "<name> <TYPE> <ttl> <data>" a
// line), and marks the authorization and its order invalid, with a reason, when it is not there.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Certes.Acme.Resource;

namespace Certes.Acme;

internal sealed class StandInCa(Uri directory)
{
    private static readonly ConcurrentDictionary<string, StandInCa> All = new();
    public static StandInCa For(Uri directory) => All.GetOrAdd(directory.AbsoluteUri, _ => new StandInCa(directory));

    private sealed class Authz(string name)
    {
        public string Name { get; } = name;
        public string Token { get; } = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        public bool Valid { get; set; }
        /// <summary>Why the CA found the authorization invalid; null while it is not.</summary>
        public string? Error { get; set; }
    }

    private sealed record CaOrder(string Account, string[] Names, DateTimeOffset Expires, Authz[] Authorizations)
    {
        public string? Certificate { get; set; }
    }

    private readonly Lock _gate = new();
    private readonly Dictionary<string, string> _accounts = new();
    private readonly Dictionary<Uri, CaOrder> _orders = new();
    private X509Certificate2? _root;
    private ECDsa? _rootKey;

    public void NewAccount(Key key, string email, bool termsOfServiceAgreed)
    {
        if (!termsOfServiceAgreed) throw new AcmeException("The terms of service must be agreed to.");
        lock (_gate) _accounts.TryAdd(key.Thumbprint(), "mailto:" + email);
    }

    private string Account(Key key)
    {
        var thumbprint = key.Thumbprint();
        return _accounts.ContainsKey(thumbprint) ? thumbprint : throw new AcmeException("No account exists for this key.");
    }

    private CaOrder Get(Key key, Uri location)
    {
        if (!_orders.TryGetValue(location, out var order)) throw new AcmeException("Unknown order " + location + ".");
        return order.Account == Account(key) ? order : throw new AcmeException("The order belongs to another account.");
    }

    public Uri NewOrder(Key key, IList<string> names)
    {
        if (names.Count == 0) throw new AcmeException("An order needs at least one identifier.");
        lock (_gate)
        {
            // A wildcard's authorization is for its base name.
            var order = new CaOrder(Account(key), names.ToArray(), DateTimeOffset.UtcNow.AddDays(7),
                names.Select(n => new Authz(n.StartsWith("*.") ? n[2..] : n)).ToArray());
            var location = new Uri(directory, "/stand-in-ca/order/" + Guid.NewGuid().ToString("N"));
            _orders.Add(location, order);
            return location;
        }
    }

    public Order Order(Key key, Uri location)
    {
        lock (_gate)
        {
            var order = Get(key, location);
            return new Order
            {
                Status = order.Certificate is not null ? OrderStatus.Valid : order.Authorizations.Any(a => a.Error is not null) ? OrderStatus.Invalid
                    : order.Authorizations.All(a => a.Valid) ? OrderStatus.Ready : OrderStatus.Pending,
                Expires = order.Expires,
                Identifiers = order.Names.Select(n => new Identifier { Value = n }).ToList()
            };
        }
    }

    public int AuthorizationCount(Key key, Uri location) { lock (_gate) return Get(key, location).Authorizations.Length; }

    public string Token(Key key, Uri location, int index) { lock (_gate) return Get(key, location).Authorizations[index].Token; }

    public Authorization Authorization(Key key, Uri location, int index)
    {
        lock (_gate)
        {
            var a = Get(key, location).Authorizations[index];
            return new Authorization { Status = a.Valid ? AuthorizationStatus.Valid : a.Error is not null ? AuthorizationStatus.Invalid : AuthorizationStatus.Pending, Identifier = new Identifier { Value = a.Name } };
        }
    }

    public Challenge Challenge(Key key, Uri location, int index, bool validate)
    {
        lock (_gate)
        {
            var a = Get(key, location).Authorizations[index];
            // The TXT check runs inside this call and its outcome is returned at once, whereas an
            // ACME server usually answers a validate request with a processing challenge and
            // checks later.
            if (validate && !a.Valid && a.Error is null)
            {
                var expected = key.DnsTxt(a.Token);
                if (TxtValues("_acme-challenge." + a.Name).Contains(expected)) a.Valid = true;
                else a.Error = $"No TXT record \"{expected}\" found at _acme-challenge.{a.Name}.";
            }
            return new Challenge { Status = a.Valid ? ChallengeStatus.Valid : a.Error is not null ? ChallengeStatus.Invalid : ChallengeStatus.Pending };
        }
    }

    /// <summary>The TXT values the records file holds for the name, without their quotes.</summary>
    private static IEnumerable<string> TxtValues(string name)
    {
        var records = Environment.GetEnvironmentVariable("PELMEFEN_DNS_RECORDS");
        if (records is null || !File.Exists(records)) return [];
        return File.ReadLines(records).Select(l => l.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f.Length == 4 && f[0].Equals(name, StringComparison.OrdinalIgnoreCase) && f[1] == "TXT")
            .Select(f => f[3].Trim().Trim('"'));
    }

    /// <summary>Checks the CSR's names against the order and signs it with the stand-in root.</summary>
    public Order Finalize(Key key, Uri location, byte[] csr)
    {
        lock (_gate)
        {
            var order = Get(key, location);
            if (order.Certificate is not null || !order.Authorizations.All(a => a.Valid))
                throw new AcmeException(order.Authorizations.FirstOrDefault(a => a.Error is not null)?.Error ?? "The order is not ready for finalization.");
            CertificateRequest request;
            try { request = CertificateRequest.LoadSigningRequest(csr, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions); }
            catch (CryptographicException) { throw new AcmeException("The CSR could not be read."); }
            var names = request.CertificateExtensions.OfType<X509SubjectAlternativeNameExtension>().SelectMany(e => e.EnumerateDnsNames()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var commonName = request.SubjectName.EnumerateRelativeDistinguishedNames().Select(r => r.GetSingleElementValue()).LastOrDefault();
            if (!names.SetEquals(order.Names) || commonName is null || !names.Contains(commonName))
                throw new AcmeException("The CSR's names do not match the order.");
            var leaf = new CertificateRequest(request.SubjectName, request.PublicKey, HashAlgorithmName.SHA256);
            leaf.CertificateExtensions.Add(request.CertificateExtensions.OfType<X509SubjectAlternativeNameExtension>().First());
            leaf.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            leaf.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            var root = Root();
            var serial = RandomNumberGenerator.GetBytes(16); serial[0] &= 0x7F;
            using var issued = leaf.Create(root.SubjectName, X509SignatureGenerator.CreateForECDsa(_rootKey!), DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddDays(90), serial);
            order.Certificate = issued.ExportCertificatePem() + "\n" + root.ExportCertificatePem() + "\n";
        }
        return Order(key, location);
    }

    public string Download(Key key, Uri location)
    {
        lock (_gate) return Get(key, location).Certificate ?? throw new AcmeException("The order has no certificate yet.");
    }

    /// <summary>The stand-in root, made on first use.</summary>
    private X509Certificate2 Root()
    {
        if (_root is not null) return _root;
        _rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Stand-in ACME Root", _rootKey, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        return _root = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddYears(10));
    }
}
