/*
 * Configures and starts the panel's web application: services are registered on the builder, the
 * SQLite database is created, upgraded and seeded in a one-off scope, and the request pipeline
 * then runs. Every MVC action passes through two global filters and, through the fallback policy,
 * needs a signed-in user unless it opts out.
 */
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using PelmeFen.Controllers;
using PelmeFen.Data;
using PelmeFen.Services;

var builder = WebApplication.CreateBuilder(args);
var appData = Path.Combine(builder.Environment.ContentRootPath, "App_Data");
// Made before the key store below points into it; nothing changes if it already exists.
Directory.CreateDirectory(appData);

builder.Services.AddControllersWithViews(o =>
{
    o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
    o.Filters.Add<HostingValidationFilter>();
    o.Filters.Add<LinuxExecutionFilter>();
});
builder.Services.AddHttpContextAccessor();
builder.Services.AddDbContext<AppDbContext>(o => o.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
// Keys kept on disk let cookies and protected data, such as the stored licence activation, still
// be read after a restart.
builder.Services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(appData, "keys")));
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o => o.AccessDeniedPath = "/Home/Error");
// Applies to each endpoint that carries no authorization attribute of its own.
builder.Services.AddAuthorization(o => o.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());
// The "login" policy allows 30 requests per client IP in each one-minute window; requests without
// a remote address all share the "" partition.
builder.Services.AddRateLimiter(o => o.AddPolicy("login", context => RateLimitPartition.GetFixedWindowLimiter(
    context.Connection.RemoteIpAddress?.ToString() ?? "", _ => new FixedWindowRateLimiterOptions { PermitLimit = 30, Window = TimeSpan.FromMinutes(1) })));

builder.Services.AddScoped<IHostingAutomationService, HostingAutomationService>();
builder.Services.AddSingleton<ServerCommandRunner>();
// Resolving through the concrete registration gives consumers of the interface and of the class
// the same singleton.
builder.Services.AddSingleton<IServerCommandRunner>(services => services.GetRequiredService<ServerCommandRunner>());
builder.Services.AddSingleton<IWindowsCommandRunner, WindowsCommandRunner>();
builder.Services.AddSingleton<IWindowsCertificateStore, WindowsCertificateStore>();
builder.Services.AddSingleton<DomainSetupAgentClient>();
builder.Services.AddHttpClient<SmarterMailClient>();
builder.Services.AddHttpClient<LicenseClient>();
builder.Services.AddScoped<HostingPaths>();
builder.Services.AddScoped<WindowsHostingService>();
builder.Services.AddScoped<SiteInspectionService>();
builder.Services.AddScoped<SiteRemediationService>();
builder.Services.AddScoped<HostingControlService>();
builder.Services.AddScoped<AutomaticHostingService>();
builder.Services.AddScoped<HostingWorkerService>();
builder.Services.AddScoped<DomainSetupService>();
builder.Services.AddScoped<DomainStatusService>();
builder.Services.AddHttpClient<ISiteNetworkDiagnostics, PublicSiteNetworkDiagnostics>();
builder.Services.AddHttpClient<IDnsTxtLookup, PublicDnsTxtLookup>();
builder.Services.AddHttpClient("CertificateDns", (services, client) => client.BaseAddress = new Uri(DnsOverHttps.GoogleResolver(services.GetRequiredService<IConfiguration>())));
builder.Services.AddScoped<SiteDiagnosticsService>();
builder.Services.AddScoped<LinuxHostingService>();
builder.Services.AddHttpClient<IDnsAcmeClient, CertesDnsAcmeClient>();
builder.Services.AddScoped<DnsCertificateService>();

var app = builder.Build();

// A scope is required because AppDbContext is registered as scoped; the schema must exist before
// the upgrade and the seeding run.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    db.Database.EnsureCreated();
    SchemaUpgrade.Apply(db);
    DbSeeder.Seed(db, app.Configuration);
}

app.UseExceptionHandler("/Home/Error");
app.UseStaticFiles();
app.UseRouting();
// Placed after routing so endpoint policies are known; authentication precedes authorization so
// the user is set before policies are checked.
app.UseRateLimiter();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.Run();

public partial class Program;
