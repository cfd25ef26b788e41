/*
 * Serves the website setup form and handles its Preview and Create buttons. Both actions fill the
 * dropdowns through LoadChoices. Preview asks AutomaticHostingService to prepare the site and
 * shows the result as text. Create either hands the request to the local worker, when the setup
 * agent is enabled, or runs creation in-process, then redirects to the resulting hosting
 * operation. Expected failures become form errors, so the page redisplays with the user's input.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Controllers;

public class HostingController(AppDbContext db, AutomaticHostingService hosting, HostingPaths paths,
    IConfiguration config, DomainSetupAgentClient agent, HostingWorkerService worker) : Controller
{
    public async Task<IActionResult> Create(int? profileId, int? domainId)
    {
        var profiles = await Profiles();
        // A given profileId wins only if it names an active profile. Otherwise the first
        // compatible profile in Profiles order (default first, then by name) is used, and 0 if
        // there is none.
        var selected = profiles.FirstOrDefault(x => x.Id == profileId)
            ?? profiles.FirstOrDefault(Compatible);
        await LoadChoices();
        // An unknown domainId gives null, which leaves DomainRecordId at 0 and Hostname empty.
        var domain = domainId is null ? null : await db.Domains.FindAsync(domainId.Value);
        return View(new CreateHostingRequest
        {
            FolderProfileId = selected?.Id ?? 0,
            DomainRecordId = domain?.Id ?? 0,
            Hostname = domain?.DomainName ?? ""
        });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CreateHostingRequest item, string? submitAction)
    {
        if (ModelState.IsValid)
        {
            try
            {
                if (submitAction == "preview")
                {
                    var (site, location) = await hosting.PrepareAsync(item);
                    ViewBag.Preview = $"Web server: {location.Engine}\nHostname: {site.BindingHost}\nFolder profile: {location.ProfileName}\nRoot: {location.Root}\nWebsite directory: {location.Path}\nPublic HTTP port: {site.HttpPort}\nPlatform: {site.Platform}\n\nCreate the directory, configure the website, and validate/reload the selected server. An empty static site receives an index.html welcome page.\nPREVIEW ONLY: no application records or server resources were created.";
                }
                else if (submitAction == "create")
                {
                    int operationId;
                    if (agent.Enabled)
                    {
                        var queued = await worker.QueueAsync(item);
                        // The queued record's Module decides the path: a Websites record is itself
                        // the operation to show, while any other kind is sent to the agent and its
                        // result is read back.
                        if (queued.Module == "Websites")
                        {
                            operationId = queued.Id;
                        }
                        else
                        {
                            await agent.SendAsync(new SetupAgentRequest("hosting", queued.Id, 0,
                                User.Identity?.Name ?? "", null, null, false));
                            var stored = await db.HostingOperations.AsNoTracking().SingleAsync(x => x.Id == queued.Id);
                            // If the stored worker result has no OperationId, this throws, and the
                            // catch below turns it into a form error.
                            operationId = HostingWorkerService.Read(stored).OperationId
                                ?? throw new InvalidOperationException("The worker did not return a hosting result. Inspect saved requests before retrying.");
                        }
                    }
                    else
                    {
                        // With the agent off, a true RequireAgentForSetup blocks creation. A
                        // missing key reads as false, so creation then runs in-process.
                        if (config.GetValue<bool>("HostingAgent:RequireAgentForSetup"))
                            throw new InvalidOperationException("Automatic hosting is waiting for the configured local worker. Preview remains available.");
                        operationId = await hosting.CreateAsync(item, null);
                    }
                    return RedirectToAction("Details", "HostingOperations", new { id = operationId });
                }
                else
                {
                    return BadRequest("Choose Preview or Create hosting.");
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or ValidationException)
            {
                // Only InvalidOperationException and ValidationException become form-level errors;
                // any other exception propagates.
                ModelState.AddModelError(string.Empty, ex.Message);
            }
        }
        // Reached after a preview, an invalid model or a caught error. The dropdowns are rebuilt
        // because ViewBag does not carry over between requests.
        await LoadChoices();
        return View(item);
    }

    private bool Compatible(HostingFolderSetting profile)
    {
        // A profile whose operating system cannot be mapped to an engine throws
        // InvalidOperationException here and counts as incompatible instead of failing the page.
        try { return paths.Compatible(HostingPaths.Engine(profile.OperatingSystem)); }
        catch (InvalidOperationException) { return false; }
    }
    private Task<List<HostingFolderSetting>> Profiles() => db.HostingFolderSettings.AsNoTracking()
        .Where(x => x.IsActive).OrderByDescending(x => x.IsDefault).ThenBy(x => x.ProfileName).ToListAsync();

    private async Task LoadChoices()
    {
        ViewBag.Domains = new SelectList(await db.Domains.AsNoTracking().OrderBy(x => x.DomainName).ToListAsync(),
            "Id", "DomainName");
        // Incompatible profiles stay in the list but are disabled, with a suffix saying another
        // server platform is needed.
        ViewBag.Profiles = (await Profiles()).Select(x => new SelectListItem
        {
            Value = x.Id.ToString(),
            Text = x.ProfileName + " - " + x.OperatingSystem + " - " + x.HostingRootFolder
                + (Compatible(x) ? "" : " (requires another server platform)"),
            Disabled = !Compatible(x)
        }).ToList();
        // Example: with execution enabled and the agent required but not enabled, LiveEnabled is
        // false and WorkerPending is true.
        ViewBag.LiveEnabled = hosting.ExecutionEnabled && (!config.GetValue<bool>("HostingAgent:RequireAgentForSetup") || agent.Enabled);
        ViewBag.WorkerPending = config.GetValue<bool>("HostingAgent:RequireAgentForSetup") && !agent.Enabled;
    }
}
