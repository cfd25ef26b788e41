/*
 * Runs an elevated Windows worker that serves one panel client at a time over a named pipe, whose
 * access list denies network logons and admits only SYSTEM, Administrators and one configured
 * account. For each connection it answers a nonce challenge with an HMAC of the shared key, reads
 * a single request, and checks the actor against the panel administrators table. Hosting requests
 * go straight to HostingWorkerService; domain-setup requests must pass scope, path and IIS
 * identity checks before DomainSetupService advances or retries them. Every connection ends with
 * one SetupAgentResponse, after which a fresh pipe instance is created.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;
using System.IO.Pipes;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

internal class Program
{
    static async Task Main(string[] args)
    {
        // Exactly one argument is accepted: the path of the JSON settings file.
        if (!OperatingSystem.IsWindows() || args.Length != 1) throw new InvalidOperationException("Supply the protected Windows agent settings path.");
        // The process token must hold the Administrators role, so a non-elevated start fails here
        // before any pipe is created.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new InvalidOperationException("The hosting worker requires its configured privileged task identity.");
        var configuration = new ConfigurationBuilder().AddJsonFile(Path.GetFullPath(args[0])).Build();
        var pipeName = configuration["HostingAgent:AgentPipe"] ?? throw new InvalidOperationException("Configure the private pipe name.");
        var allowedUser = configuration["HostingAgent:AgentClientIdentity"] ?? throw new InvalidOperationException("Configure the allowed panel identity.");
        var secret = configuration["HostingAgent:AgentClientSecret"] ?? throw new InvalidOperationException("Configure the private worker authentication key.");
        // A value that is not valid Base64 throws FormatException here, and only a decoded length
        // of exactly 32 bytes is accepted.
        var key = Convert.FromBase64String(secret);
        if (key.Length != 32) throw new InvalidOperationException("Invalid worker authentication key.");
        // Protection is turned on and inherited rules are discarded, so the pipe gets only the
        // rules added below.
        var security = new PipeSecurity(); security.SetAccessRuleProtection(true, false);
        // The explicit deny on the Network SID covers any caller that reaches the pipe through a
        // network logon, even if it is also an administrator.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        foreach (var sid in new[] { new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) }) security.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // The configured panel account is resolved from its name to a SID; it gets read, write and
        // attribute rights but not FullControl, and a name that cannot be translated stops
        // startup.
        security.AddAccessRule(new PipeAccessRule((SecurityIdentifier)new NTAccount(allowedUser).Translate(typeof(SecurityIdentifier)), PipeAccessRights.ReadWrite | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, System.Security.AccessControl.AccessControlType.Allow));
        var allowedRoots = configuration.GetSection("HostingAgent:AgentAllowedRoots").Get<string[]>() ?? [];
        var protectedRoots = configuration.GetSection("HostingAgent:AgentProtectedRoots").Get<string[]>() ?? [];
        // Both root lists are required; an empty or missing list stops startup.
        if (allowedRoots.Length == 0 || protectedRoots.Length == 0) throw new InvalidOperationException("Configure permitted hosting roots and protected panel roots.");
        Console.WriteLine("PelmeFen selected-setup worker ready.");
        // With a limit of one instance, a new server is created after each client is handled, so
        // requests are served strictly one after another.
        while (true) using (var server = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security))
        {
            await server.WaitForConnectionAsync();
            // The six-minute limit reaches only the protocol reads and writes that receive this
            // token; the workflow calls below run without it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(6));
            SetupAgentResponse response;
            try
            {
                var challenge = await SetupAgentProtocol.ReadAsync<SetupAgentChallenge>(server, timeout.Token);
                if (challenge.Nonce is not { Length: 32 }) throw new InvalidOperationException("Invalid worker challenge.");
                // The worker proves it holds the shared key by returning HMAC-SHA256(key, nonce);
                // the nonce must be exactly 32 bytes first.
                await SetupAgentProtocol.WriteAsync(server, new SetupAgentProof(HMACSHA256.HashData(key, challenge.Nonce)), timeout.Token);
                var request = await SetupAgentProtocol.ReadAsync<SetupAgentRequest>(server, timeout.Token);
                // Only the four actions are accepted, the operation id must be positive, and the
                // actor name is capped at 128 characters.
                if (request.Action is not ("advance" or "retry" or "hosting" or "step") || request.Id <= 0 || request.Actor.Length > 128) throw new InvalidOperationException("Unsupported worker request.");
                if (request.MailboxPassword?.Length > 128 || request.AdminPassword?.Length > 128) throw new InvalidOperationException("Invalid mail password length.");
                // The actor name travels as a Name claim in an in-memory HttpContext, which
                // AppDbContext receives through the accessor.
                var accessor = new HttpContextAccessor
                {
                    HttpContext = new DefaultHttpContext
                    {
                        User = new(new ClaimsIdentity([new(ClaimTypes.Name, request.Actor)], "PanelWorker"))
                    }
                };
                await using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(configuration.GetConnectionString("DefaultConnection")).Options, accessor);
                // The actor must currently exist as a panel administrator; an old or unknown name
                // is rejected for every action.
                if (!await db.PanelAdmins.AnyAsync(x => x.UserName == request.Actor)) throw new InvalidOperationException("A current panel administrator is required.");
                if (request.Action == "hosting")
                {
                    // A hosting-only request must carry neither password; it skips all
                    // domain-setup checks and writes its own reply before continue disposes the
                    // pipe.
                    if (request.MailboxPassword is not null || request.AdminPassword is not null) throw new InvalidOperationException("Mail credentials are not part of a hosting-only request.");
                    var agentPaths = new HostingPaths(db, configuration);
                    using var agentHttp = new HttpClient();
                    var agentWindowsRunner = new WindowsCommandRunner(configuration);
                    var agentHosting = new WindowsHostingService(db, configuration, agentWindowsRunner, new SmarterMailClient(agentHttp, configuration), agentPaths);
                    var agentControl = new HostingControlService(db, configuration, new ServerCommandRunner(configuration), agentHosting, agentPaths);
                    var agentProvisioner = new AutomaticHostingService(db, configuration, agentPaths, agentControl);
                    await new HostingWorkerService(db, agentProvisioner, configuration).ExecuteAsync(request.Id);
                    response = new SetupAgentResponse(true);
                    await SetupAgentProtocol.WriteAsync(server, response, timeout.Token);
                    continue;
                }

                // The id must refer to an operation of the DomainSetup module; other operations
                // count as not found.
                var operation = await db.HostingOperations.AsNoTracking().SingleOrDefaultAsync(x => x.Id == request.Id && x.Module == "DomainSetup");
                if (operation is null) throw new InvalidOperationException("Selected setup not found.");
                var state = DomainSetupService.Read(operation);
                // Splitting on dots requires at least two labels: "example" gives 1 part and is
                // rejected, "example.com" gives 2.
                if (!state.Settings.ApproveSetup || state.Provider != "Windows" || !HostingInput.IsDomain(state.Settings.DomainName) || state.Settings.DomainName.Split('.').Length < 2) throw new InvalidOperationException("The setup is not approved for this Windows worker.");
                if (configuration.GetValue<bool>("HostingAgent:RequireDomainApproval") && !DomainSetupService.Approved(state)) throw new InvalidOperationException("Approve this domain setup in the portal first.");
                // A certificate without new hosting is only allowed when the setup already points
                // at a hosting app.
                if (state.Settings.CreateCertificate && !state.Settings.CreateHosting && state.HostingAppId is null) throw new InvalidOperationException("Certificate issuance requires existing or selected hosting.");
                // Any step key outside the seven known ones rejects the whole setup.
                if (state.Steps.Any(x => x.Key is not ("domain" or "hosting" or "mailbox" or "zone" or "dns" or "maildomain" or "certificate"))) throw new InvalidOperationException("Unknown setup step.");
                if (state.Settings.CreateHosting || state.Settings.CreateCertificate)
                {
                    var path = Path.GetFullPath(state.HostingPath).TrimEnd('\\');
                    // The path must lie strictly below an allowed root: with root D:\Sites,
                    // D:\Sites\a.com passes, while D:\Sites itself and D:\SitesX\a fail because of
                    // the added backslash; any overlap with a protected root also fails.
                    if (!allowedRoots.Any(root => path.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) || protectedRoots.Any(root => HostingPaths.Overlaps(path, root, true))) throw new InvalidOperationException("The selected path is outside worker scope or overlaps a protected panel directory.");
                    if (state.HostingAppId is not null)
                    {
                        var expectedApp = await db.HostingApps.AsNoTracking().SingleOrDefaultAsync(x => x.Id == state.HostingAppId.Value);
                        // When the saved app exists, its domain record, binding host and physical
                        // path must still match the setup; a missing app record is not rejected
                        // here.
                        if (expectedApp is not null && (expectedApp.DomainRecordId != operation.ResourceId || !expectedApp.BindingHost.Equals(state.Settings.DomainName, StringComparison.OrdinalIgnoreCase) || !expectedApp.PhysicalPath.Equals(state.HostingPath, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("The saved hosting identity changed; inspect it before executing.");
                    }
                    ProvisionedWebsite? expectedSite = state.HostingAppId is null ? null : await db.ProvisionedWebsites.AsNoTracking().SingleOrDefaultAsync(x => x.HostingAppId == state.HostingAppId.Value);
                    if (expectedSite is not null)
                    {
                        // The tracked site and its application pool must both be named after the
                        // domain and point at the setup path.
                        if (expectedSite.SiteName != state.Settings.DomainName || expectedSite.ApplicationPoolName != state.Settings.DomainName || !expectedSite.PhysicalPath.Equals(state.HostingPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The tracked website or pool is outside this setup's scope.");
                        // The live IIS site is read back; each binding such as "*:80:example.com"
                        // is split on colons and only the last part, the host, is kept. The site
                        // name goes in through a separate argument object, read in the script as
                        // $p.Name.
                        var siteJson = await new WindowsCommandRunner(configuration).RunScriptAsync("Import-Module WebAdministration\n$site=Get-Website -Name $p.Name -ErrorAction Stop\n@{id=[long]$site.Id;path=[string]$site.PhysicalPath;pool=[string]$site.ApplicationPool;hosts=@($site.Bindings.Collection | ForEach-Object {$_.bindingInformation.Split(':')[-1]})} | ConvertTo-Json -Compress", new { Name = expectedSite.SiteName });
                        // Whitespace and a leading byte-order mark are removed so the output
                        // parses as JSON.
                        using var current = JsonDocument.Parse(siteJson.Trim().TrimStart('\uFEFF'));
                        var root = current.RootElement;
                        // The IIS site id is compared only when one was recorded; the path must
                        // match case-insensitively, the pool must equal the domain exactly, and at
                        // least one binding host must be the domain.
                        if ((expectedSite.IisSiteId.HasValue && root.GetProperty("id").GetInt64() != expectedSite.IisSiteId.Value) || !root.GetProperty("path").GetString()!.Equals(state.HostingPath, StringComparison.OrdinalIgnoreCase) || root.GetProperty("pool").GetString() != state.Settings.DomainName || !root.GetProperty("hosts").EnumerateArray().Any(x => x.GetString()!.Equals(state.Settings.DomainName, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("IIS identity differs from the selected setup. Inspect it before changing services.");
                    }
                }
                var paths = new HostingPaths(db, configuration);
                // Mail API calls on this route have a 30-second timeout.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var windowsRunner = new WindowsCommandRunner(configuration);
                var hosting = new WindowsHostingService(db, configuration, windowsRunner, new SmarterMailClient(http, configuration), paths);
                var control = new HostingControlService(db, configuration, new ServerCommandRunner(configuration), hosting, paths);
                var automatic = new AutomaticHostingService(db, configuration, paths, control);
                var workflow = new DomainSetupService(db, control, automatic, configuration);
                // "retry" goes to RetryFailedAsync; "advance" and "step" both call AdvanceAsync,
                // and only "step" sets its single-step flag.
                if (request.Action == "retry") await workflow.RetryFailedAsync(request.Id, request.Approved);
                else await workflow.AdvanceAsync(request.Id, request.ExpectedStep, request.MailboxPassword, request.AdminPassword, request.Action == "step", request.Approved);
                response = new SetupAgentResponse(true);
            }
            catch (Exception ex)
            {
                // Only InvalidOperationException messages reach the client; any other exception is
                // replaced by a fixed message, so its details are not sent over the pipe.
                response = new SetupAgentResponse(false, ex is InvalidOperationException ? ex.Message : "The hosting worker failed. Inspect saved operation history before retrying.");
            }
            try
            {
                // If the client has already gone or the time limit has passed, the failed write is
                // ignored and the loop waits for the next connection.
                await SetupAgentProtocol.WriteAsync(server, response, timeout.Token);
            }
            catch (IOException) { } catch (OperationCanceledException) { }
        }
    }
}
