/*
 * Serves list, create, edit and delete pages for hosted applications, each linked to a domain,
 * with an optional text search and domain filter on the list. Index builds an untracked query step
 * by step, and the other actions follow the GET-form and POST-save-redirect pattern on the
 * injected AppDbContext. The create form is prefilled with a port and with an operating system
 * label chosen from configuration. LoadDomains fills the domain dropdown before each form view.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Controllers;

public class HostingAppsController : Controller
{
    private readonly AppDbContext _db;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public HostingAppsController(AppDbContext db, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _db = db;
        _configuration = configuration;
    }

    public async Task<IActionResult> Index(string? q, int? domainId)
    {
        // AsNoTracking suits this read-only list, and Include loads each app's domain so the view
        // can show it.
        var query = _db.HostingApps.AsNoTracking().Include(x => x.DomainRecord).AsQueryable();
        ViewBag.Search = q?.Trim();
        ViewBag.DomainId = domainId;

        if (domainId.HasValue)
        {
            query = query.Where(x => x.DomainRecordId == domainId.Value);
        }

        if (!string.IsNullOrWhiteSpace(q))
        {
            // Both sides are lowered so matching ignores case. For a q of "  Shop " the term is
            // "shop", which matches an ApplicationName of "WebShop".
            var term = q.Trim().ToLower();
            query = query.Where(x =>
                x.ApplicationName.ToLower().Contains(term) ||
                x.BindingHost.ToLower().Contains(term) ||
                (x.DomainRecord != null && x.DomainRecord.DomainName.ToLower().Contains(term)));
        }

        var items = await query.OrderBy(x => x.ApplicationName).ToListAsync();
        return View(items);
    }

    public IActionResult Create(int? domainId)
    {
        LoadDomains();
        return View(new HostingApp
        {
            DomainRecordId = domainId ?? 0,
            Port = 5000,
            OperatingSystem = _configuration["HostingAgent:Provider"] == "Windows" ? "Windows IIS" : "Linux Nginx"
        });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(HostingApp item)
    {
        if (!ModelState.IsValid)
        {
            LoadDomains();
            return View(item);
        }

        _db.HostingApps.Add(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Edit(int id)
    {
        var item = await _db.HostingApps.FindAsync(id);
        if (item is null) return NotFound();
        LoadDomains();
        return View(item);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(HostingApp item)
    {
        if (!ModelState.IsValid)
        {
            LoadDomains();
            return View(item);
        }

        _db.Update(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var item = await _db.HostingApps.FindAsync(id);
        if (item is not null)
        {
            _db.HostingApps.Remove(item);
            await _db.SaveChangesAsync();
        }

        return RedirectToAction(nameof(Index));
    }

    private void LoadDomains()
    {
        ViewBag.Domains = new SelectList(_db.Domains.OrderBy(x => x.DomainName), nameof(DomainRecord.Id), nameof(DomainRecord.DomainName));
    }
}
