/*
 * Runs a complete domain setup as a series of separately executed steps, keeping their progress as
 * JSON in one HostingOperation's Output. StartAsync validates the request, saves or reuses the
 * domain and builds the step list, marking work that already exists as Succeeded. ApproveAsync
 * records who approved and a hash of the approved selections. AdvanceAsync then runs a single step
 * per call through RunStep, and RetryFailedAsync requeues failed steps. Every mutating method
 * holds HostingExecutionLock.Gate, so only one of them changes saved state at a time. Each server
 * change goes through Apply, which writes its own operation log entry.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using PelmeFen.Data;
using PelmeFen.Models;
namespace PelmeFen.Services;
/// <summary>Service-by-service orchestration built on existing plan/apply actions. No step starts automatically.</summary>
public class DomainSetupService(AppDbContext db,HostingControlService control,AutomaticHostingService automatic,IConfiguration config)
{
 /// <summary>
 /// Maps a step key to whether the saved selections include it. "domain" is always selected, and a
 /// mail domain counts only when a mailbox is also wanted.
 /// </summary>
 public static bool IsRequested(DomainSetupRequest r,string key)=>key switch
 {
  "domain"=>true,
  "hosting"=>r.CreateHosting,
  "zone" or "dns"=>r.CreateDns,
  "maildomain"=>r.CreateMailbox&&r.CreateMailDomain,
  "mailbox"=>r.CreateMailbox,
  "certificate"=>r.CreateCertificate,
  _=>false
 };
 /// <summary>
 /// Turns unselected steps that have not run into Skipped, so later selection changes never leave
 /// stale pending work. Steps that are Running or Succeeded are left unchanged.
 /// </summary>
 static void EnforceSelections(DomainSetupState state)
 {
  foreach(var step in state.Steps)
   if(!IsRequested(state.Settings,step.Key)&&step.Status is "Pending" or "Failed" or "Blocked"){step.Status="Skipped";step.Message="Not requested; no changes made.";}
 }
 public bool Enabled=>control.ExecutionEnabled;
 /// <summary>
 /// Hex SHA-256 of the serialized settings, hosting path and provider. Changing any of these after
 /// approval produces a different hash, so Approved returns false.
 /// </summary>
 public static string Scope(DomainSetupState state)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{state.Settings,state.HostingPath,state.Provider}))));
 /// <summary>
 /// Every condition must hold, including a scope that matches the current state. A missing approver
 /// or approval time fails the check.
 /// </summary>
 public static bool Approved(DomainSetupState state)=>state.Settings.ApproveSetup && state.ApprovedOn.HasValue && !string.IsNullOrWhiteSpace(state.ApprovedBy) && state.ApprovedScope==Scope(state);
 public async Task ApproveAsync(int id,string requestId,string actor,bool approved)
 {
  // Approver checks run before the lock is taken, so rejected calls never wait on it.
  if(!approved || string.IsNullOrWhiteSpace(actor) || !await db.PanelAdmins.AnyAsync(x=>x.UserName==actor))throw new InvalidOperationException("A panel administrator must approve this domain's selected services.");
  await HostingExecutionLock.Gate.WaitAsync();try{
   var operation=await db.HostingOperations.SingleOrDefaultAsync(x=>x.Id==id && x.Module=="DomainSetup")??throw new InvalidOperationException("Setup not found.");
   var state=Read(operation);
   // The matching request id ties the approval to the selections the approver reviewed.
   if(state.Settings.RequestId!=requestId || state.Steps.Any(x=>x.Status=="Running"))throw new InvalidOperationException("Setup changed or is running; review its saved selections first.");
   // ApproveSetup is set before Scope is computed because it is part of the hashed settings.
   state.Settings.ApproveSetup=true;state.ApprovedBy=actor;state.ApprovedOn=DateTime.UtcNow;state.ApprovedScope=Scope(state);
   operation.Output=JsonSerializer.Serialize(state);await db.SaveChangesAsync();
  }finally{HostingExecutionLock.Gate.Release();}
 }
 public static DomainSetupState Read(HostingOperation operation)=>JsonSerializer.Deserialize<DomainSetupState>(operation.Output)??throw new InvalidOperationException("Invalid setup state.");
 public async Task<int>StartAsync(DomainSetupRequest request)
 {
  // Throws ValidationException for any attribute failure on any property before the lock is taken.
  Validator.ValidateObject(request,new ValidationContext(request),true);
  await HostingExecutionLock.Gate.WaitAsync();try{
  var existing=await db.HostingOperations.SingleOrDefaultAsync(x=>x.RequestId==request.RequestId);
 // Reusing a request id is idempotent for setups and returns the earlier setup's id, but it is
 // refused when that id belongs to another module.
 if(existing is not null)return existing.Module=="DomainSetup"?existing.Id:throw new InvalidOperationException("Request already used.");
 // A domain-only setup is still allowed while live execution is disabled.
 if(!Enabled && (request.CreateHosting || request.CreateDns || request.CreateMailbox || request.CreateCertificate))throw new InvalidOperationException("Live execution is disabled. Enable the configured hosting provider before starting complete setup. Individual inventory forms remain available.");
 if(!request.ApproveSetup)throw new InvalidOperationException("Approve the listed server changes before starting setup.");
 // Example: " Example.COM. " becomes "example.com".
 request.DomainName=request.DomainName.Trim().TrimEnd('.').ToLowerInvariant();
 // Requiring a dot and rejecting IP literals excludes single-label names and bare addresses.
 if(!HostingInput.IsDomain(request.DomainName)||!request.DomainName.Contains('.')||IPAddress.TryParse(request.DomainName,out _))throw new InvalidOperationException("Enter a public domain name without a URL or path.");
 var existingDomain=request.ExistingDomainId>0?await db.Domains.SingleOrDefaultAsync(x=>x.Id==request.ExistingDomainId):null;
 if(request.ExistingDomainId>0 && (existingDomain is null || existingDomain.DomainName!=request.DomainName))throw new InvalidOperationException("Select the existing domain without renaming it.");
 if(existingDomain is null && await db.Domains.AnyAsync(x=>x.DomainName==request.DomainName))throw new InvalidOperationException("This domain already exists. Open its Full setup button to configure or continue it.");
 if(existingDomain is not null){
  // Only the newest setup for the domain is considered. It is returned instead of a new one while
  // any selected step is still unfinished.
  var resumable=await db.HostingOperations.AsNoTracking().Where(x=>x.Module=="DomainSetup"&&x.ResourceId==existingDomain.Id).OrderByDescending(x=>x.Id).FirstOrDefaultAsync();
  if(resumable is not null){
   var saved=Read(resumable);
   if(saved.Steps.Any(x=>IsRequested(saved.Settings,x.Key) && x.Status is "Pending" or "Failed" or "Running" or "Blocked"))return resumable.Id;
  }
 }
 var existingApp=existingDomain is null?null:await db.HostingApps.SingleOrDefaultAsync(x=>x.DomainRecordId==existingDomain.Id && x.BindingHost==existingDomain.DomainName);
 // Counts as hosted only if the app bound to the domain name has a provisioned website and is
 // Running or Configured.
 var hosted=existingApp is not null && await db.ProvisionedWebsites.AnyAsync(x=>x.HostingAppId==existingApp.Id) && existingApp.DeploymentStatus is "Running" or "Configured";
 if((request.CreateHosting||request.CreateDns)&&!IPv4(request.WebsiteAddress))throw new InvalidOperationException("Enter the website server's public IPv4 address.");
 if(request.CreateCertificate && !request.CreateHosting && !hosted)throw new InvalidOperationException("Select website hosting before requesting a certificate, or configure the existing website first.");
 if(request.CreateCertificate&&(!new EmailAddressAttribute().IsValid(request.ContactEmail)||!request.AcceptAcmeTerms))throw new InvalidOperationException("Provide an ACME contact email and accept Let's Encrypt's terms.");
 // Nameservers may be separated by commas, semicolons or spaces, and each one must pass the domain
 // check.
 if(request.CreateDns&&(string.IsNullOrWhiteSpace(request.NameServers)||!request.NameServers.Split(new[]{',',';',' '},StringSplitOptions.RemoveEmptyEntries).All(HostingInput.IsDomain)))throw new InvalidOperationException("Enter the authoritative nameservers for the DNS zone.");
 // Without a mailbox, all mail settings are cleared. Without a separate mail server, mail uses
 // mail.<domain> on the website address; otherwise the given host and address are normalized.
 if(!request.CreateMailbox){request.CreateMailDomain=false;request.UseSeparateMailServer=false;request.MailHostname="";request.MailAddress="";}
 else if(!request.UseSeparateMailServer){request.MailHostname="mail."+request.DomainName;request.MailAddress=request.WebsiteAddress;}else{request.MailHostname=request.MailHostname.Trim().TrimEnd('.').ToLowerInvariant();request.MailAddress=request.MailAddress.Trim();}
 if(request.CreateMailbox&&request.CreateDns&&(!HostingInput.IsDomain(request.MailHostname)||IPAddress.TryParse(request.MailHostname,out _)||!IPv4(request.MailAddress)))throw new InvalidOperationException("Enter a valid hostname and IPv4 address for the different mail server, or clear that option to use mail."+request.DomainName+" on the website IP.");
 // Mailboxes are supported only when the configured provider is "Windows".
 if(request.CreateMailbox&&config["HostingAgent:Provider"]!="Windows")throw new InvalidOperationException("This complete-setup mailbox integration requires the Windows SmarterMail provider. Clear the mailbox option for Linux hosting.");
 var domain=existingDomain??new DomainRecord{DomainName=request.DomainName,OwnerName=request.OwnerName,Registrar=request.Registrar,NameServers=request.NameServers};
 // Save a selected nameserver list to an existing domain before any DNS automation
 // checks or creates a zone. Otherwise a retry can silently use the previously
 // stored target, or fail before the requested zone is created.
 var transaction=await db.Database.BeginTransactionAsync();
 try{
 // A new domain is inserted. An existing one only has its nameservers overwritten, and only when
 // DNS is selected.
 if(existingDomain is null){db.Domains.Add(domain);} else if(request.CreateDns){domain.NameServers=request.NameServers;}
 // Saving here assigns the new domain's Id, which the hosting preparation and step links below
 // need.
 await db.SaveChangesAsync();
 // An existing app keeps its resolved path. Otherwise PrepareAsync is used only to learn the
 // future path, and its app is not saved. The recorded path becomes part of the approval scope,
 // and RunStep later refuses to run if it differs.
 var hostingPath=existingApp is not null?(await new HostingPaths(db,config).ResolveAsync(existingApp)).Path:request.CreateHosting?(await automatic.PrepareAsync(new CreateHostingRequest{DomainRecordId=domain.Id,FolderProfileId=request.FolderProfileId,Hostname=domain.DomainName,Platform=request.Platform})).Item2.Path:"";
 // Step order matters: Next runs the first runnable step by index, so each step comes after the
 // steps it depends on.
 var state=new DomainSetupState{Settings=request,HostingPath=hostingPath,HostingAppId=existingApp?.Id,Provider=config["HostingAgent:Provider"]??"",Steps=
 [
  new(){Key="domain",Title="Domain information",Status="Succeeded",Message="Domain saved.",Link=$"/Domains/Details/{domain.Id}"},
  new(){Key="hosting",Title="Website hosting",Status=request.CreateHosting?"Pending":"Skipped",Link="/HostingApps"},
  new(){Key="zone",Title="DNS zone",Status=request.CreateDns?"Pending":"Skipped",Link="/SubDomains"},
  new(){Key="dns",Title=request.CreateMailbox?"Website and mail DNS records":"Website DNS records",Status=request.CreateDns?"Pending":"Skipped",Link="/SubDomains"},
  new(){Key="maildomain",Title="SmarterMail domain",Status=request.CreateMailbox&&request.CreateMailDomain?"Pending":"Skipped",Link="/Emails"},
  new(){Key="mailbox",Title="info@ mailbox",Status=request.CreateMailbox?"Pending":"Skipped",Link="/Emails"},
  new(){Key="certificate",Title="Let's Encrypt certificate and HTTPS",Status=request.CreateCertificate?"Pending":"Skipped",Link="/Ssl/LetsEncrypt"}
 ]};
 if(hosted){var step=state.Steps.Single(x=>x.Key=="hosting");step.Status="Succeeded";step.Message="Existing provisioned hosting retained; no duplicate site will be created.";step.Link=$"/HostingApps/Edit/{existingApp!.Id}";}
 // Retain settings that were configured outside this wizard instead of stopping
 // on duplicate-key or SmarterMail exists errors for unchanged server state.
 if(request.CreateDns && await db.ManagedDnsZones.AnyAsync(x=>x.DomainRecordId==domain.Id)){state.Steps.Single(x=>x.Key=="zone").Status="Succeeded";state.Steps.Single(x=>x.Key=="zone").Message="Existing managed DNS zone retained.";}
 // DNS counts as done only when every expected record is both stored and published with the same
 // value.
 if(request.CreateDns && await DnsReady(domain.Id,request)){state.Steps.Single(x=>x.Key=="dns").Status="Succeeded";state.Steps.Single(x=>x.Key=="dns").Message="Requested DNS records are already published; retained.";}
 var existingAccounts=await db.EmailAccounts.Where(x=>x.DomainRecordId==domain.Id).Select(x=>x.Id).ToListAsync();
 // Mail retention requires at least one provisioned mailbox on the domain. The info mailbox is
 // marked done only if it has its own provisioned mailbox.
 if(request.CreateMailbox && await db.ProvisionedMailboxes.AnyAsync(x=>existingAccounts.Contains(x.EmailAccountId)&&x.State=="Provisioned"))
 {
  if(request.CreateMailDomain){state.Steps.Single(x=>x.Key=="maildomain").Status="Succeeded";state.Steps.Single(x=>x.Key=="maildomain").Message="Existing mail domain retained from saved provisioning records.";}
  var info=await db.EmailAccounts.FirstOrDefaultAsync(x=>x.DomainRecordId==domain.Id && x.EmailAddress=="info@"+domain.DomainName);
  if(info is not null&&await db.ProvisionedMailboxes.AnyAsync(x=>x.EmailAccountId==info.Id&&x.State=="Provisioned")){state.Steps.Single(x=>x.Key=="mailbox").Status="Succeeded";state.Steps.Single(x=>x.Key=="mailbox").Message="Existing info mailbox retained.";}
 }
 if(request.CreateCertificate&&existingApp is not null){
   // Only an active, non-staging certificate that is valid right now and has a certificate path
   // counts. It must also have a succeeded SSL operation.
   var certificateIds=await db.Certificates.Where(x=>x.HostingAppId==existingApp.Id&&x.Status=="Active"&&!x.IsStaging&&x.ValidFrom<=DateTime.UtcNow&&x.ValidTo>DateTime.UtcNow&&x.CertificatePath!="").Select(x=>x.Id).ToListAsync();
   if(await db.HostingOperations.AnyAsync(x=>x.Module=="SSL"&&certificateIds.Contains(x.ResourceId)&&x.Status=="Succeeded")){state.Steps.Single(x=>x.Key=="certificate").Status="Succeeded";state.Steps.Single(x=>x.Key=="certificate").Message="Existing certificate provisioning retained. Use diagnostics to verify live HTTPS.";}
 }
 // When retention leaves nothing pending, the setup is stored as already Succeeded.
 var operation=new HostingOperation{Module="DomainSetup",ResourceId=domain.Id,Action="complete domain setup",Status="Pending",RequestId=request.RequestId,Output=JsonSerializer.Serialize(state)};if(!state.Steps.Any(x=>x.Status=="Pending")){operation.Status="Succeeded";operation.CompletedOn=DateTime.UtcNow;}
 // The domain and the setup record commit together. If anything throws before the commit,
 // disposing the uncommitted transaction rolls back both.
 db.HostingOperations.Add(operation);await db.SaveChangesAsync();await transaction.CommitAsync();return operation.Id;
 }finally{if(transaction is not null)await transaction.DisposeAsync();}
 }finally{HostingExecutionLock.Gate.Release();}
 }
 /// <summary>
 /// Accepts IPv4 only; IPv6 addresses parse but are rejected.
 /// </summary>
 static bool IPv4(string value)=>IPAddress.TryParse(value,out var ip) && ip.AddressFamily==AddressFamily.InterNetwork;
 /// <summary>
 /// Rebuilds the same record list that the dns step publishes and checks each one.
 /// </summary>
 async Task<bool>DnsReady(int domainId,DomainSetupRequest r)
 {
  // The A record points the apex at the website address, and www is a CNAME to the domain.
  var expected=new List<(string Host,string Type,string Value)>{("@","A",r.WebsiteAddress),("www","CNAME",r.DomainName)};
  if(r.CreateMailbox){expected.Add(("@","MX","10 "+r.MailHostname));
  // A mail host inside the domain also gets an A record. Example: "mail.example.com" on
  // example.com drops the trailing 12 characters (".example.com") and leaves host "mail".
  if(r.MailHostname.EndsWith("."+r.DomainName,StringComparison.OrdinalIgnoreCase))expected.Add((r.MailHostname[..^(r.DomainName.Length+1)],"A",r.MailAddress));}
  // Returns false at the first record that is missing, has a different target, or has no published
  // copy with the same value.
  foreach(var item in expected)if(!await db.SubDomains.AnyAsync(x=>x.DomainRecordId==domainId&&x.HostName==item.Host&&x.RecordType==item.Type&&x.TargetValue==item.Value&&db.PublishedDnsRecords.Any(p=>p.SubDomainRecordId==x.Id&&p.Value==item.Value)))return false;
  return true;
 }
 /// <summary>Approve a non-running failed setup's current selections and queue only its failed, selected services.</summary>
 public async Task RetryFailedAsync(int id,bool approved)
 {
  // The approval check happens before any lock or database access.
  if(!approved)throw new InvalidOperationException("Approve retrying only the failed, selected services first.");
  await HostingExecutionLock.Gate.WaitAsync();try{
  var operation=await db.HostingOperations.SingleOrDefaultAsync(x=>x.Id==id && x.Module=="DomainSetup")??throw new InvalidOperationException("Setup not found.");
  var state=Read(operation);
  // Setups that were never approved, or that have a Running step, cannot be retried this way.
  if(!state.Settings.ApproveSetup || state.Steps.Any(x=>x.Status=="Running"))throw new InvalidOperationException("Inspect running or interrupted work before retrying.");
  // Unselected failed steps become Skipped first, so only selected ones are requeued.
  EnforceSelections(state);
  foreach(var step in state.Steps.Where(x=>x.Status is "Failed" or "Blocked")){step.Status="Pending";step.Message="Selected service queued for an approved retry.";}
  // If nothing is left pending after requeueing, the setup is marked Succeeded and given a
  // completion time; otherwise the completion time is cleared.
  operation.Status=state.Steps.Any(x=>x.Status=="Pending")?"Pending":"Succeeded";operation.CompletedOn=operation.Status=="Succeeded"?DateTime.UtcNow:null;operation.Output=JsonSerializer.Serialize(state);await db.SaveChangesAsync();
  }finally{HostingExecutionLock.Gate.Release();}
 }
 /// <summary>
 /// Runs at most one step per call. With individual set, expectedStep is the index to run;
 /// otherwise it must equal the next runnable step or the call does nothing.
 /// </summary>
 public async Task AdvanceAsync(int id,int expectedStep,string? mailboxPassword,string? adminPassword,bool individual=false,bool approveRetry=false)
 {
  await HostingExecutionLock.Gate.WaitAsync();try{
  var operation=await db.HostingOperations.SingleOrDefaultAsync(x=>x.Id==id && x.Module=="DomainSetup")??throw new InvalidOperationException("Setup not found.");
  var state=Read(operation);
  if(!state.Settings.ApproveSetup)throw new InvalidOperationException("This setup has not been approved.");
  // With RequireDomainApproval on, the scope hash must still match, so any change to settings,
  // path or provider needs a fresh approval.
  if(config.GetValue<bool>("HostingAgent:RequireDomainApproval") && !Approved(state))throw new InvalidOperationException("Approve this domain's selected services in the portal before continuing.");
  // Skips are saved before the Running check, so they persist even when that check throws.
  EnforceSelections(state);operation.Output=JsonSerializer.Serialize(state);await db.SaveChangesAsync();
  if(state.Steps.Any(x=>x.Status=="Running"))throw new InvalidOperationException("A step is running or was interrupted. Inspect operation history and individual server actions before making further changes.");
  var index=individual?expectedStep:DomainSetupPolicy.Next(state);
  // A negative index means nothing can run, which also covers a negative expectedStep in
  // individual mode. The setup then becomes Needs attention if any selected step is Failed or
  // Pending, otherwise Succeeded, and an existing completion time is kept.
  if(index<0){operation.Status=state.Steps.Any(x=>IsRequested(state.Settings,x.Key)&&x.Status is "Failed" or "Pending")?"Needs attention":"Succeeded";if(operation.Status=="Succeeded"){operation.CompletedOn=operation.CompletedOn??DateTime.UtcNow;}await db.SaveChangesAsync();return;}
  if(index>=state.Steps.Count)throw new InvalidOperationException("Choose a known setup step.");
  // A mismatch means the next runnable step has changed since the caller looked, so nothing runs.
  if(!individual&&index!=expectedStep)return;
  var policy=DomainSetupPolicy.For(state,state.Steps[index]);
  // Individually chosen steps must be runnable now, or retryable with retryApproval set.
  if(individual && !policy.CanContinue && !(policy.CanRetry && approveRetry))throw new InvalidOperationException(policy.BlockedReason!=""?policy.BlockedReason:"Approve retrying this failed selected item first.");
  if(!Enabled)throw new InvalidOperationException("Live execution is disabled; no setup step was run.");
  // Blocks the step if the provider or the saved domain name no longer matches what was approved.
  if(state.Provider!=config["HostingAgent:Provider"] || !await db.Domains.AnyAsync(x=>x.Id==operation.ResourceId&&x.DomainName==state.Settings.DomainName))throw new InvalidOperationException("The provider or domain changed after approval. Inspect the individual settings before continuing setup.");
  var step=state.Steps[index];
  // Passwords are checked only for the step that uses them and are never written into state.
  if((step.Key=="mailbox"&&!Password(mailboxPassword))||(step.Key=="maildomain"&&!Password(adminPassword)))throw new InvalidOperationException("Enter a 12–128 character password without control characters for the selected mail step.");
  // Running is saved before any server work. If the process stops mid-step, the step stays Running
  // and blocks further advances until it is inspected.
  step.Status="Running";step.Message="Applying server configuration…";operation.Status="Running";operation.Output=JsonSerializer.Serialize(state);await db.SaveChangesAsync();
  // State is a deserialized copy that the database context does not track, so it keeps changes
  // made in RunStep, such as HostingAppId, after the tracker is cleared below.
  try{await RunStep(operation.ResourceId,state,step,mailboxPassword,adminPassword);step.Status="Succeeded";}
  catch(Exception exception) when(exception is not OutOfMemoryException and not StackOverflowException){
    // Keep a supervised interruption at Running, but complete an ordinary failure.
    db.ChangeTracker.Clear();operation=await db.HostingOperations.SingleAsync(x=>x.Id==id);
    // A provisioning failure must not leave an active local hosting record that
    // blocks troubleshooting or retry and misrepresents the server state.
    if(step.Key=="hosting"&&state.HostingAppId is{} hostingAppId){var app=await db.HostingApps.FindAsync(hostingAppId);if(app is not null)app.DeploymentStatus="Failed";}
    // Mail failures use a fixed message so no exception text reaches saved state. Other
    // InvalidOperationException messages are shown; any other exception gets a generic message.
    step.Status="Failed";step.Message=step.Key is "mailbox" or "maildomain" ? "Mail setup failed. Check SmarterMail connection, domain and permissions in the individual mail settings. No passwords were recorded." : (exception is InvalidOperationException?exception.Message:"The server operation failed. Check operation history and server logs.")+" Inspect individual settings before retrying; any partial changes were retained.";
  }
  // With no pending steps, the setup ends Needs attention if any step failed, otherwise Succeeded.
  // With pending steps left, it is Pending only if one of them can still run.
  if(!state.Steps.Any(x=>x.Status=="Pending")){operation.Status=state.Steps.Any(x=>x.Status=="Failed")?"Needs attention":"Succeeded";operation.CompletedOn=DateTime.UtcNow;}
  else {operation.Status=DomainSetupPolicy.Next(state)<0?"Needs attention":"Pending";}
  operation.Output=JsonSerializer.Serialize(state);await db.SaveChangesAsync();
 }finally{HostingExecutionLock.Gate.Release();}
}
 /// <summary>
 /// Example: an 11-character password or one containing a tab is rejected, while 12 to 128 ordinary
 /// characters pass.
 /// </summary>
 static bool Password(string? value)=>value is not null && value.Length is >=12 and <=128 && !value.Any(char.IsControl);
 async Task Apply(string module,int id,string action,string? password=null)
 {
  // The plan supplies both the preview stored in the log and the Apply delegate.
  var plan=await control.BuildAsync(module,id,action);
  // Each server action gets its own log with a fresh 32-hex-digit request id, separate from the
  // setup operation.
  var log=new HostingOperation{RequestId=Guid.NewGuid().ToString("N"),Module=module,ResourceId=id,Action=action+" (domain setup)",Status="Running",Output=plan.Preview};
  // The log is saved as Running before the change, so an interrupted action still leaves a record.
  db.HostingOperations.Add(log);await db.SaveChangesAsync();
  try{var result=await plan.Apply(password);log.Status="Succeeded";log.Output+="\n\nRESULT\n"+result;}
  catch{var logId=log.Id;db.ChangeTracker.Clear();log=await db.HostingOperations.SingleAsync(x=>x.Id==logId);log.Status="Failed";log.Output+="\n\nFAILED: Inspect the service configuration and server logs before retrying. Partial changes may remain.";throw;}
  finally{log.CompletedOn=DateTime.UtcNow;await db.SaveChangesAsync();}
 }
 async Task RunStep(int domainId,DomainSetupState state,DomainSetupStep step,string? password,string? adminPassword)
 {
  var r=state.Settings;
  switch(step.Key)
  {
   case "hosting":
    HostingApp app;HostingLocation location;
    var existing=state.HostingAppId is int existingAppId?await db.HostingApps.FindAsync(existingAppId):null;
    // A retained app must still match the domain, host name, platform and port 80.
    // EnsureExclusiveAsync is also checked before its path is reused.
    if(existing is not null){if(existing.DomainRecordId!=domainId||existing.BindingHost!=r.DomainName||existing.Platform!=r.Platform||existing.HttpPort!=80)throw new InvalidOperationException("Hosting settings changed; inspect them before retrying.");app=existing;var paths=new HostingPaths(db,config);location=await paths.ResolveAsync(app);await paths.EnsureExclusiveAsync(app,location);}
    else{var prepared=await automatic.PrepareAsync(new CreateHostingRequest{DomainRecordId=domainId,FolderProfileId=r.FolderProfileId,Hostname=r.DomainName,Platform=r.Platform});app=prepared.Item1;location=prepared.Item2;}
    // Refuses to create a site in a folder other than the one recorded at approval.
    if(location.Path!=state.HostingPath)throw new InvalidOperationException("The hosting profile changed after approval. Review the individual hosting settings before creating this website.");
    // An Id of 0 marks an app that PrepareAsync has just built. It is saved to obtain an Id, which
    // is recorded in state so retries reuse it.
    if(app.Id==0){db.HostingApps.Add(app);await db.SaveChangesAsync();state.HostingAppId=app.Id;}
    await Apply("Websites",app.Id,"configure");step.Link=$"/HostingApps/Edit/{app.Id}";step.Message="Hosting started at "+location.Path+". Publish your application files separately.";break;
   case "zone":
    // An existing zone is only checked; otherwise it is created.
    await Apply("DNSZone",domainId,await db.ManagedDnsZones.AnyAsync(x=>x.DomainRecordId==domainId)?"check":"create");step.Message="Selected DNS zone is ready on the configured DNS server. Registrar delegation is unchanged.";break;
   case "dns":
    // Rechecks the dependency because individual runs can target this step directly.
    if(state.Steps.Single(x=>x.Key=="zone").Status!="Succeeded")throw new InvalidOperationException("DNS zone is unavailable.");
    var records=new List<SubDomainRecord>{new(){HostName="@",RecordType="A",TargetValue=r.WebsiteAddress},new(){HostName="www",RecordType="CNAME",TargetValue=r.DomainName}};
    if(r.CreateMailbox){records.Add(new(){HostName="@",RecordType="MX",TargetValue="10 "+r.MailHostname});if(r.MailHostname.EndsWith("."+r.DomainName,StringComparison.OrdinalIgnoreCase))records.Add(new(){HostName=r.MailHostname[..^(r.DomainName.Length+1)],RecordType="A",TargetValue=r.MailAddress});}
    // Each record is validated first. A stored record with the same host and type but a different
    // target stops the step. Existing records are published by their stored Id and new ones after
    // being saved.
    foreach(var record in records){record.DomainRecordId=domainId;var error=HostingInput.DnsError(record);if(error!="")throw new InvalidOperationException(error);var saved=await db.SubDomains.SingleOrDefaultAsync(x=>x.DomainRecordId==domainId&&x.HostName==record.HostName&&x.RecordType==record.RecordType);if(saved is not null && saved.TargetValue!=record.TargetValue)throw new InvalidOperationException("A DNS value changed; review it individually before retrying.");if(saved is null){db.SubDomains.Add(record);await db.SaveChangesAsync();}await Apply("DNS",saved?.Id??record.Id,"publish");}
    step.Message="Website A/www records"+(r.CreateMailbox?" and mail MX records":"")+" published locally. Verify public delegation; SPF, DKIM and DMARC remain provider-specific.";break;
   case "maildomain":
    // The administrator password goes only to the apply call.
    await Apply("MailDomain",domainId,"create",adminPassword);step.Message="SmarterMail domain created with the configured initial administrator.";break;
   case "mailbox":
    // Needed only when the wizard also creates the mail domain.
    if(r.CreateMailDomain && state.Steps.Single(x=>x.Key=="maildomain").Status!="Succeeded")throw new InvalidOperationException("Mail domain setup needs attention.");
    var account=await db.EmailAccounts.SingleOrDefaultAsync(x=>x.DomainRecordId==domainId && x.EmailAddress=="info@"+r.DomainName);
    if(account is null){account=new EmailAccount{DomainRecordId=domainId,EmailAddress="info@"+r.DomainName,DisplayName="Information",Status="Active"};db.EmailAccounts.Add(account);await db.SaveChangesAsync();}
    // A mailbox that already exists is only checked, so no duplicate is provisioned.
    if(await db.ProvisionedMailboxes.AnyAsync(x=>x.EmailAccountId==account.Id)){await Apply("Email",account.Id,"check");step.Message="The selected mailbox already exists; no duplicate was created.";break;}
    await Apply("Email",account.Id,"provision",password);account.Status="Active";await db.SaveChangesAsync();step.Link=$"/Emails/Edit/{account.Id}";step.Message="info@"+r.DomainName+" created. Mail client ports and delivery policies use your SmarterMail configuration.";break;
   case "certificate":
    // Requires both a recorded app and a succeeded hosting step.
    if(state.HostingAppId is null || state.Steps.Single(x=>x.Key=="hosting").Status!="Succeeded")throw new InvalidOperationException("Hosting must succeed before certificate issuance.");
    // Reuses the newest matching Let's Encrypt record instead of adding another.
    var cert=await db.Certificates.Where(x=>x.HostingAppId==state.HostingAppId&&x.CommonName==r.DomainName&&x.CertificateType=="Let's Encrypt").OrderByDescending(x=>x.Id).FirstOrDefaultAsync();
    if(cert is null){cert=new CertificateRecord{DomainRecordId=domainId,HostingAppId=state.HostingAppId,CommonName=r.DomainName,SubjectAlternativeNames=r.DomainName,CertificateType="Let's Encrypt",Issuer="Let's Encrypt",Status="Pending",AcmeContactEmail=r.ContactEmail};db.Certificates.Add(cert);await db.SaveChangesAsync();}
    // Without certificate material the action is "issue". With material, it is "check" on the
    // Windows provider and "renew" otherwise.
    await Apply("SSL",cert.Id,CertificateMaterial.HasMaterial(cert)?config["HostingAgent:Provider"]=="Windows"?"check":"renew":"issue");step.Link="/Certificates";step.Message="Certificate and HTTPS verified for "+r.DomainName+". Renewal is handled by the configured ACME client.";break;
  }
 }
}
