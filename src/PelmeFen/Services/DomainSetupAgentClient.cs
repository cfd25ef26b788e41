/*
 * Sends one setup request to a local agent over a named pipe, but only after the agent proves it
 * holds a shared 32-byte key. SetupAgentProtocol frames every message in both directions as a
 * 4-byte little-endian length followed by UTF-8 JSON, capped at 32 KiB. DomainSetupAgentClient
 * runs a fixed exchange. It sends a random challenge and reads the agent's proof. Only once the
 * proof matches does it send the request and read the response.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace PelmeFen.Services;

public record SetupAgentRequest(string Action, int Id, int ExpectedStep, string Actor, string? MailboxPassword = null, string? AdminPassword = null, bool Approved = false);
public record SetupAgentResponse(bool Success, string Error = "");
public record SetupAgentChallenge(byte[] Nonce);
public record SetupAgentProof(byte[] Proof);

public static class SetupAgentProtocol {
  /// <summary>
  /// Applies to both writing and reading. A body of exactly 32768 bytes is accepted; 32769 is
  /// rejected.
  /// </summary>
  public const int MaximumBytes = 32 * 1024;
  public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken token) {
    var data = JsonSerializer.SerializeToUtf8Bytes(value);
    // Checked before anything is written, so an oversized message leaves the stream untouched.
    if (data.Length > MaximumBytes) throw new InvalidOperationException("Agent request is too large.");
    var length = new byte[4];
    BinaryPrimitives.WriteInt32LittleEndian(length, data.Length);
    await stream.WriteAsync(length, token);
    await stream.WriteAsync(data, token);
    await stream.FlushAsync(token);
  }
  public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken token) {
    var length = new byte[4]; await stream.ReadExactlyAsync(length, token);
    var count = BinaryPrimitives.ReadInt32LittleEndian(length);
    // Zero, negative and oversize lengths are rejected before the buffer is allocated, so a bad
    // prefix never causes a large allocation.
    if (count <= 0 || count > MaximumBytes) throw new InvalidOperationException("Invalid agent frame.");
    var data = new byte[count]; await stream.ReadExactlyAsync(data, token);
    return JsonSerializer.Deserialize<T>(data) ?? throw new InvalidOperationException("Invalid agent message.");
  }
}

public class DomainSetupAgentClient {
  IConfiguration config;
  public DomainSetupAgentClient(IConfiguration config) { this.config = config; }
  /// <summary>
  /// True only on Windows, with provider "Windows" and a non-blank pipe name. SendAsync does not
  /// check this itself.
  /// </summary>
  public bool Enabled => OperatingSystem.IsWindows() && config["HostingAgent:Provider"] == "Windows" && !string.IsNullOrWhiteSpace(config["HostingAgent:AgentPipe"]);
  public async Task SendAsync(SetupAgentRequest request) {
    // One six-minute budget covers reading the key, connecting and the whole exchange.
    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(6));
    // Identification level lets the pipe server learn the client's identity without being able to
    // impersonate it.
    using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", config["HostingAgent:AgentPipe"]!, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Identification);
    // Transport errors, access denial and the timeout are all turned into one generic message.
    // Other exceptions, including the authentication and agent errors below, pass through
    // unchanged.
    try {
      var secret = await File.ReadAllBytesAsync(config["HostingAgent:AgentClientSecretPath"] ?? throw new InvalidOperationException("Configure the private worker client key."), timeout.Token);
      // The key must be exactly 32 bytes; it becomes the HMAC-SHA256 key used below.
      if (secret.Length != 32) throw new InvalidOperationException("Invalid worker client key.");
      await pipe.ConnectAsync(10_000, timeout.Token);
      // A fresh random nonce on each call means a proof recorded from an earlier exchange will not
      // match.
      var nonce = RandomNumberGenerator.GetBytes(32);
      await SetupAgentProtocol.WriteAsync(pipe, new SetupAgentChallenge(nonce), timeout.Token);
      var proof = await SetupAgentProtocol.ReadAsync<SetupAgentProof>(pipe, timeout.Token);
      // The agent must answer with HMAC-SHA256(key, nonce). A missing proof, or one that is not 32
      // bytes, fails before any comparison, and the comparison runs in fixed time. The request,
      // which can carry passwords, is written only after this check passes.
      if (proof.Proof is not { Length: 32 } || !CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(secret, nonce), proof.Proof)) throw new InvalidOperationException("The local hosting worker could not be authenticated. No request or password was sent.");
      await SetupAgentProtocol.WriteAsync(pipe, request, timeout.Token);
      var response = await SetupAgentProtocol.ReadAsync<SetupAgentResponse>(pipe, timeout.Token);
      // A failure reported by the agent surfaces with the agent's own error text.
      if (!response.Success) throw new InvalidOperationException(response.Error);
    } catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException) { throw new InvalidOperationException("The local hosting worker is unavailable or interrupted. Inspect saved progress before retrying."); }
  }
}
