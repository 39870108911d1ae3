/*
 * Turns KSeF invoice XML into PDF files. An XSL stylesheet converts the XML to HTML, and a
 * Chromium page driven by Playwright prints that HTML as A4. CreateAsync is the only way to build
 * an instance: it compiles the stylesheet once and starts the browser, and both are reused for
 * every render until DisposeAsync closes them. Before each transform, a verification link and a
 * PNG QR code are built from the seller NIP, the P_1 date and a SHA-256 hash of the raw bytes, and
 * passed to the stylesheet as parameters. Render failures come back as false rather than as
 * exceptions.
 */
using Microsoft.Playwright;
using QRCoder;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace KsefAPI.Visualization;

public sealed class InvoicePdfRenderer : IAsyncDisposable
{
    private readonly IPlaywright _playwright;
    private readonly IBrowser _browser;
    private readonly XslCompiledTransform _xslt;
    /// <summary>
    /// Set by DisposeAsync; afterwards the render methods return false or an empty list instead of
    /// using the closed browser.
    /// </summary>
    private bool _disposed;

    private InvoicePdfRenderer(IPlaywright playwright, IBrowser browser, XslCompiledTransform xslt)
    {
        _playwright = playwright;
        _browser = browser;
        _xslt = xslt;
    }

    /// <summary>
    /// Inicjalizuje renderer:
    /// - ładuje XSL
    /// - uruchamia Playwright i Chromium
    /// </summary>
    public static async Task<InvoicePdfRenderer> CreateAsync(string xslPath, bool headless = true)
    {
        if (string.IsNullOrWhiteSpace(xslPath))
            throw new ArgumentException("Nie podano ścieżki do XSL.", nameof(xslPath));

        if (!File.Exists(xslPath))
            throw new FileNotFoundException($"Nie znaleziono pliku XSL: {xslPath}");

        // The same resolver, carrying the process's default credentials, reads the stylesheet and
        // resolves anything it imports or includes.
        var resolver = new XmlUrlResolver
        {
            Credentials = CredentialCache.DefaultCredentials
        };

        // document() calls in the stylesheet are allowed; embedded script blocks are not.
        var settings = new XsltSettings(enableDocumentFunction: true, enableScript: false);
        var xslt = new XslCompiledTransform();

        using (var xslReader = XmlReader.Create(xslPath, new XmlReaderSettings { XmlResolver = resolver }))
        {
            xslt.Load(xslReader, settings, resolver);
        }

        var playwright = await Playwright.CreateAsync();
        IBrowser browser;

        // When Chromium fails to start, Playwright is disposed so its driver does not stay running.
        try
        {
            browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                Headless = headless
            });
        }
        catch
        {
            playwright.Dispose();
            throw;
        }

        return new InvoicePdfRenderer(playwright, browser, xslt);
    }

    /// <summary>
    /// Publiczna metoda pojedynczego PDF-a, żeby nie dostawać błędów
    /// jeżeli w głównym programie tego się używa
    /// </summary>
    public async Task<bool> TryRenderPdfAsync(string xmlPath, string pdfPath)
    {
        if (_disposed)
            return false;

        if (string.IsNullOrWhiteSpace(xmlPath) || !File.Exists(xmlPath))
            return false;

        try
        {
            var bytes = await File.ReadAllBytesAsync(xmlPath);
            // The XML file name without its extension is passed to the stylesheet as the KSeF
            // number.
            var ksefNumber = Path.GetFileNameWithoutExtension(xmlPath);

            return await TryRenderPdfAsync(bytes, pdfPath, ksefNumber);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Generuje PDF-y dla wielu plików XML
    /// </summary>
    public async Task<IReadOnlyList<PdfRenderResult>> TryRenderManyPdfsAsync(List<string> xmlPaths)
    {
        // Files are rendered one at a time, each PDF placed beside its XML with a .pdf extension.
        // A failure is recorded and the loop continues, so the result has one entry per input
        // path, in input order.
        List<PdfRenderResult> results = new();

        if (_disposed || xmlPaths.Count == 0)
            return results;

        foreach (var xmlPath in xmlPaths)
        {
            var pdfPath = Path.ChangeExtension(xmlPath, ".pdf");
            var success = await TryRenderPdfAsync(xmlPath, pdfPath);

            results.Add(new PdfRenderResult(xmlPath, success));
        }

        return results;
    }

    private async Task<bool> TryRenderPdfAsync(byte[] xmlBytes, string pdfPath, string? ksefNumber = null)
    {
        if (_disposed || xmlBytes.Length == 0 || string.IsNullOrWhiteSpace(pdfPath))
            return false;

        // Each render gets its own browser context, closed in finally, so pages do not pile up in
        // the shared browser. Creating the context is outside the try, so a failure there reaches
        // the caller, where the public overload's catch turns it into false.
        var context = await _browser.NewContextAsync();

        try
        {
            var pdfDirectory = Path.GetDirectoryName(pdfPath);
            if (!string.IsNullOrWhiteSpace(pdfDirectory))
            {
                Directory.CreateDirectory(pdfDirectory);
            }

            ksefNumber ??= Path.GetFileNameWithoutExtension(pdfPath);

            var html = TransformToHtml(xmlBytes, ksefNumber);

            var page = await context.NewPageAsync();

            // NetworkIdle waits for resources the HTML refers to before the page is printed.
            await page.SetContentAsync(html, new PageSetContentOptions
            {
                WaitUntil = WaitUntilState.NetworkIdle
            });

            await page.PdfAsync(new PagePdfOptions
            {
                Path = pdfPath,
                Format = "A4",
                PrintBackground = true
            });

            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            try { await context.CloseAsync(); }
            catch { }
        }
    }

    private string TransformToHtml(byte[] xmlBytes, string ksefNumber)
    {
        var resolver = new XmlUrlResolver();

        // External references in the invoice XML are not resolved while it is read; document()
        // calls in the stylesheet use the separate resolver passed to Transform.
        var xmlReaderSettings = new XmlReaderSettings
        {
            XmlResolver = null
        };

        using var input = new MemoryStream(xmlBytes);
        using var xmlReader = XmlReader.Create(input, xmlReaderSettings);

        // StringWriter reports UTF-16 by default, which XmlWriter would put in the declaration;
        // this subclass makes the declared encoding UTF-8.
        using var outputWriter = new Utf8StringWriter();
        using var xmlWriter = XmlWriter.Create(outputWriter, _xslt.OutputSettings);

        // If the QR data cannot be built, both values are empty strings and the transform still
        // runs.
        var (qrUrl, qrCodeBase64) = TryGenerateQr(xmlBytes);

        var args = new XsltArgumentList();
        args.AddParam("ksefNumber", "", ksefNumber);
        args.AddParam("qrUrl", "", qrUrl);
        args.AddParam("qrCodeImageBase64", "", qrCodeBase64);
        _xslt.Transform(xmlReader, args, xmlWriter, resolver);

        return outputWriter.ToString();
    }

    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }

    private static (string Url, string? Base64) TryGenerateQr(byte[] xmlBytes)
    {
        try
        {
            var (nip, date) = ReadNipAndP1(xmlBytes);
            // Reorders yyyy-MM-dd into dd-MM-yyyy by fixed positions: day at index 8, month at 5,
            // year at 0.
            var dateFormatted = $"{date.Substring(8, 2)}-{date.Substring(5, 2)}-{date.Substring(0, 4)}";
            var hash = ComputeQrTokenFromXmlBytes(xmlBytes);

            var qrUrl = $"https://qr.ksef.mf.gov.pl/invoice/{nip}/{dateFormatted}/{hash}";
            var qrBase64 = GenerateQrCodePngBase64(qrUrl, pixelsPerModule: 10);

            return (qrUrl, qrBase64);
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Takes the namespace from the root element, then the first Fa and the first Podmiot1 anywhere
    /// below it. NIP must be a direct child of DaneIdentyfikacyjne and P_1 a direct child of Fa. A
    /// missing element throws, which TryGenerateQr turns into empty QR values.
    /// </summary>
    private static (string Nip, string Date) ReadNipAndP1(byte[] xmlBytes)
    {
        using var input = new MemoryStream(xmlBytes);

        var doc = XDocument.Load(input, LoadOptions.PreserveWhitespace);
        var ns = doc.Root?.Name.Namespace
                 ?? throw new InvalidOperationException("Nie znaleziono elementu głównego XML.");

        var faElement = doc.Descendants(ns + "Fa").FirstOrDefault()
                        ?? throw new InvalidOperationException("Nie znaleziono elementu Fa.");

        var podmiot1 = doc.Descendants(ns + "Podmiot1").FirstOrDefault()
                       ?? throw new InvalidOperationException("Nie znaleziono elementu Podmiot1.");

        var daneIdentyfikacyjne = podmiot1.Descendants(ns + "DaneIdentyfikacyjne").FirstOrDefault()
                                  ?? throw new InvalidOperationException("Nie znaleziono elementu DaneIdentyfikacyjne w Podmiot1.");

        var nip = daneIdentyfikacyjne.Element(ns + "NIP")?.Value.Trim();
        var p1 = faElement.Element(ns + "P_1")?.Value.Trim();

        if (string.IsNullOrWhiteSpace(nip))
            throw new InvalidOperationException("Nie znaleziono NIP sprzedawcy w XML.");

        // Only the first 10 characters are kept, so a value longer than a plain date still yields
        // the date part.
        if (string.IsNullOrWhiteSpace(p1) || p1.Length < 10)
            throw new InvalidOperationException("Nie znaleziono P_1 w XML albo ma zły format.");

        return (nip, p1.Substring(0, 10)); // yyyy-MM-dd
    }

    /// <summary>
    /// Hashes the exact file bytes, so any change to whitespace or encoding changes the link. The
    /// 32-byte digest is 44 Base64 characters with one '=' pad; after the URL-safe replacements and
    /// trimming, 43 remain.
    /// </summary>
    private static string ComputeQrTokenFromXmlBytes(byte[] xmlBytes)
    {
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(xmlBytes);

        return Convert.ToBase64String(hash)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    /// <summary>
    /// Uses error correction level M and no quiet zone, and returns a data URI that can be used
    /// directly as an image source.
    /// </summary>
    private static string GenerateQrCodePngBase64(string text, int pixelsPerModule = 10)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);

        var pngQrCode = new PngByteQRCode(data);
        var pngBytes = pngQrCode.GetGraphic(pixelsPerModule, drawQuietZones: false);

        return $"data:image/png;base64,{Convert.ToBase64String(pngBytes)}";
    }

    /// <summary>
    /// Can be called more than once; errors while closing are swallowed, so disposal does not
    /// throw.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_disposed)
                return;

            _disposed = true;
            await _browser.CloseAsync();
            _playwright.Dispose();
        }
        catch
        {
        }
    }
}
