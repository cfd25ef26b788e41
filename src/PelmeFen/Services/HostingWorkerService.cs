/*
 * Queues a hosting creation request as a pending operation record, then runs it later with checks
 * against replays and changed settings. QueueAsync holds a shared gate while it either returns an
 * earlier record with the same request ID or prepares the hosting location. In the second case it
 * stores the settings, the resolved path and an approval flag as JSON in the record's Output.
 * ExecuteAsync reads that JSON back and rechecks identity, approved roots and path. It then marks
 * the record Running, creates the site under a separate execution request ID and copies the
 * result's status onto the queued record.
 */
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Services;

public class HostingWorkerService
{
    private readonly AppDbContext db;
    private readonly AutomaticHostingService hosting;
    private readonly IConfiguration config;

    public HostingWorkerService(AppDbContext db,
        AutomaticHostingService hosting, IConfiguration config)
    {
        this.db = db;
        this.hosting = hosting;
        this.config = config;
    }

    /// <summary>
    /// Turns a literal null in Output into an InvalidOperationException.
    /// </summary>
    public static HostingWorkerRequest Read(HostingOperation op) =>
        System.Text.Json.JsonSerializer.Deserialize<HostingWorkerRequest>(
            op.Output) ?? throw new InvalidOperationException(
            "Invalid hosting request.");

    /// <summary>
    /// Both lists must be configured, because an empty or missing list rejects every path. A path
    /// passes only if it sits strictly beneath an allowed root and overlaps no protected root. For
    /// example, with root C:\Sites, the path C:\Sites\a passes, but C:\Sites itself and C:\SitesOld
    /// fail because neither starts with "C:\Sites\".
    /// </summary>
    public static void CheckScope(string path, IConfiguration config)
    {
        var allowed = config.GetSection("HostingAgent:AgentAllowedRoots")
            .Get<string[]>() ?? [];
        var blocked = config.GetSection("HostingAgent:AgentProtectedRoots")
            .Get<string[]>() ?? [];
        path = Path.GetFullPath(path).TrimEnd('\\');
        if (allowed.Length == 0 || blocked.Length == 0 ||
            !allowed.Any(root => path.StartsWith(
                Path.GetFullPath(root).TrimEnd('\\') + "\\",
                StringComparison.OrdinalIgnoreCase)) ||
            blocked.Any(root => HostingPaths.Overlaps(path, root, true)))
            throw new InvalidOperationException(
                "The hosting directory is outside approved worker roots or " +
                "overlaps the protected panel.");
    }

    public async Task<HostingOperation> QueueAsync(CreateHostingRequest request)
    {
        // Holding the gate across lookup and insert stops two calls with the same request ID from
        // both missing the lookup and inserting duplicates.
        await HostingExecutionLock.Gate.WaitAsync();
        try
        {
            if (await db.HostingOperations.SingleOrDefaultAsync(
                x => x.RequestId == request.RequestId) is { } existing)
            {
                // An ID already used by another module is refused, while an existing Websites
                // record is returned as it is.
                if (existing.Module is not "HostingRequest" and not
                    "Websites")
                    throw new InvalidOperationException(
                        "Request ID already used.");
                // A resubmission must serialize to exactly the stored settings JSON, so any
                // changed field is rejected instead of silently reusing the old record.
                if (existing.Module == "HostingRequest" &&
                    System.Text.Json.JsonSerializer.Serialize(
                        Read(existing).Settings) !=
                    System.Text.Json.JsonSerializer.Serialize(request))
                    throw new InvalidOperationException(
                        "This submitted request already has different " +
                        "settings. Open a new hosting form.");
                return existing;
            }
            if (!hosting.ExecutionEnabled)
                throw new InvalidOperationException(
                    "Automatic server creation is disabled.");
            // The location is resolved now so that the approved path is saved with the request,
            // and ExecuteAsync refuses to run if a later resolution differs.
            var (app, location) = await hosting.PrepareAsync(request);
            var state = new HostingWorkerRequest
            {
                Settings = request, HostingPath = location.Path,
                Approved = true
            };
            var operation = new HostingOperation
            {
                RequestId = request.RequestId,
                Module = "HostingRequest",
                ResourceId = request.DomainRecordId,
                Action = "create selected hosting", Status = "Pending",
                Output = System.Text.Json.JsonSerializer.Serialize(state)
            };
            db.HostingOperations.Add(operation);
            await db.SaveChangesAsync();
            return operation;
        }
        finally { HostingExecutionLock.Gate.Release(); }
    }

