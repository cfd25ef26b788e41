/*
 * Syntax checks for hostnames, DNS record owner names, service identifiers and Linux paths, built
 * on generated regular expressions applied to each dot-separated label. DnsError combines these
 * checks into one validator for a DNS record. It returns an empty string when the record is
 * acceptable and otherwise the message of the first failing rule, so callers test for emptiness
 * rather than catching exceptions.
 */
using System.Text.RegularExpressions;
using PelmeFen.Models;

namespace PelmeFen.Services;

/// <summary>Validation helpers that keep user-controlled values inside a safe command-token and DNS syntax.</summary>
public static partial class HostingInput
{
    /// <summary>
    /// Trailing dots are trimmed before splitting, so "example.com." passes; each label must be
    /// 1–63 letters, digits or hyphens, neither starting nor ending with a hyphen.
    /// </summary>
    public static bool IsDomain(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 253 && value.TrimEnd('.').Split('.').All(label => DomainLabelRegex().IsMatch(label));
    /// <summary>
    /// Looser than IsDomain: "@" alone is accepted, any label may be "*", and underscores are
    /// allowed so names such as _dmarc pass.
    /// </summary>
    public static bool IsDnsHost(string value) => value == "@" || (!string.IsNullOrEmpty(value) && value.Length <= 253 && value.TrimEnd('.').Split('.').All(label => label == "*" || DnsRegex().IsMatch(label)));
    public static bool IsService(string value) => !string.IsNullOrEmpty(value) && ServiceRegex().IsMatch(value);

    /// <summary>
    /// The Linux path rule HostingPaths applies to a hosting root: absolute, letters, digits, '_',
    /// '.', '/' and '-' only, and no ".." segment.
    /// </summary>
    public static bool IsLinuxPath(string? value) => value is not null && Regex.IsMatch(value, "^/[a-zA-Z0-9_./-]+$") && !value.Split('/').Contains("..");

    public static string DnsError(SubDomainRecord record)
    {
        // Checks run in order and stop at the first failure: owner name, then TTL range, then a
        // non-blank value without control characters such as line breaks.
        if (!IsDnsHost(record.HostName)) return "Enter @ for the zone root, or a DNS hostname such as www or _dmarc.";
        if (record.Ttl is < 60 or > 604800) return "TTL must be between 60 and 604800 seconds.";
        if (string.IsNullOrWhiteSpace(record.TargetValue) || record.TargetValue.Any(char.IsControl)) return "Enter a single-line DNS value.";
        var value = record.TargetValue.Trim();
        // Splitting on spaces with empty entries dropped lets MX and SRV tolerate repeated spaces;
        // "10 mail.example.com" yields a priority that must fit 0–65535 and a hostname.
        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return record.RecordType switch
        {
            "A" => System.Net.IPAddress.TryParse(value, out var ipv4) && ipv4.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? "" : "A records require an IPv4 address.",
            "AAAA" => System.Net.IPAddress.TryParse(value, out var ipv6) && ipv6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "" : "AAAA records require an IPv6 address.",
            "CNAME" or "NS" => IsDomain(value) ? "" : "Enter a hostname, such as mail.example.com.",
            "MX" => parts.Length == 2 && IsUInt16(parts[0]) && IsDomain(parts[1]) ? "" : "MX format: priority hostname (for example 10 mail.example.com).",
            "SRV" => parts.Length == 4 && parts.Take(3).All(IsUInt16) && (parts[3] == "." || IsDomain(parts[3])) ? "" : "SRV format: priority weight port hostname.",
            "TXT" => System.Text.Encoding.UTF8.GetByteCount(value) <= 255 ? "" : "TXT values must fit one 255-byte character string; split longer values into separate records.",
            _ => "Choose a supported DNS record type."
        };
    }
    internal static bool IsUInt16(string s) => ushort.TryParse(s, out _);

    [GeneratedRegex(@"^[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?$")] private static partial Regex DomainLabelRegex();
    [GeneratedRegex(@"^[a-zA-Z0-9_](?:[a-zA-Z0-9_-]{0,61}[a-zA-Z0-9_])?$")] private static partial Regex DnsRegex();
    [GeneratedRegex(@"^[a-zA-Z0-9][a-zA-Z0-9_-]{0,79}$")] private static partial Regex ServiceRegex();
}
