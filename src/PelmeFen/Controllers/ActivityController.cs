/*
 * Lists the 200 most recent audit log entries, newest Id first, read without change tracking.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;

namespace PelmeFen.Controllers;

public class ActivityController(AppDbContext db) : Controller
{
    public async Task<IActionResult> Index() => View(await db.AuditLogs.AsNoTracking()
        .OrderByDescending(x => x.Id).Take(200).ToListAsync());
}
