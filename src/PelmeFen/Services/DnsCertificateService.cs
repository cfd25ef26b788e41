/*
 * Runs a Let's Encrypt DNS-01 order across separate calls. DraftAsync saves the reviewed names,
 * StartAsync creates the ACME order and stores the TXT proofs to publish, and ContinueAsync checks
 * those values in public DNS before submitting. Once the certificate is issued, ContinueAsync
 * writes the certificate and key to private storage and records them. Every later step reloads the
 * order through Active, which refuses orders whose website names changed since review. Keys are
 * kept only in protected form, and Log saves all pending changes along with its history row, which
 * is how StartAsync persists its order updates.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;

namespace PelmeFen.Services;

public class DnsCertificateService(
    AppDbContext db,
    IConfiguration config,
    IHostEnvironment environment,
    IDataProtectionProvider protection,
    IDnsAcmeClient acme,
    IDnsTxtLookup dns,
    HostingControlService hosting)
{
    /// <summary>
    /// The purpose string must not change, or keys protected earlier can no longer be unprotected.
    /// </summary>
    private IDataProtector Protector => protection.CreateProtector("PelmeFen.DnsAcme.Keys.v1");

    public async Task<DnsCertificateOrder> DraftAsync(LetsEncryptRequest request)
    {
        var app = await db.HostingApps.Include(x => x.DomainRecord).SingleOrDefaultAsync(x => x.Id == request.HostingAppId)
            ?? throw new InvalidOperationException("Website not found.");
        if (!new EmailAddressAttribute().IsValid(request.ContactEmail)) throw new InvalidOperationException("Enter a valid contact email.");
        var names = CertificateNames.ForRequest(app, request);
        // Names are stored comma-joined with the binding host first, the order Active relies on.
        var order = new DnsCertificateOrder { HostingAppId = app.Id, ContactEmail = request.ContactEmail.Trim(), Names = string.Join(',', names), Staging = request.UseStaging };
        db.DnsCertificateOrders.Add(order); await db.SaveChangesAsync(); return order;
    }

    private async Task<DnsCertificateOrder> Active(int id)
    {
        var order = await db.DnsCertificateOrders.FindAsync(id) ?? throw new InvalidOperationException("Certificate order not found.");
        var app = await db.HostingApps.Include(x => x.DomainRecord).SingleOrDefaultAsync(x => x.Id == order.HostingAppId)
            ?? throw new InvalidOperationException("The website no longer exists.");
        // Rejects the order if the first stored name is no longer the binding host, if the domain
        // record is gone, or if any name has left the current domain.
        if (order.Names.Split(',').FirstOrDefault() != app.BindingHost || app.DomainRecord == null || order.Names.Split(',').Any(n => !CertificateNames.BelongsTo(n, app.DomainRecord.DomainName)))
            throw new InvalidOperationException("Hosting names changed. Create a new reviewed certificate request.");
        return order;
    }

    private void Live()
    {
        // Start and Continue call this first, so no CA request is made while execution is
        // disabled.
        if (!hosting.ExecutionEnabled) throw new InvalidOperationException("Live execution is disabled. DNS certificate orders cannot contact the CA in simulation mode.");
    }

    private async Task Log(DnsCertificateOrder order, string action, string output)
    {
        db.HostingOperations.Add(new HostingOperation { RequestId = Guid.NewGuid().ToString("N"), Module = "DnsCertificates", ResourceId = order.HostingAppId, Action = action, Status = order.Status, Output = output, CompletedOn = DateTime.UtcNow });
        await db.SaveChangesAsync();
    }

    public async Task StartAsync(int id, bool approved, bool terms)
    {
        Live();
        if (!approved || !terms) throw new InvalidOperationException("Approve the certificate request and accept the ACME terms before creating an order.");
        var order = await Active(id);
        // Repeating Start on an order that has left Draft does nothing, so it never creates a
        // second ACME order.
        if (order.Status != "Draft") return;
        // Reuses the account key from the newest order with the same email and environment that
        // stored one; null is passed when none exists.
        var prior = await db.DnsCertificateOrders.AsNoTracking().Where(x => x.ContactEmail == order.ContactEmail && x.Staging == order.Staging && x.ProtectedAccountKey != "").OrderByDescending(x => x.Id).FirstOrDefaultAsync();
        var start = await acme.StartAsync(order.ContactEmail, order.Names.Split(','), order.Staging, prior == null ? null : Protector.Unprotect(prior.ProtectedAccountKey));
        // Wildcard and apex map to one record name. For example, "*.example.com" trims to
        // "example.com" and yields "_acme-challenge.example.com", which is why shared names need
        // several TXT values.
        var expected = order.Names.Split(',').Select(n => "_acme-challenge." + n.TrimStart('*', '.')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The check runs before any key or proof is stored, so a rejected response leaves the
        // order in Draft.
        if (start.Proofs.Any(p => !expected.Contains(p.Name))) throw new InvalidOperationException("The CA returned an unexpected challenge hostname.");
        order.ProtectedAccountKey = Protector.Protect(start.AccountKey); order.ProtectedCertificateKey = Protector.Protect(start.CertificateKey); order.OrderUrl = start.OrderUrl; order.ExpiresOn = start.Expires;
        order.ProofsJson = JsonSerializer.Serialize(start.Proofs); order.Status = "Awaiting TXT"; order.Message = "Add every listed TXT value at your authoritative DNS provider. Keep multiple values when the record name is shared.";
        await Log(order, "start DNS certificate", "DNS-01 order created for " + order.Names + ". Waiting for public TXT records. Private keys are protected and excluded from history.");
    }

    public async Task ContinueAsync(int id, bool approved)
    {
        Live();
        if (!approved) throw new InvalidOperationException("Approve validation/finalization before continuing this order.");
        var order = await Active(id);
        // Finished or cancelled orders are left untouched on repeat calls.
        if (order.Status is "Issued" or "Cancelled") return;
        if (order.Status == "Draft" || string.IsNullOrEmpty(order.OrderUrl)) throw new InvalidOperationException("Start the reviewed order first.");
        // An expired order is marked and saved without contacting the CA again.
        if (order.ExpiresOn <= DateTime.UtcNow) { order.Status = "Expired"; order.Message = "This ACME order expired. Start a new request; do not reuse its TXT values."; await db.SaveChangesAsync(); return; }
        var accountKey = Protector.Unprotect(order.ProtectedAccountKey); var certificateKey = Protector.Unprotect(order.ProtectedCertificateKey);
        // With submit: false this only reads the order's current state; challenges are not yet
        // answered.
        var current = await acme.AdvanceAsync(accountKey, certificateKey, order.OrderUrl, order.Staging, submit: false);
        if (current.Status == "Failed") { order.Status = "Failed"; order.Message = current.Error; await Log(order, "DNS authorization failed", order.Message); return; }
        if (current.Status != "Issued")
        {
            var checkedProofs = new List<DnsCertificateProof>();
            foreach (var group in current.Proofs.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Public DNS is queried once per record name, and only when some proof in that
                // group is not already Valid; otherwise an empty observation is used.
                var observation = group.Any(p => p.Status != "Valid") ? await dns.LookupAsync(group.Key) : new([], [], "");
                checkedProofs.AddRange(group.Select(p => p with { Published = p.Status == "Valid" || observation.Contains(p.Value) }));
            }
            order.ProofsJson = JsonSerializer.Serialize(checkedProofs);
            // If any value is missing, the refreshed proofs are saved and nothing is submitted to
            // the CA.
            if (checkedProofs.Any(p => !p.Published))
            {
                order.Status = "Awaiting TXT";
                order.Message = "Required TXT values are not visible on both public resolvers yet. No authorization was submitted. Check the authoritative zone, retain all values for shared names, and retry after propagation.";
                await db.SaveChangesAsync(); return;
            }
            current = await acme.AdvanceAsync(accountKey, certificateKey, order.OrderUrl, order.Staging, submit: true);
        }
        // A CA status of "Issued" becomes "Finalizing" until the certificate is stored locally;
        // other statuses are copied as they are.
        order.Status = current.Status == "Issued" ? "Finalizing" : current.Status; order.ProofsJson = JsonSerializer.Serialize(current.Proofs);
        order.Message = string.IsNullOrEmpty(current.Error) ? (current.Status == "Issued" ? "Certificate issued. Review installation on your website; DNS issuance does not bind it automatically." : "The CA is processing validation or issuance. Keep the TXT records and check again shortly.") : current.Error;
        // The null check keeps a certificate record from being created twice for one order.
        if (current.Status == "Issued" && order.CertificateRecordId == null)
        {
            // The record insert, the order update and the log row commit together; a throw below
            // leaves the transaction uncommitted.
            await using var transaction = await db.Database.BeginTransactionAsync();
            // The issued PEM is paired with the key generated for this order before validity and
            // names are checked.
            using var certificate = X509Certificate2.CreateFromPem(current.CertificatePem, certificateKey);
            if (certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow || certificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow) throw new InvalidOperationException("The issued certificate is not currently valid; check the server clock and CA response.");
            foreach (var name in order.Names.Split(','))
                if (!CertificateNames.Covers(certificate, name)) throw new InvalidOperationException("Issued certificate does not cover every reviewed hostname.");
            var configuredRoot = config["HostingAgent:CertificateRoot"];
            // Falls back to App_Data/certificates under the content root and is then made
            // absolute.
            if (string.IsNullOrWhiteSpace(configuredRoot)) configuredRoot = Path.Combine(environment.ContentRootPath, "App_Data", "certificates");
            var privateRoot = Path.GetFullPath(configuredRoot);
            var app = await db.HostingApps.SingleAsync(x => x.Id == order.HostingAppId);
            var webRoot = Path.Combine(environment.ContentRootPath, "wwwroot");
            // Appending the separator keeps prefix matches honest. For example, with webRoot
            // "C:\app\wwwroot", "C:\app\wwwroot2" is allowed but "C:\app\wwwroot\certs" is
            // refused; the same applies to the site's physical path.
            if (privateRoot.Equals(webRoot, StringComparison.OrdinalIgnoreCase) || privateRoot.StartsWith(webRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(app.PhysicalPath) && (privateRoot.Equals(app.PhysicalPath, StringComparison.OrdinalIgnoreCase) || privateRoot.StartsWith(app.PhysicalPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))))
                throw new InvalidOperationException("Certificate private storage must be outside public website directories.");
            // Each certificate gets its own randomly named subdirectory, so earlier files are
            // never overwritten.
            var directory = ManagedFiles.Child(privateRoot, Guid.NewGuid().ToString("N"));
            PrivateCertificateStorage.Prepare(directory);
            var publicPath = Path.Combine(directory, "fullchain.pem"); var keyPath = Path.Combine(directory, "privkey.pem");
            await ManagedFiles.WriteAsync(publicPath, current.CertificatePem);
            // Only the private key is written with secret set.
            await ManagedFiles.WriteAsync(keyPath, certificateKey, secret: true);
            var liveApp = await db.HostingApps.SingleAsync(x => x.Id == order.HostingAppId);
            var record = new CertificateRecord { HostingAppId = liveApp.Id, DomainRecordId = liveApp.DomainRecordId, CommonName = liveApp.BindingHost, SubjectAlternativeNames = order.Names, CertificateType = "Let's Encrypt DNS", ValidationMethod = "Dns01", IsStaging = order.Staging, AcmeContactEmail = order.ContactEmail, ValidFrom = certificate.NotBefore.ToUniversalTime(), ValidTo = certificate.NotAfter.ToUniversalTime(), Issuer = certificate.Issuer, Status = order.Staging ? "Staging" : "Active", CertificatePath = publicPath, PrivateKeyPath = keyPath };
            // SaveChanges runs first so record.Id exists; Log's save then persists the order's
            // link and Issued status.
            db.Certificates.Add(record); await db.SaveChangesAsync(); order.CertificateRecordId = record.Id; order.Status = "Issued"; await Log(order, "complete DNS certificate", order.Message + " Hostnames: " + order.Names);
            await transaction.CommitAsync();
            return;
        }
        // This path covers an order that already has a record; it still ends as Issued.
        if (current.Status == "Issued") order.Status = "Issued";
        await Log(order, "continue DNS certificate", order.Message + " Hostnames: " + order.Names);
    }
}
