namespace PelmeFen.Licensing.Contracts;

/// <summary>
/// What the panel sends the licence server to activate, or refresh, this installation.
/// </summary>
public record ActivationRequest(string InstallationId, string LicenseKey, string Label);

/// <summary>
/// The licence server's answer; a refusal carries its reason in Message.
/// </summary>
public record ActivationReply(bool Accepted, string Plan, string Message, DateTimeOffset? Expires);
