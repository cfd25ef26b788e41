using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;
using PelmeFen.Stubs;

namespace PelmeFen.Tests;

/// <summary>
/// DNS-01 orders through DnsCertificateService, with the Certes stand-in and its stand-in CA, and
/// the TXT values read from the DNS-over-HTTPS stand-in's records file.
/// </summary>
public class DnsCertificateTests
{
    sealed class Dns : IAsyncDisposable
    {
        public string Records { get; } = Path.GetTempFileName();
        readonly WebApplication app;
        Dns() => app = DnsStandIn.Build(["--urls", "http://127.0.0.1:0", "--records", Records]);

        public static async Task<Dns> StartAsync()
        {
            var dns = new Dns();
            await dns.app.StartAsync();
            return dns;
        }

        public string Url => app.Urls.First();
        public void Publish(DnsCertificateProof proof) => File.AppendAllText(Records, $"{proof.Name} TXT 300 \"{proof.Value}\"\n");

        public async ValueTask DisposeAsync()
        {
            await app.DisposeAsync();
            File.Delete(Records);
        }
    }

    static PanelFactory LivePanel(Dns dns)
    {
        var panel = new PanelFactory();
        panel.Settings["HostingAgent:Provider"] = "Linux";
        panel.Settings["HostingAgent:Mode"] = "Live";
        panel.Settings["HostingAgent:EnableCommandExecution"] = "true";
        panel.Settings["HostingAgent:GoogleDnsResolver"] = dns.Url + "/resolve";
        panel.Settings["HostingAgent:CloudflareDnsResolver"] = dns.Url + "/dns-query";
        panel.Settings["HostingAgent:CertificateRoot"] = Path.Combine(panel.DataFolder, "certificates");
        return panel;
    }

    /// <summary>
    /// Drafts and starts an order for the seeded example.com and its wildcard; returns its id and
    /// the TXT values to publish.
    /// </summary>
    static async Task<(int Id, List<DnsCertificateProof> Proofs)> StartAsync(IServiceProvider services)
    {
        var db = services.GetRequiredService<AppDbContext>();
        var service = services.GetRequiredService<DnsCertificateService>();
        var app = await db.HostingApps.SingleAsync(x => x.BindingHost == "example.com");
        var order = await service.DraftAsync(new LetsEncryptRequest { HostingAppId = app.Id, ContactEmail = "admin@example.com", IncludeWildcard = true });
        await service.StartAsync(order.Id, approved: true, terms: true);
        return (order.Id, JsonSerializer.Deserialize<List<DnsCertificateProof>>(order.ProofsJson)!);
    }

    static Task<DnsCertificateOrder> ReadAsync(IServiceProvider services, int id) =>
        services.GetRequiredService<AppDbContext>().DnsCertificateOrders.AsNoTracking().SingleAsync(x => x.Id == id);

    [Fact]
    public async Task OrderWithEveryTxtValuePublishedIsIssuedAndStored()
    {
        await using var dns = await Dns.StartAsync();
        using var panel = LivePanel(dns);
        using var scope = panel.Services.CreateScope();
        var (id, proofs) = await StartAsync(scope.ServiceProvider);
        Assert.Equal("Awaiting TXT", (await ReadAsync(scope.ServiceProvider, id)).Status);
        // The wildcard and its base share _acme-challenge.example.com with two values.
        Assert.Equal(2, proofs.Select(p => p.Value).Distinct().Count());
        Assert.All(proofs, p => Assert.Equal("_acme-challenge.example.com", p.Name));

        foreach (var proof in proofs) dns.Publish(proof);
        await scope.ServiceProvider.GetRequiredService<DnsCertificateService>().ContinueAsync(id, approved: true);

        var order = await ReadAsync(scope.ServiceProvider, id);
        Assert.Equal("Issued", order.Status);
        var record = await scope.ServiceProvider.GetRequiredService<AppDbContext>().Certificates.AsNoTracking().SingleAsync(x => x.Id == order.CertificateRecordId);
        Assert.Equal("example.com,*.example.com", record.SubjectAlternativeNames);
        Assert.True(File.Exists(record.CertificatePath));
        Assert.True(File.Exists(record.PrivateKeyPath));
    }

