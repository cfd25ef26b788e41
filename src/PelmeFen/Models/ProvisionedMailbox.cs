/*
 * Links an email account id to a mailbox created at a provider. The provider defaults to a fixed
 * name and the state to Provisioned.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models;

public class ProvisionedMailbox
{
    public int Id { get; set; }
    public int EmailAccountId { get; set; }
    public string Provider { get; set; } = "SmarterMail";
    public string EmailAddress { get; set; } = string.Empty;
    public string State { get; set; } = "Provisioned";
}
