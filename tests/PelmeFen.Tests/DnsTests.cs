/*
 * Checks the panel's DNS lookups and public-site probes against small HTTP servers started on
 * loopback. StandIn wraps a DnsStandIn app that answers from its own temporary records file.
 * SiteAsync starts an ad-hoc website, over plain HTTP or, if a listen callback is given, over
 * HTTPS. PublicSiteNetworkDiagnostics is built directly and pointed at a site's loopback authority
 * while it asks for a different hostname. The live tests rewrite a LiveLinux panel's records file
 * between runs to change what the pages report.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Services;
using PelmeFen.Stubs;

namespace PelmeFen.Tests;

public class DnsTests
{
    /// <summary>
    /// The DNS-over-HTTPS stand-in on 127.0.0.1, answering from a records file of its own.
    /// </summary>
    sealed class StandIn : IAsyncDisposable
    {
        /// <summary>
        /// Each instance gets a fresh temporary file for its records, which DisposeAsync deletes.
        /// </summary>
        public string Records { get; } = Path.GetTempFileName();
        readonly WebApplication app;
        /// <summary>
        /// Port 0 lets the OS choose the port, so this is read from the app's bound URLs and is
        /// only meaningful once StartAsync has run.
        /// </summary>
        public string Url => app.Urls.First();

        /// <summary>
        /// The records are written before the app is built, so the first query already sees them.
        /// </summary>
        StandIn(string records)
        {
            File.WriteAllText(Records, records);
            app = DnsStandIn.Build(["--urls", "http://127.0.0.1:0", "--records", Records]);
        }

        /// <summary>
        /// A constructor cannot await, so starting the server happens here and callers get an
        /// instance that is already listening.
        /// </summary>
        public static async Task<StandIn> StartAsync(string records)
        {
            var standIn = new StandIn(records);
            await standIn.app.StartAsync();
            return standIn;
        }

        public async ValueTask DisposeAsync()
        {
            // The app is stopped before its records file is deleted, so no request reads a file
            // that is gone.
            await app.DisposeAsync();
            File.Delete(Records);
        }
    }

    /// <summary>
    /// Starts a site on a free loopback port over HTTP, or with the caller's own Kestrel listen
    /// setup when one is given. configure adds the routes before the site starts.
    /// </summary>
    static async Task<WebApplication> SiteAsync(Action<WebApplication> configure, Action<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>? listen = null)
    {
        var builder = WebApplication.CreateBuilder();
        if (listen is null) builder.WebHost.UseUrls("http://127.0.0.1:0"); else builder.WebHost.ConfigureKestrel(listen);
        var site = builder.Build();
        configure(site);
        await site.StartAsync();
        return site;
    }

    [Fact]
    public async Task TxtLookupReadsBothResolversAndJoinsSplitStrings()
    {
        // Two TXT strings in one record, "abc" and "def", must be joined into the single value
        // "abcdef".
        await using var google = await StandIn.StartAsync("_acme-challenge.example.com TXT 300 \"abc\" \"def\"\n");
        // The second resolver's file starts with a comment line, which must be skipped.
        await using var cloudflare = await StandIn.StartAsync("# another view\n_acme-challenge.example.com TXT 300 \"xyz\"\n");
        using var panel = new PanelFactory();
        // Each resolver setting points at a different server, so the lookup's Google and
        // Cloudflare answers can be told apart.
        panel.Settings["HostingAgent:GoogleDnsResolver"] = google.Url + "/resolve";
        panel.Settings["HostingAgent:CloudflareDnsResolver"] = cloudflare.Url + "/dns-query";
        var seen = await panel.Services.GetRequiredService<IDnsTxtLookup>().LookupAsync("_acme-challenge.example.com");
        Assert.Equal(["abcdef"], seen.Google);
        Assert.Equal(["xyz"], seen.Cloudflare);
    }

    [Fact]
    public async Task ProbeReadsSecurityHeadersAndInsecureReferencesWithoutFollowingARedirect()
    {
        await using var site = await SiteAsync(s =>
        {
            s.MapGet("/next", () => "followed");
            s.MapGet("/", (HttpContext context) =>
            {
                // Only a request for the probed hostname gets the page.
                if (context.Request.Host.Host != "site.example") return Results.NotFound();
                context.Response.Headers["Strict-Transport-Security"] = "max-age=31536000";
                context.Response.Headers["Content-Security-Policy"] = "upgrade-insecure-requests";
                context.Response.Headers.Location = "/next";
                // The page has two insecure references: the http image and the ws WebSocket. The
                // https link is not insecure, so the expected count is 2.
                return Results.Content("<img src=\"http://cdn.example/a.png\"><a href=\"https://ok.example/\"></a><script>new WebSocket('ws://chat.example')</script>", "text/html", null, 302);
            });
        });
        var network = new PublicSiteNetworkDiagnostics(new HttpClient(), new ConfigurationBuilder().Build());
        // false asks for a plain HTTP probe, and the loopback authority is given as the only
        // address to connect to.
        var result = await network.ProbeAsync("site.example", false, [new Uri(site.Urls.First()).Authority]);
        Assert.Equal(302, result.Status);
        // The Location header is reported as it is, and the /next route is never requested.
        Assert.Equal("/next", result.Redirect);
        Assert.Equal("max-age=31536000", result.Hsts);
        Assert.Equal("upgrade-insecure-requests", result.ContentSecurityPolicy);
        Assert.True(result.HtmlScanned);
        Assert.Equal(2, result.InsecureReferences);
    }

    [Fact]
    public async Task HttpsProbeRefusesAnUntrustedCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=site.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("site.example");
        request.CertificateExtensions.Add(names.Build());
        // The certificate is self-signed and not in any trust store, so the HTTPS handshake must
        // fail.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        await using var site = await SiteAsync(s => s.MapGet("/", () => "hello"), o => o.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        var network = new PublicSiteNetworkDiagnostics(new HttpClient(), new ConfigurationBuilder().Build());
        var result = await network.ProbeAsync("site.example", true, [new Uri(site.Urls.First()).Authority]);
        // The probe gets no HTTP status and reports an error that mentions the certificate.
        Assert.Null(result.Status);
        Assert.Contains("certificate", result.Error);
    }

    [Theory]
    [InlineData("127.0.0.1", false)] // loopback
    [InlineData("::1", false)]
    [InlineData("10.1.2.3", false)] // private
    [InlineData("172.16.5.4", false)]
    [InlineData("192.168.1.1", false)]
    [InlineData("::ffff:192.168.1.1", false)]
    [InlineData("100.64.0.1", false)] // shared (CGNAT)
    [InlineData("169.254.10.1", false)] // link-local
    [InlineData("fe80::1", false)]
    [InlineData("fd12:3456::1", false)] // unique-local
    [InlineData("224.0.0.251", false)] // multicast
    [InlineData("ff02::1", false)]
    [InlineData("0.0.0.0", false)] // unspecified
    [InlineData("::", false)]
    [InlineData("192.0.2.10", false)] // documentation
    [InlineData("198.51.100.7", false)]
    [InlineData("203.0.113.9", false)]
    [InlineData("2001:db8::1", false)]
    [InlineData("8.8.8.8", true)] // public
    [InlineData("172.32.0.1", true)]
    [InlineData("100.128.0.1", true)]
    [InlineData("2606:4700::1111", true)]
    public void IsPublicAddressRefusesEachReservedRange(string address, bool expected)
    {
        Assert.Equal(expected, PublicSiteNetworkDiagnostics.IsPublicAddress(IPAddress.Parse(address)));
    }

    [Fact]
    public async Task LiveDiagnosticsRunFromTheFormTakeTheDnsFindingFromThePublicResolver()
    {
        using var panel = new LiveLinux();
        // The records file gives example.com an A record and an NS record. The pass row must list
        // both the address and the nameserver.
        File.WriteAllText(panel.Records, "example.com A 300 127.0.0.1\nexample.com NS 300 ns1.example.com.\n");
        var client = await panel.SignedInClientAsync();
        var appId = panel.Read(db => db.HostingApps.Single(a => a.BindingHost == "example.com").Id);
        async Task<string> Run() => await (await client.PostFormAsync($"/SiteDiagnostics/Run/{appId}", new(), $"/SiteDiagnostics/Index/{appId}")).ReadPageAsync();

        var known = await Run();
        Assert.Contains("live, for example.com.", known);
        Assert.Matches(@"<td>Public DNS</td>\s*<td><span class=""badge"">Pass</span></td>\s*<td>Addresses: 127\.0\.0\.1\. Authoritative nameservers: ns1\.example\.com", known);
        Assert.Contains("<td>Public HTTP response</td>", known);
        Assert.Contains("<td>Public HTTPS response</td>", known);

        // Once the file holds only a comment, the name is unknown: DNS fails with NXDOMAIN and the
        // website response is not checked.
        File.WriteAllText(panel.Records, "# example.com is gone\n");
        var unknown = await Run();
        Assert.Matches(@"<td>Public DNS</td>\s*<td><span class=""badge"">Fail</span></td>\s*<td>NXDOMAIN", unknown);
        Assert.Matches(@"<td>Public website response</td>\s*<td><span class=""badge"">Not checked</span>", unknown);

        // A SERVFAIL line in the file makes the resolver answer with that error, and it must
        // appear in the DNS row.
        File.WriteAllText(panel.Records, "example.com SERVFAIL 0 -\n");
        Assert.Matches(@"<td>Public DNS</td>\s*<td><span class=""badge"">Fail</span></td>\s*<td>SERVFAIL", await Run());
    }

    [Fact]
    public async Task DnssecCheckReadsTheAuthenticatedFlagOfTheCertificatesDomain()
    {
        using var panel = new LiveLinux();
        // With both an SOA and a DS record for example.com, the check is expected to report the
        // zone's DNSSEC as authenticated.
        File.WriteAllText(panel.Records, "example.com SOA 300 ns1.example.com. hostmaster.example.com. 1 3600 600 86400 300\nexample.com DS 300 2371 13 2 0123456789abcdef\n");
        var client = await panel.SignedInClientAsync();
        using var key = ECDsa.Create();
        var pem = Path.Combine(panel.DataFolder, "example.pem");
        // A certificate for example.com is written under the data folder, and the seeded
        // certificate row is pointed at that file.
        File.WriteAllText(pem, new CertificateRequest("CN=example.com", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)).ExportCertificatePem());
        var id = panel.Read(db => db.Certificates.Single(c => c.CommonName == "example.com").Id);
        panel.Read(db => db.Certificates.Where(c => c.Id == id).ExecuteUpdate(s => s.SetProperty(c => c.CertificatePath, pem)));
        async Task<string> Check() => await (await client.PostFormAsync($"/CertificateTools/CheckDnssec/{id}", new(), $"/CertificateTools/Index/{id}")).ReadPageAsync();

        Assert.Contains("DNSSEC: The validating resolver authenticated this zone's DNSSEC response.", await Check());
        // Without the DS record the same check must report that DNSSEC authentication was not
        // established.
        File.WriteAllText(panel.Records, "example.com SOA 300 ns1.example.com. hostmaster.example.com. 1 3600 600 86400 300\n");
        Assert.Contains("DNSSEC: DNSSEC authentication was not established.", await Check());
    }
}