    [Fact]
    public async Task ContinuingWithATxtValueMissingKeepsTheOrderWaiting()
    {
        await using var dns = await Dns.StartAsync();
        using var panel = LivePanel(dns);
        using var scope = panel.Services.CreateScope();
        var (id, proofs) = await StartAsync(scope.ServiceProvider);

        dns.Publish(proofs[0]);
        await scope.ServiceProvider.GetRequiredService<DnsCertificateService>().ContinueAsync(id, approved: true);

        var order = await ReadAsync(scope.ServiceProvider, id);
        Assert.Equal("Awaiting TXT", order.Status);
        Assert.Null(order.CertificateRecordId);
        Assert.StartsWith("Required TXT values are not visible", order.Message);
        var seen = JsonSerializer.Deserialize<List<DnsCertificateProof>>(order.ProofsJson)!;
        Assert.True(seen.Single(p => p.Value == proofs[0].Value).Published);
        Assert.False(seen.Single(p => p.Value == proofs[1].Value).Published);
    }

    [Fact]
    public async Task OrderIsDraftedStartedContinuedAndIssuedThroughThePages()
    {
        await using var dns = await Dns.StartAsync();
        using var panel = LivePanel(dns);
        var client = await panel.SignedInClientAsync();
        using var scope = panel.Services.CreateScope();
        var appId = (await scope.ServiceProvider.GetRequiredService<AppDbContext>().HostingApps.SingleAsync(x => x.BindingHost == "example.com")).Id;
        async Task<string> Draft(bool wildcard) => (await client.PostFormAsync("/Ssl/LetsEncrypt", new() { ["HostingAppId"] = appId.ToString(), ["ContactEmail"] = "admin@example.com", ["ValidationMethod"] = "Dns", ["IncludeWildcard"] = wildcard.ToString() }, $"/Ssl/LetsEncrypt?appId={appId}")).RequestMessage!.RequestUri!.AbsolutePath;
        async Task<string> Post(string action, string details, Dictionary<string, string> fields) => await (await client.PostFormAsync(details.Replace("Details", action), fields, details)).ReadPageAsync();
        var details = await Draft(wildcard: true);
        var id = int.Parse(details.Split('/')[^1]);

        Assert.Contains("Approve the certificate request and accept the ACME terms before creating an order.", await Post("Start", details, new() { ["approve"] = "true" }));
        var started = await Post("Start", details, new() { ["approve"] = "true", ["acceptTerms"] = "true" });
        var proofs = JsonSerializer.Deserialize<List<DnsCertificateProof>>((await ReadAsync(scope.ServiceProvider, id)).ProofsJson)!;
        Assert.Equal(2, proofs.Count);
        Assert.All(proofs, p => Assert.Contains($"<code>{p.Name}</code></td><td><code>{p.Value}</code>", started));

        dns.Publish(proofs[0]);
        var waiting = await Post("Continue", details, new() { ["approve"] = "true" });
        Assert.Contains("Awaiting TXT", waiting);
        Assert.Contains("Required TXT values are not visible on both public resolvers yet.", waiting);
        Assert.Matches($"<code>{proofs[1].Value}</code></td><td>[^<]*</td><td>Not yet</td>", waiting);

        dns.Publish(proofs[1]);
        Assert.Contains("<span class=\"badge\">Issued</span>", await Post("Continue", details, new() { ["approve"] = "true" }));
        var order = await ReadAsync(scope.ServiceProvider, id);
        var record = await scope.ServiceProvider.GetRequiredService<AppDbContext>().Certificates.AsNoTracking().SingleAsync(x => x.Id == order.CertificateRecordId);
        Assert.True(File.Exists(record.CertificatePath) && File.Exists(record.PrivateKeyPath));

        var other = await Draft(wildcard: false);
        Assert.Contains("<span class=\"badge\">Cancelled</span>", await Post("Cancel", other, new()));
    }

    [Fact]
    public async Task IssuedLeafNamesEveryOrderNameAndCarriesTheStoredKey()
    {
        await using var dns = await Dns.StartAsync();
        using var panel = LivePanel(dns);
        using var scope = panel.Services.CreateScope();
        var (id, proofs) = await StartAsync(scope.ServiceProvider);
        foreach (var proof in proofs) dns.Publish(proof);
        await scope.ServiceProvider.GetRequiredService<DnsCertificateService>().ContinueAsync(id, approved: true);
        var order = await ReadAsync(scope.ServiceProvider, id);
        var record = await scope.ServiceProvider.GetRequiredService<AppDbContext>().Certificates.AsNoTracking().SingleAsync(x => x.Id == order.CertificateRecordId);

        var chain = new X509Certificate2Collection();
        chain.ImportFromPemFile(record.CertificatePath);
        var leaf = chain[0];
        Assert.Equal(order.Names.Split(',').Order(), leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single().EnumerateDnsNames().Order());
        Assert.Equal(chain[1].SubjectName.Name, leaf.IssuerName.Name);
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(record.PrivateKeyPath));
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), leaf.PublicKey.ExportSubjectPublicKeyInfo());
    }
}
