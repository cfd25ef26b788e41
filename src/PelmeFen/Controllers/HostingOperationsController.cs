/*
 * Reviews and runs changes to hosting resources in two steps. Prepare builds a ServerPlan through
 * HostingControlService and shows its preview and fingerprint. Execute rebuilds the plan, refuses
 * it if the fingerprint changed, and checks live-only inputs. It then saves a HostingOperation and
 * either applies the plan or marks the run as a simulation. The RequestId stored on each operation
 * lets a repeated post redirect to the earlier result, and Index and Details read stored
 * operations back.
 */
using System.IO;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Controllers;

public class HostingOperationsController(AppDbContext db, HostingControlService hosting) : Controller
{
    public async Task<IActionResult> Index() => View(await db.HostingOperations.AsNoTracking()
        .OrderByDescending(x => x.Id).Take(100).ToListAsync());

    public async Task<IActionResult> Details(int id)
    {
        var item = await db.HostingOperations.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id);
        // A missing record skips both redirects and ends in NotFound. DomainSetup and
        // SiteDiagnostics records open in their own controllers under the same id.
        if (item?.Module == "DomainSetup")
            return RedirectToAction("Details", "DomainSetup", new { id = item.Id });
        if (item?.Module == "SiteDiagnostics")
            return RedirectToAction("Results", "SiteDiagnostics", new { id = item.Id });
        return item is null ? NotFound() : View(item);
    }

    public async Task<IActionResult> Prepare(string module, int resourceId, string operation)
    {
        try
        {
            // The Fingerprint put into the review form is what Execute later compares against a
            // freshly built plan. An InvalidOperationException from BuildAsync shows the
            // Unavailable view with its message.
            var plan = await hosting.BuildAsync(module, resourceId, operation);
            return View(new OperationReview
            {
                Module = module, ResourceId = resourceId, Action = operation,
                Preview = plan.Preview, Fingerprint = plan.Fingerprint,
                NeedsPassword = plan.NeedsPassword, ExecutionEnabled = hosting.ExecutionEnabled
            });
        }
        catch (InvalidOperationException ex) { return View("Unavailable", ex.Message); }
    }

    // Actual mutations run one at a time. Retrying the same request cannot run it twice.
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Execute(OperationReview item)
    {
        // The gate is taken before the RequestId lookup, so the duplicate check and the insert
        // happen inside it. The finally releases it on every return, including the early ones.
        await HostingExecutionLock.Gate.WaitAsync();
        try
        {
            // RequestId must be exactly 32 lowercase hex characters; a null value is tested as an
            // empty string and rejected.
            if (!Regex.IsMatch(item.RequestId ?? "", "^[a-f0-9]{32}$")) return BadRequest("Invalid operation request.");
            var existing = await db.HostingOperations.AsNoTracking()
                .FirstOrDefaultAsync(x => x.RequestId == item.RequestId);
            if (existing is not null) return RedirectToAction(nameof(Details), new { id = existing.Id });
            ServerPlan plan;
            try { plan = await hosting.BuildAsync(item.Module, item.ResourceId, item.Action); }
            catch (InvalidOperationException ex) { return View("Unavailable", ex.Message); }
            // Rebuilding the plan from current settings and comparing fingerprints keeps a
            // reviewer from applying a plan that differs from the one they saw.
            if (plan.Fingerprint != item.Fingerprint)
                return View("Unavailable", "Settings changed after this plan was opened. Open the operation again to review the current plan.");
            var live = item.ApplyChanges;
            if (live && !hosting.ExecutionEnabled) return View("Unavailable", "Live execution is disabled. Configure the selected hosting provider and live mode first, or save a simulation.");
            // The password rules apply only to live runs of plans that need a password; a
            // simulation accepts any value.
            if (live && plan.NeedsPassword && (item.Password is null || item.Password.Length is < 12 or > 128 || item.Password.Any(char.IsControl)))
                ModelState.AddModelError(string.Empty, "Use a mailbox password of 12-128 characters without control characters.");
            if (live && item.Module == "SSL" && item.Action == "issue" && !item.AcceptAcmeTerms)
                ModelState.AddModelError(nameof(item.AcceptAcmeTerms), "Accept the ACME service terms before requesting a certificate.");
            if (!ModelState.IsValid)
            {
                // The view is refilled from the fresh plan, and the password is cleared from both
                // the model and ModelState, since a ModelState value would otherwise be rendered
                // back into the form.
                item.Preview = plan.Preview; item.NeedsPassword = plan.NeedsPassword;
                item.ExecutionEnabled = hosting.ExecutionEnabled; item.Password = null; ModelState.Remove(nameof(item.Password));
                return View("Prepare", item);
            }
            var operation = new HostingOperation
            {
                RequestId = item.RequestId, Module = item.Module, ResourceId = item.ResourceId,
                Action = item.Action, Status = live ? "Running" : "Simulated",
                Output = plan.Preview
            };
            // Saving before Apply records the RequestId, so a later retry finds this row at the
            // lookup above and redirects instead of applying the plan again.
            db.HostingOperations.Add(operation);
            await db.SaveChangesAsync();
            if (live)
            {
                // Exceptions outside the filter below propagate, leaving the saved row at Running
                // with no CompletedOn.
                try
                {
                    operation.Output = operation.Output + "\n\nRESULT\n" + await plan.Apply(item.Password);
                    operation.Status = "Succeeded";
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException
                    or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                    or CryptographicException or HttpRequestException
                    or TaskCanceledException or System.Text.Json.JsonException)
                {
                    // Clearing the tracker drops any pending entity changes in this context, and
                    // the reload restores the saved row. The next save then writes only the
                    // failure status and text.
                    db.ChangeTracker.Clear();
                    operation = await db.HostingOperations.SingleAsync(x => x.Id == operation.Id);
                    operation.Status = "Failed";
                    // Never store plaintext mailbox credentials, even in exception details.
                    operation.Output = operation.Output + "\n\nFAILED\n" + (plan.NeedsPassword
                        ? "Mailbox operation failed. No plaintext password was recorded. Inspect server configuration and logs."
                        : ex.Message);
                }
            }
            else
            {
                operation.Output += "\n\nSIMULATION ONLY: no files, services, DNS, certificates, mailboxes, or firewall rules were changed.";
            }
            // Reached for succeeded, failed and simulated runs alike; the second save stores the
            // final status and output.
            operation.CompletedOn = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return RedirectToAction(nameof(Details), new { id = operation.Id });
        }
        finally { HostingExecutionLock.Gate.Release(); }
    }
}
