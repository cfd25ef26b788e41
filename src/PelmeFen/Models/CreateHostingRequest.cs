/*
 * Binds the form for creating a hosting application on an existing domain, with data-annotation
 * rules enforced by model validation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PelmeFen.Models;

public class CreateHostingRequest
{
    /// <summary>
    /// The int default of 0 fails this range, so an unselected domain is rejected with this
    /// message.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Select a domain.")]
    public int DomainRecordId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Select an active hosting folder profile.")]
    public int FolderProfileId { get; set; }

    /// <summary>
    /// Hostname and ApplicationName carry no validation attributes and may be left empty.
    /// </summary>
    public string Hostname { get; set; } = string.Empty;
    public string ApplicationName { get; set; } = string.Empty;

    /// <summary>
    /// Only these five platform names pass, each matched as the whole string.
    /// </summary>
    [Required]
    [RegularExpression("^(Static Site|ASP.NET Core|PHP|Node\\.js|Python)$")]
    public string Platform { get; set; } = "Static Site";

    [Range(1, 65535)]
    public int HttpPort { get; set; } = 80;

    [Range(1, 65535)]
    public int BackendPort { get; set; } = 5000;

    /// <summary>
    /// Each new instance gets a Guid in "N" format, 32 lowercase hex digits, which fits the
    /// pattern; a posted value replaces it.
    /// </summary>
    [Required]
    [RegularExpression("^[a-f0-9]{32}$")]
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");
}
