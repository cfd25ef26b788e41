/*
 * Runs a program as a child process, passing each argument as its own argv entry, and only when
 * the host is Linux and configuration turns live execution on. RunAsync starts draining stdout and
 * stderr before it writes any input, then closes stdin, waits up to 300 seconds and returns
 * stdout. A non-zero exit throws with stderr then stdout attached, unless the call is marked
 * sensitive, and a timeout kills the whole process tree.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Configuration;
namespace PelmeFen.Services;

/// <summary>
/// The Linux twin of WindowsCommandRunner: runs a program from PATH with an argument list, never
/// through a shell.
/// </summary>
public class ServerCommandRunner : IServerCommandRunner
{
    private const int MaxOutput = 1024 * 1024;
    private readonly IConfiguration configuration;

    /// <summary>
    /// All four conditions must hold. Any missing setting leaves execution disabled.
    /// </summary>
    public bool Enabled => OperatingSystem.IsLinux() && configuration["HostingAgent:Provider"] == "Linux" && configuration["HostingAgent:Mode"] == "Live" && configuration.GetValue<bool>("HostingAgent:EnableCommandExecution");

    public ServerCommandRunner(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    public async Task<string> RunAsync(string command, IEnumerable<string> arguments, string? input = null, bool sensitive = false)
    {
        if (!Enabled)
        {
            throw new InvalidOperationException("Linux live execution is disabled.");
        }
        ProcessStartInfo startInfo = new ProcessStartInfo(command)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start " + command + ".");
        using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(300));
        // Both reads start before input is written or the exit is awaited; otherwise a child that
        // fills a pipe buffer would block, and the wait would run into the timeout.
        Task<string> stdout = ReadBounded(process.StandardOutput, timeout.Token);
        Task<string> stderr = ReadBounded(process.StandardError, timeout.Token);
        try
        {
            if (input != null)
            {
                await process.StandardInput.WriteAsync(input.AsMemory(), timeout.Token);
            }
            // Closing stdin even when input is null gives the child end of file, so a program that
            // reads stdin finishes instead of waiting.
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token);
            string output = await stdout;
            string error = await stderr;
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(sensitive ? command + " failed. Sensitive output was withheld." : command + " failed: " + error + output);
            }
            return output;
        }
        catch (OperationCanceledException)
        {
            // The same token cancels the two reads, so a stalled read also lands here; the kill
            // happens only if the child is still running.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
            throw new InvalidOperationException(command + " timed out. Inspect server state before retrying.");
        }
    }

    /// <summary>
    /// Reads the stream to its end so the child never blocks on a full pipe, but keeps only the
    /// first megabyte.
    /// </summary>
    public static async Task<string> ReadBounded(StreamReader reader, CancellationToken token)
    {
        var kept = new StringBuilder();
        var buffer = new char[8192];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            // Once the cap is reached Math.Max yields 0, so later chunks are still read but
            // dropped; with 1,048,000 chars kept, only 576 of the next 8,192 are appended.
            kept.Append(buffer, 0, Math.Min(read, Math.Max(0, MaxOutput - kept.Length)));
        }
        return kept.ToString();
    }
}
