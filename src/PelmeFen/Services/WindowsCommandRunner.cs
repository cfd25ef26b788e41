/*
 * Runs PowerShell scripts and win-acme, but only while live Windows execution is switched on in
 * configuration. RunScriptAsync wraps the caller's script in a strict prelude that reads a base64
 * JSON payload from stdin into $p, then passes the whole script as UTF-16LE base64. Both entry
 * points go through Run, which checks Enabled and the executable path, starts the process with
 * redirected streams, reads output under a timeout, and kills the process tree when time runs out.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
namespace PelmeFen.Services;

public class WindowsCommandRunner : IWindowsCommandRunner
{
    private readonly IConfiguration configuration;

    /// <summary>
    /// All four conditions must hold, and they are re-read on every Run, so a configuration change
    /// takes effect on the next call.
    /// </summary>
    public bool Enabled => OperatingSystem.IsWindows() && configuration["HostingAgent:Provider"] == "Windows" && configuration["HostingAgent:Mode"] == "Live" && configuration.GetValue<bool>("HostingAgent:EnableCommandExecution");

    public WindowsCommandRunner(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    public Task<string> RunScriptAsync(string script, object payload, bool sensitive = false)
    {
        // The script sees the payload as $p; any terminating error is written to stderr with exit
        // code 1, which Run turns into an exception.
        string wrappedScript = "$ErrorActionPreference = 'Stop'\n$ProgressPreference = 'SilentlyContinue'\n[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false)\ntry {\n    $p = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String([Console]::In.ReadToEnd().Trim())) | ConvertFrom-Json\n" + script + "\n} catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
        string powerShellExecutable = configuration["HostingAgent:PowerShellExecutable"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        // -EncodedCommand expects base64 of UTF-16LE (Encoding.Unicode). The payload is JSON UTF-8
        // bytes in base64, so it travels on stdin as one ASCII line, matching the prelude's
        // FromBase64String and UTF8 decoding. The limit is 120 seconds.
        return Run(powerShellExecutable, new string[] { "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(wrappedScript)) }, Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(payload)), sensitive, 120, "PowerShell", "HostingAgent:PowerShellExecutable");
    }

    public Task<string> RunWinAcmeAsync(IEnumerable<string> args)
    {
        // win-acme gets no stdin input, a 300-second limit, and its output is never withheld.
        return Run(configuration["HostingAgent:WinAcmeExecutable"] ?? "C:\\Program Files\\win-acme\\wacs.exe", args, null, sensitive: false, 300, "win-acme", "HostingAgent:WinAcmeExecutable");
    }

    private async Task<string> Run(string executable, IEnumerable<string> args, string? input, bool sensitive, int seconds, string tool, string setting)
    {
        if (!Enabled)
        {
            throw new InvalidOperationException("Windows live execution is disabled.");
        }
        // Relative paths and missing files are both refused before anything starts.
        if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable))
        {
            throw new InvalidOperationException($"The {tool} executable was not found at '{executable}'. Install {tool} and set {setting} to its existing absolute executable path.");
        }
        ProcessStartInfo startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // ArgumentList quotes each element separately, so values with spaces stay single
        // arguments.
        foreach (string arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }
        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the Windows hosting tool.");
        using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // Reading both streams starts before input is written or exit is awaited, so a full pipe
        // cannot stall the child while this side waits.
        Task<string> stdout = ServerCommandRunner.ReadBounded(process.StandardOutput, timeout.Token);
        Task<string> stderr = ServerCommandRunner.ReadBounded(process.StandardError, timeout.Token);
        try
        {
            if (input != null)
            {
                await process.StandardInput.WriteAsync(input.AsMemory(), timeout.Token);
            }
            // Closing stdin gives end-of-file, which the prelude's ReadToEnd needs to return; it
            // is closed even when there is no input.
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token);
            string output = await stdout;
            string error = await stderr;
            if (process.ExitCode != 0)
            {
                // For sensitive runs both streams are dropped from the message; otherwise stderr
                // is followed by stdout.
                throw new InvalidOperationException(sensitive ? "The Windows certificate operation failed. Sensitive output was withheld." : "Windows hosting tool failed: " + error + output);
            }
            return output;
        }
        catch (OperationCanceledException)
        {
            // One token covers writing, waiting and reading, so a timeout at any stage lands here;
            // the whole tree is killed so child processes do not keep running.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
            throw new InvalidOperationException("The Windows operation timed out. Inspect server state before retrying.");
        }
    }
}
