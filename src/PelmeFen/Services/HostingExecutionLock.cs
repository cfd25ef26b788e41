namespace PelmeFen.Services;

/// <summary>Serializes host-wide filesystem and web-server changes.</summary>
public static class HostingExecutionLock
{
    /// <summary>
    /// A single permit lets only one caller in at a time across the whole process.
    /// </summary>
    public static SemaphoreSlim Gate { get; } = new(1, 1);
}
