/*
 * Contract for listing Windows store certificates and validating one by thumbprint for a hostname.
 */
namespace PelmeFen.Services;

public interface IWindowsCertificateStore
{
    List<StoreCertificateInfo> List(string hostname = null);
    StoreCertificateInfo Validate(string thumbprint, string hostname);
}
