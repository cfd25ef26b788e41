/*
 * Describes one server IP address with its type, environment, server and NAT private IP. It also
 * holds the gateway or firewall, the purpose, and default and active flags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models;

public class IpAddressSetting
{
    public int Id { get; set; }
    [Required]
    public string IpAddress { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public string IpType { get; set; } = "Real/Public";
    public string EnvironmentName { get; set; } = "Production";
    public string ServerName { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = "Windows/Linux";
    public string NatPrivateIp { get; set; } = string.Empty;
    public string GatewayOrFirewall { get; set; } = string.Empty;
    public string Purpose { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime UpdatedOn { get; set; } = DateTime.UtcNow;
}
