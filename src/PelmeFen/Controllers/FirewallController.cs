/*
 * Lists, creates, edits and deletes saved firewall rule definitions in the database, tracking only
 * an AppliedStatus text for each one. Create and Edit share the Edit view, and Save treats Id 0 as
 * a new rule and any other Id as an update. A rule marked "Applied" cannot be changed or deleted
 * here. Every saved change resets the rule to "Not applied".
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Controllers;

public class FirewallController : Controller
{
    private readonly AppDbContext _db;

    public FirewallController(AppDbContext db)
    {
        _db = db;
    }

    public async Task<IActionResult> Index()
    {
        var rules = await _db.FirewallRules
            .AsNoTracking()
            .OrderBy(x => x.Id)
            .ToListAsync();
        return View(rules);
    }

    public IActionResult Create()
    {
        // The form posts to Save, which inserts the rule when its Id is 0.
        return View("Edit", new FirewallRule());
    }

    public async Task<IActionResult> Edit(int id)
    {
        var rule = await _db.FirewallRules.FindAsync(id);
        return rule == null ? NotFound() : View(rule);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Save(FirewallRule item)
    {
        // On invalid input the form is shown again with the posted values and validation errors.
        if (!ModelState.IsValid)
        {
            return View("Edit", item);
        }

        if (item.Id == 0)
        {
            item.AppliedStatus = "Not applied";
            _db.FirewallRules.Add(item);
        }
        else
        {
            var existing = await _db.FirewallRules.FindAsync(item.Id);
            if (existing == null)
            {
                return NotFound();
            }

            // An applied definition is locked, so the stored rule keeps matching what the server
            // was given.
            if (existing.AppliedStatus == "Applied")
            {
                ModelState.AddModelError(string.Empty, "Remove the applied server rule before changing its definition.");
                return View("Edit", item);
            }

            // Fields are copied by name onto the tracked entity, so AppliedStatus and any property
            // not listed here are never taken from the posted form.
            existing.Name = item.Name;
            existing.Action = item.Action;
            existing.Direction = item.Direction;
            existing.Protocol = item.Protocol;
            existing.Port = item.Port;
            existing.Source = item.Source;
            existing.Enabled = item.Enabled;
            // An edited definition may differ from anything already on a server, so it is marked
            // unapplied.
            existing.AppliedStatus = "Not applied";
        }

        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var item = await _db.FirewallRules.FindAsync(id);
        if (item == null)
        {
            return NotFound();
        }

        // TempData carries the refusal message across the redirect to the list.
        if (item.AppliedStatus == "Applied")
        {
            TempData["Message"] = "Remove the server rule before deleting its saved definition.";
            return RedirectToAction(nameof(Index));
        }

        _db.FirewallRules.Remove(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }
}
