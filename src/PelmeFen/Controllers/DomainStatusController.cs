/*
 * Builds the domain status page from the rows that DomainStatusService loads, then narrows them in
 * memory with a case-insensitive text search and a priority-band filter. It also saves a
 * per-domain comment into the domain's Notes. Comment redirects back to Index with a fragment
 * pointing at the edited domain.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Controllers;

public class DomainStatusController : Controller
{
    private readonly AppDbContext _db;
    private readonly DomainStatusService _status;

    public DomainStatusController(AppDbContext db, DomainStatusService status)
    {
        _db = db;
        _status = status;
    }

    public async Task<IActionResult> Index(string? q, string? filter)
    {
        // The status rows are loaded fresh on each request, so browsers and proxies are told not
        // to keep a copy.
        Response.Headers.CacheControl = "no-store";
        var rows = await _status.LoadAsync();
        var search = q?.Trim() ?? "";
        if (search.Length > 0)
            rows = rows.Where(x => x.Domain.DomainName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                   x.Domain.OwnerName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                   x.Domain.Notes.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        // Bands: priority 1 or below means attention, 2 means pending, and 3 or above means
        // verification, so a priority-2 row shows only under "pending". A missing or unknown value
        // becomes "all" and leaves the rows unfiltered.
        if (filter == "attention")
            rows = rows.Where(x => x.Priority <= 1).ToList();
        else if (filter == "pending")
            rows = rows.Where(x => x.Priority == 2).ToList();
        else if (filter == "verification")
            rows = rows.Where(x => x.Priority >= 3).ToList();
        else
            filter = "all";

        return View(new DomainStatusPage(rows, search, filter ?? "all"));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Comment(int id, string? comment)
    {
        var record = await _db.Domains.FindAsync(id);
        if (record == null) return NotFound();
        // The length is checked before trimming, so 4001 characters that include padding spaces
        // are still rejected. A null comment counts as length 0 and clears the notes.
        if ((comment?.Length ?? 0) > 4000)
        {
            TempData["Message"] = "Comments must be at most 4000 characters.";
            return RedirectToAction(nameof(Index));
        }

        record.Notes = comment?.Trim() ?? "";
        await _db.SaveChangesAsync();
        TempData["Message"] = "Domain comments saved.";
        // The fragment scrolls the list back to the row that was just edited.
        return Redirect(Url.Action(nameof(Index)) + "#domain-" + id);
    }
}
