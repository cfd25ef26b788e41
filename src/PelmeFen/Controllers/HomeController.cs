/*
 * Serves the dashboard, which holds record counts, domains and certificates due for renewal within
 * 30 days, and the latest applications and deployment jobs. It also has an Error action that
 * returns problem details. All queries run one after another on the single injected DbContext.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Controllers;

public class HomeController : Controller
{
    private readonly AppDbContext _db;
    private readonly IHostingAutomationService _automation;

    /// <summary>
    /// AllowAnonymous exempts this action from any authorization requirement, so the error response
    /// is returned to signed-out users too.
    /// </summary>
    [AllowAnonymous]
    public IActionResult Error() => Problem("The request failed. Review the server log or operation history.");

    public HomeController(AppDbContext db, IHostingAutomationService automation)
    {
        _db = db;
        _automation = automation;
    }

    public async Task<IActionResult> Index()
    {
        // The window starts at midnight UTC today and includes anything already expired. A date
        // exactly at day 30 midnight counts, but 30 days plus 12 hours does not.
        var today = DateTime.UtcNow.Date;
        var renewalDeadline = today.AddDays(30);
        // Both queries are deferred and each runs twice, once for the count and once for the top
        // five.
        var domainRenewals = _db.Domains.AsNoTracking()
            .Where(x => x.ExpiryDate != null && x.ExpiryDate <= renewalDeadline);
        var certificateRenewals = _db.Certificates.AsNoTracking()
            .Where(x => x.ValidTo != null && x.ValidTo <= renewalDeadline);
        // Each value is awaited in turn, because EF Core does not allow concurrent operations on
        // one context. RenewalCount adds the full totals while the lists take at most five each,
        // so 8 domains and 2 certificates give 10 but list 5 and 2. The Id ordering breaks ties
        // between equal CreatedOn values.
        var model = new DashboardViewModel
        {
            Platform = _automation.GetCurrentPlatform(),
            Webspaces = await WebspaceDashboard.LoadAsync(_db, null),
            DomainCount = await _db.Domains.CountAsync(),
            ApplicationCount = await _db.HostingApps.CountAsync(),
            MailboxCount = await _db.EmailAccounts.CountAsync(),
            CertificateCount = await _db.Certificates.CountAsync(),
            RenewalCount = await domainRenewals.CountAsync() + await certificateRenewals.CountAsync(),
            DomainRenewals = await domainRenewals.OrderBy(x => x.ExpiryDate).Take(5).ToListAsync(),
            CertificateRenewals = await certificateRenewals.OrderBy(x => x.ValidTo).Take(5).ToListAsync(),
            RecentApplications = await _db.HostingApps
                .AsNoTracking()
                .Include(x => x.DomainRecord)
                .OrderByDescending(x => x.CreatedOn)
                .ThenByDescending(x => x.Id)
                .Take(5)
                .ToListAsync(),
            RecentDeployments = await _db.LinuxDeploymentJobs
                .AsNoTracking()
                .OrderByDescending(x => x.CreatedOn)
                .ThenByDescending(x => x.Id)
                .Take(4)
                .ToListAsync()
        };

        return View(model);
    }
}
