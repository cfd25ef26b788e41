/*
 * Serves list, create, edit and delete pages for certificate records, each tied to a domain
 * through DomainRecordId. Every action works directly on the injected AppDbContext. GET actions
 * load or build an entity for a view, while POST actions validate the bound model, save it and
 * redirect to Index. The forms need a domain dropdown, so LoadDomains fills ViewBag before every
 * form view, including re-renders after failed validation.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Controllers;

public class CertificatesController : Controller
{
    private readonly AppDbContext _db;
    public CertificatesController(AppDbContext db) => _db = db;

    public async Task<IActionResult> Index(int? domainId)
    {
        ViewBag.DomainId = domainId;
        // A null domainId makes the filter true for every row, so all certificates are listed.
        // With domainId=3, only rows whose DomainRecordId is 3 remain, sorted by common name.
        var query = _db.Certificates
            .Include(x => x.DomainRecord)
            .Where(x => domainId == null || x.DomainRecordId == domainId)
            .OrderBy(x => x.CommonName);
        return View(await query.ToListAsync());
    }

    public IActionResult Create(int? domainId)
    {
        LoadDomains();
        return View(new CertificateRecord { DomainRecordId = domainId ?? 0 });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(CertificateRecord item)
    {
        if (!ModelState.IsValid)
        {
            LoadDomains();
            return View(item);
        }

        _db.Certificates.Add(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Edit(int id)
    {
        var item = await _db.Certificates.FindAsync(id);
        if (item is null) return NotFound();
        LoadDomains();
        return View(item);
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(CertificateRecord item)
    {
        if (!ModelState.IsValid)
        {
            LoadDomains();
            return View(item);
        }

        // Update attaches the posted entity as modified, so its values are written without first
        // loading the stored row.
        _db.Update(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var item = await _db.Certificates.FindAsync(id);
        if (item is not null)
        {
            _db.Certificates.Remove(item);
            await _db.SaveChangesAsync();
        }

        return RedirectToAction(nameof(Index));
    }

    private void LoadDomains()
    {
        ViewBag.Domains = new SelectList(_db.Domains.OrderBy(x => x.DomainName), nameof(DomainRecord.Id), nameof(DomainRecord.DomainName));
    }
}
