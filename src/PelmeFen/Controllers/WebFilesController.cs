/*
 * Lets a user browse, download, upload and delete files inside one hosting app's website folder.
 * Each action loads the app by id and resolves its root folder through HostingPaths. Child then
 * turns the user-supplied relative path into a full path: it rejects backslashes, '..' segments
 * and rooted paths, then hands off to ManagedFiles. Upload and Delete run through Record, which
 * saves a HostingOperation row before the change and updates it afterwards. Record touches disk
 * only when applyChanges is set and the hosting service allows execution; otherwise the operation
 * is logged as simulated.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Controllers;

/// <summary>
/// RelativePath is the forward-slash path from the site root that Index builds for links back into
/// this controller; Size is 0 for directories.
/// </summary>
public record WebFileEntry(string Name, string RelativePath, bool IsDirectory, long Size, DateTime ModifiedUtc);

public class WebFilesViewModel
{
    /// <summary>
    /// Stays null at the site root; otherwise it is one level up, so 'css/img' gives 'css' and
    /// 'css' gives the empty string, which is the root.
    /// </summary>
    public string Parent { get; set; }
    public bool ExecutionEnabled { get; set; }
    public HostingApp Application { get; set; } = new HostingApp();
    public string RelativePath { get; set; } = "";
    public List<WebFileEntry> Entries { get; set; } = new List<WebFileEntry>();
}

public class WebFilesController : Controller
{
    private readonly AppDbContext db;
    private readonly HostingControlService hosting;
    private readonly HostingPaths hostingPaths;
    public WebFilesController(AppDbContext db, HostingControlService hosting, HostingPaths hostingPaths) { this.db = db; this.hosting = hosting; this.hostingPaths = hostingPaths; }

    private async Task<string> Root(HostingApp app)
    {
        var location = await hostingPaths.ResolveAsync(app);
        return location.Path;
    }

    private static string Child(string root, string relative)
    {
        relative ??= "";
        // Checks run on the raw string: any backslash, any exact '..' segment between slashes, or
        // a rooted path throws. Callers turn that InvalidOperationException into a bad request, an
        // Unavailable view or a Failed operation.
        if (relative.Contains('\\') || relative.Split('/').Any(s => s == "..") || Path.IsPathRooted(relative)) throw new InvalidOperationException("Use a relative website path.");
        // A null or empty path means the root itself, passed on as '.'.
        return string.IsNullOrEmpty(relative) ? ManagedFiles.Child(root, ".") : ManagedFiles.Child(root, relative);
    }

    public async Task<IActionResult> Index(int id, string relative)
    {
        // The listing only reads, so the entity is not tracked by the context.
        var app = await db.HostingApps.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id);
        if (app is null) return NotFound();
        try
        {
            var root = await Root(app);
            var path = Child(root, relative);
            var model = new WebFilesViewModel { Application = app, RelativePath = relative ?? "", ExecutionEnabled = hosting.ExecutionEnabled };
            if (!string.IsNullOrEmpty(relative)) model.Parent = relative.Contains('/') ? relative.Substring(0, relative.LastIndexOf('/')) : "";
            if (Directory.Exists(path))
            {
                // Directories sort before files, each group by name, and at most 500 entries are
                // shown; anything past that is not listed.
                foreach (var item in new DirectoryInfo(path).EnumerateFileSystemInfos().OrderByDescending(x => x is DirectoryInfo).ThenBy(x => x.Name).Take(500))
                {
                    // Reparse points such as symbolic links or junctions are left out of the
                    // listing.
                    if (item.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                    // The trailing slash is trimmed, so 'css/' plus 'a.png' becomes 'css/a.png'
                    // rather than a double slash.
                    var itemPath = (string.IsNullOrEmpty(relative) ? "" : relative.TrimEnd('/') + "/") + item.Name;
                    model.Entries.Add(new WebFileEntry(item.Name, itemPath, item is DirectoryInfo, item is FileInfo file ? file.Length : 0L, item.LastWriteTimeUtc));
                }
            }
            return View(model);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Path or file-system errors render the Unavailable view with the message instead of
            // failing the request.
            return View("Unavailable", e.Message);
        }
    }

    public async Task<IActionResult> Download(int id, string relative)
    {
        var app = await db.HostingApps.FindAsync(id);
        if (app is null) return NotFound();
        try
        {
            var path = Child(await Root(app), relative);
            // Missing files and directories both give 404; files are always sent as a binary
            // download named after the file.
            return !System.IO.File.Exists(path) ? NotFound() : PhysicalFile(path, "application/octet-stream", Path.GetFileName(path));
        }
        catch (InvalidOperationException) { return BadRequest("Invalid file path."); }
    }

    /// <summary>
    /// The request cap of 110,000,000 bytes sits above the 104,857,600-byte (100 MiB) file check
    /// below, leaving room for the rest of the multipart form.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken, RequestSizeLimit(110_000_000)]
    public async Task<IActionResult> Upload(int id, string relative, IFormFile upload, bool applyChanges)
    {
        var app = await db.HostingApps.FindAsync(id);
        if (app is null) return NotFound();
        if (upload is null || upload.Length <= 0 || upload.Length > 104_857_600)
        {
            TempData["Message"] = "Choose a file or ZIP no larger than 100 MiB.";
            return RedirectToAction(nameof(Index), new { id, relative });
        }
        // The callback gets the full path of the relative folder. Record invokes it only when
        // changes are applied, and its exceptions become a Failed operation.
        return await Record(app, "upload", relative, applyChanges, async folder =>
        {
            Directory.CreateDirectory(folder);
            var fileName = Path.GetFileName(upload.FileName);
            // GetFileName keeps only the last segment of the client-supplied name; names with
            // backslashes or colons are refused.
            if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains('\\') || fileName.Contains(':')) throw new InvalidOperationException("Invalid upload filename.");
            if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                var tempFolder = Path.Combine(Path.GetTempPath(), "PelmeFenUploads");
                Directory.CreateDirectory(tempFolder);
                // The upload is first saved to a uniquely named temp file so ZipFile can open it
                // from disk; the finally block deletes it whatever happens.
                var temp = Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    await using (var output = System.IO.File.Create(temp)) await upload.CopyToAsync(output);
                    using var archive = ZipFile.OpenRead(temp);
                    // Limits use the entry count and the sum of declared uncompressed lengths.
                    // More than 5000 entries or more than 1,073,741,824 bytes (1 GiB) rejects the
                    // whole archive.
                    if (archive.Entries.Count > 5000 || archive.Entries.Sum(x => x.Length) > 1_073_741_824L) throw new InvalidOperationException("ZIP limit: 5000 entries, 1 GiB expanded.");
                    foreach (var entry in archive.Entries)
                    {
                        // The high 16 bits of ExternalAttributes carry the Unix mode, and
                        // file-type bits 0xA000 mark a symbolic link.
                        if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 || entry.FullName.Contains('\\') || entry.FullName.Contains(':')) throw new InvalidOperationException("ZIP links and alternate-stream paths are not allowed.");
                        // The first pass only validates every entry path, so one bad entry aborts
                        // before anything is extracted.
                        Child(folder, entry.FullName);
                    }
                    foreach (var entry in archive.Entries)
                    {
                        var target = Child(folder, entry.FullName);
                        // Names ending in '/' are directory entries; other entries get their
                        // parent folder created and overwrite any existing file.
                        if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(target);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); entry.ExtractToFile(target, true); }
                    }
                    // Skips the single-file write below, which applies only to non-ZIP uploads.
                    return;
                }
                finally { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
            }
            var destination = Child(folder, fileName);
            // File.Create truncates an existing file with the same name, so uploads replace files
            // in place.
            await using var file = System.IO.File.Create(destination);
            await upload.CopyToAsync(file);
        });
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id, string relative, bool applyChanges)
    {
        var app = await db.HostingApps.FindAsync(id);
        if (app is null) return NotFound();
        return await Record(app, "delete file", relative, applyChanges, path =>
        {
            // Only existing files can be deleted; a directory path fails the operation.
            if (!System.IO.File.Exists(path)) throw new InvalidOperationException("Choose an existing file. Directory deletion is not supported.");
            System.IO.File.Delete(path);
            return Task.CompletedTask;
        });
    }

    private async Task<IActionResult> Record(HostingApp app, string action, string relative, bool apply, Func<string, Task> change)
    {
        // Status starts as Running for live changes or Simulated for dry runs, and a simulated
        // operation keeps that status.
        var operation = new HostingOperation
        {
            RequestId = Guid.NewGuid().ToString("N"),
            Module = "Files",
            ResourceId = app.Id,
            Action = action,
            Status = apply ? "Running" : "Simulated",
            Output = "Website: " + app.ApplicationName + "\nRelative path: " + relative
        };
        db.HostingOperations.Add(operation);
        // Saved before any work, so the operation has an id and a record even if the change then
        // fails.
        await db.SaveChangesAsync();
        try
        {
            // Path validation happens inside the try, so a bad path is recorded as a Failed
            // operation rather than thrown.
            var path = Child(await Root(app), relative);
            // Live requests fail when the hosting service has execution turned off.
            if (apply && !hosting.ExecutionEnabled) throw new InvalidOperationException("Live execution is disabled.");
            if (apply)
            {
                await change(path);
                operation.Status = "Succeeded";
                operation.Output += "\nFile operation completed.";
            }
            else operation.Output += "\nSIMULATION ONLY: website content was not changed.";
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            operation.Status = "Failed";
            // The error text is appended to the existing output, keeping the website and path
            // lines.
            operation.Output = operation.Output + "\n" + e.Message + "\nAn interrupted upload may leave partially written content. Re-publish the package after correcting the failure.";
        }
        operation.CompletedOn = DateTime.UtcNow;
        // The second save stores the final status, output and completion time.
        await db.SaveChangesAsync();
        return RedirectToAction("Details", "HostingOperations", new { id = operation.Id });
    }
}
