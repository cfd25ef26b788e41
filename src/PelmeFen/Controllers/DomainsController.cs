/*
 * Provides create, read, update and delete pages for domains and for their subdomain records over
 * the shared AppDbContext. Each POST action checks the antiforgery token, saves a valid model and
 * redirects to the controller's Index; an invalid model redisplays the form. Domain details gather
 * that domain's apps, subdomains, mailboxes and certificates into one DomainOverview.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Controllers;
public class DomainsController : Controller
{
    private readonly AppDbContext _db;
    public DomainsController(AppDbContext db) => _db = db;
    /// <summary>
    /// The search text goes into ViewBag so the view can show it again, while filtering is left to
    /// WebspaceDashboard.LoadAsync.
    /// </summary>
    public async Task<IActionResult> Index(string? q) { ViewBag.Search=q; return View(await WebspaceDashboard.LoadAsync(_db,q)); }
    public async Task<IActionResult> Details(int id)
    {
        var domain=await _db.Domains.AsNoTracking().SingleOrDefaultAsync(x=>x.Id==id); if(domain==null)return NotFound();
        // The four lists are loaded by separate queries awaited one after another, since one
        // DbContext does not run queries concurrently.
        var overview=new DomainOverview { Domain=domain, Applications=await _db.HostingApps.AsNoTracking().Where(x=>x.DomainRecordId==id).ToListAsync(), DnsRecords=await _db.SubDomains.AsNoTracking().Where(x=>x.DomainRecordId==id).ToListAsync(), Mailboxes=await _db.EmailAccounts.AsNoTracking().Where(x=>x.DomainRecordId==id).ToListAsync(), Certificates=await _db.Certificates.AsNoTracking().Where(x=>x.DomainRecordId==id).ToListAsync() };
        return View(overview);
    }
    /// <summary>
    /// New domains default to today's UTC date with no time part.
    /// </summary>
    public IActionResult Create() => View(new DomainRecord { RegisteredOn=DateTime.UtcNow.Date });
    [HttpPost,ValidateAntiForgeryToken] public async Task<IActionResult> Create(DomainRecord item) { if(!ModelState.IsValid)return View(item); _db.Domains.Add(item); await _db.SaveChangesAsync(); return RedirectToAction(nameof(Index)); }
    public async Task<IActionResult> Edit(int id) { var item=await _db.Domains.FindAsync(id); return item==null?NotFound():View(item); }
    /// <summary>
    /// Update marks the posted entity and all its properties as modified, so fields absent from the
    /// form are saved with whatever the binder produced.
    /// </summary>
    [HttpPost,ValidateAntiForgeryToken] public async Task<IActionResult> Edit(DomainRecord item) { if(!ModelState.IsValid)return View(item); _db.Update(item); await _db.SaveChangesAsync(); return RedirectToAction(nameof(Index)); }
    /// <summary>
    /// An unknown id is ignored and still redirects to the list.
    /// </summary>
    [HttpPost,ValidateAntiForgeryToken] public async Task<IActionResult> Delete(int id) { var item=await _db.Domains.FindAsync(id); if(item!=null){_db.Domains.Remove(item);await _db.SaveChangesAsync();} return RedirectToAction(nameof(Index)); }
}
public class SubDomainsController : Controller
{
    private readonly AppDbContext _db;
    public SubDomainsController(AppDbContext db) => _db = db;
    /// <summary>
    /// A null domainId lists the records of every domain, ordered by host name.
    /// </summary>
    public async Task<IActionResult> Index(int? domainId) { ViewBag.DomainId=domainId; return View(await _db.SubDomains.Include(x=>x.DomainRecord).Where(x=>domainId==null||x.DomainRecordId==domainId).OrderBy(x=>x.HostName).ToListAsync()); }
    /// <summary>
    /// Without a domainId the new record's DomainRecordId starts at 0.
    /// </summary>
    public IActionResult Create(int? domainId) { LoadDomains(); return View(new SubDomainRecord { DomainRecordId=domainId ?? 0 }); }
    /// <summary>
    /// The domain list is rebuilt on an invalid post because ViewBag values do not carry over from
    /// the GET request.
    /// </summary>
    [HttpPost,ValidateAntiForgeryToken] public async Task<IActionResult> Create(SubDomainRecord item) { if(!ModelState.IsValid){LoadDomains();return View(item);} _db.SubDomains.Add(item); await _db.SaveChangesAsync(); return RedirectToAction(nameof(Index)); }
    public async Task<IActionResult> Edit(int id) { var item=await _db.SubDomains.FindAsync(id); if(item==null)return NotFound(); LoadDomains(); return View(item); }
    [HttpPost,ValidateAntiForgeryToken] public async Task<IActionResult> Edit(SubDomainRecord item) { if(!ModelState.IsValid){LoadDomains();return View(item);} _db.Update(item); await _db.SaveChangesAsync(); return RedirectToAction(nameof(Index)); }
    [HttpPost,ValidateAntiForgeryToken] public async Task<IActionResult> Delete(int id) { var item=await _db.SubDomains.FindAsync(id); if(item!=null){_db.SubDomains.Remove(item);await _db.SaveChangesAsync();} return RedirectToAction(nameof(Index)); }
    private void LoadDomains() => ViewBag.Domains=new Microsoft.AspNetCore.Mvc.Rendering.SelectList(_db.Domains.OrderBy(x=>x.DomainName),"Id","DomainName");
}
