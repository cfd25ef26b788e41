/*
 * Lists, creates, edits and deletes Linux server profiles. Whenever a saved profile is marked
 * default, every other profile's default flag is cleared in the same save.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Controllers;

public class LinuxServersController : Controller
{
    private readonly AppDbContext _db;
    public LinuxServersController(AppDbContext db) { _db = db; }
    /// <summary>
    /// Defaults come first because true sorts above false in descending order. The remaining
    /// profiles are ordered by profile name.
    /// </summary>
    public async Task<IActionResult> Index() => View(await _db.LinuxServerSettings.OrderByDescending(x => x.IsDefault).ThenBy(x => x.ProfileName).ToListAsync());
    public IActionResult Create() => View(new LinuxServerSetting());
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(LinuxServerSetting item)
    {
        if (!ModelState.IsValid) return View(item);
        // The loop loads every stored profile and clears its flag. These changes are written
        // together with the new row by the single SaveChangesAsync below.
        if (item.IsDefault) foreach (var old in _db.LinuxServerSettings) old.IsDefault = false;
        _db.LinuxServerSettings.Add(item); await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }
    public async Task<IActionResult> Edit(int id) { var item = await _db.LinuxServerSettings.FindAsync(id); return item is null ? NotFound() : View(item); }
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(LinuxServerSetting item)
    {
        if (!ModelState.IsValid) return View(item);
        // Excluding the edited id keeps its stored row out of the tracker, since Update below
        // attaches the posted instance under that same key.
        if (item.IsDefault) foreach (var old in _db.LinuxServerSettings.Where(x => x.Id != item.Id)) old.IsDefault = false;
        item.UpdatedOn = DateTime.UtcNow;
        // Update marks every property as modified, so every column is written from the posted
        // object.
        _db.Update(item); await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var item = await _db.LinuxServerSettings.FindAsync(id);
        // Deleting an unknown id is not an error; the request still redirects to the list.
        if (item is not null) { _db.LinuxServerSettings.Remove(item); await _db.SaveChangesAsync(); }
        return RedirectToAction(nameof(Index));
    }
}
