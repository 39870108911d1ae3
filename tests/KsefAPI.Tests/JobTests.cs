using System.Text.Json;
using System.Xml;
using KsefAPI.Configuration;
using KsefAPI.Ksef.Auth;
using KsefAPI.Ksef.Invoices;
using KsefAPI.Ksef.Invoices.Exports;
using KsefAPI.Security;
using KsefAPI.Services.Ksef;

namespace KsefAPI.Tests;

public sealed class StubFixture : IAsyncLifetime
{
    public StubServer Stub { get; private set; } = null!;

    public async Task InitializeAsync() => Stub = await StubServer.StartAsync();

    public async Task DisposeAsync() => await Stub.DisposeAsync();
}

/// <summary>
/// Each job through the program's own services against the stand-in, and the rules they rest on.
/// </summary>
public class JobTests(StubFixture fixture) : IClassFixture<StubFixture>
{
    private readonly HttpClient _http = fixture.Stub.CreateClient();

    /// <summary>
    /// An empty password makes Company write an unencrypted PKCS#8 key.
    /// </summary>
    private Company NewCompany(bool ellipticCurve = false, string password = "") => new(fixture.Stub.BaseUrl, ellipticCurve, password);

    [Fact]
    public async Task SignInRefreshesAccessTokenOnlyNearExpiry()
    {
        var tokens = await AuthService.GetAccessTokenAsync(_http, NewCompany().Config);

        // A token far from its expiry must come back as the very same object, with no call made to
        // refresh it.
        Assert.Same(tokens, await AuthService.EnsureValidAccessTokenAsync(_http, tokens));

        // Moving ValidUntil to 30 seconds from now must trigger a refresh: a new access token,
        // with the refresh token kept as it was.
        var nearExpiry = tokens with { AccessToken = tokens.AccessToken with { ValidUntil = DateTimeOffset.UtcNow.AddSeconds(30) } };
        var refreshed = await AuthService.EnsureValidAccessTokenAsync(_http, nearExpiry);

        Assert.NotEqual(tokens.AccessToken.Token, refreshed.AccessToken.Token);
        Assert.Equal(tokens.RefreshToken, refreshed.RefreshToken);
        Assert.True((await KsefInvoicesClient.GetAttachmentPermissionStatusAsync(_http, refreshed.AccessToken.Token)).IsAttachmentAllowed);
    }

    [Fact]
    public async Task SignInWithEcKeyFromEncryptedPem()
    {
        // An EC P-256 key stored as encrypted PKCS#8 PEM under the password "tajne" must be
        // decrypted with the configured password and still sign.
        var tokens = await AuthService.GetAccessTokenAsync(_http, NewCompany(ellipticCurve: true, password: "tajne").Config);

        Assert.False(string.IsNullOrEmpty(tokens.AccessToken.Token));
    }

    [Fact]
    public async Task TamperedSignatureAndUnknownChallengeAreRefused()
    {
        var config = NewCompany().Config;
        using var certificate = CertificateLoader.LoadCertificate(config.CertificatePath, config.PrivateKeyPath, null);

        var signed = XadesSignatureService.Sign(
            AuthTokenRequestBuilder.GenerateAuthXml(await KsefAuthClient.GetChallengeAsync(_http), config.Nip), certificate);
        var tampered = signed.Replace($"<Nip>{config.Nip}</Nip>", $"<Nip>{Company.RandomNip()}</Nip>");
        var unknownChallenge = XadesSignatureService.Sign(AuthTokenRequestBuilder.GenerateAuthXml("20261213-CR-0000000000", config.Nip), certificate);

        Assert.Equal(460, await AuthStatusAsync(tampered));
        Assert.Equal(450, await AuthStatusAsync(unknownChallenge));
    }

    /// <summary>
    /// Starts authentication with the signed XML, then reads the status once with the returned
    /// reference number and authentication token, and returns only the status code.
    /// </summary>
    private async Task<int> AuthStatusAsync(string signedXml)
    {
        var init = await KsefAuthClient.SendSignedAuthXmlAsync(_http, signedXml);
        var status = await KsefAuthClient.GetAuthStatusAsync(_http, init.ReferenceNumber, init.AuthenticationToken.Token);
        return status.Status.Code;
    }

