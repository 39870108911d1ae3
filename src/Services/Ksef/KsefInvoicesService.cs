/*
 * Wraps the invoice workflows of a remote invoicing API: a paged metadata query, sending invoice
 * files in an online or a batch session, downloading and decrypting an export package, and copying
 * an attachment permission flag into a configuration file. Each public method takes the caller's
 * HttpClient and AuthTokensResponse and runs the tokens through
 * AuthService.EnsureValidAccessTokenAsync before its authenticated requests, keeping the refreshed
 * tokens only in a local variable that is never returned. The send and download flows share one
 * pattern: create session encryption data, open a session or request an export through
 * KsefInvoicesClient, then poll a status endpoint at fixed intervals until it is done, has failed
 * or has timed out.
 */
using System.Text.Json;
using KsefAPI.Ksef.Auth;
using KsefAPI.Ksef.Invoices;
using KsefAPI.Ksef.Invoices.Exports;
using KsefAPI.Ksef.Invoices.QueryMetadata;
using KsefAPI.Ksef.Invoices.QueryMetadata.Common;
using KsefAPI.Ksef.Invoices.Sessions;
using KsefAPI.Security.Sessions;
using FormCode = KsefAPI.Ksef.Invoices.Sessions.FormCode;

namespace KsefAPI.Services.Ksef;

public static class KsefInvoicesService
{
     /// <summary>
     /// Collects every invoice metadata record in the date range page by page, keyed by KsefNumber.
     /// A record seen on two pages is kept once, and the later copy wins; records with a blank
     /// KsefNumber are dropped. The result is the dictionary's values, whose order is not a
     /// guaranteed sort.
     /// </summary>
     public static async Task<List<InvoiceSummary>> GetAllInvoiceMetadatasFromDateRangeAsync(
            HttpClient httpClient, 
            DateOnly dateFrom, 
            DateOnly? dateTo, 
            AuthTokensResponse tokens)
        {
            ArgumentNullException.ThrowIfNull(tokens.AccessToken);

            var all = new Dictionary<string, InvoiceSummary>(StringComparer.Ordinal);

            // Dates become whole-day bounds: From is midnight of dateFrom and To is dateTo at
            // 23:59:59.9999999, so dateTo is inclusive, and a null dateTo leaves the range
            // open-ended. These DateTime values have unspecified kind, so the DateTimeOffset
            // constructor gives them the machine's local offset.
            var filters = new InvoiceQueryFilters
            {
                SubjectType = InvoiceSubjectType.Subject2,
                DateRange = new DateRange
                {
                    DateType = DateType.PermanentStorage,
                    From = new DateTimeOffset(dateFrom.ToDateTime(TimeOnly.MinValue)),
                    To = dateTo is null
                        ? null
                        : new DateTimeOffset(dateTo.Value.ToDateTime(TimeOnly.MaxValue))
                }
            };

            // pageOffset counts pages, not records: it grows by one after each page of 100, so the
            // third request sends offset 2.
            int pageOffset = 0;

            while (true)
            {
                // refresh token per request
                tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

                var response = await KsefInvoicesClient.QueryInvoiceMetadataAsync(
                    httpClient,
                    filters,
                    tokens.AccessToken.Token,
                    pageOffset,
                    100,
                    SortOrder.Asc);

                foreach (var invoice in response.Invoices.Where(invoice => !string.IsNullOrWhiteSpace(invoice.KsefNumber)))
                {
                    all[invoice.KsefNumber!] = invoice;
                }

                // A truncated response makes the whole call fail instead of returning a partial
                // list, so the caller has to narrow the date range.
                if (response.IsTruncated)
                {
                    throw new InvalidOperationException(
                        "Too many invoices for the selected date range.");
                }

                // The page fetched in this iteration is already merged before HasMore ends the
                // loop.
                if (!response.HasMore)
                    break;

                pageOffset++;
            }

            return all.Values.ToList();
        }

    /// <summary>
    /// Sends every file in one encrypted online session and then sorts the files into successful
    /// and failed by their per-invoice status. The steps run in this order: refresh, create
    /// encryption data, open the session with the form code and encrypted key, send the files one
    /// by one, close the session, wait for processing, then query each invoice's status. The same
    /// encryptionData feeds both the open request and every payload built in the loop.
    /// </summary>
    public static async Task<SendInvoicesSessionResult> SendInvoicesInSingleSessionAsync(
        HttpClient httpClient,
        AuthTokensResponse tokens,
        IReadOnlyList<InvoiceFileToSend> invoiceFiles,
        string systemCode = "FA (3)",
        string schemaVersion = "1-0E",
        string value = "FA",
        bool offlineMode = false)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(invoiceFiles);

