/*
 * Serves list, create, edit and delete pages for hosting settings, which are not tied to a domain,
 * so no dropdown is loaded. Each action works on the injected AppDbContext, and each POST
 * redirects to Index after saving.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Controllers;

public class SettingsController : Controller
{
    private readonly AppDbContext _db;
    public SettingsController(AppDbContext db) => _db = db;

    public async Task<IActionResult> Index()
    {
        // Groups settings by category in the list, with keys ordered within each category.
        var items = await _db.HostingSettings.OrderBy(x => x.Category).ThenBy(x => x.SettingKey).ToListAsync();
        return View(items);
    }

    public IActionResult Create() => View(new HostingSetting());

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(HostingSetting item)
    {
        if (!ModelState.IsValid) return View(item);
        _db.HostingSettings.Add(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Edit(int id)
    {
        var item = await _db.HostingSettings.FindAsync(id);
        return item is null ? NotFound() : View(item);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(HostingSetting item)
    {
        if (!ModelState.IsValid) return View(item);
        // The timestamp is set in UTC before Update so it is saved along with the edited values.
        // Create does not set it here.
        item.UpdatedOn = DateTime.UtcNow;
        _db.Update(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var item = await _db.HostingSettings.FindAsync(id);
        if (item is not null)
        {
            _db.HostingSettings.Remove(item);
            await _db.SaveChangesAsync();
        }

        return RedirectToAction(nameof(Index));
    }
}
