using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using PelmeFen.Stubs;

namespace PelmeFen.Tests;

/// <summary>
/// The panel live on Linux through its real startup, set up as stubs/start-live.sh sets it up:
/// command execution on, the stand-ins in stubs/bin first on PATH, the DNS-over-HTTPS stand-in as
/// both public resolvers, and every folder the panel writes under the factory's temporary folder.
/// The stand-ins log their calls to <see cref="Calls"/> and answer DNS from <see cref="Records"/>;
/// <see cref="Fail"/> makes one of them fail. Settings may still be added before the first client.
/// </summary>
public sealed class LiveLinux : PanelFactory
{
    static readonly string Stubs = FindStubs();
    static readonly string[] Variables = ["PATH", "PELMEFEN_STUB_LOG", "PELMEFEN_DNS_RECORDS", "HostingAgent__LetsEncryptRoot", "HostingAgent__NginxConfigRoot", "HostingAgent__ApacheConfigRoot", "HostingAgent__DnsZoneInclude"];
    readonly Dictionary<string, string?> saved = Variables.ToDictionary(x => x, Environment.GetEnvironmentVariable);
    readonly WebApplication dns;

    public string Root => DataFolder;
    public string Log => Path.Combine(Root, "log");
    public string Records => Path.Combine(Root, "records");
    public string Calls => File.ReadAllText(Path.Combine(Log, "calls.log"));

    /// <summary>
    /// Makes the stand-in for the program fail with the message until <see cref="Mend"/>.
    /// </summary>
    public void Fail(string program, string message) => File.WriteAllText(Path.Combine(Log, program + ".fail"), message);
    public void Mend(string program) => File.Delete(Path.Combine(Log, program + ".fail"));

    public LiveLinux()
    {
        foreach (var folder in new[] { "www", "nginx", "apache", "zones", "letsencrypt", "mail", "vmail", "certificates", "log" }) Directory.CreateDirectory(Path.Combine(Root, folder));
        File.WriteAllText(Path.Combine(Root, "pelmefen.key"), "key \"pelmefen\" { algorithm hmac-sha256; secret \"c3RhbmQtaW4=\"; };\n");
        File.WriteAllText(Records, "");
        dns = DnsStandIn.Build(["--urls", "http://127.0.0.1:0", "--records", Records]);
        dns.Start();
        foreach (var (key, value) in new Dictionary<string, string>
        {
            ["Provider"] = "Linux", ["Mode"] = "Live", ["EnableCommandExecution"] = "true",
            ["LinuxRoot"] = Path.Combine(Root, "www"), ["NginxConfigRoot"] = Path.Combine(Root, "nginx"), ["ApacheConfigRoot"] = Path.Combine(Root, "apache"),
            ["DnsZoneRoot"] = Path.Combine(Root, "zones"), ["DnsZoneInclude"] = Path.Combine(Root, "pelmefen-zones.conf"),
            ["DnsKeyFile"] = Path.Combine(Root, "pelmefen.key"), ["DnsNameserverAddress"] = "127.0.0.1",
            ["LetsEncryptRoot"] = Path.Combine(Root, "letsencrypt"), ["MailConfigRoot"] = Path.Combine(Root, "mail"),
            ["MailRoot"] = Path.Combine(Root, "vmail"), ["CertificateRoot"] = Path.Combine(Root, "certificates"),
            ["GoogleDnsResolver"] = dns.Urls.First() + "/resolve", ["CloudflareDnsResolver"] = dns.Urls.First() + "/dns-query",
            ["AcmeEmail"] = "hostmaster@example.org",
        }) Settings["HostingAgent:" + key] = value;
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + saved["PATH"]);
        Environment.SetEnvironmentVariable("PELMEFEN_STUB_LOG", Log);
        Environment.SetEnvironmentVariable("PELMEFEN_DNS_RECORDS", Records);
        foreach (var root in new[] { "LetsEncryptRoot", "NginxConfigRoot", "ApacheConfigRoot", "DnsZoneInclude" }) Environment.SetEnvironmentVariable("HostingAgent__" + root, Settings["HostingAgent:" + root]);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) dns.DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.Dispose(disposing);
        if (disposing) foreach (var (key, value) in saved) Environment.SetEnvironmentVariable(key, value);
    }

    static string FindStubs()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "stubs", "bin"))) return Path.Combine(folder.FullName, "stubs", "bin");
        throw new DirectoryNotFoundException("stubs/bin not found above the test folder.");
    }

    /// <summary>
    /// Runs the operation on the review page a request led to, live, as its Execute form posts it.
    /// </summary>
    public static async Task<string> ExecuteAsync(HttpClient client, HttpResponseMessage review, bool acceptTerms = false)
    {
        var fields = Regex.Matches(await review.ReadPageAsync(), "<input type=\"hidden\"[^>]* name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        fields["ApplyChanges"] = "true";
        if (acceptTerms) fields["AcceptAcmeTerms"] = "true";
        return await (await client.PostFormAsync("/HostingOperations/Execute", fields, review.RequestMessage!.RequestUri!.PathAndQuery)).ReadPageAsync();
    }
}
