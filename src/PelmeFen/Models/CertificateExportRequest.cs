/*
 * Binds a certificate export request: target certificate id, export password and private-key
 * export approval.
 */
using System.ComponentModel.DataAnnotations;

namespace PelmeFen.Models;

public class CertificateExportRequest
{
    public int CertificateId { get; set; }
    /// <summary>
    /// Password must be 12 to 128 characters.
    /// </summary>
    [Required][MinLength(12)][MaxLength(128)]
    public string Password { get; set; } = "";
    public bool ApprovePrivateKeyExport { get; set; }
}
