/*
 * Connection and layout profile for a Linux hosting server. It holds SSH host, user, password,
 * port and auth method. It also holds the hosting root, publish source and systemd folders,
 * service user and reverse proxy, with defaults suited to a local server.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PelmeFen.Models
{
    public class LinuxServerSetting
    {
        public int Id { get; set; }
        [Required]
        public string ProfileName { get; set; } = "Default Ubuntu Hosting Server";
        public string ServerHost { get; set; } = "localhost";
        public string RealIpAddress { get; set; } = string.Empty;
        public string SshUserName { get; set; } = "root";
        public string SshPassword { get; set; } = string.Empty;
        public int SshPort { get; set; } = 22;
        public string AuthenticationMethod { get; set; } = "Local/Sudo";
        public string HostingRootFolder { get; set; } = "/var/www";
        public string PublishSourceFolder { get; set; } = "/home/root/publish";
        public string SystemdFolder { get; set; } = "/etc/systemd/system";
        public string ServiceUser { get; set; } = "www-data";
        public string ReverseProxy { get; set; } = "Nginx";
        /// <summary>
        /// Starts true, unlike the folder, IP and name server profiles where IsDefault starts
        /// false. Each new instance counts as default until changed.
        /// </summary>
        public bool IsDefault { get; set; } = true;
        public string Notes { get; set; } = string.Empty;
        public DateTime UpdatedOn { get; set; } = DateTime.UtcNow;
    }
}
