/*
 * JSON-mapped records for token responses, deserialized through System.Text.Json property names;
 * each token pairs its string with an expiry instant.
 */
using System;
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Auth
{
    public sealed record AuthTokensResponse(
    [property: JsonPropertyName("accessToken")]
    TokenInfo AccessToken,

    [property: JsonPropertyName("refreshToken")]
    TokenInfo RefreshToken);

    /// <summary>
    /// A refresh response carries only an access token and no refresh token, unlike
    /// AuthTokensResponse.
    /// </summary>
    public sealed record RefreshAccessTokenResponse(
    [property: JsonPropertyName("accessToken")]
    TokenInfo AccessToken);

    public sealed record TokenInfo(
    [property: JsonPropertyName("token")]
    string Token,

    [property: JsonPropertyName("validUntil")]
    DateTimeOffset ValidUntil);
}
