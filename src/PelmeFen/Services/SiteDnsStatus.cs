namespace PelmeFen.Services;

/// <summary>
/// DNS response codes as SiteDnsResult.Status carries them.
/// </summary>
public static class SiteDnsStatus
{
    public const int Resolved = 0;
    public const int ServFail = 2;
    public const int Nxdomain = 3;
}

/// <summary>
/// The values of HostingAgent:Provider.
/// </summary>
public enum AgentProvider { Windows, Linux }

/// <summary>
/// The values of HostingAgent:Mode.
/// </summary>
public enum AgentMode { Simulation, Live }
