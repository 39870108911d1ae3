/*
 * Wraps the KSeF authentication endpoints as static calls over an HttpClient supplied by the
 * caller, with all paths relative to its base address. The calls are separate steps: challenge,
 * signed XML submission, status lookup, token redemption and access token refresh. The caller
 * carries values such as the reference number and tokens from one step to the next. Every call
 * goes through ReadResponseAsync, and each public method turns a null result into a plain
 * Exception.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;

namespace KsefAPI.Ksef.Auth;

public static class KsefAuthClient
{
    public static async Task<string> GetChallengeAsync(HttpClient httpClient)
    {
        // The challenge request has no body.
        var response = await httpClient.PostAsync("auth/challenge", null);
        var result = await ReadResponseAsync<ChallengeResponse>(response);

        return result?.Challenge ?? throw new Exception("Challenge was null");
    }

    public static async Task<AuthInitResponse> SendSignedAuthXmlAsync(HttpClient httpClient, string signedXml)
    {
        using var content = new StringContent(signedXml, Encoding.UTF8, "application/xml");
        var response = await httpClient.PostAsync("auth/xades-signature", content);
        var result = await ReadResponseAsync<AuthInitResponse>(response);

        return result ?? throw new Exception("Auth init response was null");
    }

    public static async Task<AuthenticationOperationStatusResponse> GetAuthStatusAsync(
        HttpClient httpClient,
        string referenceNumber,
        string token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"auth/{referenceNumber}");
        // The reference number goes in the path, and the caller's token is sent as a bearer
        // credential.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await httpClient.SendAsync(request);
        var result = await ReadResponseAsync<AuthenticationOperationStatusResponse>(response);

        return result ?? throw new Exception("Auth status response was null");
    }

    public static async Task<AuthTokensResponse> RedeemTokenAsync(HttpClient httpClient, string authenticationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "auth/token/redeem");
        // The authentication token itself is the bearer credential, and the request has no body.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authenticationToken);

        var response = await httpClient.SendAsync(request);
        var result = await ReadResponseAsync<AuthTokensResponse>(response);

        return result ?? throw new Exception("Auth tokens response was null");
    }

    public static async Task<RefreshAccessTokenResponse> RefreshAccessTokenAsync(HttpClient httpClient, string refreshToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "auth/token/refresh");
        // The refresh token, not the access token, authorizes this call.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshToken);

        var response = await httpClient.SendAsync(request);
        var result = await ReadResponseAsync<RefreshAccessTokenResponse>(response);

        return result ?? throw new Exception("Refresh access token response was null");
    }

    /// <summary>
    /// On a non-success status, throws HttpRequestException with the raw body text and status code.
    /// Otherwise it deserializes the body as JSON of T, and a literal JSON null yields null.
    /// </summary>
    private static async Task<T?> ReadResponseAsync<T>(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException(error, null, response.StatusCode);
        }

        return await response.Content.ReadFromJsonAsync<T>();
    }
}