        // An empty list is rejected before any encryption data is created or any session is
        // opened.
        if (invoiceFiles.Count == 0)
        {
            throw new ArgumentException("Lista faktur do wysłania jest pusta.", nameof(invoiceFiles));
        }

        tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

        var encryptionData = await KsefCryptographyService.CreateSessionEncryptionDataAsync(httpClient);

        var openSessionRequest = new OpenOnlineSessionRequest(
            FormCode: new FormCode(
                SystemCode: systemCode,
                SchemaVersion: schemaVersion,
                Value: value),
            Encryption: new Encryption(
                EncryptedSymmetricKey: encryptionData.EncryptedSymmetricKey,
                InitializationVector: encryptionData.InitializationVector));

        // openedSession.ReferenceNumber identifies the session in every later send, close and
        // status call.
        var openedSession = await KsefInvoicesClient.OpenOnlineSessionAsync(
            httpClient,
            openSessionRequest,
            tokens.AccessToken.Token);

        // Pairs each file with the reference number returned for it; the status lookups after
        // processing use these numbers.
        var sentInvoices = new List<(InvoiceFileToSend File, string InvoiceReferenceNumber)>();

        // The finally block closes the session even when building or sending a file throws; the
        // exception then propagates, so the processing wait and the status checks are skipped.
        try
        {
            foreach (var invoiceFile in invoiceFiles)
            {
                // refresh before each request
                tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

                var preparedInvoice = await KsefInvoicePayloadBuilder.BuildFromXmlFileAsync(
                    invoiceFile.FilePath,
                    encryptionData,
                    offlineMode);

                var sendResponse = await KsefInvoicesClient.SendOnlineSessionInvoiceAsync(
                    httpClient,
                    openedSession.ReferenceNumber,
                    preparedInvoice.Request,
                    tokens.AccessToken.Token);

                sentInvoices.Add((invoiceFile, sendResponse.ReferenceNumber));
            }
        }
        finally
        {
            // refresh before close
            tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

            await KsefInvoicesClient.CloseOnlineSessionAsync(
                httpClient,
                openedSession.ReferenceNumber,
                tokens.AccessToken.Token);
        }

        // sentInvoices.Count equals invoiceFiles.Count here, because any failed send would have
        // thrown before this point.
        await WaitUntilSessionProcessedAsync(
            httpClient,
            openedSession.ReferenceNumber,
            sentInvoices.Count,
            tokens);

        var successful = new List<SentInvoiceFileResult>();
        var failed = new List<SentInvoiceFileResult>();

        foreach (var sent in sentInvoices)
        {
            // refresh before status check
            tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

            var status = await KsefInvoicesClient.GetSessionInvoiceStatusAsync(
                httpClient,
                openedSession.ReferenceNumber,
                sent.InvoiceReferenceNumber,
                tokens.AccessToken.Token);

            var result = new SentInvoiceFileResult(
                FilePath: sent.File.FilePath,
                FileName: Path.GetFileName(sent.File.FilePath),
                InvoiceReferenceNumber: sent.InvoiceReferenceNumber,
                Status: status);

            // Success needs both status code 200 and a non-blank KsefNumber; any other code, or a
            // 200 without a number, puts the file in the failed list.
            if (status.Status.Code == 200 && !string.IsNullOrWhiteSpace(status.KsefNumber))
                successful.Add(result);
            else
                failed.Add(result);
        }

