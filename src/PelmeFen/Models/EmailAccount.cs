/*
 * Entity for a mailbox under a domain. It links to its DomainRecord by a required id and needs an
 * address. New accounts start Active at 5 GB and must change their password.
 */
using System.ComponentModel.DataAnnotations;

namespace PelmeFen.Models
{
    public class EmailAccount
    {
        public int Id { get; set; }
        [Required]
        public int DomainRecordId { get; set; }
        public DomainRecord? DomainRecord { get; set; }
        [Required]
        [Display(Name = "Email Address")]
        public string EmailAddress { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string MailboxSize { get; set; } = "5 GB";
        public string Status { get; set; } = "Active";
        public bool ForcePasswordChange { get; set; } = true;
        /// <summary>
        /// Stamped in UTC when the object is constructed.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    }
}
