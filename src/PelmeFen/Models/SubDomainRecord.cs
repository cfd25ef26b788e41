/*
 * One subdomain DNS entry under a parent DomainRecord. By default it is host www, type A, with a
 * 3600-second (one-hour) TTL and Active status.
 */
using System.ComponentModel.DataAnnotations;

namespace PelmeFen.Models;

public class SubDomainRecord
{
    public int Id { get; set; }
    [Required] public int DomainRecordId { get; set; }
    public DomainRecord? DomainRecord { get; set; }
    [Required, Display(Name = "Subdomain")] public string HostName { get; set; } = "www";
    public string RecordType { get; set; } = "A";
    public string TargetValue { get; set; } = string.Empty;
    public int Ttl { get; set; } = 3600;
    public string Status { get; set; } = "Active";
}
