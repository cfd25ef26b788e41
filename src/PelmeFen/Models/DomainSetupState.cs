/*
 * Records a domain setup in progress: the submitted request, the hosting path and provider, a list
 * of steps each with key, title, status, message and link, the approval details, and the id of the
 * hosting app.
 */
namespace PelmeFen.Models;

public class DomainSetupState
{
    public DomainSetupRequest Settings { get; set; } = new();
    public string HostingPath { get; set; } = "";
    public string Provider { get; set; } = "";
    public List<DomainSetupStep> Steps { get; set; } = [];
    public string ApprovedBy { get; set; } = "";
    public DateTime? ApprovedOn { get; set; }
    public string ApprovedScope { get; set; } = "";
    /// <summary>
    /// Null until a hosting application is linked to the setup.
    /// </summary>
    public int? HostingAppId { get; set; }
}

public class DomainSetupStep
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Each step starts as Pending.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public string Message { get; set; } = "";
    public string Link { get; set; } = "";
}
