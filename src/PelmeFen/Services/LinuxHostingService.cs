using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using PelmeFen.Models;

namespace PelmeFen.Services;

/// <summary>
/// Runs Linux deployment steps on the panel's own machine: files through the file system, commands
/// through ServerCommandRunner. Each step returns the line the deployment's Details page shows.
/// </summary>
public class LinuxHostingService(ServerCommandRunner runner)
{
    /// <summary>
    /// Lower-case letters, digits, '_' and '-', starting with a letter or digit, at most 80
    /// characters, so "My Shop!" gives "my-shop". The application name is used when the service
    /// name has no letter or digit; "" when neither has one.
    /// </summary>
    public string NormalizeServiceName(string serviceName, string applicationName)
    {
        foreach (var candidate in new[] { serviceName, applicationName })
        {
            var name = Regex.Replace((candidate ?? "").ToLowerInvariant(), "[^a-z0-9_-]+", "-").TrimStart('-', '_');
            name = name[..Math.Min(name.Length, 80)].TrimEnd('-');
            if (Regex.IsMatch(name, "[a-z0-9]")) return name;
        }
        return "";
    }

    /// <summary>
    /// A systemd unit that runs the published {ApplicationName}.dll from TargetFolder as the
    /// server's ServiceUser, listening on 127.0.0.1:{ApplicationPort}.
    /// </summary>
    public string BuildServiceFile(LinuxDeploymentJob job, LinuxServerSetting server)
    {
        var service = NormalizeServiceName(job.ServiceName, job.ApplicationName);
        Require(service.Length > 0, "Use at least one letter or digit in the application or service name.");
        Require(Regex.IsMatch(job.ApplicationName ?? "", "^[a-zA-Z0-9][a-zA-Z0-9_.-]*$"), "Use an application name made of letters, digits, '.', '_' or '-', matching the published .dll.");
        var folder = SafePath(job.TargetFolder).TrimEnd('/');
        Require(job.ApplicationPort is > 0 and <= 65535, "Use an application port between 1 and 65535.");
        Require(Regex.IsMatch(server.ServiceUser ?? "", "^[a-z_][a-z0-9_-]{0,31}$"), "Use a Linux user name for the service user.");
        return $"# Managed by PelmeFen\n[Unit]\nDescription={job.ApplicationName} (PelmeFen)\nAfter=network.target\n\n[Service]\nWorkingDirectory={folder}\nExecStart=/usr/bin/dotnet {folder}/{job.ApplicationName}.dll\nEnvironment=ASPNETCORE_URLS=http://127.0.0.1:{job.ApplicationPort}\nEnvironment=ASPNETCORE_ENVIRONMENT=Production\nUser={server.ServiceUser}\nRestart=always\nRestartSec=10\nKillSignal=SIGINT\nSyslogIdentifier={service}\n\n[Install]\nWantedBy=multi-user.target\n";
    }

    public async Task<string> WriteServiceFileAsync(LinuxDeploymentJob job, LinuxServerSetting server)
    {
        var unitFile = BuildServiceFile(job, server);
        var path = ManagedFiles.Child(SafePath(server.SystemdFolder), NormalizeServiceName(job.ServiceName, job.ApplicationName) + ".service");
        await ManagedFiles.WriteAsync(path, unitFile);
        return path;
    }

    public Task<string> CreateFolderAsync(string path)
    {
        Directory.CreateDirectory(SafePath(path));
        return Task.FromResult("Folder ready: " + path);
    }

    /// <summary>
    /// A .zip is extracted into the folder (an entry that would leave it is refused); any other
    /// file is saved there under its own name.
    /// </summary>
    public async Task<string> SaveUploadAsync(IFormFile file, string targetFolder)
    {
        Directory.CreateDirectory(SafePath(targetFolder));
        var name = Path.GetFileName(file.FileName);
        await using var upload = file.OpenReadStream();
        if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            await ZipFile.ExtractToDirectoryAsync(upload, targetFolder, overwriteFiles: true);
            return "Extracted " + name + " into " + targetFolder;
        }
        await using (var saved = File.Create(ManagedFiles.Child(targetFolder, name)))
            await upload.CopyToAsync(saved);
        return "Uploaded " + name + " to " + targetFolder;
    }

    /// <summary>
    /// The arguments come as one string: spaces separate them, double quotes group them and a
    /// backslash takes the next character as it is. They run without a shell.
    /// </summary>
    public async Task<string> RunCommandAsync(string command, string arguments)
    {
        var output = await runner.RunAsync(command, Split(arguments));
        return "$ " + command + " " + arguments + (output.Length > 0 ? "\n" + output.TrimEnd() : "");
    }

    static List<string> Split(string arguments)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, started = false;
        for (var i = 0; i < arguments.Length; i++)
        {
            var c = arguments[i];
            if (c == '\\' && i + 1 < arguments.Length) { current.Append(arguments[++i]); started = true; }
            else if (c == '"') { quoted = !quoted; started = true; }
            else if (char.IsWhiteSpace(c) && !quoted) { if (started) tokens.Add(current.ToString()); current.Clear(); started = false; }
            else { current.Append(c); started = true; }
        }
        Require(!quoted, "The command arguments have an unclosed quote.");
        if (started) tokens.Add(current.ToString());
        return tokens;
    }

    /// <summary>
    /// The Linux path rule HostingPaths applies: absolute, these characters only, no "..".
    /// </summary>
    static string SafePath(string path)
    {
        Require(HostingInput.IsLinuxPath(path), "Use an absolute Linux path without traversal or special characters.");
        return path;
    }

    static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