    [Fact]
    public async Task AttachmentPermissionReplacesItsKeyInIni()
    {
        var company = NewCompany();
        var ini = company.Config.ApiConnectorPath;
        // AttachmentAllowed appears under both [Baza] and [KSeF]. Only the [KSeF] one may change,
        // to 1, and every other line and the line order must stay.
        File.WriteAllLines(ini, ["[Baza]", "AttachmentAllowed=x", "[KSeF]", "AttachmentAllowed=0", "Tryb=test"]);

        var allowed = await KsefInvoicesService.CheckAttachmentPermissionAndSaveToIniAsync(
            _http, await AuthService.GetAccessTokenAsync(_http, company.Config), ini);

        Assert.True(allowed);
        Assert.Equal(["[Baza]", "AttachmentAllowed=x", "[KSeF]", "AttachmentAllowed=1", "Tryb=test"], File.ReadAllLines(ini));
    }

    [Fact]
    public async Task BatchSendMovesAcceptedKeepsRejectedAndMovesDuplicateWithoutUpo()
    {
        var company = NewCompany();
        var tokens = await AuthService.GetAccessTokenAsync(_http, company.Config);
        // This invoice is kept so that the second batch can send the same content again.
        var invoice = Invoices.Fa3(company.Nip, Company.RandomNip(), Invoices.NewNumber());
        company.AddToExport("a.xml", invoice);
        company.AddToExport("b.xml", Invoices.Fa3(company.Nip, "123", Invoices.NewNumber()).Replace("<P_15>123.00</P_15>", "<P_15>sto</P_15>"));

        var first = await InvoiceProcessingService.SendAllInvoicesFromExportsInBatchAsync(_http, tokens, company.BaseDir);

        var ksefNumber = first!.SuccessfulInvoices.Single().Status.KsefNumber;
        Assert.Equal(450, first.FailedInvoices.Single().Status.Status.Code);
        Assert.Equal(["b.xml"], Directory.GetFiles(company.DataDir("Export")).Select(Path.GetFileName));
        // The accepted file's UPO is saved in Sent as a_{ksefNumber}.upo.xml and contains that
        // KSeF number.
        Assert.Contains(ksefNumber!, File.ReadAllText(Path.Combine(company.DataDir("Sent"), $"a_{ksefNumber}.upo.xml")));

        // Once b.xml is removed, the second batch holds only c.xml, a byte-for-byte copy of the
        // already accepted invoice.
        File.Delete(Path.Combine(company.DataDir("Export"), "b.xml"));
        company.AddToExport("c.xml", invoice);
        var second = await InvoiceProcessingService.SendAllInvoicesFromExportsInBatchAsync(_http, tokens, company.BaseDir);

        // The duplicate counts as a success with code 440. It moves to Sent under the first
        // invoice's KSeF number, but no UPO is written for it.
        Assert.Equal(440, second!.SuccessfulInvoices.Single().Status.Status.Code);
        Assert.True(File.Exists(Path.Combine(company.DataDir("Sent"), $"c_{ksefNumber}.xml")));
        Assert.False(File.Exists(Path.Combine(company.DataDir("Sent"), $"c_{ksefNumber}.upo.xml")));
    }

    [Fact]
    public async Task OnlineSendMovesAcceptedInvoiceWithUpo()
    {
        var company = NewCompany();
        company.AddToExport("online.xml", Invoices.Fa3(company.Nip, Company.RandomNip(), Invoices.NewNumber()));

        var result = await InvoiceProcessingService.SendAllInvoicesFromExportsAsync(
            _http, await AuthService.GetAccessTokenAsync(_http, company.Config), company.BaseDir);

        var ksefNumber = result!.SuccessfulInvoices.Single().Status.KsefNumber;
        // A KSeF number is the seller NIP, an 8-digit date, 12 hex digits and 2 hex digits, e.g.
        // 1111111111-20261213-0123456789AB-5C.
        Assert.Matches($"^{company.Nip}-\\d{{8}}-[0-9A-F]{{12}}-[0-9A-F]{{2}}$", ksefNumber);
        Assert.Empty(Directory.GetFiles(company.DataDir("Export")));
        Assert.True(File.Exists(Path.Combine(company.DataDir("Sent"), $"online_{ksefNumber}.upo.xml")));
    }

