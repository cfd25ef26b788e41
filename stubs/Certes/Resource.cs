// Stand-in for the Certes ACME library: the ACME resources PelmeFen reads, written from its callers.
namespace Certes.Acme.Resource;

public enum OrderStatus { Pending, Ready, Valid, Invalid }
public enum AuthorizationStatus { Pending, Valid, Invalid, Expired }
public enum ChallengeStatus { Pending, Valid, Invalid }

public class Identifier
{
    public string Value { get; set; } = "";
}

public class Order
{
    public OrderStatus Status { get; set; }
    public DateTimeOffset? Expires { get; set; }
    public IList<Identifier> Identifiers { get; set; } = [];
}

public class Authorization
{
    public AuthorizationStatus Status { get; set; }
    public Identifier Identifier { get; set; } = new();
}

public class Challenge
{
    public ChallengeStatus Status { get; set; }
}
