/*
 * A single token and its expiry instant, read from the token and validUntil JSON fields.
 */
using System;
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Auth;

public sealed record AuthenticationToken(
    [property: JsonPropertyName("token")]
    string Token,

    [property: JsonPropertyName("validUntil")]
    DateTimeOffset ValidUntil);
