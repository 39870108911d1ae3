/*
 * Exposes the service's invoice, session, UPO, export and attachment-permission endpoints as
 * static calls over an HttpClient the caller supplies. All calls except part uploads go through
 * SendRawAsync, which builds the request, adds a Bearer header when a token is given and an
 * optional continuation header, then hands the response to EnsureSuccessAsync. SendAsync
 * deserializes the body with the shared JsonOptions, while the download methods read the raw bytes
 * or text themselves. Part uploads build their own request but use the same success check. No
 * state is kept between calls apart from the immutable serializer options.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using KsefAPI.Ksef.Invoices.Exports;
using KsefAPI.Ksef.Invoices.QueryMetadata;
using KsefAPI.Ksef.Invoices.Sessions;

namespace KsefAPI.Ksef.Invoices;

/// <summary>
/// Invoice, session, export and permission calls. Paths are relative to the HttpClient's
/// BaseAddress; part uploads, package parts and UPO links are absolute URLs sent without a token.
/// </summary>
public static class KsefInvoicesClient
{
    // The query classes carry no JSON attributes: camelCase names and enums as names come from here.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Paging and sort go in the query string, where the enum prints by name as Asc or Desc; the
    /// filters travel as the JSON body.
    /// </summary>
    public static Task<PagedInvoiceResponse> QueryInvoiceMetadataAsync(
        HttpClient httpClient,
        InvoiceQueryFilters filters,
        string accessToken,
        int pageOffset,
        int pageSize,
        SortOrder sortOrder)
        => SendAsync<PagedInvoiceResponse>(
            httpClient,
            HttpMethod.Post,
            $"invoices/query/metadata?pageOffset={pageOffset}&pageSize={pageSize}&sortOrder={sortOrder}",
            accessToken,
            JsonContent.Create(filters, options: JsonOptions));

    /// <summary>
    /// The KSeF number is URL-escaped, unlike the session and export reference numbers in other
    /// paths, which are inserted as given; the body is returned as raw bytes.
    /// </summary>
    public static async Task<byte[]> GetInvoiceAsync(HttpClient httpClient, string ksefNumber, string accessToken)
    {
        using var response = await SendRawAsync(httpClient, HttpMethod.Get, $"invoices/ksef/{Uri.EscapeDataString(ksefNumber)}", accessToken);
        return await response.Content.ReadAsByteArrayAsync();
    }

    public static Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(
        HttpClient httpClient,
        OpenOnlineSessionRequest request,
        string accessToken)
        => SendAsync<OpenOnlineSessionResponse>(httpClient, HttpMethod.Post, "sessions/online", accessToken, JsonContent.Create(request, options: JsonOptions));

    public static Task<SendOnlineSessionInvoiceResponse> SendOnlineSessionInvoiceAsync(
        HttpClient httpClient,
        string sessionReferenceNumber,
        SendOnlineSessionInvoiceRequest request,
        string accessToken)
        => SendAsync<SendOnlineSessionInvoiceResponse>(
            httpClient,
            HttpMethod.Post,
            $"sessions/online/{sessionReferenceNumber}/invoices",
            accessToken,
            JsonContent.Create(request, options: JsonOptions));

    /// <summary>
    /// The answer body is not read; only the success check matters, and disposal releases the
    /// response.
    /// </summary>
    public static async Task CloseOnlineSessionAsync(HttpClient httpClient, string sessionReferenceNumber, string accessToken)
    {
        using var _ = await SendRawAsync(httpClient, HttpMethod.Post, $"sessions/online/{sessionReferenceNumber}/close", accessToken);
    }

    public static Task<OpenBatchSessionResponse> OpenBatchSessionAsync(
        HttpClient httpClient,
        OpenBatchSessionRequest request,
        string accessToken)
        => SendAsync<OpenBatchSessionResponse>(httpClient, HttpMethod.Post, "sessions/batch", accessToken, JsonContent.Create(request, options: JsonOptions));

    /// <summary>
    /// Sends the part's encrypted bytes with the method, URL and headers of its upload request.
    /// </summary>
    public static async Task UploadBatchSessionPartAsync(HttpClient httpClient, PartUploadRequest uploadRequest, byte[] content)
    {
        var body = new ByteArrayContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var request = new HttpRequestMessage(new HttpMethod(uploadRequest.Method), uploadRequest.Url) { Content = body };
        // The upload request's headers are copied as given; any header the request collection
        // refuses, such as a content header, is placed on the body instead, and a null map adds
        // none.
        foreach (var header in uploadRequest.Headers ?? new Dictionary<string, string>())
        {
            if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                body.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // No Authorization header is added here, and the absolute upload URL makes the HttpClient
        // ignore its BaseAddress.
        using var response = await httpClient.SendAsync(request);
        await EnsureSuccessAsync(response);
    }

    public static async Task CloseBatchSessionAsync(HttpClient httpClient, string sessionReferenceNumber, string accessToken)
    {
        using var _ = await SendRawAsync(httpClient, HttpMethod.Post, $"sessions/batch/{sessionReferenceNumber}/close", accessToken);
    }

    public static Task<SessionStatusResponse> GetSessionStatusAsync(HttpClient httpClient, string sessionReferenceNumber, string accessToken)
        => SendAsync<SessionStatusResponse>(httpClient, HttpMethod.Get, $"sessions/{sessionReferenceNumber}", accessToken);

    public static Task<SessionInvoiceStatusResponse> GetSessionInvoiceStatusAsync(
        HttpClient httpClient,
        string sessionReferenceNumber,
        string invoiceReferenceNumber,
        string accessToken)
        => SendAsync<SessionInvoiceStatusResponse>(
            httpClient,
            HttpMethod.Get,
            $"sessions/{sessionReferenceNumber}/invoices/{invoiceReferenceNumber}",
            accessToken);

    /// <summary>
    /// The continuation token of the previous page goes in the x-continuation-token header.
    /// </summary>
    public static Task<SessionInvoicesResponse> GetSessionInvoicesAsync(
        HttpClient httpClient,
        string sessionReferenceNumber,
        string accessToken,
        int pageSize,
        string? continuationToken)
        => SendAsync<SessionInvoicesResponse>(
            httpClient,
            HttpMethod.Get,
            $"sessions/{sessionReferenceNumber}/invoices?pageSize={pageSize}",
            accessToken,
            continuationToken: continuationToken);

    /// <summary>
    /// The UPO is returned as the response text, with no JSON parsing.
    /// </summary>
    public static async Task<string> GetSessionInvoiceUpoAsync(
        HttpClient httpClient,
        string sessionReferenceNumber,
        string invoiceReferenceNumber,
        string accessToken)
    {
        using var response = await SendRawAsync(
            httpClient,
            HttpMethod.Get,
            $"sessions/{sessionReferenceNumber}/invoices/{invoiceReferenceNumber}/upo",
            accessToken);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Passing a null token makes SendRawAsync omit Authorization, and the full URL takes the place
    /// of the BaseAddress.
    /// </summary>
    public static async Task<string> DownloadUpoByUrlAsync(HttpClient httpClient, string upoDownloadUrl)
    {
        using var response = await SendRawAsync(httpClient, HttpMethod.Get, upoDownloadUrl, accessToken: null);
        return await response.Content.ReadAsStringAsync();
    }

    public static Task<InvoiceExportResponse> ExportInvoicesAsync(HttpClient httpClient, InvoiceExportRequest request, string accessToken)
        => SendAsync<InvoiceExportResponse>(httpClient, HttpMethod.Post, "invoices/exports", accessToken, JsonContent.Create(request, options: JsonOptions));

    public static Task<InvoiceExportStatusResponse> GetInvoiceExportStatusAsync(HttpClient httpClient, string exportReferenceNumber, string accessToken)
        => SendAsync<InvoiceExportStatusResponse>(httpClient, HttpMethod.Get, $"invoices/exports/{exportReferenceNumber}", accessToken);

    /// <summary>
    /// Export parts are fetched from their absolute URL without a token and returned as raw bytes.
    /// </summary>
    public static async Task<byte[]> DownloadInvoiceExportPartAsync(HttpClient httpClient, string url)
    {
        using var response = await SendRawAsync(httpClient, HttpMethod.Get, url, accessToken: null);
        return await response.Content.ReadAsByteArrayAsync();
    }

    public static Task<AttachmentPermissionStatusResponse> GetAttachmentPermissionStatusAsync(HttpClient httpClient, string accessToken)
        => SendAsync<AttachmentPermissionStatusResponse>(httpClient, HttpMethod.Get, "permissions/attachments/status", accessToken);

    /// <summary>
    /// A body that deserializes to null, such as the JSON literal null, throws with the method and
    /// URL; a body that does not fit T throws from the JSON reader.
    /// </summary>
    private static async Task<T> SendAsync<T>(
        HttpClient httpClient,
        HttpMethod method,
        string url,
        string accessToken,
        HttpContent? content = null,
        string? continuationToken = null)
    {
        // The response is disposed when this method returns, after the body has been read.
        using var response = await SendRawAsync(httpClient, method, url, accessToken, content, continuationToken);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions)
            ?? throw new Exception($"Response of {method} {url} was null");
    }

    /// <summary>
    /// On success the response is returned undisposed and the caller must dispose it; every caller
    /// here does so with using.
    /// </summary>
    private static async Task<HttpResponseMessage> SendRawAsync(
        HttpClient httpClient,
        HttpMethod method,
        string url,
        string? accessToken,
        HttpContent? content = null,
        string? continuationToken = null)
    {
        // Disposing the request also disposes the content passed in, so each HttpContent can be
        // sent once only.
        using var request = new HttpRequestMessage(method, url) { Content = content };

        // Only a null token leaves the header out.
        if (accessToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // An empty or whitespace continuation token adds no header, which requests the first page.
        if (!string.IsNullOrWhiteSpace(continuationToken))
            request.Headers.Add("x-continuation-token", continuationToken);

        var response = await httpClient.SendAsync(request);
        await EnsureSuccessAsync(response);
        return response;
    }

    /// <summary>
    /// 403 throws KsefForbiddenException; any other failure throws HttpRequestException with the
    /// response body and status code, as KsefAuthClient does.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The body is read before disposal so its text can become the exception message;
        // StatusCode remains readable after Dispose.
        var error = await response.Content.ReadAsStringAsync();
        response.Dispose();

        // A 403 is raised as KsefForbiddenException, which callers can catch separately from other
        // HTTP failures.
        if (response.StatusCode == HttpStatusCode.Forbidden)
            throw new KsefForbiddenException(error);

        // Any other failure status, such as 400 or 500, becomes an HttpRequestException whose
        // message is the body and whose StatusCode is set.
        throw new HttpRequestException(error, null, response.StatusCode);
    }
}
