/*
 * Runs DNS-01 certificate orders end to end through the panel's pages on a LiveLinux panel. Each
 * TXT value the order asks for is published by appending a line to the panel's records file, which
 * the public resolvers read. An order is drafted on the Let's Encrypt page and then moved through
 * Start, Continue and Cancel. After each step the test reads the stored order row, its proofs
 * JSON, and the certificate files it produces. The order of calls matters: values become visible
 * only after Publish, and the final failing case changes where the CA reads records.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;

namespace PelmeFen.Tests;

/// <summary>
/// DNS-01 orders through their pages, with the Certes stand-in and its stand-in CA, and the TXT
/// values read from the DNS-over-HTTPS stand-in's records file.
/// </summary>
public class DnsCertificateTests
{
    /// <summary>
    /// Appends a TXT line with a TTL of 300 and the value in quotes. Appending lets two values live
    /// under the same _acme-challenge name.
    /// </summary>
    static void Publish(LiveLinux panel, DnsCertificateProof proof) => File.AppendAllText(panel.Records, $"{proof.Name} TXT 300 \"{proof.Value}\"\n");

    [Fact]
    public async Task OrderIsDraftedStartedContinuedIssuedOrFailedThroughThePages()
    {
        using var panel = new LiveLinux();
        var client = await panel.SignedInClientAsync();
        // One scope and one AppDbContext serve the whole test for all reads from the database.
        using var scope = panel.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // AsNoTracking makes each call build the entity from the current row. A tracked entity
        // would keep the values it was first loaded with after the pages changed the row.
        Task<DnsCertificateOrder> Read(int id) => db.DnsCertificateOrders.AsNoTracking().SingleAsync(x => x.Id == id);
        var appId = (await db.HostingApps.SingleAsync(x => x.BindingHost == "example.com")).Id;
        // Drafting redirects to the order's details page, so the final request path is returned,
        // in the form /…/Details/{id}.
        async Task<string> Draft(bool wildcard) => (await client.PostFormAsync("/Ssl/LetsEncrypt", new() { ["HostingAppId"] = appId.ToString(), ["ContactEmail"] = "admin@example.com", ["ValidationMethod"] = "Dns", ["IncludeWildcard"] = wildcard.ToString() }, $"/Ssl/LetsEncrypt?appId={appId}")).RequestMessage!.RequestUri!.AbsolutePath;
        // Turns the details path into an action path. For example /X/Details/7 becomes /X/Start/7,
        // which is posted, and the resulting page is returned.
        async Task<string> Post(string action, string details, Dictionary<string, string> fields) => await (await client.PostFormAsync(details.Replace("Details", action), fields, details)).ReadPageAsync();
        var details = await Draft(wildcard: true);
        // The order id is the last segment of the details path.
        var id = int.Parse(details.Split('/')[^1]);

        // Approval alone is refused, because the ACME terms must also be accepted before an order
        // is created.
        Assert.Contains("Approve the certificate request and accept the ACME terms before creating an order.", await Post("Start", details, new() { ["approve"] = "true" }));
        var started = await Post("Start", details, new() { ["approve"] = "true", ["acceptTerms"] = "true" });
        var proofs = JsonSerializer.Deserialize<List<DnsCertificateProof>>((await Read(id)).ProofsJson)!;
        // The wildcard and its base share _acme-challenge.example.com with two values.
        Assert.Equal(2, proofs.Select(p => p.Value).Distinct().Count());
        Assert.All(proofs, p => Assert.Equal("_acme-challenge.example.com", p.Name));
        Assert.All(proofs, p => Assert.Contains($"<code>{p.Name}</code></td><td><code>{p.Value}</code>", started));

        // Only the first of the two values is published, so Continue must leave the order waiting.
        Publish(panel, proofs[0]);
        var waiting = await Post("Continue", details, new() { ["approve"] = "true" });
        Assert.Contains("Awaiting TXT", waiting);
        Assert.Contains("Required TXT values are not visible on both public resolvers yet.", waiting);
        Assert.Matches($"<code>{proofs[1].Value}</code></td><td>[^<]*</td><td>Not yet</td>", waiting);
        var seen = JsonSerializer.Deserialize<List<DnsCertificateProof>>((await Read(id)).ProofsJson)!;
        // Each proof keeps its own Published flag: true for the published value and false for the
        // missing one. While any value is missing, no certificate record is linked.
        Assert.Equal((true, false), (seen.Single(p => p.Value == proofs[0].Value).Published, seen.Single(p => p.Value == proofs[1].Value).Published));
        Assert.Null((await Read(id)).CertificateRecordId);

        Publish(panel, proofs[1]);
        // Once both values are published, Continue issues the certificate.
        Assert.Contains("<span class=\"badge\">Issued</span>", await Post("Continue", details, new() { ["approve"] = "true" }));
        var order = await Read(id);
        var record = await db.Certificates.AsNoTracking().SingleAsync(x => x.Id == order.CertificateRecordId);
        // The SAN list keeps the base name first and the wildcard second, joined by a comma.
        Assert.Equal("example.com,*.example.com", record.SubjectAlternativeNames);
        // The stored chain's leaf carries the stored key.
        using var key = RSA.Create();
        key.ImportFromPem(File.ReadAllText(record.PrivateKeyPath));
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), X509Certificate2.CreateFromPem(File.ReadAllText(record.CertificatePath)).PublicKey.ExportSubjectPublicKeyInfo());

        // The CA looks the value up itself: one that both resolvers see but the CA does not fails the order.
        var other = await Draft(wildcard: false);
        // A non-wildcard draft produces exactly one proof, which is why Single is used when it is
        // published.
        await Post("Start", other, new() { ["approve"] = "true", ["acceptTerms"] = "true" });
        Publish(panel, JsonSerializer.Deserialize<List<DnsCertificateProof>>((await Read(int.Parse(other.Split('/')[^1]))).ProofsJson)!.Single());
        var caRecords = Path.Combine(panel.Root, "ca-records");
        File.WriteAllText(caRecords, "");
        // PELMEFEN_DNS_RECORDS is pointed at an empty file. The assertions below expect the CA to
        // find no TXT value there, while the resolvers still read the published one.
        Environment.SetEnvironmentVariable("PELMEFEN_DNS_RECORDS", caRecords);
        var failed = await Post("Continue", other, new() { ["approve"] = "true" });
        Assert.Contains("<span class=\"badge\">Failed</span>", failed);
        Assert.Contains("DNS validation failed for example.com. The CA could not confirm the required TXT record.", failed);
        // Cancelling a failed order is allowed, and the order is shown as Cancelled.
        Assert.Contains("<span class=\"badge\">Cancelled</span>", await Post("Cancel", other, new()));
    }
}
