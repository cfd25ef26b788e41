/*
 * Holds a store certificate's thumbprint, subject, issuer and validity dates.
 */
namespace PelmeFen.Services;

public record StoreCertificateInfo(string Thumbprint, string Subject, string Issuer, DateTime ValidFrom, DateTime ValidTo);
