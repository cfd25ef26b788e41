/*
 * Form models for importing a certificate for a domain record, either as separate certificate and
 * private key files or as a single PFX bundle with an optional password.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Controllers;

public class CertificateImportRequest
{
    /// <summary>
    /// The range starts at 1, so an unbound or zero id fails model validation.
    /// </summary>
    [Range(1, int.MaxValue)]
    public int DomainRecordId { get; set; }

    [Required]
    public IFormFile? CertificateFile { get; set; }

    [Required]
    public IFormFile? PrivateKeyFile { get; set; }

    [Required]
    public string Hostname { get; set; } = string.Empty;
}

public class PfxImportRequest
{
    [Range(1, int.MaxValue)]
    public int DomainRecordId { get; set; }

    [Required]
    public IFormFile? PfxFile { get; set; }

    public string? PfxPassword { get; set; }

    [Required]
    public string Hostname { get; set; } = string.Empty;
}