    /// <summary>
    /// A supplier sends an invoice to the company, which then downloads what it received.
    /// </summary>
    private async Task<(Company Company, AuthTokensResponse Tokens, string KsefNumber)> ReceiveInvoiceAsync()
    {
        var company = NewCompany();
        var supplier = NewCompany();
        supplier.AddToExport("zakup.xml", Invoices.Fa3(supplier.Nip, company.Nip, Invoices.NewNumber()));
        var sent = await InvoiceProcessingService.SendAllInvoicesFromExportsInBatchAsync(
            _http, await AuthService.GetAccessTokenAsync(_http, supplier.Config), supplier.BaseDir);

        return (company, await AuthService.GetAccessTokenAsync(_http, company.Config), sent!.SuccessfulInvoices.Single().Status.KsefNumber!);
    }

    [Fact]
    public async Task PackageDownloadUnpacksReceivedInvoicesIntoImport()
    {
        var (company, tokens, ksefNumber) = await ReceiveInvoiceAsync();
        var today = DateOnly.FromDateTime(DateTime.Today);

        // Today serves as both ends of the date range.
        await InvoiceProcessingService.DownloadInvoicesPackageToImportAsync(_http, tokens, company.BaseDir, false, today, today);

        Assert.Contains(company.Nip, File.ReadAllText(Path.Combine(company.DataDir("Import"), ksefNumber + ".xml")));
        // Unpacking must leave a status file in Import and no working folder in Temp.
        Assert.True(File.Exists(Path.Combine(company.DataDir("Import"), "_export-status.json")));
        Assert.Empty(Directory.GetDirectories(company.DataDir("Temp")));
    }

    [Fact]
    public async Task OneByOneDownloadSavesXmlAndMetadata()
    {
        var (company, tokens, ksefNumber) = await ReceiveInvoiceAsync();

        await InvoiceProcessingService.DownloadInvoicesAsync(_http, tokens, company.BaseDir, DateOnly.FromDateTime(DateTime.Today));

        var files = Directory.GetFiles(company.DataDir("Import"));
        // Exactly two files are expected for the one invoice: its XML and its .metadata.json.
        Assert.Equal(2, files.Length);
        var metadata = JsonDocument.Parse(File.ReadAllText(files.Single(f => f.EndsWith(ksefNumber + ".metadata.json")))).RootElement;
        Assert.Equal(ksefNumber, metadata.GetProperty("KsefNumber").GetString());
        Assert.Equal(company.Nip, metadata.GetProperty("Buyer").GetProperty("Identifier").GetProperty("Value").GetString());
        Assert.Contains(company.Nip, File.ReadAllText(files.Single(f => f.EndsWith(ksefNumber + ".xml"))));
    }

    [Fact]
    public void PartWithWrongSizeOrHashIsRejected()
    {
        byte[] bytes = [1, 2, 3, 4];
        var hash = Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(bytes));
        // The encrypted and decrypted sizes and hashes are set the same: 4 bytes and the Base64
        // SHA-256 of [1, 2, 3, 4].
        var part = new InvoiceExportPackagePart(1, "p.zip.aes", "GET", "http://127.0.0.1/p", 4, hash, 4, hash, DateTimeOffset.UtcNow);

        KsefPackageIntegrityValidator.ValidateDownloadedEncryptedPart(part, bytes);
        // Three bytes fail the size check. The reversed bytes keep size 4, so only the hash check
        // can reject them.
        Assert.Throws<InvalidOperationException>(() => KsefPackageIntegrityValidator.ValidateDownloadedEncryptedPart(part, [1, 2, 3]));
        Assert.Throws<InvalidOperationException>(() => KsefPackageIntegrityValidator.ValidateDownloadedDecryptedPart(part, [4, 3, 2, 1]));
    }
}