        return new SendInvoicesSessionResult(
            SessionReferenceNumber: openedSession.ReferenceNumber,
            SuccessfulInvoices: successful,
            FailedInvoices: failed);
    }

    /// <summary>
    /// Polls the session status every 2 seconds for up to 3 minutes, reading missing counts as 0.
    /// It returns once the session reports at least expectedInvoiceCount invoices and successful
    /// plus failed reaches that count: for 5 sent invoices, counts of 5, 3 and 2 return, while 5, 3
    /// and 1 keep polling. The session status code is not consulted here, unlike in the batch wait,
    /// and tokens refreshed here do not reach the caller.
    /// </summary>
    private static async Task WaitUntilSessionProcessedAsync(
    HttpClient httpClient,
    string sessionReferenceNumber,
    int expectedInvoiceCount,
    AuthTokensResponse tokens)
    {
        var timeoutAt = DateTimeOffset.UtcNow.AddMinutes(3);

        while (true)
        {
            // refresh before each request
            tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

            var sessionStatus = await KsefInvoicesClient.GetSessionStatusAsync(
                httpClient,
                sessionReferenceNumber,
                tokens.AccessToken.Token);

            var invoiceCount = sessionStatus.InvoiceCount ?? 0;
            var successful = sessionStatus.SuccessfulInvoiceCount ?? 0;
            var failed = sessionStatus.FailedInvoiceCount ?? 0;

            if (invoiceCount >= expectedInvoiceCount && successful + failed >= expectedInvoiceCount)
                return;

            // The timeout is checked only after a status request, so one poll can land just past
            // the 3-minute mark, and a session that completes on that poll still returns.
            if (DateTimeOffset.UtcNow >= timeoutAt)
            {
                throw new TimeoutException(
                    $"Przekroczono czas oczekiwania na przetworzenie sesji {sessionReferenceNumber}.");
            }

            await Task.Delay(2000);
        }
    }
    /// <summary>
    /// Requests an encrypted export of the invoices in the date range and waits until the package
    /// is ready. It then downloads each part, validates it before and after decryption, and writes
    /// both forms under baseDirPath/Data/Temp/&lt;export reference number&gt;, next to the final
    /// export status saved as indented JSON.
    /// </summary>
    public static async Task<DownloadInvoicesPackageResult> DownloadInvoicesPackageAsync(
        HttpClient httpClient,
        AuthTokensResponse tokens,
        string baseDirPath,
        DateOnly dateFrom,
        DateOnly? dateTo = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(baseDirPath);

        tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

        // The server receives the encrypted key and IV from this data, while CipherKey and
        // CipherIv are kept locally to decrypt every downloaded part.
        var encryptionData = await KsefCryptographyService.CreateSessionEncryptionDataAsync(httpClient);

        var request = new InvoiceExportRequest(
            Filters: new InvoiceQueryFilters
            {
                SubjectType = InvoiceSubjectType.Subject2,
                DateRange = new DateRange
                {
                    DateType = DateType.PermanentStorage,
                    From = new DateTimeOffset(dateFrom.ToDateTime(TimeOnly.MinValue)),
                    To = dateTo is null
                        ? null
                        : new DateTimeOffset(dateTo.Value.ToDateTime(TimeOnly.MaxValue))
                }
            },
            Encryption: new Encryption(
                EncryptedSymmetricKey: encryptionData.EncryptedSymmetricKey,
                InitializationVector: encryptionData.InitializationVector));

        // Tokens were refreshed once above for this request; the polling helper refreshes
        // separately for each of its own requests.
        var exportResponse = await KsefInvoicesClient.ExportInvoicesAsync(httpClient, request, tokens.AccessToken.Token);

        var status = await WaitUntilInvoiceExportCompletedAsync(
            httpClient,
            exportResponse.ReferenceNumber,
            tokens);

        if (status.Package is null)
            throw new InvalidOperationException($"Eksport {exportResponse.ReferenceNumber} zakończył się bez danych paczki.");

        var outputDir = Path.Combine(
            baseDirPath,
            "Data",
            "Temp",
            exportResponse.ReferenceNumber);

        // CreateDirectory does nothing if the directory already exists, and the later writes
        // replace existing files, so a rerun with the same reference overwrites in place.
        Directory.CreateDirectory(outputDir);

        var statusJsonPath = Path.Combine(outputDir, "_export-status.json");
        var statusJson = JsonSerializer.Serialize(status, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(statusJsonPath, statusJson);

        var downloadedParts = new List<DownloadedInvoiceExportPart>();

        // Parts are handled in ascending OrdinalNumber whatever their order in the list: download,
        // validate, save, decrypt with AES-256, validate again, save again.
        foreach (var part in status.Package.Parts.OrderBy(p => p.OrdinalNumber))
        {
            // The part URL is fetched without the access token.
            var encryptedBytes = await KsefInvoicesClient.DownloadInvoiceExportPartAsync(httpClient, part.Url);

            KsefPackageIntegrityValidator.ValidateDownloadedEncryptedPart(part, encryptedBytes);

            var encryptedPath = Path.Combine(outputDir, part.PartName);
            await File.WriteAllBytesAsync(encryptedPath, encryptedBytes);

            var decryptedBytes = KsefCryptographyService.DecryptBytesWithAes256(
                encryptedBytes,
                encryptionData.CipherKey,
                encryptionData.CipherIv);

            KsefPackageIntegrityValidator.ValidateDownloadedDecryptedPart(part, decryptedBytes);

            // Only a trailing ".aes" in any letter case is stripped, so "part1.zip.AES" becomes
            // "part1.zip"; other names are left unchanged.
            var decryptedName = part.PartName.EndsWith(".aes", StringComparison.OrdinalIgnoreCase)
                ? part.PartName[..^".aes".Length]
                : part.PartName;

            var decryptedPath = Path.Combine(outputDir, decryptedName);
            await File.WriteAllBytesAsync(decryptedPath, decryptedBytes);

            downloadedParts.Add(new DownloadedInvoiceExportPart(
                OrdinalNumber: part.OrdinalNumber,
                EncryptedFilePath: encryptedPath,
                DecryptedFilePath: decryptedPath));
        }

        // IsTruncated is passed through from the package; unlike in the metadata query, truncation
        // does not cause an exception here.
        return new DownloadInvoicesPackageResult(
            ReferenceNumber: exportResponse.ReferenceNumber,
            TargetDirectory: outputDir,
            CompletedDate: status.CompletedDate,
            PackageExpirationDate: status.PackageExpirationDate,
            IsTruncated: status.Package.IsTruncated,
            InvoiceCount: status.Package.InvoiceCount,
            PackageSize: status.Package.Size,
            Parts: downloadedParts);
    }

    /// <summary>
    /// Polls the export status every second for up to 3 minutes and returns the status once code
    /// 200 arrives with a package. Codes of 400 and above, and code 210, throw at once with a
    /// failure message and an expiry message respectively. Any other code, including 200 with no
    /// package yet, keeps polling until the timeout.
    /// </summary>
    private static async Task<InvoiceExportStatusResponse> WaitUntilInvoiceExportCompletedAsync(
        HttpClient httpClient,
        string exportReferenceNumber,
        AuthTokensResponse tokens)
    {
        var timeoutAt = DateTimeOffset.UtcNow.AddMinutes(3);

        while (true)
        {
            tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

            var status = await KsefInvoicesClient.GetInvoiceExportStatusAsync(
                httpClient,
                exportReferenceNumber,
                tokens.AccessToken.Token);

            switch (status.Status.Code)
            {
                case 200 when status.Package is not null:
                    return status;

                case >= 400:
                    throw new InvalidOperationException(
                        $"Eksport faktur nie powiódł się. Code={status.Status.Code}, description={status.Status.Description}");

                case 210:
                    throw new InvalidOperationException(
                        $"Eksport {exportReferenceNumber} wygasł i nie jest już dostępny do pobrania.");
            }

            if (DateTimeOffset.UtcNow >= timeoutAt)
            {
                throw new TimeoutException(
                    $"Przekroczono czas oczekiwania na zakończenie eksportu {exportReferenceNumber}.");
            }

            await Task.Delay(1000);
        }
    }
    /// <summary>
    /// Sends all files as one batch. KsefBatchPayloadBuilder turns the files into encrypted parts
    /// plus the open request, and the server answers with upload requests matched to parts by
    /// ordinal. Each part is uploaded in ordinal order, and the session is then closed and polled
    /// for up to 10 minutes. The result carries the final session status, not a split per invoice.
    /// </summary>
    public static async Task<SendInvoicesBatchSessionResult> SendInvoicesInBatchSessionAsync(
        HttpClient httpClient,
        AuthTokensResponse tokens,
        IReadOnlyList<InvoiceFileToSend> invoiceFiles,
        string systemCode = "FA (3)",
        string schemaVersion = "1-0E",
        string value = "FA",
        bool offlineMode = false)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(invoiceFiles);

        if (invoiceFiles.Count == 0)
        {
            throw new ArgumentException("Lista faktur do wysłania jest pusta.", nameof(invoiceFiles));
        }

        tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

        var encryptionData = await KsefCryptographyService.CreateSessionEncryptionDataAsync(httpClient);

        var preparedBatch = await KsefBatchPayloadBuilder.BuildFromXmlFilesAsync(
            xmlFilePaths: invoiceFiles.Select(x => x.FilePath).ToList(),
            encryptionData: encryptionData,
            formCode: new FormCode(systemCode, schemaVersion, value),
            offlineMode: offlineMode);

        var openedSession = await KsefInvoicesClient.OpenBatchSessionAsync(
            httpClient,
            preparedBatch.OpenBatchSessionRequest,
            tokens.AccessToken.Token);

        // Indexes the upload requests by OrdinalNumber so each prepared part finds its own;
        // ToDictionary throws if two requests share an ordinal.
        var uploadRequestsByOrdinal = openedSession.PartUploadRequests
            .ToDictionary(x => x.OrdinalNumber);

        foreach (var part in preparedBatch.EncryptedParts.OrderBy(x => x.OrdinalNumber))
        {
            // A prepared part with no upload request of the same ordinal aborts the method before
            // the close call.
            if (!uploadRequestsByOrdinal.TryGetValue(part.OrdinalNumber, out var uploadRequest))
            {
                throw new InvalidOperationException(
                    $"Brak upload request dla części {part.OrdinalNumber}.");
            }

            // No access token is passed for part uploads; only the upload request and the part
            // bytes go to the client.
            await KsefInvoicesClient.UploadBatchSessionPartAsync(
                httpClient,
                uploadRequest,
                part.Content);
        }

        // refresh before close
        tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

        await KsefInvoicesClient.CloseBatchSessionAsync(
            httpClient,
            openedSession.ReferenceNumber,
            tokens.AccessToken.Token);

        // The expected count is the number of files, so the wait assumes one invoice per file.
        var finalStatus = await WaitUntilBatchSessionProcessedAsync(
            httpClient,
            openedSession.ReferenceNumber,
            expectedInvoiceCount: invoiceFiles.Count,
            tokens: tokens);

        return new SendInvoicesBatchSessionResult(
            SessionReferenceNumber: openedSession.ReferenceNumber,
            InvoiceCount: invoiceFiles.Count,
            PartsCount: preparedBatch.EncryptedParts.Count,
            FinalStatus: finalStatus);
    }

    /// <summary>
    /// Like the online-session wait, but it allows 10 minutes, returns the last status read, and
    /// throws on a status code of 400 or higher. The count check runs first, so a session reporting
    /// all invoices processed returns even with an error code: expecting 3, counts of 3, 2 and 1
    /// with code 450 return normally.
    /// </summary>
    private static async Task<SessionStatusResponse> WaitUntilBatchSessionProcessedAsync(
    HttpClient httpClient,
    string sessionReferenceNumber,
    int expectedInvoiceCount,
    AuthTokensResponse tokens)
    {
        var timeoutAt = DateTimeOffset.UtcNow.AddMinutes(10);

        while (true)
        {
            // refresh before each request
            tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

            var sessionStatus = await KsefInvoicesClient.GetSessionStatusAsync(
                httpClient,
                sessionReferenceNumber,
                tokens.AccessToken.Token);

            var invoiceCount = sessionStatus.InvoiceCount ?? 0;
            var successful = sessionStatus.SuccessfulInvoiceCount ?? 0;
            var failed = sessionStatus.FailedInvoiceCount ?? 0;

            if (invoiceCount >= expectedInvoiceCount && successful + failed >= expectedInvoiceCount)
                return sessionStatus;

            if (sessionStatus.Status.Code >= 400)
            {
                throw new InvalidOperationException(
                    $"Sesja batch {sessionReferenceNumber} zakończyła się błędem. Code={sessionStatus.Status.Code}, Description={sessionStatus.Status.Description}");
            }

            if (DateTimeOffset.UtcNow >= timeoutAt)
            {
                throw new TimeoutException(
                    $"Przekroczono czas oczekiwania na przetworzenie sesji batch {sessionReferenceNumber}.");
            }

            await Task.Delay(2000);
        }
    }
    /// <summary>
    /// Queries the attachment permission status with the refreshed access token, writes the flag
    /// through AppConfigurationLoader.SaveAttachmentAllowed at apiConnectorPath, and returns the
    /// same flag. The save happens before the return, so a failing save throws and the caller gets
    /// no value.
    /// </summary>
    public static async Task<bool> CheckAttachmentPermissionAndSaveToIniAsync(
    HttpClient httpClient,
    AuthTokensResponse tokens,
    string apiConnectorPath)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(apiConnectorPath);

        tokens = await AuthService.EnsureValidAccessTokenAsync(httpClient, tokens);

        var permissionStatus = await KsefInvoicesClient.GetAttachmentPermissionStatusAsync(
            httpClient,
            tokens.AccessToken.Token);

        KsefAPI.Configuration.AppConfigurationLoader.SaveAttachmentAllowed(
            apiConnectorPath,
            permissionStatus.IsAttachmentAllowed);

        return permissionStatus.IsAttachmentAllowed;
    }
}
