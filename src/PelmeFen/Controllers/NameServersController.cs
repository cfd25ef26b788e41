/*
 * Manages name server settings through list, create, edit and delete pages, ordered default first
 * and then by provider name. The default flag is global across providers: marking an item default
 * clears the flag on every other stored row within the same save.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Controllers;

public class NameServersController : Controller
{
    private readonly AppDbContext _db;
    public NameServersController(AppDbContext db) { _db = db; }

    public async Task<IActionResult> Index()
    {
        var items = await _db.NameServerSettings
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.ProviderName)
            .ToListAsync();
        return View(items);
    }

    public IActionResult Create() => View(new NameServerSetting());

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(NameServerSetting item)
    {
        // Invalid input redisplays the form without touching the database.
        if (!ModelState.IsValid) return View(item);
        if (item.IsDefault)
            foreach (var other in _db.NameServerSettings)
                other.IsDefault = false;

        _db.NameServerSettings.Add(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Edit(int id)
    {
        var item = await _db.NameServerSettings.FindAsync(id);
        return item is null ? NotFound() : View(item);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(NameServerSetting item)
    {
        if (!ModelState.IsValid) return View(item);
        // Excluding the item's own Id avoids loading its stored row, which would clash with the
        // posted copy that Update attaches.
        if (item.IsDefault)
            foreach (var other in _db.NameServerSettings.Where(x => x.Id != item.Id))
                other.IsDefault = false;

        // UpdatedOn is set on the server in UTC just before Update, so the stamp is saved with the
        // posted values.
        item.UpdatedOn = DateTime.UtcNow;
        _db.Update(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var item = await _db.NameServerSettings.FindAsync(id);
        // Deleting an unknown id does nothing and is followed by the usual redirect.
        if (item is not null)
        {
            _db.NameServerSettings.Remove(item);
            await _db.SaveChangesAsync();
        }
        return RedirectToAction(nameof(Index));
    }
}
