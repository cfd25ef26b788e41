/*
 * Log entry for one hosting action. It records which module and action ran against which resource
 * id, plus its status, text output, and creation and completion times.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models;

public class HostingOperation
{
    public int Id { get; set; }
    public string RequestId { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public int ResourceId { get; set; }
    public string Status { get; set; } = "Planned";
    public string Output { get; set; } = string.Empty;
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Stays null until a completion time is given.
    /// </summary>
    public DateTime? CompletedOn { get; set; }
}
