/*
 * Shows and runs per-application site diagnostics, storing each report as JSON in a
 * HostingOperations row whose Module is SiteDiagnostics and Action is check. Index loads the
 * application and the newest such row for it. Run executes the probe under the shared hosting
 * lock, saves the serialized report and redirects to Results. Results reloads that exact row and
 * renders it through the Index view. Both readers reject a report whose AppId differs from the
 * application being shown.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Controllers;

public class SiteDiagnosticsController(AppDbContext db, SiteDiagnosticsService diagnostics) : Controller
{
    public async Task<IActionResult> Index(int id)
    {
        // An unknown application returns 404 before any report lookup.
        var app = await db.HostingApps.AsNoTracking().SingleOrDefaultAsync(a => a.Id == id);
        if (app == null) return NotFound();
        // The highest Id wins, so the page shows the most recent check for this application.
        var record = await db.HostingOperations.AsNoTracking()
            .Where(o => o.Module == "SiteDiagnostics" && o.Action == "check" && o.ResourceId == id)
            .OrderByDescending(o => o.Id).FirstOrDefaultAsync();
        SiteDiagnosticReport? report = null;
        if (record != null)
        {
            try { report = JsonSerializer.Deserialize<SiteDiagnosticReport>(record.Output); }
            // A row we cannot parse is treated as "no report yet".
            catch (JsonException) { }
        }
        // A stored report naming another AppId is discarded, so one application's results never
        // appear under another. ReportId then becomes null as well.
        if (report is { AppId: var reportAppId } && reportAppId != id) report = null;
        return View(new SiteDiagnosticsPage
        {
            Application = app,
            Report = report,
            ReportId = report is null ? null : record?.Id,
            LiveEnabled = diagnostics.LiveEnabled
        });
    }

    // Runs one check and persists the result. The POST/Redirect/GET pattern
    // keeps refreshes and back navigation from repeating the request.
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Run(int id, CancellationToken cancellationToken)
    {
        // Checking existence before taking the lock lets unknown ids fail without waiting behind
        // other hosting work.
        if (!await db.HostingApps.AsNoTracking().AnyAsync(a => a.Id == id, cancellationToken))
            return NotFound();
        await HostingExecutionLock.Gate.WaitAsync(cancellationToken);
        try
        {
            // The probe runs under the same lock as every other hosting mutation.
            var report = await diagnostics.RunAsync(id, cancellationToken);
            // Status records whether the probe ran live or was simulated, and CompletedOn is
            // stamped in UTC.
            var operation = new HostingOperation
            {
                RequestId = Guid.NewGuid().ToString("N"),
                Module = "SiteDiagnostics",
                ResourceId = id,
                Action = "check",
                Status = report.Live ? "Checked" : "Simulated",
                Output = JsonSerializer.Serialize(report),
                CompletedOn = DateTime.UtcNow
            };
            db.HostingOperations.Add(operation);
            await db.SaveChangesAsync(cancellationToken);
            // SaveChangesAsync fills in operation.Id, so the redirect points at the row just
            // written.
            return RedirectToAction(nameof(Results), new { operation.Id });
        }
        finally
        {
            // Releasing in finally means a probe or save that throws does not leave later hosting
            // operations blocked on the gate.
            HostingExecutionLock.Gate.Release();
        }
    }

    // Shows a persisted check. The report is re-read from the stored record
    // and shown with the Index view.
    public async Task<IActionResult> Results(int id)
    {
        var record = await db.HostingOperations.AsNoTracking()
            .SingleOrDefaultAsync(o => o.Id == id && o.Module == "SiteDiagnostics" && o.Action == "check");
        if (record == null) return NotFound();
        // ResourceId links the record back to its application. If that application no longer
        // exists, the request returns 404.
        var app = await db.HostingApps.AsNoTracking().SingleOrDefaultAsync(a => a.Id == record.ResourceId);
        if (app == null) return NotFound();
        SiteDiagnosticReport? report;
        try { report = JsonSerializer.Deserialize<SiteDiagnosticReport>(record.Output); }
        catch (JsonException) { return BadRequest("The saved diagnostic report could not be read."); }
        // Unlike Index, which quietly shows no report, a null or mismatched report here returns
        // 400 because a specific record was asked for.
        if (report == null || report.AppId != app.Id) return BadRequest("Invalid diagnostic report.");
        return View("Index", new SiteDiagnosticsPage
        {
            Application = app,
            Report = report,
            ReportId = record.Id,
            LiveEnabled = diagnostics.LiveEnabled
        });
    }
}
