/*
 * Guards POST requests to the inventory controllers before the action runs. For a Delete with an
 * integer id, it first checks for dependent rows based on the controller route value, and if any
 * exist it redirects to Index with a TempData message. For a post that carries an "item" argument,
 * it normalizes string properties, resolves the selected domain, and runs checks specific to the
 * model's type, writing errors into ModelState. If any error results for one of the six handled
 * model types, the action's view is re-rendered with a domain list instead of calling next;
 * otherwise the action executes.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PelmeFen.Services;

public class HostingValidationFilter : IAsyncActionFilter
{
    /// <summary>
    /// Serves both the delete-reference checks and the uniqueness and conflict queries below.
    /// </summary>
    private readonly AppDbContext db;
    /// <summary>
    /// Used only for the exclusive physical-path check on HostingApp.
    /// </summary>
    private readonly HostingPaths paths;

    public HostingValidationFilter(AppDbContext db, HostingPaths paths)
    {
        this.db = db;
        this.paths = paths;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // The guard applies only when "id" binds to an int; otherwise, or when nothing references
        // the row, flow falls through to the model checks.
        if (context.Controller is Controller controller && HttpMethods.IsPost(context.HttpContext.Request.Method) && context.ActionDescriptor.RouteValues["action"] == "Delete" && context.ActionArguments.TryGetValue("id", out var deleteIdValue) && deleteIdValue is int deleteId)
        {
            // Controllers not listed map to false, so their deletes go ahead. A HostingApp whose
            // own status is Configured or Running counts as referenced even with no
            // ProvisionedWebsites row.
            bool referenced = context.ActionDescriptor.RouteValues["controller"] switch
            {
                "SubDomains" => await db.PublishedDnsRecords.AnyAsync(x => x.SubDomainRecordId == deleteId),
                "Emails" => await db.MailboxCredentials.AnyAsync(x => x.EmailAccountId == deleteId) || await db.ProvisionedMailboxes.AnyAsync(x => x.EmailAccountId == deleteId),
                "HostingApps" => await db.HostingApps.AnyAsync(x => x.Id == deleteId && (x.DeploymentStatus == "Configured" || x.DeploymentStatus == "Running")) || await db.ProvisionedWebsites.AnyAsync(x => x.HostingAppId == deleteId),
                "HostingFolders" => await db.HostingApps.AnyAsync(x => x.HostingFolderSettingId == deleteId),
                "Domains" => await db.SubDomains.AnyAsync(x => x.DomainRecordId == deleteId) || await db.EmailAccounts.AnyAsync(x => x.DomainRecordId == deleteId) || await db.HostingApps.AnyAsync(x => x.DomainRecordId == deleteId) || await db.Certificates.AnyAsync(x => x.DomainRecordId == deleteId) || await db.ManagedDnsZones.AnyAsync(x => x.DomainRecordId == deleteId),
                _ => false
            };
            // Setting Result and returning without next() short-circuits the request, so the
            // action never runs.
            if (referenced) { controller.TempData["Message"] = "Remove the related services or applied server configuration before deleting this record."; context.Result = controller.RedirectToAction("Index"); return; }
        }
        // With no "item" argument, model is null and the request passes straight through.
        context.ActionArguments.TryGetValue("item", out var model);
        if (!HttpMethods.IsPost(context.HttpContext.Request.Method) || context.Controller is not Controller c || model is null)
        {
            await next();
            return;
        }

        void AddError(string field, string message) => c.ModelState.AddModelError(field, message);

        // Null writable strings become empty so the later Trim, ToLower and Length calls do not
        // throw.
        foreach (var property in model.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite))
        {
            if (property.GetValue(model) is null) property.SetValue(model, string.Empty);
        }

        var domainIdValue = model.GetType().GetProperty("DomainRecordId")?.GetValue(model);
        // The "as" cast yields null when the property is missing, null or not an int. An id with
        // no matching row adds an error but leaves domain null, which skips every domain-dependent
        // check below.
        var domainId = domainIdValue as int?;
        var domain = domainId is null ? null : await db.Domains.FindAsync(domainId.Value);
        if (domainId is not null && domain is null) AddError("DomainRecordId", "Select an existing domain first.");

        if (model is DomainRecord d)
        {
            // For example, " Example.COM. " becomes "example.com" before validation, so the
            // uniqueness query compares normalized names.
            d.DomainName = d.DomainName.Trim().TrimEnd('.').ToLowerInvariant();
            if (!HostingInput.IsDomain(d.DomainName)) AddError("DomainName", "Enter a valid domain without a URL scheme or path.");
            if (await db.Domains.AnyAsync(x => x.DomainName == d.DomainName && x.Id != d.Id)) AddError("DomainName", "This domain already exists.");
            // A managed zone under this id with a different name means the post is a rename, which
            // is refused.
            if (await db.ManagedDnsZones.AnyAsync(x => x.DomainRecordId == d.Id && x.DomainName != d.DomainName))
                AddError("DomainName", "Remove the managed DNS zone before renaming this domain.");
            if (d.ExpiryDate < d.RegisteredOn) AddError("ExpiryDate", "Expiry must follow registration.");
        }
        else if (model is SubDomainRecord s)
        {
            s.RecordType = s.RecordType.ToUpperInvariant();
            s.HostName = s.HostName.Trim().ToLowerInvariant();
            s.TargetValue = s.TargetValue.Trim();
            // Collapses runs of spaces, e.g. "10   mail.example.com" to "10 mail.example.com", so
            // the duplicate check compares values in one spacing.
            if (s.RecordType is "MX" or "SRV") s.TargetValue = string.Join(' ', s.TargetValue.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            var dnsError = HostingInput.DnsError(s);
            if (dnsError.Length > 0) AddError("TargetValue", dnsError);
            // With no resolved domain the zone compares to "", so any published row for this
            // record triggers the error.
            if (await db.PublishedDnsRecords.AnyAsync(x => x.SubDomainRecordId == s.Id && x.Zone != (domain == null ? "" : domain.DomainName)))
                AddError("DomainRecordId", "Remove the published record before moving it to another DNS zone.");
            // One query, reused by the next two checks, that excludes the record itself and
            // disabled siblings.
            var domainRecords = db.SubDomains.Where(x => x.DomainRecordId == s.DomainRecordId && x.HostName == s.HostName && x.Id != s.Id && x.Status != "Disabled");
            // When the submitted type is CNAME, any sibling conflicts; otherwise only a CNAME
            // sibling does. A disabled submission skips this check, but not the duplicate check
            // below.
            if ((s.Status != "Disabled") && await domainRecords.AnyAsync(x => x.RecordType == "CNAME" || s.RecordType == "CNAME")) AddError("RecordType", "A CNAME cannot coexist with another record at the same host.");
            if (s.HostName == "@" && s.RecordType == "CNAME") AddError("RecordType", "Use A or AAAA at the zone root; a root CNAME conflicts with SOA and NS records.");
            if (await domainRecords.AnyAsync(x => x.RecordType == s.RecordType && x.TargetValue == s.TargetValue)) AddError("TargetValue", "This DNS record already exists.");
        }
        else if (model is EmailAccount a)
        {
            a.EmailAddress = a.EmailAddress.Trim().ToLowerInvariant();
            if (!new EmailAddressAttribute().IsValid(a.EmailAddress) || a.EmailAddress.Any(char.IsControl)) AddError("EmailAddress", "Enter a valid email address.");
            if (domain != null && !a.EmailAddress.EndsWith("@" + domain.DomainName, StringComparison.OrdinalIgnoreCase))
                AddError("EmailAddress", "The email address must belong to the selected domain.");
            if (await db.EmailAccounts.AnyAsync(x => x.EmailAddress == a.EmailAddress && x.Id != a.Id)) AddError("EmailAddress", "This mailbox already exists.");
            // Compares the submitted address and domain with the stored row, and applies only once
            // credentials exist for this account.
            if (await db.MailboxCredentials.AnyAsync(x => x.EmailAccountId == a.Id) && await db.EmailAccounts.AnyAsync(x => x.Id == a.Id && (x.EmailAddress != a.EmailAddress || x.DomainRecordId != a.DomainRecordId))) AddError("EmailAddress", "Remove the provisioned mailbox before changing its address or domain.");
            if (await db.ProvisionedMailboxes.AnyAsync(x => x.EmailAccountId == a.Id && x.EmailAddress != a.EmailAddress)) AddError("EmailAddress", "A provisioned SmarterMail mailbox cannot be renamed from its saved inventory record.");
            if (a.Status is not ("Active" or "Locked" or "Disabled")) AddError("Status", "Choose Active, Locked, or Disabled.");
            // Accepts one to six digits without a leading zero, optional whitespace, then MB or GB
            // in any case: "5gb" passes, while "0 MB" and "1.5 GB" fail.
            if (!Regex.IsMatch(a.MailboxSize, @"^[1-9][0-9]{0,5}\s*(MB|GB)$", RegexOptions.IgnoreCase)) AddError("MailboxSize", "Enter a quota such as 500 MB or 5 GB.");
        }
        else if (model is CertificateRecord cert)
        {
            // An empty name defaults to the selected domain before validation.
            if (cert.CommonName.Length == 0 && domain != null) cert.CommonName = domain.DomainName;
            // "*.example.com" is validated as "example.com"; the membership check below uses the
            // full name, which ends with ".example.com".
            var host = cert.CommonName.StartsWith("*.") ? cert.CommonName[2..] : cert.CommonName;
            if (!HostingInput.IsDomain(host)) AddError("CommonName", "Enter a valid certificate hostname.");
            if (domain != null && cert.CommonName != domain.DomainName && !cert.CommonName.EndsWith("." + domain.DomainName, StringComparison.OrdinalIgnoreCase))
                AddError("CommonName", "Certificate name must belong to the selected domain.");
            // A default date counts as unset, so the order check runs only when both dates are
            // present.
            if (cert.ValidTo != default && cert.ValidFrom != default && cert.ValidTo < cert.ValidFrom) AddError("ValidTo", "Certificate expiry must follow its start date.");
        }
        else if (model is HostingApp app)
        {
            // A second character of ':' (as in "C:\sites\app") selects IIS, anything else Nginx. A
            // conflict surfaces as InvalidOperationException and becomes a field error.
            if (!string.IsNullOrWhiteSpace(app.PhysicalPath))
                try { await paths.EnsureExclusiveAsync(app, new(app.PhysicalPath.Length > 1 && app.PhysicalPath[1] == ':' ? "IIS" : "Nginx", app.HostingRootFolder, app.PhysicalPath, "Saved hosting settings")); }
                catch (InvalidOperationException error) { AddError("PhysicalPath", error.Message); }
            // A blank host defaults to the domain name and is then validated like any other value.
            if (string.IsNullOrWhiteSpace(app.BindingHost) && domain != null) app.BindingHost = domain.DomainName;
            if (!HostingInput.IsDomain(app.BindingHost)) AddError("BindingHost", "Enter a valid binding hostname.");
            if (app.Port is < 1 or > 65535) AddError("Port", "Port must be between 1 and 65535.");
            if (domain != null && app.BindingHost != domain.DomainName && !app.BindingHost.EndsWith("." + domain.DomainName, StringComparison.OrdinalIgnoreCase)) AddError("BindingHost", "Host must belong to the selected domain.");
        }
        else if (model is HostingFolderSetting folder)
        {
            try
            {
                // Sample domain values exercise the folder settings; results are discarded and any
                // InvalidOperationException becomes a HostingRootFolder error.
                var engine = HostingPaths.Engine(folder.OperatingSystem);
                HostingPaths.FolderName(folder, "example.com", "www.example.com", "example");
                if (engine == "IIS") WindowsHostingService.WebsitePath(folder.HostingRootFolder, null, "example.com");
                else if (!Regex.IsMatch(folder.HostingRootFolder, @"^/[a-zA-Z0-9_./-]+$") || folder.HostingRootFolder.Split('/').Contains("..")) AddError("HostingRootFolder", "Enter an absolute Linux folder path without traversal or special characters.");
            }
            catch (InvalidOperationException error) { AddError("HostingRootFolder", error.Message); }
        }

        // Models of other types go on to the action even when ModelState holds errors.
        if (!c.ModelState.IsValid && model is DomainRecord or SubDomainRecord or EmailAccount or CertificateRecord or HostingApp or HostingFolderSetting)
        {
            // The re-rendered form needs its domain dropdown again, and the view name comes from
            // the action route value.
            c.ViewBag.Domains = new SelectList(await db.Domains.OrderBy(x => x.DomainName).ToListAsync(), "Id", "DomainName");
            context.Result = c.View(context.ActionDescriptor.RouteValues["action"], model);
        }
        else await next();
    }
}
