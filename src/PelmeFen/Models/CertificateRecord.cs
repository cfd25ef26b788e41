/*
 * Stores one certificate entry tied to a required domain and optionally to a hosting app. It holds
 * validity dates, the SAN list, ACME contact and renewal id, issuer and type labels, a status
 * starting at Pending, paths to the certificate and private key files, and an IsStaging flag.
 */
using System.ComponentModel.DataAnnotations;namespace PelmeFen.Models;public class CertificateRecord{public int Id{get;set;}public bool IsStaging{get;set;}
/// <summary>
/// Null when the certificate is not linked to a hosting application.
/// </summary>
public int? HostingAppId{get;set;}
/// <summary>
/// SubjectAlternativeNames is kept as one string rather than a list, and ValidationMethod defaults
/// to Http01.
/// </summary>
[Required]public int DomainRecordId{get;set;}public DomainRecord? DomainRecord{get;set;}public DateTime? ValidFrom{get;set;}public DateTime? ValidTo{get;set;}public string SubjectAlternativeNames{get;set;}="";public string ValidationMethod{get;set;}="Http01";public string AcmeContactEmail{get;set;}=string.Empty;public string AcmeRenewalId{get;set;}=string.Empty;public string CommonName{get;set;}=string.Empty; public string CertificateType{get;set;}="DV SSL"; public string Issuer{get;set;}="Let's Encrypt / CA"; public string Status{get;set;}="Pending";public string CertificatePath{get;set;}=string.Empty;public string PrivateKeyPath{get;set;}=string.Empty;}
