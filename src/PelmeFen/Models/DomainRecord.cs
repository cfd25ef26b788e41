/*
 * Persists a registered domain with its registrar, owner, status, registration and expiry dates,
 * name servers, notes and subdomain records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace PelmeFen.Models;

public class DomainRecord
{
    public int Id { get; set; }

    [Required]
    [Display(Name = "Domain Name")]
    public string DomainName { get; set; } = string.Empty;

    public string Registrar { get; set; } = string.Empty;

    [Display(Name = "Owner/Customer")]
    public string OwnerName { get; set; } = string.Empty;

    public string Status { get; set; } = "Active";

    /// <summary>
    /// Defaults to today's UTC date with the time set to midnight, so 14:30 UTC becomes 00:00 of
    /// the same day.
    /// </summary>
    public DateTime RegisteredOn { get; set; } = DateTime.UtcNow.Date;

    /// <summary>
    /// Null means no expiry date is recorded.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// All name servers are kept together in one string.
    /// </summary>
    public string NameServers { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;

    public List<SubDomainRecord> SubDomains { get; set; } = [];
}
