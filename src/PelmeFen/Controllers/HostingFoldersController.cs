/*
 * Manages hosting folder profiles through list, create, edit and delete pages. The default flag is
 * kept per operating system: saving an item marked default first clears the flag on other rows
 * with the same OperatingSystem, and both changes are written in one SaveChangesAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Controllers;

public class HostingFoldersController : Controller
{
    private readonly AppDbContext _db;
    public HostingFoldersController(AppDbContext db) { _db = db; }

    public async Task<IActionResult> Index()
    {
        // Sorting the bool in descending order puts default rows first, then profiles sort by
        // name.
        return View(await _db.HostingFolderSettings
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.ProfileName)
            .ToListAsync());
    }

    public IActionResult Create() => View(new HostingFolderSetting());

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(HostingFolderSetting item)
    {
        if (!ModelState.IsValid) return View(item);
        // Enumerating the query loads and tracks the matching rows, so their cleared flags are
        // saved together with the insert.
        if (item.IsDefault)
            foreach (var other in _db.HostingFolderSettings.Where(x => x.OperatingSystem == item.OperatingSystem))
                other.IsDefault = false;

        _db.HostingFolderSettings.Add(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Edit(int id)
    {
        var item = await _db.HostingFolderSettings.FindAsync(id);
        return item is null ? NotFound() : View(item);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(HostingFolderSetting item)
    {
        if (!ModelState.IsValid) return View(item);
        // The item's own Id is excluded so its stored row is not tracked when Update attaches the
        // posted item under the same key.
        if (item.IsDefault)
            foreach (var other in _db.HostingFolderSettings.Where(x => x.Id != item.Id && x.OperatingSystem == item.OperatingSystem))
                other.IsDefault = false;

        item.UpdatedOn = DateTime.UtcNow;
        _db.Update(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var item = await _db.HostingFolderSettings.FindAsync(id);
        if (item is not null) { _db.HostingFolderSettings.Remove(item); await _db.SaveChangesAsync(); }
        return RedirectToAction(nameof(Index));
    }
}
