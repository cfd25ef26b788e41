/*
 * Builds readable preview strings for DNS records, web bindings and certificates, and executes
 * nothing. It picks IIS/PowerShell or win-acme wording on Windows and nginx/certbot wording on any
 * other OS.
 */
using System.Runtime.InteropServices;

namespace PelmeFen.Services;

public class HostingAutomationService : IHostingAutomationService
{
    public string GetCurrentPlatform()
    {
        // Any OS other than Windows, macOS included, is reported as Linux/Unix.
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "Windows"
            : "Linux/Unix";
    }

    public string PreviewDnsCommand(string host, string type, string value)
    {
        return $"DNS Preview: Create {type} record for {host} -> {value}";
    }

    public string PreviewWebBindingCommand(string host, int port, string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The host doubles as the IIS site name and as the host header.
            return $"IIS Preview: New-WebBinding -Name '{host}' -Port {port} -HostHeader '{host}' -PhysicalPath '{path}'";
        }

        return $"Nginx Preview: server_name {host}; listen {port}; root {path};";
    }

    public string PreviewCertificateCommand(string domain)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "Windows Preview: Use win-acme/certbot to issue SSL for " + domain;
        }

        return "Linux Preview: certbot --nginx -d " + domain;
    }
}
