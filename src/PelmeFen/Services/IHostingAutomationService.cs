/*
 * Contract for reporting the platform and previewing DNS, web binding and certificate commands as
 * text.
 */
namespace PelmeFen.Services;

public interface IHostingAutomationService
{
    string GetCurrentPlatform();
    string PreviewDnsCommand(string host, string type, string value);
    string PreviewWebBindingCommand(string host, int port, string path);
    string PreviewCertificateCommand(string domain);
}
