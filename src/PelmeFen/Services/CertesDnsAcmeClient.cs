/*
 * Runs DNS-01 certificate orders against the Let's Encrypt production or staging directory through
 * Certes. StartAsync registers the account, places an order and returns the account key, a new RSA
 * certificate key, the order URL, its expiry and the TXT records to publish, without asking the CA
 * to validate. AdvanceAsync rebuilds the context from those stored keys and the URL, optionally
 * submits pending challenges, finalizes a ready order and downloads the chain once the order is
 * valid. The caller keeps the keys and order URL between the two calls.
 */
using Certes;using Certes.Acme;using Certes.Acme.Resource;using PelmeFen.Models;
namespace PelmeFen.Services;
public class CertesDnsAcmeClient(HttpClient http):IDnsAcmeClient{
    /// <summary>
    /// A null account key creates a new ES256 key; otherwise the PEM is loaded. Requests go through
    /// the injected HttpClient.
    /// </summary>
    private AcmeContext Context(bool staging,string? accountKey=null){var uri=staging?WellKnownServers.LetsEncryptStagingV2:WellKnownServers.LetsEncryptV2;return new(uri,accountKey is null?KeyFactory.NewKey(KeyAlgorithm.ES256):KeyFactory.FromPem(accountKey),new AcmeHttpClient(uri,http));}
    /// <summary>
    /// Only an absolute https URL on the selected directory's host with no user info is accepted,
    /// so signed requests reach only that CA.
    /// </summary>
    private static Uri OrderUri(string orderUrl, bool staging)
    {
        var root = staging ? WellKnownServers.LetsEncryptStagingV2 : WellKnownServers.LetsEncryptV2;
        if (!Uri.TryCreate(orderUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.Authority != root.Authority || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException("Invalid ACME order endpoint.");
        return uri;
    }
    /// <summary>
    /// Invalid or expired authorizations throw; an authorization with no DNS challenge is allowed
    /// only when already valid and then adds no proof.
    /// </summary>
    private static async Task<List<DnsCertificateProof>> Proofs(AcmeContext acme,IOrderContext order,bool submit){var result=new List<DnsCertificateProof>();foreach(var ctx in await order.Authorizations()){var a=await ctx.Resource();
        if (a.Status == AuthorizationStatus.Invalid)
            throw new InvalidOperationException($"The certificate authority rejected authorization for {a.Identifier.Value}. Check its TXT values and create a fresh order after correcting DNS.");
        if (a.Status == AuthorizationStatus.Expired)
            throw new InvalidOperationException("DNS authorization expired. Create a fresh order.");
        var challenge=await ctx.Dns();
        if(challenge is null)
        {
            if(a.Status != AuthorizationStatus.Valid) throw new InvalidOperationException("The certificate authority did not provide a DNS challenge.");
        }
        else
        {
            var current=await challenge.Resource();
            // Validation is requested only when submitting, the authorization is not yet valid and
            // the challenge is still pending.
            if(submit&&a.Status!=AuthorizationStatus.Valid&&current.Status==ChallengeStatus.Pending)
                current=await challenge.Validate();
            if(current.Status==ChallengeStatus.Invalid)
                throw new InvalidOperationException($"DNS validation failed for {a.Identifier.Value}. The CA could not confirm the required TXT record. Check the authoritative DNS zone; do not retry blindly.");
            // Wildcards share the base record: "*.example.com" gives
            // "_acme-challenge.example.com", with a TXT value derived from the account key and
            // token.
            result.Add(new(a.Identifier.Value,"_acme-challenge."+a.Identifier.Value.TrimStart('*','.'),acme.AccountKey.DnsTxt(challenge.Token),a.Status==AuthorizationStatus.Valid?"Valid":current.Status.ToString()??"Pending",false));
        }
    }return result;}
    /// <summary>
    /// StartAsync accepts the terms and never submits. AdvanceAsync turns proof errors into a
    /// "Failed" update instead of throwing.
    /// </summary>
    public async Task<DnsAcmeStart> StartAsync(string email,string[] names,bool staging,string accountKey){var acme=Context(staging,accountKey);await acme.NewAccount(email,true);var order=await acme.NewOrder(names);var r=await order.Resource();var proofs=await Proofs(acme,order,false);return new(acme.AccountKey.ToPem(),KeyFactory.NewKey(KeyAlgorithm.RS256).ToPem(),order.Location.AbsoluteUri,r.Expires?.UtcDateTime,proofs);}    public async Task<DnsAcmeUpdate> AdvanceAsync(string accountKey,string certificateKey,string orderUrl,bool staging,bool submit){var acme=Context(staging,accountKey);var order=acme.Order(OrderUri(orderUrl,staging));List<DnsCertificateProof> proofs;try{proofs=await Proofs(acme,order,submit);}catch(InvalidOperationException e){return new("Failed",Array.Empty<DnsCertificateProof>(),"",e.Message);}
        var r=await order.Resource();if(r.Status==OrderStatus.Invalid)return new("Failed",proofs,"","The certificate authority marked this order invalid. Correct DNS and start a new order.");
        // The common name is the first non-wildcard identifier, or the first name when every name
        // is a wildcard.
        if(submit&&r.Status==OrderStatus.Ready){await order.Finalize(new CsrInfo{CommonName=(r.Identifiers.FirstOrDefault(x=>!x.Value.StartsWith("*."))??r.Identifiers.First()).Value},KeyFactory.FromPem(certificateKey));r=await order.Resource();}
        // Production downloads request a preferred chain by root name; staging takes the default
        // chain.
        if(r.Status==OrderStatus.Valid){var chain=staging?await order.Download():await order.Download("ISRG Root X1");return new("Issued",proofs,chain.ToPem());}
        // A pending order awaits DNS; any other state, such as ready without submitting, reports
        // "Validating".
        return new(r.Status==OrderStatus.Pending?"Awaiting TXT":"Validating",proofs);}
}
