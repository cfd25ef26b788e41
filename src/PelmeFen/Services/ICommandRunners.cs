/*
 * Contracts for running server commands, Windows scripts and win-acme with arguments, each
 * exposing whether execution is enabled.
 */
namespace PelmeFen.Services;

public interface IServerCommandRunner
{
    bool Enabled { get; }
    Task<string> RunAsync(string command, IEnumerable<string> arguments, string input = null, bool sensitive = false);
}

public interface IWindowsCommandRunner
{
    bool Enabled { get; }
    Task<string> RunScriptAsync(string script, object payload, bool sensitive = false);
    Task<string> RunWinAcmeAsync(IEnumerable<string> args);
}
