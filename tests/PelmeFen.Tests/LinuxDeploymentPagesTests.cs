/*
 * Drives the Linux deployment and Linux server pages over HTTP. PanelFactory runs the steps only
 * as a simulation, while LiveLinux performs them on this machine under its Root folder and records
 * the commands it runs in Calls. Deployment jobs are created through the forms, or added straight
 * to AppDbContext in a service scope by AddJobAsync. Their ids are read from the Details URL that
 * the final response came from. Uploads are built by hand as multipart forms, carrying the
 * antiforgery token scraped from the Details page.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Tests;

public class LinuxDeploymentPagesTests
{
    /// <summary>
    /// RequestMessage.RequestUri is the URL of the last request after redirects, here the Details
    /// page. If the response did not end there, the group is empty and int.Parse throws, which
    /// fails the test.
    /// </summary>
    static int DetailsId(HttpResponseMessage response) => int.Parse(Regex.Match(response.RequestMessage!.RequestUri!.AbsolutePath, @"/LinuxDeployments/Details/(\d+)$").Groups[1].Value);

    [Fact]
    public async Task CreateFormAddsADeploymentThatShowsItsServiceFileAndDeletes()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        // ServiceName is left empty, so the service name is derived from ApplicationName. Here
        // "ShopApi" becomes "shopapi", as the .service path asserted below shows.
        var response = await client.PostFormAsync("/LinuxDeployments/Create", new() { ["ApplicationName"] = "ShopApi", ["DomainName"] = "shop.example.com", ["ServiceName"] = "", ["ApplicationPort"] = "5005", ["SourceFolder"] = "/srv/pelmefen/publish", ["TargetFolder"] = "/var/www/pelmefen/sites/shopapi" });
        var page = await response.ReadPageAsync();
        // ExecStart is TargetFolder joined with ApplicationName plus ".dll". ApplicationPort 5005
        // becomes the loopback ASPNETCORE_URLS.
        Assert.Contains("ExecStart=/usr/bin/dotnet /var/www/pelmefen/sites/shopapi/ShopApi.dll", page);
        Assert.Contains("ASPNETCORE_URLS=http://127.0.0.1:5005", page);
        Assert.Contains("/etc/systemd/system/shopapi.service", page);

        var id = DetailsId(response);
        var index = await (await client.PostFormAsync($"/LinuxDeployments/Delete/{id}", new(), $"/LinuxDeployments/Details/{id}")).ReadPageAsync();
        // After the delete, the index still lists the seeded "sampleapp" job but no longer lists
        // ShopApi.
        Assert.Contains("sampleapp", index);
        Assert.DoesNotContain("ShopApi", index);
    }

    [Fact]
    public async Task NewApplicationSavesTheConnectionAndCreatesAnApplicationFromIt()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        int serverId;
        using (var scope = panel.Services.CreateScope())
        {
            // The only server is no longer the default (the Linux servers page allows that).
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The panel starts with exactly one Linux server, so Single throws if that ever
            // changes.
            var server = db.LinuxServerSettings.Single();
            server.IsDefault = false;
            db.SaveChanges();
            serverId = server.Id;
        }
        // The connection is saved onto the existing server with an empty password. The returned
        // page echoes host:port and fills the form with the new hosting root.
        var saved = await (await client.PostFormAsync("/LinuxDeployments/SaveConnection", new() { ["serverId"] = serverId.ToString(), ["serverHost"] = "localhost", ["sshPort"] = "2222", ["sshUserName"] = "deploy", ["sshPassword"] = "", ["realIpAddress"] = "192.0.2.20", ["hostingRootFolder"] = "/srv/apps", ["publishSourceFolder"] = "/srv/publish", ["systemdFolder"] = "/srv/units", ["serviceUser"] = "deploy" }, "/LinuxDeployments/NewApplication")).ReadPageAsync();
        Assert.Contains("Connection/settings saved. Server: localhost:2222", saved);
        Assert.Contains("value=\"/srv/apps\"", saved);

        // SourceFolder and TargetFolder are left empty, so they are filled from the saved
        // connection. The target becomes /srv/apps plus the lowercased name "blog", the unit goes
        // to /srv/units, and User comes from serviceUser.
        var details = await (await client.PostFormAsync("/LinuxDeployments/CreateFromWorkflow", new() { ["ApplicationName"] = "Blog", ["DomainName"] = "blog.example.com", ["ServiceName"] = "", ["ApplicationPort"] = "5010", ["SourceFolder"] = "", ["TargetFolder"] = "" }, "/LinuxDeployments/NewApplication")).ReadPageAsync();
        Assert.Contains("Workflow Created", details);
        Assert.Contains("ExecStart=/usr/bin/dotnet /srv/apps/blog/Blog.dll", details);
        Assert.Contains("User=deploy", details);
        Assert.Contains("/srv/units/blog.service", details);
        // Saving the connection must not add a second server, and it leaves the only one marked as
        // default again.
        Assert.True(Assert.Single(panel.Services.CreateScope().ServiceProvider.GetRequiredService<AppDbContext>().LinuxServerSettings).IsDefault);
    }

    [Fact]
    public async Task WorkflowRefusesANameWithoutALetterOrDigit()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        // "!!!" contains no letter or digit, so it normalizes to an empty service name. The form
        // is refused and no job is stored under that name.
        var page = await (await client.PostFormAsync("/LinuxDeployments/CreateFromWorkflow", new() { ["ApplicationName"] = "!!!", ["ServiceName"] = "", ["ApplicationPort"] = "5010" }, "/LinuxDeployments/NewApplication")).ReadPageAsync();
        Assert.Contains("Use at least one letter or digit in the application or service name.", page);
        Assert.DoesNotContain(panel.Services.CreateScope().ServiceProvider.GetRequiredService<AppDbContext>().LinuxDeploymentJobs, x => x.ApplicationName == "!!!");
    }

    [Fact]
    public async Task StepsAreOnlySimulatedWhenNotLive()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        // The seeded sampleapp job is used because PelmeFen's panel here does not run live.
        var id = panel.Services.CreateScope().ServiceProvider.GetRequiredService<AppDbContext>().LinuxDeploymentJobs.Single(x => x.ApplicationName == "sampleapp").Id;
        foreach (var step in new[] { "CreateFolder", "UploadFiles", "CopyFromPublish", "CreateServiceFile", "RunSystemd", "RunAll" })
        {
            // Every step, including RunAll, must report simulation and change nothing, even when
            // an actionName is posted.
            var page = await (await client.PostFormAsync($"/LinuxDeployments/{step}/{id}", new() { ["actionName"] = "status" }, $"/LinuxDeployments/Details/{id}")).ReadPageAsync();
            Assert.Contains("SIMULATION ONLY: " + step + ". No files or services were changed.", page);
            Assert.Contains("Simulated", page);
        }
    }

    /// <summary>
    /// A deployment job "Shop" whose publish folder holds Shop.dll, deploying under the live
    /// panel's website root with its service file in a folder of its own.
    /// </summary>
    static async Task<(int Id, string Target, string Units)> AddJobAsync(LiveLinux panel)
    {
        // The publish folder name contains a space, so the copy and service steps run with such a
        // path.
        var publish = Directory.CreateDirectory(Path.Combine(panel.Root, "publish dir")).FullName;
        File.WriteAllText(Path.Combine(publish, "Shop.dll"), "published");
        var units = Directory.CreateDirectory(Path.Combine(panel.Root, "units")).FullName;
        // The target folder is not created here. CreateFolder must create it.
        var target = Path.Combine(panel.Root, "www", "shop");
        using var scope = panel.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // The service file is redirected to a folder under Root, away from the server's configured
        // systemd folder.
        db.LinuxServerSettings.Single().SystemdFolder = units;
        var job = new LinuxDeploymentJob { ApplicationName = "Shop", ServiceName = "shop", ApplicationPort = 5020, SourceFolder = publish, TargetFolder = target };
        db.LinuxDeploymentJobs.Add(job);
        await db.SaveChangesAsync();
        // job.Id is filled in by SaveChangesAsync.
        return (job.Id, target, units);
    }

    [Fact]
    public async Task StepsRunLiveOnThisMachine()
    {
        using var panel = new LiveLinux();
        var client = await panel.SignedInClientAsync();
        var (id, target, units) = await AddJobAsync(panel);
        var details = $"/LinuxDeployments/Details/{id}";

        // The order matters: CreateFolder makes the target before CopyFromPublish fills it.
        Assert.Contains("Folder ready: " + target, await (await client.PostFormAsync($"/LinuxDeployments/CreateFolder/{id}", new(), details)).ReadPageAsync());
        Assert.True(Directory.Exists(target));
        await (await client.PostFormAsync($"/LinuxDeployments/CopyFromPublish/{id}", new(), details)).ReadPageAsync();
        Assert.Equal("published", File.ReadAllText(Path.Combine(target, "Shop.dll")));

        // The zip's folder entries are recreated inside the target, so wwwroot/index.html lands at
        // target/wwwroot/index.html.
        var uploaded = await (await UploadAsync(client, id, Zip(("wwwroot/index.html", "hello")))).ReadPageAsync();
        Assert.Contains("Extracted site.zip into " + target, uploaded);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "wwwroot", "index.html")));
        // An entry named "../escaped.txt" would land in www beside the target. The extraction
        // fails with the ZipFile "outside the specified destination directory" error, and no file
        // is written there.
        var escaped = await (await UploadAsync(client, id, Zip(("../escaped.txt", "no")))).ReadPageAsync();
        Assert.Contains("outside the specified destination directory", escaped);
        Assert.False(File.Exists(Path.Combine(panel.Root, "www", "escaped.txt")));

        Assert.Contains("Service file created: " + Path.Combine(units, "shop.service"), await (await client.PostFormAsync($"/LinuxDeployments/CreateServiceFile/{id}", new(), details)).ReadPageAsync());
        // The target path is joined to the dll name with "/" even though it came from
        // Path.Combine.
        Assert.Contains("ExecStart=/usr/bin/dotnet " + target + "/Shop.dll", File.ReadAllText(Path.Combine(units, "shop.service")));
    }

    [Fact]
    public async Task RunAllRunsEveryStepAndStartsTheService()
    {
        using var panel = new LiveLinux();
        var client = await panel.SignedInClientAsync();
        var (id, target, units) = await AddJobAsync(panel);
        var page = await (await client.PostFormAsync($"/LinuxDeployments/RunAll/{id}", new(), $"/LinuxDeployments/Details/{id}")).ReadPageAsync();
        Assert.Contains("All Steps Executed", page);
        // The status line comes from the systemctl output that LiveLinux returns once the service
        // has been started.
        Assert.Contains("Active: active (running)", page);
        Assert.Equal("published", File.ReadAllText(Path.Combine(target, "Shop.dll")));
        Assert.True(File.Exists(Path.Combine(units, "shop.service")));
        // The four systemctl commands must appear consecutively and in this order in the recorded
        // calls.
        Assert.Contains("systemctl daemon-reload\nsystemctl enable shop\nsystemctl start shop\nsystemctl status shop --no-pager\n", panel.Calls);
    }

    /// <summary>
    /// leaveOpen keeps the MemoryStream alive after the archive is disposed. Disposing the archive
    /// before ToArray writes its central directory, without which the bytes are not a readable zip.
    /// </summary>
    static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return memory.ToArray();
    }

    static async Task<HttpResponseMessage> UploadAsync(HttpClient client, int id, byte[] zip)
    {
        // The multipart upload cannot go through PostFormAsync, so the antiforgery token is read
        // from the Details form. The regex relies on that attribute order; if nothing matches, the
        // token is empty.
        var page = await client.GetStringAsync($"/LinuxDeployments/Details/{id}");
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var file = new ByteArrayContent(zip);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // "publishFile" is the field the upload reads, and "site.zip" is the file name the result
        // message quotes.
        var form = new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" }, { file, "publishFile", "site.zip" } };
        return await client.PostAsync($"/LinuxDeployments/UploadFiles/{id}", form);
    }

    [Fact]
    public async Task LinuxServersAreAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        var fields = new Dictionary<string, string> { ["ProfileName"] = "Build box", ["ServerHost"] = "build.internal", ["RealIpAddress"] = "192.0.2.30", ["AuthenticationMethod"] = "SSH Profile", ["SshUserName"] = "ops", ["SshPassword"] = "s3cret", ["SshPort"] = "2200", ["HostingRootFolder"] = "/srv/www", ["PublishSourceFolder"] = "/srv/publish", ["SystemdFolder"] = "/etc/systemd/system", ["ServiceUser"] = "www-data", ["ReverseProxy"] = "Apache", ["Notes"] = "", ["IsDefault"] = "true" };
        var index = await (await client.PostFormAsync("/LinuxServers/Create", new(fields))).ReadPageAsync();
        Assert.Contains("Build box", index);
        Assert.Contains("build.internal:2200", index);
        int id;
        using (var scope = panel.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The new server was posted with IsDefault true. Single requires it to be the only
            // default, so the previous default must have been cleared.
            Assert.Equal("Build box", db.LinuxServerSettings.Single(x => x.IsDefault).ProfileName);
            id = db.LinuxServerSettings.Single(x => x.ProfileName == "Build box").Id;
        }

        var edit = await (await client.GetAsync($"/LinuxServers/Edit/{id}")).ReadPageAsync();
        // The edit form shows the stored password in its value attribute. Posting the fields back
        // keeps it, which the check of SshPassword below confirms.
        Assert.Contains("value=\"s3cret\"", edit);
        fields["Id"] = id.ToString();
        fields["ServerHost"] = "build2.internal";
        fields["IsDefault"] = "false";
        Assert.Contains("build2.internal:2200", await (await client.PostFormAsync($"/LinuxServers/Edit/{id}", new(fields))).ReadPageAsync());
        using (var scope = panel.Services.CreateScope())
        {
            var saved = scope.ServiceProvider.GetRequiredService<AppDbContext>().LinuxServerSettings.Single(x => x.Id == id);
            Assert.Equal(("build2.internal", "s3cret", false), (saved.ServerHost, saved.SshPassword, saved.IsDefault));
        }

        var afterDelete = await (await client.PostFormAsync($"/LinuxServers/Delete/{id}", new(), "/LinuxServers")).ReadPageAsync();
        Assert.DoesNotContain("Build box", afterDelete);
        // Only the posted server is deleted. The seeded default server is still listed.
        Assert.Contains("Default Ubuntu Hosting Server", afterDelete);
    }
}
