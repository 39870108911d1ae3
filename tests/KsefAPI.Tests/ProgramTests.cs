/*
 * Runs the built program as separate processes through ProgramRunner, each in a folder of its own
 * with the given .env. The tests check exit codes and the Polish messages written to the output.
 * Bad arguments or configuration end with -1. In the whole-run test, a batch is sent, the INI is
 * updated and received invoices are imported. A failing batch send, INI write and PDF step map to
 * 2, 3 and 1. A 403 on the permission check still exits 0.
 */
namespace KsefAPI.Tests;

/// <summary>
/// The built program run as a process: its argument and configuration rules, a whole run, and the
/// exit code of each step that fails.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// On Linux an exit status is kept modulo 256, so -1 is read back as 255.
    /// </summary>
    private const int UnknownError = 255; // -1 as the process exit code

    [Fact]
    public async Task BadArgumentsAndConfigurationExitWithMinusOne()
    {
        var company = new Company("http://127.0.0.1:9/v2/");
        // Removing the Nip= line leaves an otherwise complete .env.
        var envWithoutNip = string.Join(Environment.NewLine,
            ProgramRunner.Env(company.Config).Split(Environment.NewLine).Where(line => !line.StartsWith("Nip=")));

        // Five runs in parallel: no .env at all, .env without Nip, month 13, three dates, and an
        // end date before the start. Task.WhenAll keeps that order in runs.
        var runs = await Task.WhenAll(
            ProgramRunner.RunAsync(null),
            ProgramRunner.RunAsync(envWithoutNip),
            ProgramRunner.RunAsync(null, "2026-13-01"),
            ProgramRunner.RunAsync(null, "2026-12-01", "2026-12-02", "2026-12-03"),
            ProgramRunner.RunAsync(null, "2026-12-10", "2026-12-01"));

        Assert.All(runs, run => Assert.Equal(UnknownError, run.ExitCode));
        Assert.Contains("Nie znaleziono pliku konfiguracyjnego", runs[0].Output);
        Assert.Contains("Brak wymaganego klucza Nip", runs[1].Output);
        Assert.Contains("Niepoprawny format daty", runs[2].Output);
        Assert.Contains("Za dużo parametrów", runs[3].Output);
        Assert.Contains("Data końcowa nie może być wcześniejsza", runs[4].Output);
    }

    [Fact]
    public async Task RunSendsBatchRecordsPermissionAndImportsReceivedInvoices()
    {
        await using var stub = await StubServer.StartAsync();
        var company = new Company(stub.BaseUrl);
        var supplierNip = Company.RandomNip();
        // The INI holds only [KSeF] and User=demo. The run is expected to add AttachmentAllowed=1
        // as the first key of that section.
        File.WriteAllText(company.Config.ApiConnectorPath, "[KSeF]\nUser=demo\n");
        // A sale where the company is the seller, a purchase where the company is the buyer, and a
        // broken file that should be rejected.
        company.AddToExport("a-sale.xml", Invoices.Fa3(company.Nip, supplierNip, Invoices.NewNumber()));
        company.AddToExport("b-purchase.xml", Invoices.Fa3(supplierNip, company.Nip, Invoices.NewNumber()));
        company.AddToExport("c-broken.xml", "<Faktura/>");

        var run = await ProgramRunner.RunAsync(ProgramRunner.Env(company.Config));

        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Equal(["c-broken.xml"], Directory.GetFiles(company.DataDir("Export")).Select(Path.GetFileName));
        var sent = Directory.GetFiles(company.DataDir("Sent")).Select(Path.GetFileName).ToList();
        // Sent files are named by their KSeF number, which starts with the seller's NIP, so the
        // purchase carries the supplier's NIP.
        Assert.Equal(4, sent.Count);
        Assert.Contains(sent, name => name!.StartsWith($"a-sale_{company.Nip}-") && name.EndsWith(".upo.xml"));
        Assert.Contains(sent, name => name!.StartsWith($"b-purchase_{supplierNip}-") && !name.EndsWith(".upo.xml"));

        var imported = Directory.GetFiles(company.DataDir("Import")).Select(Path.GetFileName).ToList();
        // The purchase the company just sent names it as buyer, so the same run downloads it back
        // into Import.
        Assert.Contains(imported, name => name!.StartsWith(supplierNip) && name.EndsWith(".xml"));
        Assert.Contains("_export-status.json", imported);
        Assert.Empty(Directory.GetDirectories(company.DataDir("Temp")));

        Assert.Equal(["[KSeF]", "AttachmentAllowed=1", "User=demo"], File.ReadAllLines(company.Config.ApiConnectorPath));
    }

    [Fact]
    public async Task EachFailingStepHasItsExitCode()
    {
        await using var stub = await StubServer.StartAsync();
        await using var forbiddingStub = await StubServer.StartAsync("--attachment-permission", "forbidden");

        // A file that can't be read stops the batch send: 2.
        var sending = new Company(stub.BaseUrl);
        // The link appears in Export, but its target does not exist, so reading it fails.
        File.CreateSymbolicLink(Path.Combine(sending.DataDir("Export"), "gone.xml"), "/nonexistent/gone.xml");

        // An INI path that can't be written: 3.
        var permission = new Company(stub.BaseUrl);
        // A directory at the INI path makes writing the INI fail.
        Directory.CreateDirectory(permission.Config.ApiConnectorPath);

        // PDFs asked for without Data/styl.xsl: the import fails with 1.
        var import = new Company(stub.BaseUrl);

        // A 403 on the permission check is passed over.
        var forbidden = new Company(forbiddingStub.BaseUrl);

        var runs = await Task.WhenAll(
            ProgramRunner.RunAsync(ProgramRunner.Env(sending.Config)),
            ProgramRunner.RunAsync(ProgramRunner.Env(permission.Config)),
            ProgramRunner.RunAsync(ProgramRunner.Env(import.Config with { AutoGeneratePdf = true })),
            ProgramRunner.RunAsync(ProgramRunner.Env(forbidden.Config)));

        // Codes are in the order the runs were started. The 403 case exits 0 and never creates the
        // INI.
        Assert.Equal([2, 3, 1, 0], runs.Select(run => run.ExitCode));
        Assert.Contains("styl.xsl", runs[2].Output);
        Assert.False(File.Exists(forbidden.Config.ApiConnectorPath));
    }
}
