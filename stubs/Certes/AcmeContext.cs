// Stand-in for the Certes ACME library: the ACME context, written from PelmeFen's callers.
// Every request goes to the in-process stand-in CA (StandInCa.cs), never to the network.
using Certes.Acme;

namespace Certes;

public class AcmeException(string message) : Exception(message);

public class CsrInfo
{
    public string CommonName { get; set; } = "";
}

public class AcmeContext
{
    public AcmeContext(Uri directoryUri, IKey accountKey, AcmeHttpClient http) { AccountKey = accountKey; Ca = http.Ca; }

    public IKey AccountKey { get; }
    internal StandInCa Ca { get; }

    public Task NewAccount(string email, bool termsOfServiceAgreed)
    {
        Ca.NewAccount((Key)AccountKey, email, termsOfServiceAgreed);
        return Task.CompletedTask;
    }

    public Task<IOrderContext> NewOrder(IList<string> identifiers) =>
        Task.FromResult<IOrderContext>(new OrderContext(this, Ca.NewOrder((Key)AccountKey, identifiers)));

    public IOrderContext Order(Uri location) => new OrderContext(this, location);
}
