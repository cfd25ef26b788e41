/*
 * Key/value setting row whose category defaults to General. It has a description and an update
 * time taken in UTC at construction.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models
{
    public class HostingSetting
    {
        public int Id { get; set; }
        public string SettingKey { get; set; } = string.Empty;
        /// <summary>
        /// Values are plain strings, so callers convert typed settings themselves.
        /// </summary>
        public string SettingValue { get; set; } = string.Empty;
        public string Category { get; set; } = "General";
        public string Description { get; set; } = string.Empty;
        public DateTime UpdatedOn { get; set; } = DateTime.UtcNow;
    }
}
