using System.Net;
using System.Net.Sockets;

namespace PelmeFen.Services;

/// <summary>
/// Looks a site up in public DNS and probes it over the network, as a visitor would.
/// </summary>
public class PublicSiteNetworkDiagnostics
{
    /// <summary>
    /// False for loopback, private, shared (CGNAT), link-local, unique-local, multicast,
    /// unspecified and documentation addresses.
    /// </summary>
    public static bool IsPublicAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) return false;
        var b = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
            return !(b[0] == 10 || b[0] == 172 && (b[1] & 0xF0) == 16 || b[0] == 192 && b[1] == 168
                || b[0] == 100 && (b[1] & 0xC0) == 64 || b[0] == 169 && b[1] == 254 || b[0] >= 224
                || b[0] == 192 && b[1] == 0 && b[2] == 2 || b[0] == 198 && b[1] == 51 && b[2] == 100 || b[0] == 203 && b[1] == 0 && b[2] == 113);
        return !(address.IsIPv6LinkLocal || (b[0] & 0xFE) == 0xFC || address.IsIPv6Multicast
            || b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0D && b[3] == 0xB8);
    }
}
