/*
 * Drives the certificate pages over HTTP as a signed-in user, then checks both the rendered pages
 * and the stored rows. Records are created and edited through the ordinary forms. PEM pairs and
 * PFX files are uploaded through a multipart helper that first reads the upload page for its
 * antiforgery token. The tools pages then download the chain, export a PFX and show a TLSA value
 * for an imported record. Each test builds its own panel and later finds its import with Single by
 * CertificateType, so each test imports exactly one certificate of that type.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace PelmeFen.Tests;

public class CertificatePagesTests
{
    [Fact]
    public async Task CertificateRecordIsAddedEditedAndDeleted()
    {
        using var panel = new PanelFactory();
        var client = await panel.SignedInClientAsync();
        // The seeded example.com domain, as a string ready to be posted as a form value.
        var domainId = Domain(panel);

        // shop.example.org does not end in example.com, so the first create is refused. The
        // second, under example.com and with a Status, is accepted and redirects to a list that
        // names it.
        var refused = await (await client.PostFormAsync("/Certificates/Create", new() { ["DomainRecordId"] = domainId, ["CommonName"] = "shop.example.org" })).ReadPageAsync();
        Assert.Contains("Certificate name must belong to the selected domain.", refused);
        var list = await (await client.PostFormAsync("/Certificates/Create", new() { ["DomainRecordId"] = domainId, ["CommonName"] = "shop.example.com", ["Status"] = "Active" })).ReadPageAsync();
        Assert.Contains("shop.example.com", list);
        var id = panel.Read(db => db.Certificates.Single(c => c.CommonName == "shop.example.com").Id);

        // Columns the form does not show must survive the edit, since the whole row is replaced.
        var appId = panel.Read(db => db.HostingApps.First().Id);
        // ExecuteUpdate writes CertificatePath and HostingAppId straight to the database, so their
        // values do not come from any form post.
        panel.Read(db => db.Certificates.Where(c => c.Id == id).ExecuteUpdate(s => s.SetProperty(c => c.CertificatePath, "/srv/cert.pem").SetProperty(c => c.HostingAppId, appId)));
        var form = await (await client.GetAsync($"/Certificates/Edit/{id}")).ReadPageAsync();
        // Only Issuer is given a new value. Every other field goes back as the edit page rendered
        // it.
        await (await client.SubmitAsync(form, $"/Certificates/Edit/{id}", new() { ["Issuer"] = "Example CA" })).ReadPageAsync();
        var edited = panel.Read(db => db.Certificates.AsNoTracking().Single(c => c.Id == id));
        // Issuer proves the edit was saved. Status keeps the Active value set at creation. The
        // path and app id set outside the form must come back unchanged.
        Assert.Equal(("Example CA", "/srv/cert.pem", "Active", appId), (edited.Issuer, edited.CertificatePath, edited.Status, edited.HostingAppId));

        // After the delete the client is expected to land on the certificate list, and the row
        // must be gone from the database.
        await (await client.PostFormAsync($"/Certificates/Delete/{id}", new(), "/Certificates")).ReadPageAsync();
        Assert.False(panel.Read(db => db.Certificates.Any(c => c.Id == id)));
    }

    [Fact]
    public async Task PemPairIsImportedAndAMismatchedKeyRefused()
    {
        using var panel = Panel();
        var client = await panel.SignedInClientAsync();
        // A second self-signed certificate for the same name carries a fresh RSA key, so otherKey
        // does not belong to certificate.
        var (certificate, key) = SelfSigned("www.example.com");
        var (_, otherKey) = SelfSigned("www.example.com");

        // The certificate is uploaded with the key of the other pair, which the import must
        // reject.
        var refused = await (await ImportPem(client, panel, certificate.ExportCertificatePem(), otherKey)).ReadPageAsync();
        Assert.Contains("Invalid PEM certificate, encrypted key, or mismatched private key.", refused);
        // A refused import leaves no Imported PEM row behind, which is also why the Single lookup
        // below can find exactly one.
        Assert.False(panel.Read(db => db.Certificates.Any(c => c.CertificateType == "Imported PEM")));

        var response = await ImportPem(client, panel, certificate.ExportCertificatePem(), key);
        var id = panel.Read(db => db.Certificates.Single(c => c.CertificateType == "Imported PEM").Id);
        // The final request URI shows that a successful import redirects to the SSL install page
        // for the new record.
        Assert.Equal($"/Ssl/Install?certificateId={id}", response.RequestMessage!.RequestUri!.PathAndQuery);
        // The install page preselects the certificate that was just imported.
        Assert.Contains($"<option selected=\"selected\" value=\"{id}\">", await response.ReadPageAsync());
    }

    [Fact]
    public async Task PfxIsImportedAndAWrongPasswordRefused()
    {
        using var panel = Panel();
        var client = await panel.SignedInClientAsync();
        var (certificate, _) = SelfSigned("www.example.com");
        // The self-signed certificate holds its private key, so the PFX is protected with this
        // password.
        var pfx = certificate.Export(X509ContentType.Pfx, "pfx password");

        // A wrong password must give the PFX failure message instead of creating a record.
        var refused = await (await ImportPfx(client, panel, pfx, "not the password")).ReadPageAsync();
        Assert.Contains("PFX import failed. Check the password", refused);

        // With the right password the PFX import goes the same way as the PEM import: one Imported
        // PFX row and a redirect to the install page for it.
        var response = await ImportPfx(client, panel, pfx, "pfx password");
        var id = panel.Read(db => db.Certificates.Single(c => c.CertificateType == "Imported PFX").Id);
        Assert.Equal($"/Ssl/Install?certificateId={id}", response.RequestMessage!.RequestUri!.PathAndQuery);
    }

    [Fact]
    public async Task ToolsDownloadTheChainExportAPfxAndShowTlsa()
    {
        using var panel = Panel();
        var client = await panel.SignedInClientAsync();
        var (certificate, key) = SelfSigned("www.example.com", "mail.example.com");
        await ImportPem(client, panel, certificate.ExportCertificatePem(), key);
        var id = panel.Read(db => db.Certificates.Single(c => c.CertificateType == "Imported PEM").Id);

        var tools = await (await client.GetAsync($"/CertificateTools/Index/{id}")).ReadPageAsync();
        // In the TLSA fields "3 1 1", 3 means the end-entity certificate, 1 means its
        // SubjectPublicKeyInfo and 1 means SHA-256. So the expected value is the lowercase hex
        // SHA-256 of the certificate's SPKI.
        Assert.Contains("3 1 1 " + Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo())).ToLowerInvariant(), tools);
        Assert.Contains("covered by this certificate.", tools);

        // The chain download is named after the record id. The first certificate parsed from it
        // must be the imported one, matched by thumbprint.
        var chain = await client.GetAsync($"/CertificateTools/PublicPem/{id}");
        Assert.Equal($"certificate-{id}-chain.pem", chain.Content.Headers.ContentDisposition?.FileName);
        Assert.Equal(certificate.Thumbprint, X509Certificate2.CreateFromPem(await chain.Content.ReadAsStringAsync()).Thumbprint);

        // "export password 1" has 17 characters, inside the 12–128 range, and the approval flag is
        // set, so the export is allowed.
        var export = await client.PostFormAsync("/CertificateTools/Pfx", new() { ["CertificateId"] = id.ToString(), ["Password"] = "export password 1", ["ApprovePrivateKeyExport"] = "true" }, $"/CertificateTools/Index/{id}");
        // The PKCS#12 bytes open with the chosen password, and HasPrivateKey shows that the key
        // was exported with the certificate.
        using var exported = X509CertificateLoader.LoadPkcs12(await export.Content.ReadAsByteArrayAsync(), "export password 1");
        Assert.Equal((certificate.Thumbprint, true), (exported.Thumbprint, exported.HasPrivateKey));
        // A successful private-key export must write an audit entry under the CertificateExport
        // module.
        Assert.True(panel.Read(db => db.AuditLogs.Any(a => a.Module == "CertificateExport")));
    }

    [Fact]
    public async Task PfxExportRefusesAShortPassword()
    {
        using var panel = Panel();
        var client = await panel.SignedInClientAsync();
        var (certificate, key) = SelfSigned("www.example.com");
        await ImportPem(client, panel, certificate.ExportCertificatePem(), key);
        var id = panel.Read(db => db.Certificates.Single(c => c.CertificateType == "Imported PEM").Id);

        // "too short" has only 9 characters, below the 12-character minimum, even though approval
        // is given.
        var response = await client.PostFormAsync("/CertificateTools/Pfx", new() { ["CertificateId"] = id.ToString(), ["Password"] = "too short", ["ApprovePrivateKeyExport"] = "true" }, $"/CertificateTools/Index/{id}");
        var page = await response.ReadPageAsync();
        // The refused export stays on the tools page, shows the rule and writes no audit entry.
        Assert.Equal($"/CertificateTools/Index/{id}", response.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("Private-key export needs explicit approval and a password of 12–128 characters.", page);
        Assert.False(panel.Read(db => db.AuditLogs.Any(a => a.Module == "CertificateExport")));
    }

    [Fact]
    public async Task InstallOnAWebsiteOpensTheInstallReview()
    {
        // The Windows provider setting makes the install review describe a Windows certificate
        // install.
        using var panel = Panel("Windows");
        var client = await panel.SignedInClientAsync();
        var (certificate, key) = SelfSigned("example.com");
        await ImportPem(client, panel, certificate.ExportCertificatePem(), key, "example.com");
        var id = panel.Read(db => db.Certificates.Single(c => c.CertificateType == "Imported PEM").Id);

        // Posting the certificate with the seeded Demo Website app must redirect to the
        // hosting-operation review for an SSL install of this certificate.
        var response = await client.PostFormAsync("/Ssl/Install", new() { ["CertificateId"] = id.ToString(), ["HostingAppId"] = App(panel) }, $"/Ssl/Install?certificateId={id}");
        Assert.Equal($"/HostingOperations/Prepare?module=SSL&resourceId={id}&operation=install", response.RequestMessage!.RequestUri!.PathAndQuery);
        Assert.Contains("Windows certificate: install", await response.ReadPageAsync());
    }

    [Fact]
    public async Task SiteDiagnosticsInSimulationAreSavedAsSimulatedAndShown()
    {
        // No provider is set here, so running diagnostics is expected to save a simulated result.
        using var panel = Panel();
        var client = await panel.SignedInClientAsync();
        var appId = App(panel);

        // The run must redirect to the results page of the HostingOperations row it created, and
        // that row must have the status Simulated.
        var response = await client.PostFormAsync($"/SiteDiagnostics/Run/{appId}", new(), $"/SiteDiagnostics/Index/{appId}");
        var page = await response.ReadPageAsync();
        var operation = panel.Read(db => db.HostingOperations.Single(o => o.Module == "SiteDiagnostics"));
        Assert.Equal(($"/SiteDiagnostics/Results/{operation.Id}", "Simulated"), (response.RequestMessage!.RequestUri!.AbsolutePath, operation.Status));
        Assert.Contains("Hosting record", page);
        Assert.Contains("simulated, for example.com", page);
    }

    /// <summary>
    /// Imported key files go to the test's own folder, not below the panel's content root.
    /// </summary>
    private static PanelFactory Panel(string provider = "")
    {
        var panel = new PanelFactory();
        // The certificate root is set before any client is created, and it points under this
        // panel's own data folder.
        panel.Settings["HostingAgent:CertificateRoot"] = Path.Combine(panel.DataFolder, "certificates");
        // An empty provider leaves the factory's default provider setting as it is.
        if (provider != "") panel.Settings["HostingAgent:Provider"] = provider;
        return panel;
    }

    /// <summary>
    /// Single throws unless exactly one seeded app has this name. The id is returned as a string so
    /// it can be posted as a form field.
    /// </summary>
    private static string App(PanelFactory panel) => panel.Read(db => db.HostingApps.Single(a => a.ApplicationName == "Demo Website").Id.ToString());

    /// <summary>
    /// Single requires that example.com is seeded exactly once, and the id comes back as a string
    /// for form posts.
    /// </summary>
    private static string Domain(PanelFactory panel) => panel.Read(db => db.Domains.Single(d => d.DomainName == "example.com").Id.ToString());

    /// <summary>
    /// Builds a self-signed RSA certificate for the given names and returns it together with its
    /// private key as PKCS#8 PEM.
    /// </summary>
    private static (X509Certificate2 Certificate, string KeyPem) SelfSigned(params string[] names)
    {
        using var rsa = RSA.Create(2048);
        // The first name becomes the subject CN, and every name, the first included, goes into the
        // SAN extension.
        var request = new CertificateRequest("CN=" + names[0], rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in names) san.AddDnsName(name);
        request.CertificateExtensions.Add(san.Build());
        // The validity starts one day in the past, so the certificate is already valid when the
        // panel checks it, and it runs for 30 days.
        return (request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)), rsa.ExportPkcs8PrivateKeyPem());
    }

    private static Task<HttpResponseMessage> ImportPem(HttpClient client, PanelFactory panel, string certificatePem, string keyPem, string hostname = "www.example.com") =>
        PostMultipartAsync(client, "/CertificateImport/Create", new() { ["DomainRecordId"] = Domain(panel), ["Hostname"] = hostname },
            ("CertificateFile", "fullchain.pem", Encoding.ASCII.GetBytes(certificatePem)), ("PrivateKeyFile", "privkey.pem", Encoding.ASCII.GetBytes(keyPem)));

    private static Task<HttpResponseMessage> ImportPfx(HttpClient client, PanelFactory panel, byte[] pfx, string password) =>
        PostMultipartAsync(client, "/CertificateImport/Pfx", new() { ["DomainRecordId"] = Domain(panel), ["Hostname"] = "www.example.com", ["PfxPassword"] = password }, ("PfxFile", "site.pfx", pfx));

    /// <summary>
    /// Sends a multipart form with the text fields plus any number of file parts, each given a
    /// field name and a file name.
    /// </summary>
    private static async Task<HttpResponseMessage> PostMultipartAsync(HttpClient client, string url, Dictionary<string, string> fields, params (string Name, string FileName, byte[] Data)[] files)
    {
        // The post needs the antiforgery token that the page's form carries. So the page at the
        // same URL is fetched first, and its token is added to the caller's dictionary.
        fields["__RequestVerificationToken"] = FormPosting.FormFields(await client.GetStringAsync(url), url).First(x => x.Key == "__RequestVerificationToken").Value;
        var content = new MultipartFormDataContent();
        foreach (var field in fields) content.Add(new StringContent(field.Value), field.Key);
        foreach (var file in files)
        {
            var part = new ByteArrayContent(file.Data);
            // The files are sent as raw bytes, so the content type stays application/octet-stream
            // whether the file is PEM text or a PFX.
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(part, file.Name, file.FileName);
        }
        return await client.PostAsync(url, content);
    }
}
