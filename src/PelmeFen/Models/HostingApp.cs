/*
 * Entity for one application hosted under a domain. It records where the app lives: binding host,
 * IP, root and main folder, and physical path. It also records how it is served: service or app
 * pool name, proxy profile, ports and runtime. It has a deployment status that starts as Planned.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models;

public class HostingApp
{
    public int Id { get; set; }
    /// <summary>
    /// Nullable, so an app can exist without a linked folder profile.
    /// </summary>
    public int? HostingFolderSettingId { get; set; }
    [Required]
    public int DomainRecordId { get; set; }
    public DomainRecord? DomainRecord { get; set; }
    [Required]
    public string ApplicationName { get; set; } = string.Empty;
    public string Platform { get; set; } = "ASP.NET Core";
    public string OperatingSystem { get; set; } = "Windows/Linux";
    public string BindingHost { get; set; } = string.Empty;
    public string RealIpAddress { get; set; } = string.Empty;
    public string HostingRootFolder { get; set; } = string.Empty;
    public string MainFolderName { get; set; } = string.Empty;
    public string ServiceOrAppPoolName { get; set; } = string.Empty;
    public string ReverseProxyProfile { get; set; } = string.Empty;
    /// <summary>
    /// Port and HttpPort both default to 80, but only HttpPort carries the 1–65535 range check.
    /// </summary>
    public int Port { get; set; } = 80;
    [Range(1, 65535)]
    public int HttpPort { get; set; } = 80;
    public string PhysicalPath { get; set; } = string.Empty;
    public string RuntimeVersion { get; set; } = ".NET 8";
    public string DeploymentStatus { get; set; } = "Planned";
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
}
