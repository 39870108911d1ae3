using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using KsefAPI.Configuration;

namespace KsefAPI.Tests;

/// <summary>
/// The stand-in service from stubs/KsefStub, started on a free loopback port.
/// </summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly Process _process;

    private StubServer(Process process, string baseUrl)
    {
        _process = process;
        BaseUrl = baseUrl;
    }

    public string BaseUrl { get; }

    public static async Task<StubServer> StartAsync(params string[] options)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var stubDll = Path.Combine(Paths.RepositoryRoot, "stubs", "KsefStub", "bin", Paths.Configuration, "net10.0", "KsefStub.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Extra options follow the fixed arguments, e.g. "--attachment-permission", "forbidden".
        foreach (var argument in new[] { stubDll, "--urls", $"http://127.0.0.1:{port}", "--Logging:LogLevel:Default", "Warning" }.Concat(options))
            start.ArgumentList.Add(argument);

        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var server = new StubServer(process, $"http://127.0.0.1:{port}/v2/");
        using var probe = new HttpClient();
        // Up to 150 tries 100 ms apart, about 15 seconds. Any HTTP answer, even an error status,
        // counts as started, because GetAsync throws only when it cannot connect.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            try
            {
                await probe.GetAsync(server.BaseUrl + "security/public-key-certificates");
                return server;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }

        // The process is killed before throwing, so a failed start leaves nothing running.
        await server.DisposeAsync();
        throw new TimeoutException("The stand-in did not start.");
    }

    /// <summary>
    /// The base ends with "/v2/", so relative paths without a leading slash resolve under v2.
    /// </summary>
    public HttpClient CreateClient() => new() { BaseAddress = new Uri(BaseUrl) };

    public async ValueTask DisposeAsync()
    {
        // Kills the process with its children and waits for it to exit, so the port is released
        // before disposal.
        _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}

