/*
 * Pairs a server change's preview text with a deferred Apply action and a password flag.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelmeFen.Services;

public sealed class ServerPlan
{
    public bool NeedsPassword { get; init; }

    public string Preview { get; init; } = string.Empty;

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 preview, recomputed on each read, so equal previews give
    /// equal fingerprints.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Preview)));

    /// <summary>
    /// By default, Apply ignores its argument and completes with an empty string.
    /// </summary>
    public Func<string, Task<string>> Apply { get; init; } = static _ => Task.FromResult(string.Empty);
}
