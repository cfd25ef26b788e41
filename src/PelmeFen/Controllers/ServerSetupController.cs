/*
 * Renders a setup page that summarises the hosting-agent configuration and worker state, and
 * records an administrator's approval to install the worker. Index reads the newest
 * WorkerPermission operation and keeps only the newest DomainSetup operation for each resource. Of
 * those, it lists the ones with a requested step still Pending, Failed, Running or Blocked.
 * Configuration values are shown with fallbacks, and credential entries only report whether they
 * are set. ApproveWorker checks that the caller is a panel admin, then adds one approval row under
 * the shared hosting execution lock unless one is already pending, and answers with JSON or a
 * redirect depending on the Accept header.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;
namespace PelmeFen.Controllers;
public class ServerSetupController : Controller
{
    private readonly IConfiguration configuration;
    private readonly HostingControlService hosting;
    private readonly AppDbContext database;
    private readonly DomainSetupAgentClient workerDomainAgent;
    public ServerSetupController(IConfiguration configuration,HostingControlService hosting,AppDbContext db,DomainSetupAgentClient agent){this.configuration=configuration;this.hosting=hosting;database=db;workerDomainAgent=agent;}
    public async Task<IActionResult>Index()
    {
        ViewBag.WorkerConfigured=workerDomainAgent.Enabled;
        // Ordering by descending Id makes the most recently inserted approval row the one shown.
        ViewBag.WorkerApproval=await database.HostingOperations.AsNoTracking().Where(x=>x.Module=="WorkerPermission").OrderByDescending(x=>x.Id).FirstOrDefaultAsync();
        var setupOperations=await database.HostingOperations.AsNoTracking().Where(x=>x.Module=="DomainSetup").OrderByDescending(x=>x.Id).ToListAsync();
        // Rows arrive newest first, so First() in each ResourceId group is the latest setup for
        // that resource; for example, rows 12, 9 and 4 for the same resource collapse to 12. A row
        // that DomainSetupService.Read cannot parse is dropped by the catch rather than failing
        // the whole page.
        ViewBag.PendingSetups=setupOperations.GroupBy(x=>x.ResourceId).Select(x=>x.First()).Where(x=>{try{var s=DomainSetupService.Read(x);return s.Steps.Any(step=>DomainSetupService.IsRequested(s.Settings,step.Key)&&(step.Status=="Pending"||step.Status=="Failed"||step.Status=="Running"||step.Status=="Blocked"));}catch{return false;}}).ToList();
        ViewBag.ExecutionEnabled=hosting.ExecutionEnabled;
        ViewBag.Provider=configuration["HostingAgent:Provider"]??"not configured";
        // Requested mode falls back to Simulation and the DNS server to localhost when unset.
        // Other missing keys show as empty or "not configured".
        return View(new Dictionary<string,string>{["Runtime platform"]=RuntimeInformation.OSDescription,["Provider"]=configuration["HostingAgent:Provider"]??"",["Requested mode"]=configuration["HostingAgent:Mode"]??"Simulation",["Windows website root"]=configuration["HostingAgent:WindowsRoot"]??"",["Windows DNS server"]=configuration["HostingAgent:WindowsDnsServer"]??"localhost",["win-acme executable"]=configuration["HostingAgent:WinAcmeExecutable"]??"",["ACME contact"]=configuration["HostingAgent:AcmeEmail"]??"not configured",["SmarterMail HTTPS endpoint"]=configuration["SmarterMail:BaseUrl"]??"not configured",["SmarterMail administrator"]=string.IsNullOrWhiteSpace(configuration["SmarterMail:UserName"])?"not configured":"configured (hidden)",["SmarterMail API password"]=string.IsNullOrEmpty(configuration["SmarterMail:Password"])?"not configured":"configured (hidden)",["SmarterMail quota unit"]=configuration["SmarterMail:QuotaUnit"]??"MiB"});
    }
    [HttpPost][ValidateAntiForgeryToken]
    public async Task<IActionResult>ApproveWorker(bool approveWorker)
    {
        // Without the checkbox nothing is recorded. JSON callers get a 400 and other callers get a
        // flash message and a redirect back to the worker section.
        if(!approveWorker){if(Request.Headers.Accept.ToString().Contains("application/json"))return BadRequest(new{error="Select the permission checkbox to record approval."});TempData["WorkerPermissionMessage"]="Select the permission checkbox to record approval.";return Redirect("/ServerSetup#hosting-worker");}
        // Only a signed-in name that matches a PanelAdmins row may approve. Anyone else gets
        // Forbid before the lock is taken.
        var actor=User.Identity?.Name;if(string.IsNullOrWhiteSpace(actor)||!await database.PanelAdmins.AnyAsync(x=>x.UserName==actor))return Forbid();
        // The gate serialises the check-then-insert below with other hosting work, so concurrent
        // approvals passing through it cannot both see no pending row and each add one.
        await HostingExecutionLock.Gate.WaitAsync();
        // If an approval is already pending, the request still succeeds but adds no second row.
        // The output text records the actor and the UTC time in round-trip format.
        try{var pendingWorker=await database.HostingOperations.AnyAsync(x=>x.Module=="WorkerPermission"&&x.Status=="Approved — installation pending");if(!pendingWorker){database.HostingOperations.Add(new HostingOperation{RequestId=Guid.NewGuid().ToString("N"),Module="WorkerPermission",Action="Approve protected worker installation",Status="Approved — installation pending",Output=$"Approved by {actor} at {DateTime.UtcNow:O}. Permission: install a persistent SYSTEM startup task for the protected PelmeFen worker. Scope: only administrator-selected hosting, DNS, SSL and optional mail operations within configured hosting roots; protect panel directories. Approval does not install or enable the worker and does not execute pending domain requests."});await database.SaveChangesAsync();}}
        finally{HostingExecutionLock.Gate.Release();}
        TempData["WorkerPermissionMessage"]="Permission recorded. Worker installation is still pending a server administrator; your domain selections remain saved.";
        // JSON callers have the flash message removed so it does not surface on a later page load.
        // Their configured flag reflects whether the worker agent is enabled, not the approval
        // just saved.
        if(Request.Headers.Accept.ToString().Contains("application/json")){TempData.Remove("WorkerPermissionMessage");return Json(new{success=true,configured=workerDomainAgent.Enabled,message=workerDomainAgent.Enabled?"Worker enabled. Open a pending setup to continue selected services.":"Permission saved. Worker installation is pending; no domain steps have run."});}
        return Redirect("/ServerSetup#hosting-worker");
    }
}
