/*
 * Controls the LinuxDeployments actions that run deployment steps. The job named by the "id"
 * argument must exist. When the command runner is not enabled, the action is skipped and the job
 * is marked as simulated. In live mode the action runs, and if it throws, the error is recorded on
 * the job and the request redirects to the job's details page.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using PelmeFen.Data;
using PelmeFen.Services;

namespace PelmeFen.Controllers;

public class LinuxExecutionFilter : IAsyncActionFilter
{
    private static readonly HashSet<string> Actions = new()
    {
        "RunAll", "CreateFolder", "UploadFiles", "CopyFromPublish", "CreateServiceFile", "RunSystemd"
    };

    private readonly AppDbContext _db;
    private readonly ServerCommandRunner _runner;
    public LinuxExecutionFilter(AppDbContext db, ServerCommandRunner runner) { _db = db; _runner = runner; }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var action = context.ActionDescriptor.RouteValues["action"] ?? "";
        if (context.ActionDescriptor.RouteValues["controller"] != "LinuxDeployments" || !Actions.Contains(action))
        { await next(); return; }

        // A missing or non-integer id becomes 0 and is still looked up. If no job is found, the
        // request ends with 404 before the action runs.
        var id = context.ActionArguments.TryGetValue("id", out var v) && v is int i ? i : 0;
        var job = await _db.LinuxDeploymentJobs.FindAsync(id);
        if (job is null) { context.Result = new NotFoundResult(); return; }

        // In simulation mode next is never called, so the controller action does not run at all.
        // Only the status and message are saved.
        if (!_runner.Enabled)
        {
            job.Status = "Simulated";
            job.LastCommandOutput = "SIMULATION ONLY: " + action + ". No files or services were changed. Enable live mode on a configured Linux server to execute this operation.";
            await _db.SaveChangesAsync();
            context.Result = new RedirectToActionResult("Details", "LinuxDeployments", new { id });
            return;
        }
        var executed = await next();
        if (executed.Exception is not null)
        {
            // Clearing the tracker drops whatever the failed action changed but did not save, so
            // the reload and save below write only the failure fields.
            _db.ChangeTracker.Clear();
            job = await _db.LinuxDeploymentJobs.FindAsync(id);
            if (job is not null) { job.Status = "Failed"; job.LastCommandOutput = executed.Exception.Message; job.LastRunOn = DateTime.UtcNow; await _db.SaveChangesAsync(); }
            // Marking the exception handled stops it from propagating, and the redirect replaces
            // the action's result.
            executed.ExceptionHandled = true;
            executed.Result = new RedirectToActionResult("Details", "LinuxDeployments", new { id });
        }
    }
}
