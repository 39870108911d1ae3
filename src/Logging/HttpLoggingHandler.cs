using Serilog;

namespace KsefAPI.Logging;

/// <summary>
/// Logs each request and answer: method, URL and status, and the JSON or XML bodies at Debug.
/// </summary>
public sealed class HttpLoggingHandler : DelegatingHandler
{
    public HttpLoggingHandler(HttpMessageHandler innerHandler) : base(innerHandler)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Log.Information("HTTP {Method} {Url}", request.Method, request.RequestUri);
        await LogBodyAsync("Request body", request.Content, cancellationToken);

        var response = await base.SendAsync(request, cancellationToken);

        Log.Information("HTTP {StatusCode} {Method} {Url}", (int)response.StatusCode, request.Method, request.RequestUri);
        await LogBodyAsync("Response body", response.Content, cancellationToken);

        return response;
    }

    private static async Task LogBodyAsync(string label, HttpContent? content, CancellationToken cancellationToken)
    {
        var mediaType = content?.Headers.ContentType?.MediaType;

        // Only text bodies are logged; invoice parts and packages are binary.
        if (content is null || mediaType is null || !(mediaType.Contains("json") || mediaType.Contains("xml")))
            return;

        var body = await content.ReadAsStringAsync(cancellationToken);
        Log.Debug("{Label}:{NewLine}{Body}", label, Environment.NewLine, LogBodyFormatter.Format(body));
    }
}
