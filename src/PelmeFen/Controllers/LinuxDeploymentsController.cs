/*
 * Manages Linux deployment jobs stored through AppDbContext and runs their steps on the host
 * through LinuxHostingService. The steps are creating the target folder, uploading or copying the
 * published files, writing a systemd unit file and running systemctl. Every step action loads the
 * job by id and records the command output, a status text and a UTC timestamp on the job. It then
 * saves and redirects back to Details, which shows the result. The server profile whose IsDefault
 * is true supplies the folders and service user, and SaveConnection keeps exactly one profile
 * marked default.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace PelmeFen.Controllers;

/// <summary>
/// Each step action is a separate POST, so the order of steps is left to the user, except in
/// RunAll.
/// </summary>
public class LinuxDeploymentsController : Controller
{
    private readonly AppDbContext _db;
    private readonly LinuxHostingService _linux;

    public LinuxDeploymentsController(AppDbContext db, LinuxHostingService linux)
    {
        _db = db;
        _linux = linux;
    }

    /// <summary>
    /// Lists jobs newest first by CreatedOn.
    /// </summary>
    public async Task<IActionResult> Index()
    {
        return View(await _db.LinuxDeploymentJobs.OrderByDescending(x => x.CreatedOn).ToListAsync());
    }

    public IActionResult Create()
    {
        // Sorting descending on the boolean IsDefault puts a default profile first. With no
        // profiles at all, an unsaved LinuxServerSetting with its own initial values is used.
        var setting = _db.LinuxServerSettings.OrderByDescending(x => x.IsDefault).FirstOrDefault() ?? new LinuxServerSetting();
        // The "appname" placeholders are only form suggestions. The POST handler rebuilds
        // ServiceFilePath from the normalized service name and fills TargetFolder only when it is
        // left blank.
        return View(new LinuxDeploymentJob
        {
            SourceFolder = setting.PublishSourceFolder,
            TargetFolder = setting.HostingRootFolder + "/appname",
            ServiceFilePath = setting.SystemdFolder + "/appname.service"
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(LinuxDeploymentJob item)
    {
        if (!ModelState.IsValid) return View(item);
        var setting = _db.LinuxServerSettings.OrderByDescending(x => x.IsDefault).FirstOrDefault() ?? new LinuxServerSetting();
        // ServiceName is normalized before it is used in any path, so the folder and unit file
        // names match what systemctl is later given.
        item.ServiceName = _linux.NormalizeServiceName(item.ServiceName, item.ApplicationName);
        if (string.IsNullOrWhiteSpace(item.TargetFolder)) item.TargetFolder = Path.Combine(setting.HostingRootFolder, item.ServiceName);
        // The unit file path is always recomputed here, whatever the form posted.
        item.ServiceFilePath = Path.Combine(setting.SystemdFolder, item.ServiceName + ".service");
        _db.LinuxDeploymentJobs.Add(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Details), new { id = item.Id });
    }

    public async Task<IActionResult> Details(int id)
    {
        var item = await _db.LinuxDeploymentJobs.FindAsync(id);
        if (item == null) return NotFound();
        // The server profile goes to the view so it can show the connection the steps will use.
        var setting = await GetDefaultServerAsync();
        ViewBag.Server = setting;
        try
        {
            // Only InvalidOperationException from BuildServiceFile is turned into a message in the
            // preview. Any other exception leaves the action.
            ViewBag.ServiceFile = _linux.BuildServiceFile(item, setting);
        }
        catch (InvalidOperationException ex)
        {
            ViewBag.ServiceFile = "Update deployment settings: " + ex.Message;
        }
        return View(item);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateFolder(int id)
    {
        var item = await _db.LinuxDeploymentJobs.FindAsync(id);
        if (item == null) return NotFound();
        // The text returned by CreateFolderAsync is kept as the job's visible output.
        item.LastCommandOutput = await _linux.CreateFolderAsync(item.TargetFolder);
        item.Status = "Folder Created";
        item.LastRunOn = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UploadFiles(int id, IFormFile publishFile)
    {
        var item = await _db.LinuxDeploymentJobs.FindAsync(id);
        if (item == null) return NotFound();
        // A missing or zero-length upload records a message and leaves Status unchanged, but
        // LastRunOn is still stamped.
        if (publishFile == null || publishFile.Length == 0)
        {
            item.LastCommandOutput = "No file selected.";
        }
        else
        {
            item.LastCommandOutput = await _linux.SaveUploadAsync(publishFile, item.TargetFolder);
            item.Status = "Files Uploaded";
        }
        item.LastRunOn = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CopyFromPublish(int id)
    {
        var item = await _db.LinuxDeploymentJobs.FindAsync(id);
        if (item == null) return NotFound();
        // The target folder is created first so cp has an existing destination directory. The
        // output of this call is discarded.
        await _linux.CreateFolderAsync(item.TargetFolder);
        // Appending "/." to the source copies the folder's contents, including hidden entries,
        // rather than the folder itself. For example, "/home/root/publish/" becomes
        // "/home/root/publish/." and is copied into "/var/www/myapp/".
        item.LastCommandOutput = await _linux.RunCommandAsync("cp", $"-r {Quote(item.SourceFolder.TrimEnd('/') + "/.")} {Quote(item.TargetFolder + "/")}");
        item.Status = "Files Copied";
        item.LastRunOn = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateServiceFile(int id)
    {
        var item = await _db.LinuxDeploymentJobs.FindAsync(id);
        if (item == null) return NotFound();
        var setting = await GetDefaultServerAsync();
        try
        {
            // WriteServiceFileAsync returns the path it wrote, which replaces the stored path.
            item.ServiceFilePath = await _linux.WriteServiceFileAsync(item, setting);
            item.LastCommandOutput = "Service file created: " + item.ServiceFilePath;
            item.Status = "Service File Created";
        }
        catch (Exception ex)
        {
            // Any exception is recorded in the output instead of being thrown. Status keeps its
            // previous value.
            item.LastCommandOutput = "Failed to create service file. Run PelmeFen with required permission or create it manually. " + ex.Message;
        }
        item.LastRunOn = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RunSystemd(int id, string actionName)
    {
        var item = await _db.LinuxDeploymentJobs.FindAsync(id);
        if (item == null) return NotFound();
        // The name is normalized again at run time, so systemctl gets the same form that was used
        // for the unit file.
        var service = _linux.NormalizeServiceName(item.ServiceName, item.ApplicationName);
        // Only these fixed argument strings reach systemctl, and any unrecognized actionName falls
        // back to a status query. Status still records the posted actionName as given.
        var args = actionName switch
        {
            "daemon-reload" => "daemon-reload",
            "enable" => "enable " + service,
            "start" => "start " + service,
            "restart" => "restart " + service,
            "status" => "status " + service + " --no-pager",
            _ => "status " + service + " --no-pager"
        };
        item.LastCommandOutput = await _linux.RunCommandAsync("systemctl", args);
        item.Status = "systemctl " + actionName;
        item.LastRunOn = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Details), new { id });
    }

    public async Task<IActionResult> NewApplication()
    {
        // The wizard form starts blank apart from port 5000 and the default profile's publish
        // folder.
        var setting = await GetDefaultServerAsync();
        ViewBag.Server = setting;
        return View(new LinuxDeploymentJob
        {
            ApplicationName = string.Empty,
            ServiceName = string.Empty,
            ApplicationPort = 5000,
            SourceFolder = setting.PublishSourceFolder,
            TargetFolder = string.Empty,
            ServiceFilePath = string.Empty
        });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveConnection(
        int serverId,
        string serverHost,
        int sshPort,
        string sshUserName,
        string sshPassword,
        string realIpAddress,
        string hostingRootFolder,
        string publishSourceFolder,
        string systemdFolder,
        string serviceUser)
    {
        // A serverId of 0 or less, or an id with no row, creates a new profile that becomes the
        // default.
        var server = serverId > 0 ? await _db.LinuxServerSettings.FindAsync(serverId) : null;
        if (server == null)
        {
            server = new LinuxServerSetting
            {
                ProfileName = "Default Ubuntu Hosting Server",
                IsDefault = true
            };
            _db.LinuxServerSettings.Add(server);
        }

        // A newly added profile still has Id 0 here, so every existing profile is cleared. The
        // changes are made on tracked entities and saved by the single SaveChangesAsync below.
        foreach (var other in _db.LinuxServerSettings.Where(x => x.Id != server.Id))
            other.IsDefault = false;
        server.IsDefault = true;

        // Blank inputs fall back to fixed defaults. For example, sshPort 0 becomes 22 and an empty
        // host becomes "localhost".
        server.ServerHost = string.IsNullOrWhiteSpace(serverHost) ? "localhost" : serverHost.Trim();
        server.SshPort = sshPort <= 0 ? 22 : sshPort;
        server.SshUserName = string.IsNullOrWhiteSpace(sshUserName) ? "root" : sshUserName.Trim();
        // Password and real IP are stored as given, with null turned into an empty string but
        // otherwise not trimmed or defaulted.
        server.SshPassword = sshPassword ?? string.Empty;
        server.RealIpAddress = realIpAddress ?? string.Empty;
        server.HostingRootFolder = string.IsNullOrWhiteSpace(hostingRootFolder) ? "/var/www" : hostingRootFolder.Trim();
        server.PublishSourceFolder = string.IsNullOrWhiteSpace(publishSourceFolder) ? "/home/root/publish" : publishSourceFolder.Trim();
        server.SystemdFolder = string.IsNullOrWhiteSpace(systemdFolder) ? "/etc/systemd/system" : systemdFolder.Trim();
        server.ServiceUser = string.IsNullOrWhiteSpace(serviceUser) ? "www-data" : serviceUser.Trim();
        // The authentication label depends only on the host. "LOCALHOST" also counts as local
        // because the comparison ignores case.
        server.AuthenticationMethod = server.ServerHost.Equals("localhost", StringComparison.OrdinalIgnoreCase) ? "Local/Sudo" : "SSH Profile";
        server.UpdatedOn = DateTime.UtcNow;

        await _db.SaveChangesAsync();

        TempData["Message"] = "Connection/settings saved. Server: " + server.ServerHost + ":" + server.SshPort;
        return RedirectToAction(nameof(NewApplication));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> CreateFromWorkflow(LinuxDeploymentJob item)
    {
        if (!ModelState.IsValid)
        {
            ViewBag.Server = await GetDefaultServerAsync();
            return View("NewApplication", item);
        }

        var setting = await GetDefaultServerAsync();
        item.ServiceName = _linux.NormalizeServiceName(item.ServiceName, item.ApplicationName);
        // Normalization can return an empty name when the input has no letters or digits. That
        // case is rejected before any path is built from it.
        if (string.IsNullOrWhiteSpace(item.ServiceName))
        {
            ModelState.AddModelError(nameof(item.ServiceName), "Use at least one letter or digit in the application or service name.");
            ViewBag.Server = setting;
            return View("NewApplication", item);
        }
        // Trailing slashes are trimmed so that "/var/www/" and "myapp" join as "/var/www/myapp"
        // without a double slash.
        if (string.IsNullOrWhiteSpace(item.TargetFolder)) item.TargetFolder = setting.HostingRootFolder.TrimEnd('/') + "/" + item.ServiceName;
        if (string.IsNullOrWhiteSpace(item.SourceFolder)) item.SourceFolder = setting.PublishSourceFolder;
        item.ServiceFilePath = setting.SystemdFolder.TrimEnd('/') + "/" + item.ServiceName + ".service";
        item.Status = "Workflow Created";
        _db.LinuxDeploymentJobs.Add(item);
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Details), new { id = item.Id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RunAll(int id)
    {
        // Runs the same steps as the separate actions, in a fixed order, and collects every step's
        // output into one log.
        var item = await _db.LinuxDeploymentJobs.FindAsync(id);
        if (item == null) return NotFound();
        var setting = await GetDefaultServerAsync();
        var log = new List<string>();

        // Each step runs whatever the previous step's output said, because the returned strings
        // are only logged and never checked.
        log.Add("STEP 1: Create the application folder");
        log.Add(await _linux.CreateFolderAsync(item.TargetFolder));

        log.Add("STEP 2: Copy the published files");
        log.Add(await _linux.RunCommandAsync("cp", $"-r {Quote(item.SourceFolder.TrimEnd('/') + "/.")} {Quote(item.TargetFolder + "/")}"));

        log.Add("STEP 3: Create the service file");
        // No exception is caught in this action, so a failure in WriteServiceFileAsync leaves the
        // action before the log, status or timestamp are saved.
        item.ServiceFilePath = await _linux.WriteServiceFileAsync(item, setting);
        log.Add("Service file created: " + item.ServiceFilePath);

        var service = _linux.NormalizeServiceName(item.ServiceName, item.ApplicationName);
        // daemon-reload comes first so systemd picks up the newly written unit file before enable
        // and start. status ends the run so the log shows the resulting state.
        foreach (var args in new[] { "daemon-reload", "enable " + service, "start " + service, "status " + service + " --no-pager" })
        {
            log.Add("STEP: sudo systemctl " + args);
            log.Add(await _linux.RunCommandAsync("systemctl", args));
        }

        // Steps are separated by blank lines in the stored output.
        item.LastCommandOutput = string.Join("\n\n", log);
        item.Status = "All Steps Executed";
        item.LastRunOn = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return RedirectToAction(nameof(Details), new { id });
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var item = await _db.LinuxDeploymentJobs.FindAsync(id);
        // An unknown id is ignored and still redirects to the list.
        if (item != null) { _db.LinuxDeploymentJobs.Remove(item); await _db.SaveChangesAsync(); }
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Returns the same default-first pick as the synchronous query in Create, including the
    /// unsaved fallback when no profile exists.
    /// </summary>
    private async Task<LinuxServerSetting> GetDefaultServerAsync()
        => await _db.LinuxServerSettings.OrderByDescending(x => x.IsDefault).FirstOrDefaultAsync() ?? new LinuxServerSetting();

    /// <summary>
    /// Wraps the value in double quotes after escaping backslashes and double quotes. A null value
    /// becomes "".
    /// </summary>
    private static string Quote(string value)
        => "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
