/*
 * Named folder profile with a required root folder. The main-folder pattern defaults to the {host}
 * placeholder. It also holds backup, log and temp folders and a permission user.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models;

public class HostingFolderSetting
{
    public int Id { get; set; }
    [Required]
    public string ProfileName { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = "Windows/Linux";
    [Required]
    public string HostingRootFolder { get; set; } = string.Empty;
    public string MainFolderPattern { get; set; } = "{host}";
    public string BackupFolder { get; set; } = string.Empty;
    public string LogFolder { get; set; } = string.Empty;
    public string TempFolder { get; set; } = string.Empty;
    public string PermissionUser { get; set; } = string.Empty;
    /// <summary>
    /// IsDefault and IsActive are separate flags, and nothing here stops several profiles being
    /// marked default.
    /// </summary>
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime UpdatedOn { get; set; } = DateTime.UtcNow;
}
