/*
 * Manages IP address settings through list, create, edit and delete pages, listed default first,
 * then by environment name and address. Unlike the folder profiles, the default flag is global:
 * saving an item marked default clears it on every other row in any environment.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Controllers;

public class IpAddressesController : Controller
{
    private readonly AppDbContext _db;
    public IpAddressesController(AppDbContext db) { _db = db; }

    public async Task<IActionResult> Index()
    {
        var items = await _db.IpAddressSettings
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.EnvironmentName)
            .ThenBy(x => x.IpAddress)
            .ToListAsync();
        return View(items);
    }

    public IActionResult Create() => View(new IpAddressSetting());

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(IpAddressSetting item)
    {
        if (!ModelState.IsValid) return View(item);

        if (item.IsDefault)
        {
            // There is no filter here: all stored rows lose the flag before the new row is added,
            // and both changes are written by one SaveChangesAsync.
            foreach (var other in _db.IpAddressSettings)
                other.IsDefault = false;
        }

        _db.IpAddressSettings.Add(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Edit(int id)
    {
        var item = await _db.IpAddressSettings.FindAsync(id);
        if (item == null) return NotFound();
        return View(item);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(IpAddressSetting item)
    {
        if (!ModelState.IsValid) return View(item);

        if (item.IsDefault)
        {
            foreach (var other in _db.IpAddressSettings.Where(x => x.Id != item.Id))
                other.IsDefault = false;
        }

        // Update marks every property modified, so the posted form replaces the whole stored row;
        // UpdatedOn is stamped in UTC on the server.
        item.UpdatedOn = DateTime.UtcNow;
        _db.Update(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var item = await _db.IpAddressSettings.FindAsync(id);
        // A missing id is ignored and the redirect still happens.
        if (item != null)
        {
            _db.IpAddressSettings.Remove(item);
            await _db.SaveChangesAsync();
        }
        return RedirectToAction(nameof(Index));
    }
}
