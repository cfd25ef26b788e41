/*
 * Runs the SSL certificate workflows: requesting Let's Encrypt certificates with HTTP or DNS
 * validation, installing stored certificate material on a website, and registering certificates
 * already in the Windows local machine store. Each POST action collects its checks in ModelState,
 * and only a fully valid request changes the database. Let's Encrypt requests do that change
 * inside the shared HostingExecutionLock gate. The actual work is not done here; the actions
 * redirect to the HostingOperations Prepare step or to DNS certificate details. Every re-rendered
 * form first calls Choices to rebuild its ViewBag lists, and Store ends by redirecting into
 * Install, so store certificates pass the same install checks.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Data;
using PelmeFen.Models;
using PelmeFen.Services;
namespace PelmeFen.Controllers;
public class SslController : Controller
{
    private readonly AppDbContext _db; private readonly IConfiguration _configuration; private readonly HostingControlService _hosting; private readonly IWindowsCertificateStore _certificateStore; private readonly DnsCertificateService _dnsCertificates;
    public SslController(AppDbContext db, IConfiguration config, HostingControlService hosting, IWindowsCertificateStore certificateStore, DnsCertificateService dnsCertificates) { _db=db; _configuration=config; _hosting=hosting; _certificateStore=certificateStore; _dnsCertificates=dnsCertificates; }
    /// <summary>
    /// appId falls back to 0, meaning no website is preselected, and the contact email is empty
    /// when HostingAgent:AcmeEmail is not configured.
    /// </summary>
    public async Task<IActionResult> LetsEncrypt(int? appId) { await Choices(); return View(new LetsEncryptRequest{HostingAppId=appId??0,ContactEmail=_configuration["HostingAgent:AcmeEmail"]??""}); }
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> LetsEncrypt(LetsEncryptRequest item)
    {
        // The method must be exactly "Http" or "Dns"; wildcard and staging requests are accepted
        // only with "Dns", and all three errors can accumulate on one submit.
        if (item.ValidationMethod is not ("Http" or "Dns")) ModelState.AddModelError(nameof(item.ValidationMethod), "Choose HTTP or DNS validation.");
        if (item.IncludeWildcard && item.ValidationMethod != "Dns") ModelState.AddModelError(nameof(item.ValidationMethod), "Wildcard certificates require DNS-01 validation.");
        if (item.UseStaging && item.ValidationMethod != "Dns") ModelState.AddModelError(nameof(item.UseStaging), "Use the DNS workflow for staging requests.");
        // The DNS path skips every website check below and hands the whole request to
        // DnsCertificateService.DraftAsync.
        if (item.ValidationMethod=="Dns")
        {
            if (ModelState.IsValid)
            {
                // The gate is taken only after validation passes and is released in finally,
                // whether drafting redirects or throws; an InvalidOperationException becomes a
                // form error instead of a failed request.
                await HostingExecutionLock.Gate.WaitAsync();
                try { var order=await _dnsCertificates.DraftAsync(item); return RedirectToAction(nameof(DnsCertificatesController.Details),"DnsCertificates",new{id=order.Id}); }
                catch(InvalidOperationException ex){ ModelState.AddModelError(string.Empty,ex.Message); }
                finally { HostingExecutionLock.Gate.Release(); }
            }
            await Choices(); return View(item);
        }
        var app=await _db.HostingApps.Include(x=>x.DomainRecord).SingleOrDefaultAsync(x=>x.Id==item.HostingAppId);
        if (app is null || app.DomainRecord is null || !HostingInput.IsDomain(app.BindingHost) || !app.BindingHost.Contains('.') || IPAddress.TryParse(app.BindingHost,out _)) ModelState.AddModelError(nameof(item.HostingAppId),"Select a website with a public DNS hostname.");
        else if (app.HttpPort == 443) ModelState.AddModelError(nameof(item.HostingAppId),"Configure HTTP hosting on port 80 first. Port 443 is for the HTTPS binding created by certificate installation.");
        // This runs even when an earlier error was added; with live execution on, the site must
        // already have a ProvisionedWebsites row.
        if (app is not null && _hosting.ExecutionEnabled && !await _db.ProvisionedWebsites.AnyAsync(x=>x.HostingAppId==app.Id)) ModelState.AddModelError(nameof(item.HostingAppId),"Create/configure hosting for this website before requesting a live certificate.");
        // Fail before queueing or mutating state when no controlled ACME tool/runtime is available.
        if (_hosting.ExecutionEnabled && _configuration["HostingAgent:Provider"]=="Windows")
        {
            // The default wacs.exe path applies only when the setting is absent, and either path
            // must be fully qualified and exist on disk.
            var winAcme=_configuration["HostingAgent:WinAcmeExecutable"] ?? @"C:\Program Files\win-acme\wacs.exe";
            if (!Path.IsPathFullyQualified(winAcme) || !System.IO.File.Exists(winAcme)) ModelState.AddModelError(string.Empty,$"win-acme is missing at '{winAcme}'. Install it and set HostingAgent:WinAcmeExecutable to the absolute wacs.exe path before issuing a certificate.");
        }
        // All checks finish before the lock is taken, so an invalid form never waits on other
        // hosting work.
        if (!ModelState.IsValid){ await Choices(); return View(item); }
        await HostingExecutionLock.Gate.WaitAsync();
        try
        {
            // Picks the newest Let's Encrypt record, by highest Id, for this website whose
            // CommonName equals the current binding host.
            var certificate=await _db.Certificates.Where(x=>x.HostingAppId==app!.Id && x.CertificateType=="Let's Encrypt" && x.CommonName==app.BindingHost).OrderByDescending(x=>x.Id).FirstOrDefaultAsync();
            var names=CertificateNames.ForRequest(app!,item);
            // A single-SAN row is not a reusable base when the requester adds or swaps DNS names.
            if (certificate is not null && (CertificateMaterial.HasMaterial(certificate) && !(string.IsNullOrEmpty(certificate.SubjectAlternativeNames)?new[]{certificate.CommonName}:certificate.SubjectAlternativeNames.Split(',')).OrderBy(n=>n).SequenceEqual(names.OrderBy(n=>n),StringComparer.OrdinalIgnoreCase))) certificate=null;
            // "renew" is chosen only when the reused record has material; pending or newly created
            // records get "issue".
            var action = certificate is not null && CertificateMaterial.HasMaterial(certificate) ? "renew" : "issue";
            if (certificate is null) { certificate=new CertificateRecord{DomainRecordId=app!.DomainRecordId,HostingAppId=app.Id,CommonName=app.BindingHost,CertificateType="Let's Encrypt",Issuer="Let's Encrypt",Status="Pending"}; _db.Certificates.Add(certificate); }
            // The SAN list and contact email are rewritten on every request, so a reused pending
            // record takes the latest names and email.
            certificate.SubjectAlternativeNames=string.Join(',',CertificateNames.ForRequest(app!,item));
            certificate.AcmeContactEmail=item.ContactEmail.Trim();
            // Saving before the redirect gives a new record its Id, which Prepare receives as
            // resourceId.
            await _db.SaveChangesAsync();
            return RedirectToAction("Prepare","HostingOperations",new{module="SSL",resourceId=certificate.Id,operation=action});
        }
        finally { HostingExecutionLock.Gate.Release(); }
    }
    public async Task<IActionResult> Install(int? certificateId, int? appId)
    {
        var certificate = certificateId.HasValue ? await _db.Certificates.FindAsync(certificateId.Value) : null;
        // Without appId, the website is found through the certificate's domain and CommonName.
        // Websites with a provisioned hosting row sort first because true orders above false.
        var app = appId.HasValue ? await _db.HostingApps.FindAsync(appId.Value)
            : certificate is null ? null
            : await _db.HostingApps.Where(x => x.DomainRecordId == certificate.DomainRecordId && x.BindingHost == certificate.CommonName).OrderByDescending(x => _db.ProvisionedWebsites.Any(p => p.HostingAppId == x.Id)).FirstOrDefaultAsync();
        await Choices();
        // A HostingAppId already stored on the certificate takes precedence over the resolved
        // website; 0 leaves the field unselected.
        return View(new InstallCertificateRequest { CertificateId = certificate?.Id ?? 0, HostingAppId = certificate?.HostingAppId ?? app?.Id ?? 0 });
    }
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Install(InstallCertificateRequest item)
    {
        var certificate = await _db.Certificates.FindAsync(item.CertificateId);
        var app = await _db.HostingApps.FindAsync(item.HostingAppId);
        // Let's Encrypt staging certificates use an untrusted staging issuer.
        // They are useful for rehearsal, but must not be installed on websites.
        if (certificate?.IsStaging ?? false)
            ModelState.AddModelError(nameof(item.CertificateId), "Staging certificates are not publicly trusted and cannot be installed through the production workflow.");
        // Errors accumulate, so a missing certificate also produces the website error on the next
        // check.
        if (certificate is null || !CertificateMaterial.HasMaterial(certificate)) ModelState.AddModelError(nameof(item.CertificateId), "Import a certificate and matching key, or issue a certificate first. An inventory record alone cannot be installed.");
        if (app is null || certificate is null || app.DomainRecordId != certificate.DomainRecordId) ModelState.AddModelError(nameof(item.HostingAppId), "Choose a website belonging to the certificate's domain.");
        if (certificate is not null && app is not null && ModelState.IsValid)
        {
            try
            {
                // Machine-store records are recognised by their path prefix and validated by the
                // thumbprint after the last backslash, for example "Cert:\LocalMachine\My\ABC123"
                // gives "ABC123". Every other record is validated as PEM material against the
                // host.
                if (certificate.CertificatePath.StartsWith(@"Cert:\LocalMachine\My\",StringComparison.OrdinalIgnoreCase)) _certificateStore.Validate(certificate.CertificatePath.Split('\\').Last(),app.BindingHost);
                else CertificateMaterial.ValidatePem(certificate,app.BindingHost);
                // Thrown inside the try so the catch below shows it as an ordinary form error.
                if (_hosting.ExecutionEnabled && !await _db.ProvisionedWebsites.AnyAsync(x=>x.HostingAppId==app.Id)) throw new InvalidOperationException("Create/configure the selected website before installing SSL.");
                // The certificate is bound to the chosen website before the install operation is
                // prepared.
                certificate.HostingAppId=app.Id; await _db.SaveChangesAsync();
                return RedirectToAction("Prepare","HostingOperations",new{module="SSL",resourceId=certificate.Id,operation="install"});
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
            {
                // Cryptographic failures get a generic message; the other listed exceptions show
                // their own message.
                ModelState.AddModelError(string.Empty, ex is System.Security.Cryptography.CryptographicException ? "The certificate or private key could not be validated." : ex.Message);
            }
        }
        await Choices();
        return View(item);
    }
    public async Task<IActionResult> Store(int? appId)
    {
        await StoreChoices(appId);
        return View(new StoreCertificateRequest { HostingAppId=appId ?? 0 });
    }
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Store(StoreCertificateRequest item)
    {
        // Store POSTs are rejected with 400 unless the configured provider is exactly "Windows".
        if (_configuration["HostingAgent:Provider"] != "Windows") return BadRequest("Machine-store certificates require the Windows provider.");
        var app=await _db.HostingApps.FindAsync(item.HostingAppId);
        if (app is null) ModelState.AddModelError(nameof(item.HostingAppId), "Select an existing website.");
        if (ModelState.IsValid)
        {
            try
            {
                // The record path is built from the thumbprint returned by Validate, not from the
                // submitted text.
                var material=_certificateStore.Validate(item.Thumbprint,app!.BindingHost);
                var path=@"Cert:\LocalMachine\My\"+material.Thumbprint;
                // Matching on website and path makes re-registering the same thumbprint update the
                // existing row instead of adding a duplicate.
                var record=await _db.Certificates.FirstOrDefaultAsync(x=>x.HostingAppId==app.Id && x.CertificatePath==path);
                if (record is null){ record=new CertificateRecord{DomainRecordId=app.DomainRecordId,HostingAppId=app.Id,CommonName=app.BindingHost,CertificateType="Windows certificate store",CertificatePath=path}; _db.Certificates.Add(record);}
                // Issuer and validity dates are refreshed from the store on each registration, and
                // the record is marked Active.
                record.Issuer=material.Issuer; record.ValidFrom=material.ValidFrom; record.ValidTo=material.ValidTo; record.Status="Active";
                await _db.SaveChangesAsync();
                // Continues into the GET Install form with both the certificate and the website
                // preselected.
                return RedirectToAction(nameof(Install),new{certificateId=record.Id,appId=app.Id});
            }
            catch(Exception ex) when(ex is InvalidOperationException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException){ ModelState.AddModelError(string.Empty,ex.Message); }
        }
        await StoreChoices(item.HostingAppId); return View(item);
    }
    /// <summary>
    /// Fills the website and certificate lists and the flags and tool text that the views read from
    /// ViewBag.
    /// </summary>
    private async Task Choices()
    {
        var sites=await _db.HostingApps.AsNoTracking().OrderBy(x=>x.BindingHost).ToListAsync(); ViewBag.Websites=sites.Select(x=>new SelectListItem($"{x.BindingHost} - {x.ApplicationName}",x.Id.ToString())).ToList();
        var certificates=await _db.Certificates.AsNoTracking().OrderByDescending(x=>x.ValidTo).ToListAsync();
        // Installable choices leave out staging records and records without material. The newest
        // ValidTo comes first, and the date is blank when ValidTo is null.
        ViewBag.Certificates=certificates.Where(x=>!x.IsStaging && CertificateMaterial.HasMaterial(x)).Select(x=>new SelectListItem($"{x.CommonName} - {x.CertificateType} - {x.ValidTo?.ToString("yyyy-MM-dd")}",x.Id.ToString())).ToList();
        ViewBag.LiveEnabled=_hosting.ExecutionEnabled; ViewBag.Windows=_configuration["HostingAgent:Provider"]=="Windows";
        // Shows the win-acme path on Windows, using the same default as the POST check, and a
        // Certbot description for any other provider.
        ViewBag.AcmeTool=_configuration["HostingAgent:Provider"]=="Windows"?(_configuration["HostingAgent:WinAcmeExecutable"]??@"C:\Program Files\win-acme\wacs.exe"):"Certbot with the installed Nginx/Apache plugin";
    }
    private async Task StoreChoices(int? appId)
    {
        await Choices();
        var app=appId.HasValue ? await _db.HostingApps.FindAsync(appId.Value) : null;
        // The store listing is filtered by the selected website's host, or gets null when none is
        // chosen. Listing failures become a form error and an empty list, so the page still
        // renders.
        try{ViewBag.StoreCertificates=_certificateStore.List(app?.BindingHost).Select(c=>new SelectListItem($"{c.Subject} - {c.ValidTo:yyyy-MM-dd} - {c.Thumbprint}",c.Thumbprint)).ToList();}
        catch(Exception ex) when(ex is InvalidOperationException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException){ModelState.AddModelError(string.Empty,ex.Message);ViewBag.StoreCertificates=new List<SelectListItem>();}
    }
}
