/*
 * Records a website created for a hosting app id: site and app pool names, hostname, HTTP port,
 * root and physical paths, and web server. The provider defaults to Windows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models;

public class ProvisionedWebsite
{
    public int Id { get; set; }
    public int HostingAppId { get; set; }
    /// <summary>
    /// Nullable, so a site can be recorded before or without an IIS site id.
    /// </summary>
    public int? IisSiteId { get; set; }
    public string Provider { get; set; } = "Windows";
    public string SiteName { get; set; } = string.Empty;
    public string ApplicationPoolName { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public int HttpPort { get; set; } = 80;
    public string HostingRootFolder { get; set; } = string.Empty;
    public string PhysicalPath { get; set; } = string.Empty;
    public string WebServer { get; set; } = string.Empty;
}
