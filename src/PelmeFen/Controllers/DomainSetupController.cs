/*
 * An MVC controller that drives a multi-step domain setup stored as a HostingOperation row. The
 * Create actions build a DomainSetupRequest from configuration, the host-compatible folder
 * profiles and any existing domain, then hand it to DomainSetupService.StartAsync. Details and the
 * JSON Status endpoint read the row's state through DomainSetupService.Read and DomainSetupPolicy.
 * Next, Retry and ContinueStep send work to DomainSetupAgentClient when it is enabled, or call the
 * service directly when it is not. They refuse with a message when configuration requires the
 * agent and it is off.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Controllers;

public class DomainSetupController : Controller
{
    private readonly AppDbContext db;
    private readonly DomainSetupService setup;
    private readonly IConfiguration config;
    private readonly HostingPaths paths;
    private readonly DomainSetupAgentClient agent;

    public DomainSetupController(
        AppDbContext db,
        DomainSetupService setup,
        IConfiguration config,
        HostingPaths paths,
        DomainSetupAgentClient agent)
    {
        this.db = db;
        this.setup = setup;
        this.config = config;
        this.paths = paths;
        this.agent = agent;
    }

    /// <summary>
    /// Choices runs first, so the view's dropdowns exist on every path. An unknown domainId gives
    /// NotFound, and a domain whose setup still needs continuation redirects to that setup's
    /// Details instead of starting a new one.
    /// </summary>
    public async Task<IActionResult> Create(int? domainId)
    {
        await Choices();
        var item = new DomainSetupRequest
        {
            ContactEmail = config["HostingAgent:AcmeEmail"] ?? ""
        };
        // Sorting by IsDefault descending puts a default profile first, so the FirstOrDefault
        // below prefers it.
        var activeProfiles = await db.HostingFolderSettings.AsNoTracking()
            .Where(x => x.IsActive)
            .OrderByDescending(x => x.IsDefault)
            .ToListAsync();
        // The compatibility filter runs in memory on the loaded list, after the query has
        // finished.
        var profiles = activeProfiles
            .Where(x => paths.Compatible(HostingPaths.Engine(x.OperatingSystem)))
            .ToList();
        // Stays 0 when no active profile is compatible with this host.
        item.FolderProfileId = profiles.FirstOrDefault()?.Id ?? 0;
        item.WebsiteAddress = config["HostingAgent:PublicIpAddress"] ?? "";
        if (domainId != null)
        {
            var domain = await db.Domains.AsNoTracking().SingleOrDefaultAsync(x => x.Id == domainId);
            if (domain == null) return NotFound();
            var domains = await WebspaceDashboard.LoadAsync(db, domain.DomainName);
            var current = domains.First(x => x.Domain.Id == domain.Id);
            if (current.SetupNeedsContinuation)
                return RedirectToAction(nameof(Details), new { id = current.SetupId });
            item.ExistingDomainId = domain.Id;
            item.DomainName = domain.DomainName;
            item.OwnerName = domain.OwnerName;
            item.Registrar = domain.Registrar;
            item.NameServers = domain.NameServers;
            // Only an application bound to the bare domain name prefills the form.
            var existing = current.Applications.FirstOrDefault(x => x.BindingHost == domain.DomainName);
            if (existing != null)
            {
                // True only when that application's DeploymentStatus is exactly "Running" or
                // "Configured".
                ViewBag.ExistingHosting = existing.DeploymentStatus is "Running" or "Configured";
                item.Platform = existing.Platform;
                // Keeps the application's own profile when it has one, otherwise the default
                // chosen above.
                item.FolderProfileId = existing.HostingFolderSettingId ?? item.FolderProfileId;
                var address = current.DnsRecords
                    .FirstOrDefault(x => x.HostName == "@" && x.RecordType == "A")?.TargetValue;
                item.WebsiteAddress = address ?? (string.IsNullOrWhiteSpace(existing.RealIpAddress)
                    ? item.WebsiteAddress
                    : existing.RealIpAddress);
            }
        }
        return View(item);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(DomainSetupRequest item, string? submitAction)
    {
        if (ModelState.IsValid)
        {
            try
            {
                var id = await setup.StartAsync(item);
                // A submitAction of "run" adds run=all, which Details turns into ViewBag.AutoRun.
                return RedirectToAction(nameof(Details), new { id, run = submitAction == "run" ? "all" : null });
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.DataAnnotations.ValidationException)
            {
                ModelState.AddModelError("", ex.Message);
            }
        }
        // ViewBag does not survive the POST, so the choices are rebuilt before the form is shown
        // again.
        await Choices();
        return View(item);
    }

    public async Task<IActionResult> Details(int id, string? run)
    {
        var row = await Load(id);
        ViewBag.AutoRun = run == "all";
        // A missing row also counts as needing approval here, but NotFound is returned below in
        // that case anyway.
        ViewBag.ApprovalRequired = config.GetValue<bool>("HostingAgent:RequireDomainApproval")
            && (row == null || !DomainSetupService.Approved(DomainSetupService.Read(row)));
        ViewBag.WorkerPending = config.GetValue<bool>("HostingAgent:RequireAgentForSetup") && !agent.Enabled;
        return row == null
            ? NotFound()
            : View(new DomainSetupPage(row, DomainSetupService.Read(row)));
    }

    [HttpGet]
    public async Task<IActionResult> Status(int id)
    {
        // Polling clients must always see the current step state, not a cached copy.
        Response.Headers.CacheControl = "no-store";
        var row = await Load(id);
        if (row == null) return NotFound();
        var state = DomainSetupService.Read(row);
        // Approval counts as given whenever the configuration does not require it.
        var approved = !config.GetValue<bool>("HostingAgent:RequireDomainApproval") || DomainSetupService.Approved(state);
        // Steps can run only when approval is satisfied and the agent is either enabled or not
        // required.
        var available = (!config.GetValue<bool>("HostingAgent:RequireAgentForSetup") || agent.Enabled) && approved;
        return Json(new
        {
            status = row.Status,
            nextStep = DomainSetupPolicy.Next(state),
            workerAvailable = available,
            approvalRequired = !approved,
            steps = state.Steps.Select(x =>
            {
                // Each step's continue, retry and readiness flags come from the policy, then are
                // gated by availability.
                var dependency = DomainSetupPolicy.For(state, x);
                return new
                {
                    key = x.Key,
                    title = x.Title,
                    status = x.Status,
                    message = x.Message,
                    link = x.Link,
                    selected = dependency.Requested,
                    canContinue = available && dependency.CanContinue,
                    canRetry = available && dependency.CanRetry,
                    ready = dependency.BlockedReason == "",
                    blockedReason = !approved ? "Approve this domain setup first."
                        : !available && x.Status is "Pending" or "Failed" ? "Local execution worker is not enabled. Review execution setup."
                        : dependency.BlockedReason,
                    dependencies = dependency.Dependencies
                };
            })
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Next(int id, int expectedStep, string? mailboxPassword, string? adminPassword)
    {
        try
        {
            // This check runs before anything is sent or changed, so the thrown message reaches
            // the caller through the catch below.
            if (config.GetValue<bool>("HostingAgent:RequireAgentForSetup") && !agent.Enabled)
                throw new InvalidOperationException(
                    "Automatic setup is waiting for approval of the local hosting worker. Your" +
                    " selected services are saved; no server changes were run.");
            // The agent receives the same step number and passwords as the in-process call, plus
            // the caller's name or an empty string.
            if (agent.Enabled)
                await agent.SendAsync(new SetupAgentRequest(
                    "advance",
                    id,
                    expectedStep,
                    User.Identity?.Name ?? "",
                    mailboxPassword,
                    adminPassword,
                    false));
            else
                await setup.AdvanceAsync(id, expectedStep, mailboxPassword, adminPassword, false, false);
        }
        catch (InvalidOperationException ex)
        {
            // Callers whose Accept header contains application/json get a 400 with the error.
            // Others get the message through TempData on the Details page.
            if (Request.Headers.Accept.ToString().Contains("application/json"))
                return BadRequest(new { error = ex.Message });
            TempData["Message"] = ex.Message;
        }
        // On success, JSON callers receive the same payload as Status, so they can refresh the
        // step list directly.
        if (Request.Headers.Accept.ToString().Contains("application/json"))
            return await Status(id);
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Retry(int id, bool approveRetry)
    {
        try
        {
            if (config.GetValue<bool>("HostingAgent:RequireAgentForSetup") && !agent.Enabled)
                throw new InvalidOperationException("Execution worker is not enabled. Your pending items are saved.");
            // Retry sends -1 as the step number and no passwords. It has no JSON branch and always
            // redirects.
            if (agent.Enabled)
                await agent.SendAsync(new SetupAgentRequest(
                    "retry",
                    id,
                    -1,
                    User.Identity?.Name ?? "",
                    null,
                    null,
                    approveRetry));
            else
                await setup.RetryFailedAsync(id, approveRetry);
        }
        catch (InvalidOperationException ex)
        {
            TempData["Message"] = ex.Message;
        }
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ContinueStep(
        int id,
        string stepKey,
        bool approveRetry,
        string? mailboxPassword,
        string? adminPassword)
    {
        try
        {
            // The row lookup and step lookup fail through the same InvalidOperationException
            // handling as the worker check.
            var row = await Load(id) ?? throw new InvalidOperationException("Setup not found.");
            var state = DomainSetupService.Read(row);
            var stepIndex = state.Steps.FindIndex(x => x.Key == stepKey);
            if (stepIndex < 0) throw new InvalidOperationException("Unknown setup item.");
            if (config.GetValue<bool>("HostingAgent:RequireAgentForSetup") && !agent.Enabled)
                throw new InvalidOperationException("Execution worker is not enabled. Your pending items are saved.");
            // This differs from Next in two ways: the step index is resolved from stepKey, and the
            // call passes true and approveRetry as the last two arguments instead of false and
            // false.
            if (agent.Enabled)
                await agent.SendAsync(new SetupAgentRequest(
                    "step",
                    id,
                    stepIndex,
                    User.Identity?.Name ?? "",
                    mailboxPassword,
                    adminPassword,
                    approveRetry));
            else
                await setup.AdvanceAsync(id, stepIndex, mailboxPassword, adminPassword, true, approveRetry);
        }
        catch (InvalidOperationException ex)
        {
            if (Request.Headers.Accept.ToString().Contains("application/json"))
                return BadRequest(new { error = ex.Message });
            TempData["Message"] = ex.Message;
        }
        if (Request.Headers.Accept.ToString().Contains("application/json"))
            return await Status(id);
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ApproveDomain(int id, string requestId, bool approveDomain)
    {
        try
        {
            // Approval is not gated by the agent settings.
            await setup.ApproveAsync(id, requestId, User.Identity?.Name ?? "", approveDomain);
        }
        catch (InvalidOperationException ex)
        {
            if (Request.Headers.Accept.ToString().Contains("application/json"))
                return BadRequest(new { error = ex.Message });
            TempData["Message"] = ex.Message;
            // A failed approval redirects without run, so nothing starts automatically.
            return RedirectToAction(nameof(Details), new { id });
        }
        if (Request.Headers.Accept.ToString().Contains("application/json"))
            return await Status(id);
        // A successful approval redirects with run=all, so Details starts running the steps
        // automatically.
        return RedirectToAction(nameof(Details), new { id, run = "all" });
    }

    /// <summary>
    /// Rows from other modules are treated as missing, so callers return NotFound or throw "Setup
    /// not found."
    /// </summary>
    private Task<HostingOperation?> Load(int id) => db.HostingOperations.AsNoTracking()
        .SingleOrDefaultAsync(x => x.Id == id && x.Module == "DomainSetup");

    private async Task Choices()
    {
        var profiles = await db.HostingFolderSettings.AsNoTracking().Where(x => x.IsActive).ToListAsync();
        // Each option label shows the profile name, root folder and folder pattern, and its value
        // is the profile id.
        ViewBag.Profiles = profiles
            .Where(x => paths.Compatible(HostingPaths.Engine(x.OperatingSystem)))
            .Select(x => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(
                $"{x.ProfileName} — {x.HostingRootFolder} / {x.MainFolderPattern}",
                x.Id.ToString()))
            .ToList();
        ViewBag.LiveEnabled = setup.Enabled;
        // Uses the same rule as Details, so the Create and Details pages agree on whether the
        // worker is pending.
        ViewBag.WorkerPending = config.GetValue<bool>("HostingAgent:RequireAgentForSetup") && !agent.Enabled;
    }
}
