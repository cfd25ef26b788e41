/*
 * Builds a per-domain status dashboard by loading domains and their hosting, DNS, mail,
 * certificate and operation records into memory once, then assembling one DomainStatusRow per
 * domain in LoadAsync. Local functions match saved operations to each domain and test each setup
 * step against saved records. An ordered chain of conditions picks a single status, next step,
 * link and priority for each row; the first match wins, and the priority drives the final sort.
 * SetupTarget, FailureTarget and Review turn a setup step or failed operation into a link.
 * ErrorMessage trims saved operation output into a short excerpt.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Services;

public class DomainStatusService(AppDbContext db)
{
    /// <summary>
    /// Builds the operation preparation link; module, id and action go into the query string
    /// unescaped, and every caller here passes a fixed literal and an integer id.
    /// </summary>
    private static string Review(string module, int id, string action) =>
        $"/HostingOperations/Prepare?module={module}&resourceId={id}&operation={action}";

    public async Task<List<DomainStatusRow>> LoadAsync()
    {
        // Whole tables are read untracked into lists, so every later per-domain filter runs in
        // memory rather than as a separate query per domain.
        var domains = await db.Domains.AsNoTracking().OrderBy(x => x.DomainName).ToListAsync();
        var apps = await db.HostingApps.AsNoTracking().OrderBy(x => x.Id).ToListAsync();
        var websites = await db.ProvisionedWebsites.AsNoTracking().ToListAsync();
        var dns = await db.SubDomains.AsNoTracking().ToListAsync();
        var published = await db.PublishedDnsRecords.AsNoTracking().ToListAsync();
        var zones = await db.ManagedDnsZones.AsNoTracking().ToListAsync();
        var accounts = await db.EmailAccounts.AsNoTracking().ToListAsync();
        var mailboxes = await db.ProvisionedMailboxes.AsNoTracking().ToListAsync();
        var certificates = await db.Certificates.AsNoTracking().ToListAsync();

        // This query is never run on its own; it becomes a subquery at the next two steps.
        // DomainSetup and SiteDiagnostics keep every action. The other modules drop check, status
        // and lookup actions, so a later read-only run does not become the latest operation for
        // that resource.
        var operationsQuery = db.HostingOperations.Where(x =>
            x.Module == "DomainSetup" || x.Module == "SiteDiagnostics" ||
            (x.Module == "Websites" || x.Module == "DNSZone" || x.Module == "DNS" || x.Module == "Email" || x.Module == "SSL" || x.Module == "MailDomain" || x.Module == "SiteRepairs")
             && x.Action != "check" && x.Action != "status" && x.Action != "lookup");
        // The highest Id per module and resource is treated as the latest operation, so each
        // (Module, ResourceId) pair contributes at most one operation.
        var latestIds = operationsQuery.GroupBy(x => new { x.Module, x.ResourceId }).Select(g => g.Max(x => x.Id));
        // Sorting by descending Id puts failures[0] on the newest failure and orders the reported
        // issues newest first.
        var operations = await db.HostingOperations.AsNoTracking().Where(x => latestIds.Contains(x.Id)).OrderByDescending(x => x.Id).ToListAsync();
        // Succeeded mail-domain checks are excluded from operations by the action filter, so they
        // are loaded here. Later code uses them to complete the maildomain step and to clear an
        // older failed MailDomain operation.
        var mailChecks = await db.HostingOperations.AsNoTracking()
            .Where(x => x.Module == "MailDomain" && x.Action == "check" && x.Status == "Succeeded")
            .Select(x => new { x.Id, x.ResourceId })
            .ToListAsync();
        // Keeps only the highest-Id non-staging certificate order per hosting app.
        var orderIds = db.DnsCertificateOrders
            .Where(x => !x.Staging)
            .GroupBy(x => x.HostingAppId)
            .Select(g => g.Max(x => x.Id));
        var orders = await db.DnsCertificateOrders.AsNoTracking()
            .Where(x => orderIds.Contains(x.Id))
            .Select(x => new { x.Id, x.HostingAppId, x.Status, x.Message })
            .ToListAsync();

        var rows = new List<DomainStatusRow>();
        foreach (var domain in domains)
        {
            // The row is added before it is filled in; all later changes go to this same object in
            // the list.
            var row = new DomainStatusRow { Domain = domain };
            rows.Add(row);
            var domainApps = apps.Where(x => x.DomainRecordId == domain.Id).ToList();
            var app = domainApps
                .OrderByDescending(x => x.BindingHost.Equals(domain.DomainName, StringComparison.OrdinalIgnoreCase))
                .ThenBy(x => x.Id).FirstOrDefault();
            var domainSubs = dns.Where(x => x.DomainRecordId == domain.Id).ToList();
            var domainAccounts = accounts.Where(x => x.DomainRecordId == domain.Id).ToList();
            var domainCertificates = certificates.Where(x => x.DomainRecordId == domain.Id).ToList();
            var domainWebsites = websites.Where(x => domainApps.Any(a => a.Id == x.HostingAppId)).ToList();
            // A certificate counts as current only if it is Active, non-staging, valid right now
            // and has material. It must also belong to the primary app, or name the app's binding
            // host in its common name or comma-split alternative names. The domain name is used
            // instead when there is no app.
            var currentCertificates = domainCertificates.Where(c =>
                c.Status == "Active" && !c.IsStaging && c.ValidFrom <= DateTime.UtcNow && c.ValidTo > DateTime.UtcNow
                && CertificateMaterial.HasMaterial(c)
                && (c.HostingAppId == app?.Id || c.CommonName.Equals(app?.BindingHost ?? domain.DomainName, StringComparison.OrdinalIgnoreCase)
                    || c.SubjectAlternativeNames.Split(',').Contains(app?.BindingHost ?? domain.DomainName, StringComparer.OrdinalIgnoreCase))).ToList();
            var zone = zones.FirstOrDefault(x => x.DomainRecordId == domain.Id);
            // Maps an operation to this domain through the resource type its module refers to.
            // DomainSetup falls to false, so setup operations never appear among the failures.
            bool ForDomain(HostingOperation o) => o.Module switch
            {
                "Websites" or "SiteRepairs" or "SiteDiagnostics" => domainApps.Any(x => x.Id == o.ResourceId),
                "SSL" => domainCertificates.Any(x => x.Id == o.ResourceId),
                "DNS" => domainSubs.Any(x => x.Id == o.ResourceId),
                "Email" => domainAccounts.Any(x => x.Id == o.ResourceId),
                "DNSZone" or "MailDomain" => o.ResourceId == domain.Id,
                _ => false
            };
            // The DNS figure counts records with at least one published entry, and the Mail figure
            // counts accounts with a mailbox in the Provisioned state.
            row.Services.AddRange(
            [
                new DomainServiceStatus("Hosting", app is null ? "Not configured" : $"{domainApps.Count} application(s); {app.DeploymentStatus} (saved)"),
                new DomainServiceStatus("DNS", $"{domainSubs.Count(x => published.Any(p => p.SubDomainRecordId == x.Id))}/{domainSubs.Count} records published; zone {(zone is null ? "not tracked" : "managed")}"),
                new DomainServiceStatus("SSL", currentCertificates.Count > 0 ? $"{currentCertificates.Count} current saved certificate(s)" : domainCertificates.Count > 0 ? "No current certificate material" : "Not configured"),
                new DomainServiceStatus("Mail", $"{domainAccounts.Count(x => mailboxes.Any(m => m.EmailAccountId == x.Id && m.State == "Provisioned"))}/{domainAccounts.Count} mailbox(es) provisioned")
            ]);

            var setup = operations.FirstOrDefault(x => x.Module == "DomainSetup" && x.ResourceId == domain.Id);
            DomainSetupState? state = null;
            if (setup is not null)
            {
                row.SetupId = setup.Id;
                // If the saved setup progress cannot be parsed, state stays null and the row is
                // judged as if no setup existed, with an issue pointing to the operations list.
                // Other exception types propagate.
                try { state = DomainSetupService.Read(setup); }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException) { row.Issues.Add(new("Setup history", "The saved setup progress cannot be read. Inspect individual services before retrying.", "/HostingOperations")); }
            }

            // Judges a step by saved records rather than by its recorded status. For dns, a
            // published root A record and a published www record are always required; a published
            // MX record is required only when the setup asked for a mailbox. The setup! uses are
            // sound because this is only called where state is non-null, which needs setup.
            bool IsCompleted(DomainSetupStep step) => step.Key switch
            {
                "hosting" => domainWebsites.Any(w => domainApps.Any(a => a.Id == w.HostingAppId && a.DeploymentStatus == "Running")),
                "zone" => zone is not null,
                "dns" => domainSubs.Any(x => x.HostName == "@" && x.RecordType == "A" && published.Any(p => p.SubDomainRecordId == x.Id))
                    && domainSubs.Any(x => x.HostName == "www" && published.Any(p => p.SubDomainRecordId == x.Id))
                    && (state?.Settings.CreateMailbox != true || domainSubs.Any(x => x.RecordType == "MX" && published.Any(p => p.SubDomainRecordId == x.Id))),
                "mailbox" => domainAccounts.Any(x => x.EmailAddress.Equals("info@" + domain.DomainName, StringComparison.OrdinalIgnoreCase)
                    && mailboxes.Any(m => m.EmailAccountId == x.Id && m.State == "Provisioned")),
                "maildomain" => operations.Any(x => x.Module == "MailDomain" && x.ResourceId == domain.Id && x.Status == "Succeeded" && x.Id > setup!.Id)
                    || mailChecks.Any(x => x.ResourceId == domain.Id && x.Id > setup!.Id),
                "certificate" => currentCertificates.Count > 0,
                _ => false
            };
            // state! holds because this is only reached through state?. calls.
            bool IsPending(DomainSetupStep step) => step.Status == "Pending" && DomainSetupService.IsRequested(state!.Settings, step.Key);

            // A failed MailDomain operation is dropped once a succeeded check on the same resource
            // has a higher Id.
            var failures = operations.Where(x => ForDomain(x) && x.Status == "Failed"
                && (x.Module != "MailDomain" || !mailChecks.Any(c => c.ResourceId == x.ResourceId && c.Id > x.Id))).ToList();
            foreach (var failure in failures)
                row.Issues.Add(new($"{failure.Module} — {failure.Action}", ErrorMessage(failure), $"/HostingOperations/Details/{failure.Id}"));
            // Orders are not sorted, so if several of the domain's apps have open orders, only the
            // first one returned is reported.
            var latestOrder = orders.FirstOrDefault(x => domainApps.Any(a => a.Id == x.HostingAppId)
                && x.Status is not ("Issued" or "Cancelled"));
            if (latestOrder is not null)
                row.Issues.Add(new($"DNS certificate: {latestOrder.Status}", latestOrder.Message, $"/DnsCertificates/Details/{latestOrder.Id}"));

            // failedStep decides the next step, while the loop below reports every requested
            // failed step that saved records do not show as done.
            var failedStep = state?.Steps.FirstOrDefault(x => x.Status == "Failed" && DomainSetupService.IsRequested(state.Settings, x.Key) && !IsCompleted(x));
            if (state is not null)
                foreach (var step in state.Steps.Where(x => x.Status == "Failed" && DomainSetupService.IsRequested(state.Settings, x.Key) && !IsCompleted(x)))
                    row.Issues.Add(new(step.Title, string.IsNullOrWhiteSpace(step.Message) ? "Setup step failed; inspect partial configuration before retrying." : step.Message, $"/DomainSetup/Details/{setup!.Id}"));

            // Only the latest diagnostics operation per app is read.
            var reports = new List<(HostingApp App, SiteDiagnosticReport Report)>();
            foreach (var site in domainApps)
            {
                var op = operations.FirstOrDefault(x => x.Module == "SiteDiagnostics" && x.ResourceId == site.Id);
                if (op is null) continue;
                try
                {
                    var report = JsonSerializer.Deserialize<SiteDiagnosticReport>(op.Output);
                    // A report is kept only if it is live, has the same app id, and names the
                    // current binding host with an exact, case-sensitive match. A null result
                    // fails the Live test and is skipped.
                    if (report?.Live != true || report.AppId != site.Id || report.Hostname != site.BindingHost) continue;
                    reports.Add((site, report));
                    foreach (var finding in report.Findings.Where(f => f.Status is "Fail" or "Warning"))
                        row.Issues.Add(new($"{site.BindingHost}: {finding.Title}", finding.Detail, $"/SiteDiagnostics/Index/{site.Id}"));
                }
                catch (JsonException) { row.Issues.Add(new(site.BindingHost, "Saved diagnostics could not be read. Run a fresh check.", $"/SiteDiagnostics/Index/{site.Id}")); }
            }
            // The row shows the oldest check time among the kept reports, or null when none was
            // kept.
            row.CheckedOn = reports.Count == 0 ? null : reports.Min(x => x.Report.CheckedOn);

            // An app is unverified unless a kept report from the last 30 minutes has at least one
            // Pass finding.
            bool IsUnverified(HostingApp a) => !reports.Any(r => r.App.Id == a.Id
                && r.Report.CheckedOn >= DateTime.UtcNow.AddMinutes(-30) && r.Report.Findings.Any(f => f.Status == "Pass"));

            // Priority sorts rows, lowest first: 0 for running setup, 1 for repair or attention, 2
            // for continue or pending, 3 for verification and 4 for nothing left to do.
            void Set(string status, string text, string url, string label = "Repair", int priority = 1) =>
                (row.Status, row.NextStep, row.NextUrl, row.ButtonLabel, row.Priority) = (status, text, url, label, priority);
            // Branch order matters because only the first match sets the row. A running setup
            // outranks domain state, setup failures, pending steps, failed operations, certificate
            // orders and diagnostics. Missing services come next, then any remaining issue, and
            // finally verification. Expiry is compared against today's UTC date.
            if (state?.Steps.Any(x => x.Status == "Running") == true)
                Set("Running / inspect", "Open setup progress. If interrupted, inspect the server before retrying.", $"/DomainSetup/Details/{setup!.Id}", "View progress", 0);
            else if (domain.Status is "Suspended" or "Expired" || domain.ExpiryDate < DateTime.UtcNow.Date)
                Set(domain.Status == "Suspended" ? "Suspended" : "Expired", "Review the domain status or registration expiry.", $"/Domains/Edit/{domain.Id}");
            else if (failedStep is not null)
            {
                string? url = SetupTarget(failedStep.Key, domain.Id, app, domainSubs, domainAccounts, domainCertificates, zone is not null);
                Set("Needs attention", $"{failedStep.Title}: review and correct this step.", url);
            }
            else if (state?.Steps.Any(IsPending) == true)
                Set("Setup pending", $"Continue: {state.Steps.First(IsPending).Title}", $"/DomainSetup/Details/{setup!.Id}", "Continue", 2);
            else if (failures.Count > 0)
            {
                var failure = failures[0];
                // A failed SSL operation targets the app of its certificate, and SiteRepairs
                // targets the app with the operation's resource id. Both fall back to the primary
                // app, as do all other modules.
                var target = failure.Module == "SSL"
                    ? domainApps.FirstOrDefault(a => a.Id == domainCertificates.FirstOrDefault(c => c.Id == failure.ResourceId)?.HostingAppId) ?? app
                    : failure.Module == "SiteRepairs" ? domainApps.FirstOrDefault(a => a.Id == failure.ResourceId) ?? app : app;
                Set("Needs attention", $"Review the latest failed {failure.Module} operation.", FailureTarget(failure, domain.Id, target, zone is not null));
            }
            else if (latestOrder is not null)
                Set(latestOrder.Status is "Failed" or "Expired" ? "Needs attention" : "Certificate pending", $"Review DNS certificate validation: {latestOrder.Status}.", $"/DnsCertificates/Details/{latestOrder.Id}", "Continue", latestOrder.Status is "Failed" or "Expired" ? 1 : 2);
            else if (reports.Any(x => x.Report.Findings.Any(f => f.Status is "Fail" or "Warning")))
                Set("Needs attention", $"Review the saved diagnostic findings for {reports.First(x => x.Report.Findings.Any(f => f.Status is "Fail" or "Warning")).App.BindingHost} and recheck before applying repairs.", $"/SiteDiagnostics/Index/{reports.First(x => x.Report.Findings.Any(f => f.Status is "Fail" or "Warning")).App.Id}");
            else if (app == null)
                if (state?.Settings.CreateHosting == false) Set("Selected setup complete", "Review the requested services. Website hosting was not selected.", $"/Domains/Details/{domain.Id}", "View domain", 4);
                else Set("Setup needed", "Create website hosting for this domain.", $"/Hosting/Create?domainId={domain.Id}");
            else if (domainApps.Any(x => !websites.Any(w => w.HostingAppId == x.Id)))
            {
                // Reached only when app is non-null, so at least one app exists.
                var missing = domainApps.First(x => !websites.Any(w => w.HostingAppId == x.Id));
                Set("Setup needed", $"Configure hosting for {missing.BindingHost}.", Review("Websites", missing.Id, "configure"));
            }
            else if (domainApps.Any(a => a.DeploymentStatus != "Running"))
            {
                var notRunning = domainApps.First(a => a.DeploymentStatus != "Running");
                Set("Needs attention", $"Check the saved hosting state for {notRunning.BindingHost}.", $"/SiteDiagnostics/Index/{notRunning.Id}");
            }
            else if ((state?.Settings.CreateDns ?? true) && (domainSubs.Count == 0 || domainSubs.Count(x => published.Any(p => p.SubDomainRecordId == x.Id)) < domainSubs.Count))
                Set("Setup needed", domainSubs.Count == 0 ? "Add DNS records and verify public nameserver delegation." : "Publish or correct the remaining DNS records.", domainSubs.Count == 0 ? $"/SubDomains/Create?domainId={domain.Id}" : $"/SubDomains?domainId={domain.Id}");
            else if ((state?.Settings.CreateCertificate ?? true) && currentCertificates.Count == 0)
                Set("Setup needed", "Issue or install a current SSL certificate for this website.", $"/Ssl/LetsEncrypt?appId={app.Id}");
            else if (domainAccounts.Any(x => !mailboxes.Any(m => m.EmailAccountId == x.Id && m.State == "Provisioned")))
            {
                var pending = domainAccounts.First(x => !mailboxes.Any(m => m.EmailAccountId == x.Id && m.State == "Provisioned"));
                // Sync is offered when the account already has any mailbox record, even one that
                // is not provisioned; otherwise the link asks to provision.
                Set("Setup needed", $"Review mailbox provisioning for {pending.EmailAddress}.", Review("Email", pending.Id, mailboxes.Any(m => m.EmailAccountId == pending.Id) ? "sync" : "provision"));
            }
            else if (row.Issues.Count > 0)
                Set("Needs attention", "Review saved findings and run fresh diagnostics before applying a repair.", $"/SiteDiagnostics/Index/{reports.FirstOrDefault(x => x.Report.Findings.Any(f => f.Status is "Fail" or "Warning")).App?.Id ?? app.Id}");
            else if (reports.Count != domainApps.Count || reports.Any(x => x.Report.CheckedOn < DateTime.UtcNow.AddMinutes(-30) || !x.Report.Findings.Any(f => f.Status == "Pass")))
                Set("Verification needed", "Run fresh diagnostics; saved configuration does not confirm live site health.", $"/SiteDiagnostics/Index/{domainApps.First(IsUnverified).Id}", "Check site", 3);
            else
                Set("Last checks passed", "Review diagnostics or recheck the site when needed.", $"/SiteDiagnostics/Index/{app.Id}", "Check site", 4);
        }
        // Rows with the same priority are sorted by domain name.
        return rows.OrderBy(x => x.Priority).ThenBy(x => x.Domain.DomainName).ToList();
    }

    /// <summary>
    /// Maps a failed setup step key to a repair link. For the zone step, check or create is chosen
    /// by whether a zone is tracked, and unknown keys open the domain details.
    /// </summary>
    private static string? SetupTarget(string key, int domainId, HostingApp? app,
        List<SubDomainRecord> dns, List<EmailAccount> mail, List<CertificateRecord> certs, bool zone) => key switch
    {
        "hosting" when app is not null => Review("Websites", app.Id, "configure"),
        "hosting" => $"/Hosting/Create?domainId={domainId}",
        "zone" => Review("DNSZone", domainId, zone ? "check" : "create"),
        "dns" => dns.Count == 0 ? $"/SubDomains/Create?domainId={domainId}" : $"/SubDomains?domainId={domainId}",
        "maildomain" => Review("MailDomain", domainId, "check"),
        "mailbox" => mail.Count == 0 ? $"/Emails/Create?domainId={domainId}" : $"/Emails?domainId={domainId}",
        "certificate" => app is null ? $"/Hosting/Create?domainId={domainId}" : $"/Ssl/LetsEncrypt?appId={app.Id}",
        _ => $"/Domains/Details/{domainId}"
    };

    /// <summary>
    /// ResourceId is read according to the module, either an app, a record, an account or a
    /// certificate. SiteRepairs, SiteDiagnostics and other modules fall to the last arm, which uses
    /// the target app chosen by the caller.
    /// </summary>
    private static string FailureTarget(HostingOperation op, int domainId, HostingApp? app, bool zone) => op.Module switch
    {
        "Websites" => Review("Websites", op.ResourceId, "configure"),
        "DNSZone" => Review("DNSZone", domainId, zone ? "check" : "create"),
        "DNS" => $"/SubDomains/Edit/{op.ResourceId}",
        "Email" => $"/Emails/Edit/{op.ResourceId}",
        "MailDomain" => Review("MailDomain", domainId, "check"),
        "SSL" => app is null ? $"/Certificates/Edit/{op.ResourceId}" : $"/Ssl/LetsEncrypt?appId={app.Id}",
        _ => app is null ? $"/Domains/Details/{domainId}" : $"/SiteDiagnostics/Index/{app.Id}"
    };

    private static string ErrorMessage(HostingOperation op)
    {
        // Mail operations get a fixed message and their saved output is never shown.
        if (op.Module is "Email" or "MailDomain") return "Mail operation failed. Inspect SmarterMail configuration, permissions and partial changes. Passwords are not shown.";
        // The excerpt starts at the last FAILED marker, falling back to the hosting-creation
        // marker, and runs to the end of the output.
        var start = op.Output.LastIndexOf("\n\nFAILED\n", StringComparison.Ordinal);
        if (start < 0) start = op.Output.LastIndexOf("HOSTING CREATION FAILED\n", StringComparison.Ordinal);
        if (start < 0) return "This operation failed. Open its saved output for details before retrying.";
        var text = op.Output[start..].Trim();
        // Excerpts longer than 1000 characters are cut; for example, 1500 characters become the
        // first 1000 plus an ellipsis.
        return text.Length <= 1000 ? text : text[..1000] + "…";
    }
}
