/*
 * Moves invoice files between the local Data folders and the KSeF service. Downloads go into
 * Data/Import either one invoice at a time, with a JSON metadata file beside each XML, or as an
 * export package whose zip parts are unpacked there and can optionally be rendered to PDF. Sending
 * takes every top-level XML in Data/Export, submits it in a single or a batch session, and moves
 * each accepted file into Data/Sent renamed with its KSeF number, together with its UPO. Each
 * network call first passes the tokens through EnsureValidAccessTokenAsync, and the refreshed
 * tokens stay local to the method that refreshed them.
 */
using KsefAPI.Ksef.Auth;
using KsefAPI.Ksef.Invoices;
using KsefAPI.Ksef.Invoices.Exports;
using KsefAPI.Ksef.Invoices.QueryMetadata;
using KsefAPI.Ksef.Invoices.Sessions;
using KsefAPI.Visualization;
using Serilog;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace KsefAPI.Services.Ksef
{
    public static class InvoiceProcessingService
    {
        /// <summary>
        /// Lists the metadata of all invoices in the date range, then downloads each invoice's XML
        /// and writes it, plus its serialized metadata, into Data/Import. A null dateTo is passed
        /// through to the listing call unchanged.
        /// </summary>
        public static async Task DownloadInvoicesAsync(
            HttpClient httpClient,
            AuthTokensResponse tokens,
            string baseDirPath,
            DateOnly dateFrom,
            DateOnly? dateTo = default)
        {
            ArgumentNullException.ThrowIfNull(httpClient);
            ArgumentNullException.ThrowIfNull(tokens);
            ArgumentNullException.ThrowIfNull(baseDirPath);

            List<InvoiceSummary> invoices = await KsefInvoicesService.GetAllInvoiceMetadatasFromDateRangeAsync(
                httpClient,
                dateFrom,
                dateTo,
                tokens);

            // Returns before creating any folder, so an empty range leaves the disk untouched.
            if (invoices.Count == 0)
            {
                Log.Information("Nie znaleziono faktur do pobrania dla wskazanego zakresu dat.");
                return;
            }

            string importsDirectory = Path.Combine(baseDirPath, "Data", "Import");
            Directory.CreateDirectory(importsDirectory);

            int savedCount = 0;

            foreach (InvoiceSummary invoice in invoices)
            {
                // Entries without a KSeF number cannot be fetched; they are skipped and not
                // counted in savedCount.
                if (string.IsNullOrWhiteSpace(invoice.KsefNumber))
                {
                    continue;
                }

                // Refreshed inside the loop, and the reassignment carries the returned tokens into
                // the next iteration, so every download uses the latest access token.
                tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

                byte[] xmlBytes = await KsefInvoicesClient.GetInvoiceAsync(
                    httpClient,
                    invoice.KsefNumber,
                    tokens.AccessToken.Token);

                // The name is the invoicing date formatted as yyyyMMddTHHmmss, an underscore and
                // the KSeF number, so files sort chronologically by name. Downloading the same
                // invoice again produces the same name and overwrites the earlier files.
                string safeFileName =
                    $"{invoice.InvoicingDate:yyyyMMddTHHmmss}_{invoice.KsefNumber}";

                string invoiceFilePath = Path.Combine(importsDirectory, safeFileName + ".xml");
                string metadataPath = Path.Combine(importsDirectory, safeFileName + ".metadata.json");

                await File.WriteAllBytesAsync(invoiceFilePath, xmlBytes);

                string metadataJson = JsonSerializer.Serialize(
                    invoice,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

                // Encoding.UTF8 writes a byte order mark at the start of the JSON file.
                await File.WriteAllTextAsync(metadataPath, metadataJson, Encoding.UTF8);

                savedCount++;
            }

            Log.Information(
                "Pobrano i zapisano {InvoicesCount} faktur do katalogu Imports.",
                savedCount);
        }

        /// <summary>
        /// Sends every XML from Data/Export in one session using fixed form arguments, moves the
        /// accepted files to Data/Sent, then logs the outcome. Returns null when there is nothing
        /// to send. Failed files stay in Data/Export, so a later run picks them up again.
        /// </summary>
        public static async Task<SendInvoicesSessionResult?> SendAllInvoicesFromExportsAsync(
            HttpClient httpClient,
            AuthTokensResponse tokens,
            string baseDirPath)
        {
            ArgumentNullException.ThrowIfNull(httpClient);
            ArgumentNullException.ThrowIfNull(tokens);
            ArgumentNullException.ThrowIfNull(baseDirPath);

            List<InvoiceFileToSend> invoicesToSend = LoadInvoicesToSend(baseDirPath);

            if (invoicesToSend.Count == 0)
            {
                Log.Information("Brak plików XML do wysłania w katalogu Exports.");
                return null;
            }

            SendInvoicesSessionResult result = await KsefInvoicesService.SendInvoicesInSingleSessionAsync(
                httpClient,
                tokens,
                invoicesToSend,
                "FA (3)",
                "1-0E",
                "FA",
                false);

            // Any exception thrown while moving stops the remaining moves and skips
            // LogSessionResult. Files moved before the failure stay in Data/Sent.
            await MoveSuccessfulInvoicesToSent(
                httpClient,
                tokens,
                baseDirPath,
                result.SessionReferenceNumber,
                result.SuccessfulInvoices);

            LogSessionResult(result);

            return result;
        }

        /// <summary>
        /// Returns only top-level *.xml files, sorted case-insensitively by full path, so repeated
        /// runs send them in the same order. The batch method relies on this order when it pairs
        /// files with session statuses. A missing folder yields an empty list and is not created.
        /// </summary>
        private static List<InvoiceFileToSend> LoadInvoicesToSend(string baseDirPath)
        {
            string exportsDirectory = Path.Combine(baseDirPath, "Data", "Export");

            if (!Directory.Exists(exportsDirectory))
            {
                return [];
            }

            return Directory
                .EnumerateFiles(exportsDirectory, "*.xml", SearchOption.TopDirectoryOnly)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Select(path => new InvoiceFileToSend(path))
                .ToList();
        }

        /// <summary>
        /// Handles each accepted file in turn: checks the preconditions, renames the file into
        /// Data/Sent, then stores its UPO unless the status marks a duplicate.
        /// </summary>
        private static async Task MoveSuccessfulInvoicesToSent(
            HttpClient httpClient,
            AuthTokensResponse tokens,
            string baseDirPath,
            string sessionReferenceNumber,
            IReadOnlyList<SentInvoiceFileResult> successfulInvoices)
        {
            string sentDirectory = Path.Combine(baseDirPath, "Data", "Sent");
            Directory.CreateDirectory(sentDirectory);

            foreach (SentInvoiceFileResult invoice in successfulInvoices)
            {
                string sourcePath = invoice.FilePath;

                // Both checks run before the move, so a bad entry throws without touching its own
                // file. Entries earlier in the list have already been moved by then.
                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException(
                        $"Nie znaleziono pliku źródłowego do przeniesienia: {sourcePath}",
                        sourcePath);
                }

                string extension = Path.GetExtension(sourcePath);
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(sourcePath);

                if (string.IsNullOrWhiteSpace(invoice.Status.EffectiveKsefNumber))
                {
                    throw new InvalidOperationException(
                        $"Brak numeru KSeF dla faktury oznaczonej jako poprawnie wysłana: {invoice.FileName}");
                }

                string ksefNumber = invoice.Status.EffectiveKsefNumber!;
                // For example, "fv1.xml" with KSeF number K becomes "fv1_K.xml", and its UPO is
                // saved below as "fv1_K.upo.xml".
                string newFileName = fileNameWithoutExtension + "_" + ksefNumber + extension;
                string targetPath = Path.Combine(sentDirectory, newFileName);

                // Refuses to overwrite a file already in Data/Sent, and throws instead.
                if (File.Exists(targetPath))
                {
                    throw new InvalidOperationException(
                        $"Plik docelowy już istnieje: {targetPath}. To wygląda na próbę ponownego przetworzenia tej samej faktury.");
                }

                // The move happens before the UPO download, so a failed download leaves the
                // invoice in Data/Sent without its .upo.xml file.
                File.Move(sourcePath, targetPath);

                if (invoice.Status.Status.Code != 440) // 440 - oznacza duplikat
                {
                    string upoXml = await DownloadInvoiceUpoAsync(
                        httpClient,
                        tokens,
                        sessionReferenceNumber,
                        invoice);

                    await File.WriteAllTextAsync(
                        Path.Combine(sentDirectory, fileNameWithoutExtension + "_" + ksefNumber + ".upo.xml"),
                        upoXml,
                        Encoding.UTF8);
                }
                else
                {
                    Log.Information(
                        "Faktura {FileName} jest duplikatem. Przeniesiono jako przetworzoną z numerem KSeF={KsefNumber}, bez pobierania UPO.",
                        invoice.FileName,
                        ksefNumber);
                }
            }
        }
            
        /// <summary>
        /// Tries the UPO download URL from the invoice status first. If that URL is absent or
        /// expired, or the download throws, it falls back to the session UPO endpoint with
        /// refreshed tokens. Exceptions from that fallback call reach the caller.
        /// </summary>
        private static async Task<string> DownloadInvoiceUpoAsync(
            HttpClient httpClient,
            AuthTokensResponse tokens,
            string sessionReferenceNumber,
            SentInvoiceFileResult invoice)
        {
            ArgumentNullException.ThrowIfNull(httpClient);
            ArgumentNullException.ThrowIfNull(tokens);
            ArgumentNullException.ThrowIfNull(sessionReferenceNumber);
            ArgumentNullException.ThrowIfNull(invoice);

            // A null expiration date counts as still valid. Otherwise the expiry instant must lie
            // after the current UTC time.
            bool canUseDownloadUrl =
                !string.IsNullOrWhiteSpace(invoice.Status.UpoDownloadUrl) &&
                (invoice.Status.UpoDownloadUrlExpirationDate is null ||
                 invoice.Status.UpoDownloadUrlExpirationDate.Value > DateTimeOffset.UtcNow);

            if (canUseDownloadUrl)
            {
                try
                {
                    return await KsefInvoicesClient.DownloadUpoByUrlAsync(
                        httpClient,
                        invoice.Status.UpoDownloadUrl!);
                }
                catch (Exception ex)
                {
                    Log.Warning(
                        ex,
                        "Nie udało się pobrać UPO przez upoDownloadUrl dla InvoiceRef={InvoiceReferenceNumber}. Spróbuję fallback na endpoint API.",
                        invoice.InvoiceReferenceNumber);
                }
            }

            tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

            return await KsefInvoicesClient.GetSessionInvoiceUpoAsync(
                httpClient,
                sessionReferenceNumber,
                invoice.InvoiceReferenceNumber,
                tokens.AccessToken.Token);
        }

        /// <summary>
        /// Logs one summary line with the success and failure counts, then one line per successful
        /// invoice and one warning per failed invoice.
        /// </summary>
        private static void LogSessionResult(SendInvoicesSessionResult result)
        {
            Log.Information(
                "Sesja {SessionReferenceNumber} zakończona. Sukces: {SuccessfulCount}, Błędy: {FailedCount}",
                result.SessionReferenceNumber,
                result.SuccessfulInvoices.Count,
                result.FailedInvoices.Count);

            foreach (SentInvoiceFileResult invoice in result.SuccessfulInvoices)
            {
                Log.Information(
                    "Wysłano fakturę {FileName}. InvoiceRef={InvoiceReferenceNumber}, NrKsef={KsefNumber}",
                    invoice.FileName,
                    invoice.InvoiceReferenceNumber,
                    invoice.Status.EffectiveKsefNumber);
            }

            foreach (SentInvoiceFileResult invoice in result.FailedInvoices)
            {
                Log.Warning(
                    "Błąd wysyłki faktury {FileName}. InvoiceRef={InvoiceReferenceNumber}, Status={StatusCode}, Opis={StatusDescription}",
                    invoice.FileName,
                    invoice.InvoiceReferenceNumber,
                    invoice.Status.Status.Code,
                    invoice.Status.Status.Description);
            }
        }

        /// <summary>
        /// Downloads the export package, which yields decrypted zip parts, and unpacks them flat
        /// into Data/Import. It also copies _export-status.json there, optionally renders a PDF
        /// beside each XML, and finally deletes Data/Temp/&lt;ReferenceNumber&gt;.
        /// </summary>
        public static async Task DownloadInvoicesPackageToImportAsync(
            HttpClient httpClient,
            AuthTokensResponse tokens,
            string baseDirPath,
            bool autoGeneratePdf,
            DateOnly dateFrom,
            DateOnly? dateTo = default)
        {
            ArgumentNullException.ThrowIfNull(httpClient);
            ArgumentNullException.ThrowIfNull(tokens);
            ArgumentNullException.ThrowIfNull(baseDirPath);

            DownloadInvoicesPackageResult packageResult =
                await KsefInvoicesService.DownloadInvoicesPackageAsync(
                    httpClient,
                    tokens,
                    baseDirPath,
                    dateFrom,
                    dateTo);

            string importDirectory = Path.Combine(
                baseDirPath,
                "Data",
                "Import");

            Directory.CreateDirectory(importDirectory);

            int extractedXmlFilesCount = 0;
            List<string> extractedXmlPaths = new();

            // Parts are processed in ordinal order. Since extraction overwrites, a file name that
            // appears in several parts ends up with the copy from the highest ordinal.
            foreach (DownloadedInvoiceExportPart part in packageResult.Parts
                .OrderBy(p => p.OrdinalNumber))
            {
                using ZipArchive archive = ZipFile.OpenRead(part.DecryptedFilePath);

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Directory entries have an empty Name and are skipped.
                    if (string.IsNullOrWhiteSpace(entry.Name))
                    {
                        continue;
                    }

                    // Only entry.Name is used, so any folder structure inside the zip is dropped
                    // and every file lands directly in Data/Import.
                    string destinationPath = Path.Combine(importDirectory, entry.Name);

                    entry.ExtractToFile(destinationPath, overwrite: true);

                    // Non-XML entries are still extracted, but only XML paths are counted and
                    // queued for PDF rendering.
                    if (entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        extractedXmlFilesCount++;
                        extractedXmlPaths.Add(destinationPath);
                    }
                }
            }

            string sourceStatusPath = Path.Combine(
                packageResult.TargetDirectory,
                "_export-status.json");

            // The status file is copied only if the package download left one in its target
            // directory.
            if (File.Exists(sourceStatusPath))
            {
                string targetStatusPath = Path.Combine(
                    importDirectory,
                    "_export-status.json");

                string statusContent = await File.ReadAllTextAsync(sourceStatusPath);

                await File.WriteAllTextAsync(
                    targetStatusPath,
                    statusContent);
            }

            Log.Information(
                "Pobrano paczkę faktur {ReferenceNumber}. Wypakowano {FileCount} plików xml do katalogu Import.",
                packageResult.ReferenceNumber,
                extractedXmlFilesCount);

            if (autoGeneratePdf)
            {
                string xsltPath = Path.Combine(baseDirPath, "Data", "styl.xsl");

                int generatedPdfCount = 0;

                // Every extracted XML is rendered with Data/styl.xsl. The renderer is disposed
                // when this block ends.
                await using InvoicePdfRenderer renderer = await InvoicePdfRenderer.CreateAsync(xsltPath, true);
                foreach (string xmlPath in extractedXmlPaths)
                {
                    // The PDF sits beside its XML, so Import/a.xml becomes Import/a.pdf.
                    string pdfPath = Path.ChangeExtension(xmlPath, ".pdf");

                    // A render that returns false is not counted and does not stop the loop.
                    if (await renderer.TryRenderPdfAsync(xmlPath, pdfPath))
                    {
                        generatedPdfCount++;
                    }
                }

                Log.Information(
                    "Wygenerowano {PdfCount} PDF",
                    generatedPdfCount);
            }

            // This cleanup runs only at the end, so an exception anywhere above leaves the
            // temporary folder in place.
            string tempDirectoryPath = Path.Combine(baseDirPath, "Data", "Temp", packageResult.ReferenceNumber);

            if (Directory.Exists(tempDirectoryPath))
            {
                Directory.Delete(tempDirectoryPath, true);
            }
        }

        /// <summary>
        /// Sends all export files in a batch session, then reads back every invoice status of that
        /// session. Status i, ordered by OrdinalNumber, is paired with local file i from
        /// LoadInvoicesToSend's sorted order. Accepted files are then moved and the outcome is
        /// logged, just as in the single-session path.
        /// </summary>
        public static async Task<SendInvoicesSessionResult?> SendAllInvoicesFromExportsInBatchAsync(
            HttpClient httpClient,
            AuthTokensResponse tokens,
            string baseDirPath)
        {
            ArgumentNullException.ThrowIfNull(httpClient);
            ArgumentNullException.ThrowIfNull(tokens);
            ArgumentNullException.ThrowIfNull(baseDirPath);

            List<InvoiceFileToSend> invoicesToSend = LoadInvoicesToSend(baseDirPath);

            if (invoicesToSend.Count == 0)
            {
                Log.Information("Brak plików XML do wysłania w katalogu Exports.");
                return null;
            }

            SendInvoicesBatchSessionResult batchResult = await KsefInvoicesService.SendInvoicesInBatchSessionAsync(
                httpClient,
                tokens,
                invoicesToSend,
                "FA (3)",
                "1-0E",
                "FA",
                false);

            List<SessionInvoiceStatusResponse> allSessionInvoices = await GetAllSessionInvoicesForBatchResultAsync(
                httpClient,
                tokens,
                batchResult.SessionReferenceNumber);

            List<SessionInvoiceStatusResponse> orderedSessionInvoices = allSessionInvoices
                .OrderBy(x => x.OrdinalNumber)
                .ToList();

            // A count mismatch throws before any file is moved, because positional pairing would
            // then attach statuses to the wrong files.
            if (orderedSessionInvoices.Count != invoicesToSend.Count)
            {
                throw new InvalidOperationException(
                    $"Liczba faktur zwróconych przez sesję batch ({orderedSessionInvoices.Count}) nie zgadza się z liczbą lokalnych plików ({invoicesToSend.Count}).");
            }

            List<SentInvoiceFileResult> successfulInvoices = [];
            List<SentInvoiceFileResult> failedInvoices = [];

            for (int i = 0; i < invoicesToSend.Count; i++)
            {
                InvoiceFileToSend localFile = invoicesToSend[i];
                SessionInvoiceStatusResponse sessionInvoiceStatus = orderedSessionInvoices[i];

                SentInvoiceFileResult mappedResult = new(
                    FilePath: localFile.FilePath,
                    FileName: Path.GetFileName(localFile.FilePath),
                    InvoiceReferenceNumber: sessionInvoiceStatus.ReferenceNumber,
                    Status: sessionInvoiceStatus);

                // A file counts as accepted with code 200 and a KSeF number, or with duplicate
                // code 440 and an original KSeF number. Any other combination lands in the failed
                // list and the file stays in Data/Export.
                bool isSuccess =
                    sessionInvoiceStatus.Status.Code == 200 &&
                    !string.IsNullOrWhiteSpace(sessionInvoiceStatus.KsefNumber);

                bool isDuplicateOk =
                    sessionInvoiceStatus.Status.Code == 440 &&
                    !string.IsNullOrWhiteSpace(sessionInvoiceStatus.Status.OriginalKsefNumber);

                if (isSuccess || isDuplicateOk)
                {
                    successfulInvoices.Add(mappedResult);
                }
                else
                {
                    failedInvoices.Add(mappedResult);
                }
            }

            SendInvoicesSessionResult finalResult = new(
                SessionReferenceNumber: batchResult.SessionReferenceNumber,
                SuccessfulInvoices: successfulInvoices,
                FailedInvoices: failedInvoices);

            await MoveSuccessfulInvoicesToSent(
                httpClient,
                tokens,
                baseDirPath,
                finalResult.SessionReferenceNumber,
                finalResult.SuccessfulInvoices);

            LogSessionResult(finalResult);

            return finalResult;
        }

        /// <summary>
        /// Collects every invoice status of a session in pages of 1000. It follows the continuation
        /// token until that token is null, empty or whitespace, and refreshes the tokens before
        /// each page.
        /// </summary>
        private static async Task<List<SessionInvoiceStatusResponse>> GetAllSessionInvoicesForBatchResultAsync(
            HttpClient httpClient,
            AuthTokensResponse tokens,
            string sessionReferenceNumber)
        {
            ArgumentNullException.ThrowIfNull(httpClient);
            ArgumentNullException.ThrowIfNull(tokens);
            ArgumentNullException.ThrowIfNull(sessionReferenceNumber);

            const int pageSize = 1000;
            List<SessionInvoiceStatusResponse> result = [];
            string? continuationToken = null;

            do
            {
                tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

                SessionInvoicesResponse response = await KsefInvoicesClient.GetSessionInvoicesAsync(
                    httpClient,
                    sessionReferenceNumber,
                    tokens.AccessToken.Token,
                    pageSize,
                    continuationToken);

                // A page may be empty while still carrying a continuation token, so the loop
                // continues anyway.
                if (response.Invoices.Count > 0)
                {
                    result.AddRange(response.Invoices);
                }

                continuationToken = response.ContinuationToken;
            }
            while (!string.IsNullOrWhiteSpace(continuationToken));

            return result;
        }
    }
}
