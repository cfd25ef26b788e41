// Stand-in for the Certes ACME library: account and certificate keys, written from PelmeFen's callers.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Certes;

public enum KeyAlgorithm { RS256, ES256 }

public interface IKey
{
    string ToPem();
}

internal sealed class Key(AsymmetricAlgorithm algorithm) : IKey
{
    public AsymmetricAlgorithm Algorithm { get; } = algorithm;

    public string ToPem() => Algorithm.ExportPkcs8PrivateKeyPem();

    /// <summary>RFC 7638 JWK thumbprint: SHA-256 of the required members in lexical order, base64url.</summary>
    public string Thumbprint()
    {
        string json;
        if (Algorithm is ECDsa ec)
        {
            var p = ec.ExportParameters(false);
            json = $"{{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"{Base64Url.EncodeToString(p.Q.X)}\",\"y\":\"{Base64Url.EncodeToString(p.Q.Y)}\"}}";
        }
        else
        {
            var p = ((RSA)Algorithm).ExportParameters(false);
            json = $"{{\"e\":\"{Base64Url.EncodeToString(p.Exponent)}\",\"kty\":\"RSA\",\"n\":\"{Base64Url.EncodeToString(p.Modulus)}\"}}";
        }
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }
}

public static class KeyFactory
{
    public static IKey NewKey(KeyAlgorithm algorithm) =>
        new Key(algorithm == KeyAlgorithm.ES256 ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : RSA.Create(2048));

    /// <summary>Reads an unencrypted PKCS#8, SEC1 or PKCS#1 private key.</summary>
    public static IKey FromPem(string pem)
    {
        var ec = ECDsa.Create();
        try { ec.ImportFromPem(pem); return new Key(ec); }
        catch (Exception e) when (e is CryptographicException or ArgumentException) { ec.Dispose(); }
        var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        return new Key(rsa);
    }
}

public static class KeyExtensions
{
    /// <summary>RFC 8555 §8.4 DNS-01 TXT value: base64url(SHA-256(token "." thumbprint)).</summary>
    public static string DnsTxt(this IKey key, string token) =>
        Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(token + "." + ((Key)key).Thumbprint())));
}
