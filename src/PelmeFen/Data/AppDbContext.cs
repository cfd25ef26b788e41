/*
 * Maps the hosting panel's entities to tables through Entity Framework Core and appends an
 * AuditLog row for every tracked insert, update or delete saved with SaveChangesAsync. DbSeeder
 * fills empty settings tables with default profiles and, unless licensing is required, adds a
 * sample deployment job and a demo domain with its child records. SchemaUpgrade brings an existing
 * SQLite database up to the current model with raw statements that create missing tables, indexes
 * and columns, and it can be rerun safely. Seed reads several of these tables, so it only works
 * once they exist.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using PelmeFen.Models;

namespace PelmeFen.Data;

public class AppDbContext : DbContext
{
    /// <summary>
    /// Optional so the context can be built where no HTTP request exists; when it is null, audit
    /// rows record "System" as the actor.
    /// </summary>
    private readonly IHttpContextAccessor? _http;

    public AppDbContext(DbContextOptions<AppDbContext> options, IHttpContextAccessor? http = null)
        : base(options) => _http = http;

    public DbSet<DomainRecord> Domains => Set<DomainRecord>();
    public DbSet<SubDomainRecord> SubDomains => Set<SubDomainRecord>();
    public DbSet<EmailAccount> EmailAccounts => Set<EmailAccount>();
    public DbSet<DnsCertificateOrder> DnsCertificateOrders => Set<DnsCertificateOrder>();
    public DbSet<CertificateRecord> Certificates => Set<CertificateRecord>();
    public DbSet<HostingApp> HostingApps => Set<HostingApp>();
    public DbSet<HostingSetting> HostingSettings => Set<HostingSetting>();
    public DbSet<NameServerSetting> NameServerSettings => Set<NameServerSetting>();
    public DbSet<IpAddressSetting> IpAddressSettings => Set<IpAddressSetting>();
    public DbSet<HostingFolderSetting> HostingFolderSettings => Set<HostingFolderSetting>();
    public DbSet<LinuxServerSetting> LinuxServerSettings => Set<LinuxServerSetting>();
    public DbSet<LinuxDeploymentJob> LinuxDeploymentJobs => Set<LinuxDeploymentJob>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<FirewallRule> FirewallRules => Set<FirewallRule>();
    public DbSet<HostingOperation> HostingOperations => Set<HostingOperation>();
    public DbSet<PanelAdmin> PanelAdmins => Set<PanelAdmin>();
    public DbSet<MailboxCredential> MailboxCredentials => Set<MailboxCredential>();
    public DbSet<PublishedDnsRecord> PublishedDnsRecords => Set<PublishedDnsRecord>();
    public DbSet<ManagedDnsZone> ManagedDnsZones => Set<ManagedDnsZone>();
    public DbSet<ProvisionedWebsite> ProvisionedWebsites => Set<ProvisionedWebsite>();
    public DbSet<ProvisionedMailbox> ProvisionedMailboxes => Set<ProvisionedMailbox>();

    /// <summary>
    /// Only this async override writes audit rows; the synchronous SaveChanges that DbSeeder calls
    /// does not pass through it, so seeding is not audited.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // The list is copied with ToList before the loop because adding AuditLog entities changes
        // the tracker's entries. AuditLog entries are skipped so new log rows never log
        // themselves. Saving one modified DomainRecord and one added SubDomainRecord, for example,
        // yields two log rows with actions "Modified" and "Added".
        var auditable = ChangeTracker.Entries()
            .Where(e => e.Entity is not AuditLog && e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .ToList();

        foreach (var entry in auditable)
        {
            // Module is the runtime type name, such as "DomainRecord". PerformedBy falls back to
            // "System" when there is no request or the user has no identity name.
            AuditLogs.Add(new AuditLog
            {
                Module = entry.Entity.GetType().Name,
                Action = entry.State.ToString(),
                Details = "Hosting panel record changed.",
                PerformedBy = _http?.HttpContext?.User.Identity?.Name ?? "System"
            });
        }

        // The log rows were added to the same tracker, so this single save writes them together
        // with the changes they describe.
        return base.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Unique indexes allow at most one credential, DNS zone, published record or provisioned site
    /// or mailbox per parent row, and keep domain names, email addresses and operation request ids
    /// from repeating. The non-unique indexes only speed up lookups by name.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<HostingOperation>().HasIndex(x => x.RequestId).IsUnique();
        modelBuilder.Entity<MailboxCredential>().HasIndex(x => x.EmailAccountId).IsUnique();
        modelBuilder.Entity<PublishedDnsRecord>().HasIndex(x => x.SubDomainRecordId).IsUnique();
        modelBuilder.Entity<ManagedDnsZone>().HasIndex(x => x.DomainRecordId).IsUnique();
        modelBuilder.Entity<ProvisionedWebsite>().HasIndex(x => x.HostingAppId).IsUnique();
        modelBuilder.Entity<ProvisionedMailbox>().HasIndex(x => x.EmailAccountId).IsUnique();
        modelBuilder.Entity<DomainRecord>().HasIndex(x => x.DomainName).IsUnique();
        // Each subdomain belongs to one domain through DomainRecordId, and a domain lists its
        // subdomains in SubDomains.
        modelBuilder.Entity<SubDomainRecord>().HasOne(x => x.DomainRecord).WithMany(x => x.SubDomains).HasForeignKey(x => x.DomainRecordId);
        modelBuilder.Entity<EmailAccount>().HasIndex(x => x.EmailAddress).IsUnique();
        modelBuilder.Entity<NameServerSetting>().HasIndex(x => x.ProviderName);
        modelBuilder.Entity<IpAddressSetting>().HasIndex(x => x.IpAddress);
        modelBuilder.Entity<HostingFolderSetting>().HasIndex(x => x.ProfileName);
        modelBuilder.Entity<LinuxServerSetting>().HasIndex(x => x.ProfileName);
        modelBuilder.Entity<LinuxDeploymentJob>().HasIndex(x => x.ApplicationName);
    }
}

public static class DbSeeder
{
    /// <summary>
    /// Each block is guarded by an Any() check, so a later run never duplicates rows in a table
    /// that already has data.
    /// </summary>
    public static void Seed(AppDbContext db, IConfiguration? configuration = null)
    {
        // Only affects the demo hosting app's path and operating system; a null configuration or
        // any other provider value gives the Linux values.
        var windows = configuration?["HostingAgent:Provider"] == "Windows";
        if (!db.HostingSettings.Any())
        {
            db.HostingSettings.AddRange(new HostingSetting { Category = "Windows", SettingKey = "IISRoot", SettingValue = @"C:\inetpub\wwwroot", Description = "Default IIS site root" }, new HostingSetting { Category = "Linux", SettingKey = "NginxRoot", SettingValue = "/var/www", Description = "Default Nginx site root" }, new HostingSetting { Category = "Security", SettingKey = "CertificateAutoRenew", SettingValue = "Enabled", Description = "Certificate renewal monitoring" }, new HostingSetting { Category = "DNS", SettingKey = "DefaultTTL", SettingValue = "3600", Description = "Default DNS TTL" });
        }

        if (!db.NameServerSettings.Any())
            db.NameServerSettings.Add(new NameServerSetting { ProviderName = "Default DNS Provider", PrimaryNameServer = "ns1.example.com", SecondaryNameServer = "ns2.example.com", ApiEndpoint = "https://dns-provider.example/api", ApiKeyReference = "Store API key in environment variable", IsDefault = true });

        if (!db.IpAddressSettings.Any())
            db.IpAddressSettings.Add(new IpAddressSetting { IpAddress = "192.0.2.10", IpType = "Real/Public", EnvironmentName = "Production", ServerName = "web-prod-01", OperatingSystem = "Linux Nginx", NatPrivateIp = "10.10.10.10", GatewayOrFirewall = "Edge Firewall", Purpose = "Default shared hosting IP", IsDefault = true });

        if (!db.HostingFolderSettings.Any())
            db.HostingFolderSettings.AddRange(
                new HostingFolderSetting { ProfileName = "Linux Default", OperatingSystem = "Linux Nginx", HostingRootFolder = "/var/www/pelmefen/sites", MainFolderPattern = "{host}", BackupFolder = "/var/backups/pelmefen", LogFolder = "/var/log/nginx", PermissionUser = "www-data", IsDefault = true },
                new HostingFolderSetting { ProfileName = "Windows IIS Default", OperatingSystem = "Windows IIS", HostingRootFolder = configuration?["HostingAgent:WindowsRoot"] ?? @"C:\inetpub\vhosts", MainFolderPattern = "{host}", BackupFolder = @"D:\HostingBackups", LogFolder = @"C:\inetpub\logs", PermissionUser = "IIS_IUSRS" },
                new HostingFolderSetting { ProfileName = "Linux Apache Default", OperatingSystem = "Linux Apache", HostingRootFolder = "/var/www/pelmefen/sites", MainFolderPattern = "{host}", LogFolder = "/var/log/apache2", PermissionUser = "www-data" });

        if (!db.LinuxServerSettings.Any())
            db.LinuxServerSettings.Add(new LinuxServerSetting { ProfileName = "Default Ubuntu Hosting Server", ServerHost = "localhost", RealIpAddress = "192.0.2.10", SshUserName = "root", HostingRootFolder = "/var/www/pelmefen/sites", PublishSourceFolder = "/srv/pelmefen/publish", SystemdFolder = "/etc/systemd/system", ServiceUser = "www-data", ReverseProxy = "Nginx", IsDefault = true, Notes = "Use local execution when PelmeFen is installed on the same Ubuntu hosting server." });

        // "!= true" is also true when configuration is null, so the sample job is added unless
        // licensing is explicitly required.
        if ((configuration?.GetValue<bool>("Licensing:Required") != true) &&
            !db.LinuxDeploymentJobs.Any())
            db.LinuxDeploymentJobs.Add(new LinuxDeploymentJob { ApplicationName = "sampleapp", DomainName = "sampleapp.example.com", ServiceName = "sampleapp", ApplicationPort = 5001, SourceFolder = "/srv/pelmefen/publish", TargetFolder = "/var/www/pelmefen/sites/sampleapp", ServiceFilePath = "/etc/systemd/system/sampleapp.service", Status = "Draft" });

        // With licensing required, the default settings are saved and the method returns before
        // any demo domain data is created.
        if (configuration?.GetValue<bool>("Licensing:Required") == true) { db.SaveChanges(); return; }

        if (!db.Domains.Any())
        {
            var domain = new DomainRecord { DomainName = "example.com", Registrar = "Internal Demo", OwnerName = "Demo Customer", ExpiryDate = DateTime.UtcNow.Date.AddYears(1), NameServers = "ns1.example.com, ns2.example.com" };
            // Saving here makes the database assign domain.Id, which the child rows below need for
            // DomainRecordId.
            db.Domains.Add(domain);
            db.SaveChanges();
            db.SubDomains.Add(new SubDomainRecord { DomainRecordId = domain.Id, HostName = "www", RecordType = "A", TargetValue = "192.0.2.10" });
            db.EmailAccounts.Add(new EmailAccount { DomainRecordId = domain.Id, EmailAddress = "admin@example.com", DisplayName = "Admin" });
            db.Certificates.Add(new CertificateRecord { DomainRecordId = domain.Id, CommonName = "example.com", Status = "Active", ValidFrom = DateTime.UtcNow.Date, ValidTo = DateTime.UtcNow.Date.AddDays(90) });
            db.HostingApps.Add(new HostingApp { DomainRecordId = domain.Id, ApplicationName = "Demo Website", BindingHost = "example.com", RealIpAddress = "192.0.2.10", HostingRootFolder = "/var/www/pelmefen/sites", MainFolderName = "example.com", PhysicalPath = windows ? @"C:\PelmeFen\Sites\example.com" : "/var/www/pelmefen/sites/example.com", Port = 5000, OperatingSystem = windows ? "Windows IIS" : "Linux Nginx", ServiceOrAppPoolName = "pelmefen-example", ReverseProxyProfile = "Linux Nginx", DeploymentStatus = "Running" });
        }
        // Persists the settings rows and the demo domain's children in one call; when every table
        // already had data, nothing is pending and this write has no effect.
        db.SaveChanges();
    }
}

public static class SchemaUpgrade
{
    /// <summary>
    /// Every statement is guarded by IF NOT EXISTS or EnsureColumn, so running Apply on each
    /// startup leaves an up-to-date database unchanged. Order matters: the ProvisionedWebsites
    /// columns are ensured only after the first batch has created that table, because ALTER TABLE
    /// fails on a missing table.
    /// </summary>
    public static void Apply(AppDbContext db)
    {
        db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS FirewallRules (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL, Action TEXT NOT NULL, Direction TEXT NOT NULL,
    Protocol TEXT NOT NULL, Port INTEGER NOT NULL, Source TEXT NOT NULL,
    Enabled INTEGER NOT NULL, AppliedStatus TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS HostingOperations (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    RequestId TEXT NOT NULL,
    Module TEXT NOT NULL, ResourceId INTEGER NOT NULL, Action TEXT NOT NULL,
    Status TEXT NOT NULL, Output TEXT NOT NULL, CreatedOn TEXT NOT NULL, CompletedOn TEXT NULL);
CREATE TABLE IF NOT EXISTS PanelAdmins (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    UserName TEXT NOT NULL, PasswordHash TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS IX_PanelAdmins_UserName ON PanelAdmins(UserName);
CREATE UNIQUE INDEX IF NOT EXISTS IX_HostingOperations_RequestId ON HostingOperations(RequestId);
CREATE TABLE IF NOT EXISTS MailboxCredentials (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    EmailAccountId INTEGER NOT NULL, PasswordHash TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS IX_MailboxCredentials_EmailAccountId ON MailboxCredentials(EmailAccountId);
CREATE TABLE IF NOT EXISTS PublishedDnsRecords (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    SubDomainRecordId INTEGER NOT NULL, Zone TEXT NOT NULL,
    Host TEXT NOT NULL, RecordType TEXT NOT NULL, Value TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS IX_PublishedDnsRecords_SubDomainRecordId ON PublishedDnsRecords(SubDomainRecordId);
CREATE TABLE IF NOT EXISTS ManagedDnsZones (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    DomainRecordId INTEGER NOT NULL, DomainName TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS IX_ManagedDnsZones_DomainRecordId ON ManagedDnsZones(DomainRecordId);
CREATE TABLE IF NOT EXISTS ProvisionedWebsites (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, HostingAppId INTEGER NOT NULL,
    Provider TEXT NOT NULL, SiteName TEXT NOT NULL, Hostname TEXT NOT NULL, HttpPort INTEGER NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS IX_ProvisionedWebsites_HostingAppId ON ProvisionedWebsites(HostingAppId);
CREATE TABLE IF NOT EXISTS ProvisionedMailboxes (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, EmailAccountId INTEGER NOT NULL,
    Provider TEXT NOT NULL, EmailAddress TEXT NOT NULL, State TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS IX_ProvisionedMailboxes_EmailAccountId ON ProvisionedMailboxes(EmailAccountId);");
        // SQLite requires a default to add a NOT NULL column, and existing rows receive that
        // default, for example HttpPort 80 for every current hosting app.
        EnsureColumn(db, "HostingApps", "HttpPort", "INTEGER NOT NULL DEFAULT 80");
        EnsureColumn(db, "Certificates", "HostingAppId", "INTEGER NULL");
        EnsureColumn(db, "Certificates", "AcmeContactEmail", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "Certificates", "AcmeRenewalId", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "Certificates", "SubjectAlternativeNames", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "Certificates", "ValidationMethod", "TEXT NOT NULL DEFAULT 'Http01'");
        EnsureColumn(db, "Certificates", "IsStaging", "INTEGER NOT NULL DEFAULT 0");
        // The Protected* key columns and ProofsJson are plain TEXT; this statement sets no format
        // for what they hold.
        db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS DnsCertificateOrders (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, HostingAppId INTEGER NOT NULL,
    Names TEXT NOT NULL, ContactEmail TEXT NOT NULL, Staging INTEGER NOT NULL,
    Status TEXT NOT NULL, OrderUrl TEXT NOT NULL, ProtectedAccountKey TEXT NOT NULL,
    ProtectedCertificateKey TEXT NOT NULL, ProofsJson TEXT NOT NULL, Message TEXT NOT NULL,
    CertificateRecordId INTEGER NULL, CreatedOn TEXT NOT NULL, ExpiresOn TEXT NULL);");
        EnsureColumn(db, "HostingApps", "HostingFolderSettingId", "INTEGER NULL");
        EnsureColumn(db, "ProvisionedWebsites", "HostingRootFolder", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "ProvisionedWebsites", "PhysicalPath", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "ProvisionedWebsites", "WebServer", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "ProvisionedWebsites", "IisSiteId", "INTEGER NULL");
        EnsureColumn(db, "ProvisionedWebsites", "ApplicationPoolName", "TEXT NOT NULL DEFAULT ''");
        // Zones and records that existed before this column was added are labelled with the
        // provider 'Linux'.
        EnsureColumn(db, "ManagedDnsZones", "Provider", "TEXT NOT NULL DEFAULT 'Linux'");
        EnsureColumn(db, "PublishedDnsRecords", "Provider", "TEXT NOT NULL DEFAULT 'Linux'");
    }

    private static void EnsureColumn(AppDbContext db, string table, string column, string definition)
    {
        using var command = db.Database.GetDbConnection().CreateCommand();
        // The connection is opened explicitly so the reader and the ALTER statement share it; it
        // is closed again at the end.
        db.Database.OpenConnection();
        command.CommandText = $"PRAGMA table_info({table})";
        using var reader = command.ExecuteReader();
        var exists = false;
        while (reader.Read()) if (reader.GetString(1) == column) exists = true;
        // The reader must be closed before the same command is reused to run ALTER TABLE on this
        // connection.
        reader.Close();
        if (!exists)
        {
            command.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
            command.ExecuteNonQuery();
        }
        db.Database.CloseConnection();
    }
}
