/*
 * Shows DNS certificate orders and drives them through the service. Index lists the newest orders,
 * Details decodes the stored proofs JSON for the view, and the POST actions start, continue or
 * locally cancel an order. Start and Continue both run through Execute. Execute checks that the
 * order exists, holds the shared HostingExecutionLock gate for the call, saves a message on the
 * order for a fixed set of failure types, and then redirects to Details. Cancel takes the same
 * gate and changes only the local status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Certes;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Controllers;

public class DnsCertificatesController : Controller
{
    private readonly AppDbContext _db;
    private readonly DnsCertificateService _service;
    private readonly HostingControlService _hosting;

    public DnsCertificatesController(AppDbContext db, DnsCertificateService service, HostingControlService hosting)
    {
        _db = db; _service = service; _hosting = hosting;
    }

    public async Task<IActionResult> Index()
    {
        // Orders come newest first by Id, capped at 100 rows, and are untracked because the list
        // is only rendered.
        var items = await _db.DnsCertificateOrders.AsNoTracking().OrderByDescending(o => o.Id).Take(100).ToListAsync();
        return View(items);
    }

    public async Task<IActionResult> Details(int id)
    {
        var order = await _db.DnsCertificateOrders.AsNoTracking().SingleOrDefaultAsync(o => o.Id == id);
        if (order is null) return NotFound();
        // A stored JSON null deserializes to null and becomes an empty list, so the view always
        // gets a Proofs collection.
        var proofs = JsonSerializer.Deserialize<List<DnsCertificateProof>>(order.ProofsJson) ?? [];
        return View(new DnsOrderPage { Order = order, Proofs = proofs, LiveEnabled = _hosting.ExecutionEnabled });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public Task<IActionResult> Start(int id, bool approve, bool acceptTerms) => Execute(id, () =>
        _service.StartAsync(id, approve, acceptTerms));

    [HttpPost, ValidateAntiForgeryToken]
    public Task<IActionResult> Continue(int id, bool approve) => Execute(id, () => _service.ContinueAsync(id, approve));

    private async Task<IActionResult> Execute(int id, Func<Task> action)
    {
        // This check runs before the gate is taken, so an unknown id returns 404 without waiting.
        if (!await _db.DnsCertificateOrders.AnyAsync(o => o.Id == id)) return NotFound();
        // The finally block releases the gate on every path, including exceptions outside the
        // caught list, which still propagate.
        await HostingExecutionLock.Gate.WaitAsync();
        try { await action(); }
        catch (Exception ex) when (ex is InvalidOperationException or AcmeException or HttpRequestException or TaskCanceledException
            or System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            // Only InvalidOperationException text is shown as it is; the other caught types get
            // fixed wording without their details. If the order row is gone, nothing is saved and
            // the redirect still happens.
            var order = await _db.DnsCertificateOrders.FindAsync(id);
            if (order is not null)
            {
                order.Message = ex is InvalidOperationException ? ex.Message :
                    "The ACME request could not complete. Check connectivity, CA status and the published TXT values. Private key information is not included in this message.";
                await _db.SaveChangesAsync();
            }
        }
        finally { HostingExecutionLock.Gate.Release(); }
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Cancel(int id)
    {
        await HostingExecutionLock.Gate.WaitAsync();
        try
        {
            var order = await _db.DnsCertificateOrders.FindAsync(id);
            if (order is null) return NotFound();
            // Issued orders are left untouched; any other status, including an already cancelled
            // one, is set to Cancelled again.
            if (order.Status != "Issued")
            {
                // This does not revoke an issued certificate or delete external DNS records.
                order.Status = "Cancelled";
                order.Message = "Order cancelled locally. This does not revoke a certificate or delete external DNS records. Remove only TXT values no longer needed by other orders.";
                await _db.SaveChangesAsync();
            }
            return RedirectToAction(nameof(Details), new { id });
        }
        finally { HostingExecutionLock.Gate.Release(); }
    }
}