    public async Task<int> ExecuteAsync(int id)
    {
        var operation = await db.HostingOperations.SingleOrDefaultAsync(
            x => x.Id == id && x.Module == "HostingRequest") ??
            throw new InvalidOperationException(
                "Saved hosting request not found.");
        var state = Read(operation);
        // The state must be approved and match this record's resource and request IDs. It must
        // also carry a 32-character lowercase hex execution ID, which the creation run is saved
        // under.
        if (!state.Approved ||
            state.Settings.DomainRecordId != operation.ResourceId ||
            state.Settings.RequestId != operation.RequestId ||
            !System.Text.RegularExpressions.Regex.IsMatch(
                state.ExecutionRequestId, "^[a-f0-9]{32}$"))
            throw new InvalidOperationException(
                "Hosting request approval or identity is invalid.");
        CheckScope(state.HostingPath, config);
        var existing = await db.HostingOperations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.RequestId ==
                state.ExecutionRequestId);
        // If this record is Running but no creation run exists, an earlier attempt stopped
        // partway, so the request is left for manual inspection.
        if (operation.Status == "Running" && existing == null)
            throw new InvalidOperationException(
                "The request was interrupted. Inspect the server before " +
                "retrying.");
        if (existing?.Status == "Running")
            throw new InvalidOperationException(
                "Hosting creation is running or interrupted. Inspect its " +
                "saved operation.");
        // A finished earlier run is not repeated; its result is verified and copied onto this
        // record.
        if (existing != null) return await ApplyResultAsync(existing.Id);
        // Resolving the location again and comparing it with the approved path catches settings or
        // configuration that changed since queuing.
        var (_, location) = await hosting.PrepareAsync(state.Settings);
        CheckScope(location.Path, config);
        if (!location.Path.Equals(state.HostingPath,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Hosting settings changed after approval.");
        // This is saved before creation starts so that an interrupted attempt leaves the record
        // Running, which the checks above detect.
        operation.Status = "Running";
        await db.SaveChangesAsync();
        try
        {
            // The JSON round trip copies the settings, so overwriting RequestId leaves
            // state.Settings untouched for later serialization into Output.
            var submission = System.Text.Json.JsonSerializer.Deserialize<
                    CreateHostingRequest>(System.Text.Json.JsonSerializer
                    .Serialize(state.Settings))!;
            submission.RequestId = state.ExecutionRequestId;
            var createdId = await hosting.CreateAsync(submission,
                state.HostingPath);
            return await ApplyResultAsync(createdId);
        }
        catch (Exception)
        {
            // Tracked entities left by the failed creation are discarded, and the record is
            // reloaded so that only the failure fields are saved.
            db.ChangeTracker.Clear();
            operation = await db.HostingOperations.SingleAsync(
                x => x.Id == id);
            state.Error = "Hosting creation needs inspection. Review " +
                "settings and operation history before retrying.";
            operation.Output = System.Text.Json.JsonSerializer.Serialize(state);
            operation.Status = "Failed";
            operation.CompletedOn = DateTime.UtcNow;
            await db.SaveChangesAsync();
            throw;
        }

        // A result is adopted only if it is a Websites record whose app matches the domain,
        // hostname and physical path. The expected hostname is the requested one trimmed, stripped
        // of a trailing dot and lowercased, so " Shop.Example.com. " becomes "shop.example.com";
        // if none was given, it is the domain's name.
        async Task<int> ApplyResultAsync(int resultId)
        {
            var result = await db.HostingOperations.AsNoTracking().SingleAsync(
                x => x.Id == resultId);
            var app = await db.HostingApps.AsNoTracking().SingleOrDefaultAsync(
                x => x.Id == result.ResourceId);
            var hostname = string.IsNullOrWhiteSpace(state.Settings.Hostname)
                ? (await db.Domains.AsNoTracking().SingleAsync(
                    x => x.Id == state.Settings.DomainRecordId)).DomainName
                : state.Settings.Hostname.Trim().TrimEnd('.').ToLowerInvariant();
            if (result.Module != "Websites" || app == null ||
                app.DomainRecordId != state.Settings.DomainRecordId ||
                !app.BindingHost.Equals(hostname,
                    StringComparison.OrdinalIgnoreCase) ||
                !app.PhysicalPath.Equals(state.HostingPath,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Hosting result belongs to another request.");
            // The queued record is reloaded fresh before it takes the result's ID, status and
            // completion time.
            db.ChangeTracker.Clear();
            operation = await db.HostingOperations.SingleAsync(
                x => x.Id == id);
            state.OperationId = resultId;
            operation.Output = System.Text.Json.JsonSerializer.Serialize(state);
            operation.Status = result.Status;
            operation.CompletedOn = result.CompletedOn;
            await db.SaveChangesAsync();
            return resultId;
        }
    }
}
