/*
 * Serves list, create, edit and delete pages for email accounts, each linked to a domain by
 * DomainRecordId. Actions use the injected AppDbContext directly: GETs fetch or build an entity
 * for a view, and POSTs check ModelState, save and redirect to Index. LoadDomains must run before
 * any form view, including re-renders after failed validation, because ViewBag starts empty on
 * each new request.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Controllers;

public class EmailsController : Controller
{
    private readonly AppDbContext _db;
    public EmailsController(AppDbContext db) => _db = db;

    public async Task<IActionResult> Index(int? domainId)
    {
        ViewBag.DomainId = domainId;
        // When domainId is null, the condition holds for every row and all accounts are listed,
        // ordered by address. Otherwise only that domain's accounts are returned.
        var query = _db.EmailAccounts
            .Include(x => x.DomainRecord)
            .Where(x => domainId == null || x.DomainRecordId == domainId)
            .OrderBy(x => x.EmailAddress);
        return View(await query.ToListAsync());
    }

    public IActionResult Create(int? domainId)
    {
        LoadDomains();
        return View(new EmailAccount { DomainRecordId = domainId ?? 0 });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(EmailAccount item)
    {
        if (!ModelState.IsValid)
        {
            LoadDomains();
            return View(item);
        }

        _db.EmailAccounts.Add(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Edit(int id)
    {
        var item = await _db.EmailAccounts.FindAsync(id);
        if (item is null) return NotFound();
        LoadDomains();
        return View(item);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(EmailAccount item)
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
        var item = await _db.EmailAccounts.FindAsync(id);
        // An unknown id is ignored and still redirects to Index, so a repeated delete does not
        // fail.
        if (item is not null)
        {
            _db.EmailAccounts.Remove(item);
            await _db.SaveChangesAsync();
        }

        return RedirectToAction(nameof(Index));
    }

    private void LoadDomains()
    {
        ViewBag.Domains = new SelectList(_db.Domains.OrderBy(x => x.DomainName), nameof(DomainRecord.Id), nameof(DomainRecord.DomainName));
    }
}