/// <summary>
/// A company with its own folder, NIP and certificate, described as the program's configuration.
/// </summary>
public sealed class Company
{
    public Company(string baseUrl, bool ellipticCurve = false, string password = "")
    {
        Nip = RandomNip();
        BaseDir = Directory.CreateTempSubdirectory("ksef-test-").FullName;
        // Only Data/Export is created here.
        Directory.CreateDirectory(Path.Combine(BaseDir, "Data", "Export"));

        using AsymmetricAlgorithm key = ellipticCurve ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : RSA.Create(2048);
        // The NIP appears in the CN and as SERIALNUMBER=VATPL-{Nip}. RSA keys sign with PKCS#1
        // padding, and ECDSA keys need no padding argument.
        var request = key is RSA rsa
            ? new CertificateRequest($"CN=Test {Nip}, SERIALNUMBER=VATPL-{Nip}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new CertificateRequest($"CN=Test {Nip}, SERIALNUMBER=VATPL-{Nip}", (ECDsa)key, HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

        File.WriteAllText(Path.Combine(BaseDir, "cert.pem"), certificate.ExportCertificatePem());
        // An empty password writes a plain PKCS#8 PEM. Otherwise the key is encrypted with
        // AES-256-CBC, SHA-256 and 1000 iterations.
        File.WriteAllText(Path.Combine(BaseDir, "key.pem"), password.Length == 0
            ? key.ExportPkcs8PrivateKeyPem()
            : key.ExportEncryptedPkcs8PrivateKeyPem(password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));

        // The INI path is set but the file is not created. Downloads are on and PDFs are off, and
        // tests change these with `with`.
        Config = new AppConfiguration(BaseDir, baseUrl, Nip, Path.Combine(BaseDir, "cert.pem"), Path.Combine(BaseDir, "key.pem"),
            password, Path.Combine(BaseDir, "ApiConnector.ini"), DownloadInvoices: true, AutoGeneratePdf: false);
    }

    public string Nip { get; }
    public string BaseDir { get; }
    public AppConfiguration Config { get; }

    public string DataDir(string name) => Path.Combine(BaseDir, "Data", name);

    public string AddToExport(string fileName, string content)
    {
        var path = Path.Combine(DataDir("Export"), fileName);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// The upper bound is exclusive, so values run from 1000000000 to 2147483646. Every NIP
    /// therefore has 10 digits starting with 1 or 2, and D10 never pads.
    /// </summary>
    public static string RandomNip() => RandomNumberGenerator.GetInt32(1_000_000_000, int.MaxValue).ToString("D10");
}

public static class Invoices
{
    /// <summary>
    /// Eight hex characters from a new GUID, e.g. "FV/3f2a9c1b".
    /// </summary>
    public static string NewNumber() => "FV/" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// A small FA(3) invoice with the fields the stand-in and the stylesheet read.
    /// </summary>
    public static string Fa3(string sellerNip, string buyerNip, string number) => $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <Faktura xmlns="http://crd.gov.pl/wzor/2025/06/25/13775/">
          <Naglowek><KodFormularza kodSystemowy="FA (3)" wersjaSchemy="1-0E">FA</KodFormularza><WariantFormularza>3</WariantFormularza></Naglowek>
          <Podmiot1><DaneIdentyfikacyjne><NIP>{sellerNip}</NIP><Nazwa>Sprzedawca {sellerNip}</Nazwa></DaneIdentyfikacyjne></Podmiot1>
          <Podmiot2><DaneIdentyfikacyjne><NIP>{buyerNip}</NIP><Nazwa>Nabywca {buyerNip}</Nazwa></DaneIdentyfikacyjne></Podmiot2>
          <Fa>
            <KodWaluty>PLN</KodWaluty><P_1>2026-12-10</P_1><P_2>{number}</P_2>
            <P_13_1>100.00</P_13_1><P_14_1>23.00</P_14_1><P_15>123.00</P_15>
            <FaWiersz><NrWierszaFa>1</NrWierszaFa><P_7>Usługa testowa</P_7><P_8B>1</P_8B><P_9A>100.00</P_9A><P_11>100.00</P_11><P_12>23</P_12></FaWiersz>
          </Fa>
        </Faktura>
        """;
}

public static class Paths
{
    /// <summary>
    /// Both values come from AppContext.BaseDirectory, e.g. .../bin/Release/net10.0/. The root is
    /// the first ancestor holding KsefAPI.sln. Configuration trims the trailing separator and takes
    /// the parent folder's name, here Release.
    /// </summary>
    public static string RepositoryRoot { get; } = FindRoot();

    /// <summary>
    /// Debug or Release, as this test assembly was built.
    /// </summary>
    public static string Configuration { get; } =
        new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "KsefAPI.sln")))
            directory = directory.Parent!;
        return directory.FullName;
    }
}

/// <summary>
/// Runs the built program as a user would, from a folder of its own with the given .env beside it.
/// </summary>
public static class ProgramRunner
{
    public sealed record Run(int ExitCode, string Output);

    public static async Task<Run> RunAsync(string? envContent, params string[] args)
    {
        // A new folder per run lets parallel runs each have their own .env and output files.
        var programDir = Directory.CreateTempSubdirectory("ksef-program-").FullName;
        var builtDir = Path.Combine(Paths.RepositoryRoot, "src", "bin", Paths.Configuration, "net10.0");
        // Only top-level files are copied, and any built .env is skipped. The run sees only the
        // .env given here, or none, and no subfolder such as Data.
        foreach (var file in Directory.GetFiles(builtDir).Where(f => Path.GetFileName(f) != ".env"))
            File.Copy(file, Path.Combine(programDir, Path.GetFileName(file)));

        if (envContent is not null)
            File.WriteAllText(Path.Combine(programDir, ".env"), envContent);

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(programDir, "KsefAPI.dll"));
        foreach (var argument in args)
            start.ArgumentList.Add(argument);

        using var process = Process.Start(start)!;
        // Both streams are read while the process runs, so neither pipe can fill and stall it.
        // Standard output comes first in the result, then standard error.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return new Run(process.ExitCode, await output + await error);
    }

    /// <summary>
    /// One KEY=value line per setting. The two bools are written by ToString as True or False.
    /// </summary>
    public static string Env(AppConfiguration config) => string.Join(Environment.NewLine,
        $"BaseDirPath={config.BaseDirPath}",
        $"BaseUrl={config.BaseUrl}",
        $"Nip={config.Nip}",
        $"CertificatePath={config.CertificatePath}",
        $"PrivateKeyPath={config.PrivateKeyPath}",
        $"CertificatePassword={config.CertificatePassword}",
        $"ApiConnectorPath={config.ApiConnectorPath}",
        $"DownloadInvoices={config.DownloadInvoices}",
        $"AutoGeneratePdf={config.AutoGeneratePdf}");
}
