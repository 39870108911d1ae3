/*
 * JSON-mapped records describing an authentication operation: when it started, which method it
 * used, and a nested status.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Auth
{
    public sealed record AuthenticationOperationStatusResponse(
    [property: JsonPropertyName("startDate")]
    DateTimeOffset StartDate,

    [property: JsonPropertyName("authenticationMethod")]
    string AuthenticationMethod,

    [property: JsonPropertyName("status")]
    AuthenticationOperationStatus Status);
    
    /// <summary>
    /// Status holds a numeric code, a description and detail strings; if the JSON has no details
    /// array, Details stays null rather than empty.
    /// </summary>
    public sealed record AuthenticationOperationStatus(
    [property: JsonPropertyName("code")]
    int Code,

    [property: JsonPropertyName("description")]
    string Description,

    [property: JsonPropertyName("details")]
    IReadOnlyList<string> Details);
}
