/*
 * Turns a hosting request into a planned site and then creates it. PrepareAsync checks the request
 * against a stored domain and an active folder profile, derives the hostname, application name and
 * physical path, and builds an unsaved HostingApp whose web server follows the profile's operating
 * system. CreateAsync holds the shared HostingExecutionLock gate for its whole run, returns the
 * earlier operation for a repeated RequestId, and saves the app with a Running operation in one
 * transaction. It then applies the Websites configure plan and records Succeeded or Failed with
 * the output.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using System.ComponentModel.DataAnnotations;

namespace PelmeFen.Services;

public class AutomaticHostingService(AppDbContext db, IConfiguration config, HostingPaths paths, HostingControlService control)
{
    public bool ExecutionEnabled => control.ExecutionEnabled;

    /// <summary>
    /// Nothing is saved here; each rejection is an InvalidOperationException with a user-facing
    /// message, and CreateAsync saves the returned app.
    /// </summary>
    public async Task<(HostingApp App, HostingLocation Location)> PrepareAsync(CreateHostingRequest request)
    {
        // The final true validates every annotated property, not only required ones, and throws
        // ValidationException on the first failure.
        Validator.ValidateObject(request, new(request), true);
        var domain = await db.Domains.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == request.DomainRecordId)
            ?? throw new InvalidOperationException("Select an existing domain first.");
        var folder = await db.HostingFolderSettings.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == request.FolderProfileId && x.IsActive)
            ?? throw new InvalidOperationException("Select an active hosting folder profile.");
        // The engine comes from the folder profile's operating system, so the request cannot
        // choose IIS, Nginx or Apache directly.
        var engine = HostingPaths.Engine(folder.OperatingSystem);

        if (!paths.Compatible(engine))
            throw new InvalidOperationException($"{engine} is not available on this hosting instance. IIS requires Windows; Nginx and Apache require Linux.");

        // A blank hostname falls back to the domain itself; " Shop.Example.com. " becomes
        // "shop.example.com".
        var hostname = (string.IsNullOrWhiteSpace(request.Hostname) ? domain.DomainName : request.Hostname)
            .Trim().TrimEnd('.').ToLowerInvariant();
        // The leading dot in the suffix test stops "myexample.com" passing as a subdomain of
        // "example.com".
        if (!HostingInput.IsDomain(hostname) ||
            (!hostname.Equals(domain.DomainName, StringComparison.OrdinalIgnoreCase) &&
             !hostname.EndsWith("." + domain.DomainName, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Enter the selected domain name or a subdomain belonging to it.");

        var application = string.IsNullOrWhiteSpace(request.ApplicationName) ? hostname : request.ApplicationName.Trim();
        var folderName = HostingPaths.FolderName(folder, domain.DomainName, hostname, application);
        // IIS paths use backslashes, others forward slashes: root "/srv/www/" with folder "a\b"
        // gives "/srv/www/a/b".
        var physical = engine == "IIS"
            ? folder.HostingRootFolder.TrimEnd('\\', '/') + "\\" + folderName.Replace('/', '\\')
            : folder.HostingRootFolder.TrimEnd('/') + "/" + folderName.Replace('\\', '/');
        var app = new HostingApp
        {
            DomainRecordId = domain.Id,
            HostingFolderSettingId = folder.Id,
            ApplicationName = application,
            Platform = request.Platform,
            OperatingSystem = folder.OperatingSystem,
            BindingHost = hostname,
            HttpPort = request.HttpPort,
            Port = request.BackendPort,
            HostingRootFolder = folder.HostingRootFolder,
            MainFolderName = folderName,
            PhysicalPath = physical,
            ReverseProxyProfile = engine,
            DeploymentStatus = "Planned"
        };
        // The location is resolved from the built app and checked for exclusive use before any
        // Linux configuration is built.
        var location = await paths.ResolveAsync(app);
        await paths.EnsureExclusiveAsync(app, location);
        // A configured PHP-FPM socket path overrides the default.
        if (engine != "IIS")
            LinuxWebsiteConfiguration.Build(app, location, config["HostingAgent:PhpFpmSocket"] ?? "/run/php/php8.3-fpm.sock");
        return (app, location);
    }

    /// <summary>
    /// Saves the prepared app and runs the Websites configure plan as one logged operation. A
    /// repeated RequestId returns the operation it already created.
    /// </summary>
    public async Task<int> CreateAsync(CreateHostingRequest request, string? approvedPath)
    {
        // Holding the gate across the RequestId lookup and the insert keeps two callers in this
        // process from creating the same request twice.
        await HostingExecutionLock.Gate.WaitAsync();
        try
        {
            // A repeated request returns its operation before the new site would be checked
            // against the one it already created.
            var existing = await db.HostingOperations.AsNoTracking().FirstOrDefaultAsync(x => x.RequestId == request.RequestId);
            if (existing != null) return existing.Id;
            var (app, location) = await PrepareAsync(request);
            // A null approvedPath skips this check; otherwise the path shown at approval must
            // still be the one resolved now.
            if (approvedPath != null && location.Path != approvedPath)
                throw new InvalidOperationException("Hosting settings changed after approval.");
            // The app and its Running operation are committed together, so a plan that cannot be
            // built leaves no record behind.
            HostingOperation operation; ServerPlan plan;
            await using (var transaction = await db.Database.BeginTransactionAsync())
            {
                db.HostingApps.Add(app);
                await db.SaveChangesAsync();
                plan = await control.BuildAsync("Websites", app.Id, "configure");
                operation = new HostingOperation { RequestId = request.RequestId, Module = "Websites", ResourceId = app.Id, Action = "configure", Status = "Running", Output = plan.Preview };
                db.HostingOperations.Add(operation);
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            try
            {
                // The plan runs only after the commit, so the operation is visible as Running
                // while it is applied.
                var result = await plan.Apply(null!);
                operation.Status = "Succeeded";
                operation.Output += "\n\nRESULT\n" + result;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or HttpRequestException or TaskCanceledException)
            {
                // Clearing the tracker drops any entity changes left by the failed apply, so the
                // save below writes only the reloaded operation's status and output.
                db.ChangeTracker.Clear();
                operation = await db.HostingOperations.SingleAsync(x => x.Id == operation.Id);
                operation.Status = "Failed";
                operation.Output += "\n\nHOSTING CREATION FAILED\n" + ex.Message;
            }
            // Both outcomes get a completion time before the single save.
            operation.CompletedOn = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return operation.Id;
        }
        finally { HostingExecutionLock.Gate.Release(); }
    }
}
