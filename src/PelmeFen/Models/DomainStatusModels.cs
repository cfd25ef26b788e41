/*
 * Plain data shapes for the domain status and setup pages. A status page holds rows plus the
 * search and filter text. Each row pairs a domain with its status, next step link, issues and
 * per-service states. A new row starts as "Needs attention" with a Repair button pointing to
 * /Domains.
 */
using System.Collections.Generic;

namespace PelmeFen.Models;

public record DomainSetupPage(HostingOperation Operation, DomainSetupState State);
public record DomainStatusIssue(string Title, string Message, string Link);
public record DomainServiceStatus(string Name, string Status);
public class DomainStatusRow
{
    public DomainRecord Domain { get; set; } = new();
    public string Status { get; set; } = "Needs attention";
    public string NextStep { get; set; } = "Review domain";
    public string NextUrl { get; set; } = "/Domains";
    public string ButtonLabel { get; set; } = "Repair";
    public int? SetupId { get; set; }
    public List<DomainStatusIssue> Issues { get; set; } = new();
    public List<DomainServiceStatus> Services { get; set; } = new();
    public int Priority { get; set; } = 1;
    /// <summary>
    /// No default is assigned, so this stays null until a check time is set.
    /// </summary>
    public DateTime? CheckedOn { get; set; }
}
public record DomainStatusPage(List<DomainStatusRow> Rows, string Search, string Filter);
