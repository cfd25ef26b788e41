/*
 * Describes a Linux deployment of an application: source and target folders, service name and unit
 * file path, and the listening port. It also keeps a status plus the last command output and run
 * time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models
{
    public class LinuxDeploymentJob
    {
        public int Id { get; set; }
        [Required]
        public string ApplicationName { get; set; } = string.Empty;
        /// <summary>
        /// ConvertEmptyStringToNull = false makes ASP.NET Core model binding keep blank form input
        /// as "" instead of null, so these non-nullable strings never receive null.
        /// </summary>
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        public string DomainName { get; set; } = string.Empty;
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        public string ServiceName { get; set; } = string.Empty;
        [Range(1, 65535)]
        public int ApplicationPort { get; set; } = 5000;
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        public string SourceFolder { get; set; } = "/home/root/publish";
        [DisplayFormat(ConvertEmptyStringToNull = false)]
        public string TargetFolder { get; set; } = string.Empty;
        public string ServiceFilePath { get; set; } = string.Empty;
        /// <summary>
        /// Starts as Draft, and LastRunOn stays null until a run time is recorded.
        /// </summary>
        public string Status { get; set; } = "Draft";
        public string LastCommandOutput { get; set; } = string.Empty;
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime? LastRunOn { get; set; }
    }
}
