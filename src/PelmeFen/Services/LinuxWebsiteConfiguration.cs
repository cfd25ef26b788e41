using PelmeFen.Models;

namespace PelmeFen.Services;

/// <summary>
/// Builds the Nginx server block or Apache virtual host for one application. The first line marks
/// the file as the panel's, which ApplyFiles requires before replacing it.
/// </summary>
public static class LinuxWebsiteConfiguration
{
    public static string Build(HostingApp app, HostingLocation location, string phpFpmSocket, CertificateRecord? certificate = null)
    {
        Require(app.Platform is "Static Site" or "ASP.NET Core" or "PHP" or "Node.js" or "Python", "Use a supported platform: Static Site, ASP.NET Core, PHP, Node.js or Python.");
        Require(app.HttpPort is > 0 and <= 65535, "Use a public HTTP port between 1 and 65535.");
        var proxied = app.Platform is "ASP.NET Core" or "Node.js" or "Python";
        // && binds tighter than ||, so the port rule applies only to proxied platforms. A backend
        // port equal to the public one, say both 8080, is refused because the web server would
        // then forward requests to its own listener.
        Require(!proxied || app.Port is > 0 and <= 65535 && app.Port != app.HttpPort, "Use a backend port between 1 and 65535, different from the public HTTP port.");
        Require(HostingInput.IsDomain(app.BindingHost), "Use a valid binding hostname.");
        // The FPM socket is checked only for PHP, the one platform whose output contains it.
        Require(HostingInput.IsLinuxPath(location.Path) && (app.Platform != "PHP" || HostingInput.IsLinuxPath(phpFpmSocket)), "Use an absolute Linux path without traversal or special characters.");
        // A certificate with either path blank gives HTTP-only output rather than an error.
        var https = certificate != null && !string.IsNullOrWhiteSpace(certificate.CertificatePath) && !string.IsNullOrWhiteSpace(certificate.PrivateKeyPath);
        Require(!https || HostingInput.IsLinuxPath(certificate!.CertificatePath) && HostingInput.IsLinuxPath(certificate.PrivateKeyPath), "Use certificate files with absolute Linux paths.");
        var text = "# Managed by PelmeFen\n";
        // The engine is checked only after validation, so anything other than Apache or Nginx
        // passes every check above and then throws at the Require below.
        if (location.Engine == "Apache")
        {
            text += ApacheHost(app, location, phpFpmSocket, proxied, app.HttpPort, "");
            if (https) text += ApacheHost(app, location, phpFpmSocket, proxied, 443, $"    SSLEngine on\n    SSLCertificateFile {certificate!.CertificatePath}\n    SSLCertificateKeyFile {certificate.PrivateKeyPath}\n");
            return text;
        }
        Require(location.Engine == "Nginx", "Linux website configuration supports Nginx and Apache.");
        text += NginxServer(app, location, phpFpmSocket, proxied, app.HttpPort.ToString(), "");
        // The HTTP block is kept beside the HTTPS one, so the site answers on both ports and no
        // redirect is written.
        if (https) text += NginxServer(app, location, phpFpmSocket, proxied, "443 ssl", $"    ssl_certificate {certificate!.CertificatePath};\n    ssl_certificate_key {certificate.PrivateKeyPath};\n");
        return text;
    }

    /// <summary>
    /// listen is a string so the HTTPS call can add the ssl flag after the port; the TLS lines land
    /// between root and the location rules.
    /// </summary>
    static string NginxServer(HostingApp app, HostingLocation location, string socket, bool proxied, string listen, string tls)
    {
        // Unknown PHP paths fall back to /index.php with the query string, while static sites
        // answer 404 for them.
        var body = proxied
            ? $"    location / {{\n        proxy_pass http://127.0.0.1:{app.Port};\n        proxy_set_header Host $host;\n        proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for;\n        proxy_set_header X-Forwarded-Proto $scheme;\n    }}\n"
            : app.Platform == "PHP"
                ? $"    index index.php index.html;\n    location / {{\n        try_files $uri $uri/ /index.php?$query_string;\n    }}\n    location ~ \\.php$ {{\n        include fastcgi_params;\n        fastcgi_param SCRIPT_FILENAME $document_root$fastcgi_script_name;\n        fastcgi_pass unix:{socket};\n    }}\n"
                : "    index index.html;\n    location / {\n        try_files $uri $uri/ =404;\n    }\n";
        return $"server {{\n    listen {listen};\n    server_name {app.BindingHost};\n    root {location.Path};\n{tls}{body}}}\n";
    }

    static string ApacheHost(HostingApp app, HostingLocation location, string socket, bool proxied, int port, string tls)
    {
        var body = proxied
            ? $"    ProxyPreserveHost On\n    ProxyPass / http://127.0.0.1:{app.Port}/\n    ProxyPassReverse / http://127.0.0.1:{app.Port}/\n"
            : app.Platform == "PHP"
                ? $"    DirectoryIndex index.php index.html\n    <FilesMatch \\.php$>\n        SetHandler \"proxy:unix:{socket}|fcgi://localhost\"\n    </FilesMatch>\n"
                : "    DirectoryIndex index.html\n";
        return $"<VirtualHost *:{port}>\n    ServerName {app.BindingHost}\n    DocumentRoot {location.Path}\n    <Directory {location.Path}>\n        Require all granted\n    </Directory>\n{tls}{body}</VirtualHost>\n";
    }


    static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
