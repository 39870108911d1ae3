/*
 * Renders one FA(3) invoice to PDF with the repository stylesheet src/Data/styl.xsl, together with
 * a path that does not exist. It then reads the PDF's text back with the external pdftotext tool
 * to check the invoice number, buyer NIP, KSeF number and QR link.
 */
using System.Diagnostics;
using KsefAPI.Visualization;

namespace KsefAPI.Tests;

public class PdfTests
{
    [Fact]
    public async Task RendersInvoicePdfWithItsDataKsefNumberAndQr()
    {
        var dir = Directory.CreateTempSubdirectory("ksef-pdf-").FullName;
        // The file name is a KSeF number, and the PDF is expected to print it. The QR link carries
        // the seller NIP and the P_1 date 2026-12-10, written as 10-12-2026.
        var xmlPath = Path.Combine(dir, "1111111111-20261213-0123456789AB-5C.xml");
        File.WriteAllText(xmlPath, Invoices.Fa3("1111111111", "2222222222", "FV/PDF/7"));

        await using var renderer = await InvoicePdfRenderer.CreateAsync(Path.Combine(Paths.RepositoryRoot, "src", "Data", "styl.xsl"));
        var results = await renderer.TryRenderManyPdfsAsync([xmlPath, Path.Combine(dir, "missing.xml")]);

        // Results follow the input order. The missing file yields false instead of stopping the
        // valid one.
        Assert.Equal([true, false], results.Select(r => r.Success));
        var text = PdfText(Path.ChangeExtension(xmlPath, ".pdf"));
        Assert.Contains("FV/PDF/7", text);
        Assert.Contains("2222222222", text);
        Assert.Contains("1111111111-20261213-0123456789AB-5C", text);
        Assert.Contains("https://qr.ksef.mf.gov.pl/invoice/1111111111/10-12-2026/", text);
    }

    private static string PdfText(string pdfPath)
    {
        // Requires pdftotext on PATH. The "-" argument sends the text to standard output.
        var start = new ProcessStartInfo("pdftotext", [pdfPath, "-"]) { RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}
