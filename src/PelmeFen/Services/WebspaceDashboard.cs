/*
 * Builds the per-domain overview list for the dashboard. An optional case-insensitive search
 * matches domain or owner name, then apps, DNS records, mailboxes and certificates are each loaded
 * in one query by the matched ids and grouped in memory. Each domain also gets its latest
 * DomainSetup operation and a flag telling whether any requested setup step still needs
 * continuation.
 */
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;

namespace PelmeFen.Services;

public static class WebspaceDashboard
{
    public static async Task<List<DomainOverview>> LoadAsync(AppDbContext db, string? search = null)
    {
        IQueryable<DomainRecord> queryable = db.Domains.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both sides are lowercased, so "Shop" matches an owner named "shop" regardless of how
            // the database compares text.
            string term = search.Trim().ToLower();
            queryable = from d in queryable
                where d.DomainName.ToLower().Contains(term) || d.OwnerName.ToLower().Contains(term)
                select d;
        }
        List<DomainRecord> domains = await queryable.OrderBy((DomainRecord d) => d.DomainName).ToListAsync();
        // One query per related table, filtered by these ids, replaces one query per domain.
        List<int> ids = domains.Select((DomainRecord d) => d.Id).ToList();
        List<HostingApp> apps = await db.HostingApps.AsNoTracking().Where((HostingApp a) => ids.Contains(a.DomainRecordId)).OrderBy((HostingApp a) => a.Id).ToListAsync();
        List<SubDomainRecord> dns = await db.SubDomains.AsNoTracking().Where((SubDomainRecord a) => ids.Contains(a.DomainRecordId)).ToListAsync();
        List<EmailAccount> mail = await db.EmailAccounts.AsNoTracking().Where((EmailAccount a) => ids.Contains(a.DomainRecordId)).ToListAsync();
        List<CertificateRecord> certificates = await db.Certificates.AsNoTracking().Where((CertificateRecord a) => ids.Contains(a.DomainRecordId)).ToListAsync();
        // Not run on its own: it picks the highest operation Id per ResourceId among DomainSetup
        // operations and serves as the subquery for the next load.
        IQueryable<int> setupIds = from x in db.HostingOperations
            where x.Module == "DomainSetup" && ids.Contains(x.ResourceId)
            group x by x.ResourceId into g
            select g.Max((HostingOperation x) => x.Id);
        List<HostingOperation> setups = await db.HostingOperations.AsNoTracking().Where((HostingOperation x) => setupIds.Contains(x.Id)).ToListAsync();
        return domains.Select((DomainRecord d) => new DomainOverview
        {
            Domain = d,
            Applications = apps.Where((HostingApp a) => a.DomainRecordId == d.Id).ToList(),
            DnsRecords = dns.Where((SubDomainRecord a) => a.DomainRecordId == d.Id).ToList(),
            Mailboxes = mail.Where((EmailAccount a) => a.DomainRecordId == d.Id).ToList(),
            Certificates = certificates.Where((CertificateRecord a) => a.DomainRecordId == d.Id).ToList()
        }).Select(delegate(DomainOverview item)
        {
            // Each domain has at most one match, since every ResourceId contributes only its
            // maximum Id.
            HostingOperation setup = setups.FirstOrDefault((HostingOperation x) => x.ResourceId == item.Domain.Id);
            if (setup != null)
            {
                item.SetupId = setup.Id;
                item.SetupStatus = setup.Status;
                try
                {
                    DomainSetupState state = DomainSetupService.Read(setup);
                    // Steps that were not requested are ignored; any requested step that is
                    // Pending, Failed, Running or Blocked means setup must continue.
                    item.SetupNeedsContinuation = state.Steps.Any((DomainSetupStep x) => DomainSetupService.IsRequested(state.Settings, x.Key) && x.Status is "Pending" or "Failed" or "Running" or "Blocked");
                }
                catch (Exception ex) when (ex is System.Text.Json.JsonException || ex is InvalidOperationException)
                {
                    // State that cannot be read counts as unfinished, so the domain is offered for
                    // continuation instead of looking complete.
                    item.SetupNeedsContinuation = true;
                }
            }
            return item;
        })
            .ToList();
    }
}
