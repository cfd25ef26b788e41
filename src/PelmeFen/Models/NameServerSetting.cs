/*
 * DNS provider profile. Provider name and primary name server are required, while secondary and
 * tertiary are optional. An API endpoint and key reference sit alongside default and active flags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models;

public class NameServerSetting
{
    public int Id { get; set; }
    [Required]
    public string ProviderName { get; set; } = string.Empty;
    [Required]
    public string PrimaryNameServer { get; set; } = string.Empty;
    /// <summary>
    /// Empty strings stand for unset secondary and tertiary servers.
    /// </summary>
    public string SecondaryNameServer { get; set; } = string.Empty;
    public string TertiaryNameServer { get; set; } = string.Empty;
    public string ApiEndpoint { get; set; } = string.Empty;
    public string ApiKeyReference { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
    public string Remarks { get; set; } = string.Empty;
    public DateTime UpdatedOn { get; set; } = DateTime.UtcNow;
}
