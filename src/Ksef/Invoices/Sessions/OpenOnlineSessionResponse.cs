/*
 * Holds a session reference number and its validity end time, read from JSON as DateTimeOffset.
 */
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

public sealed record OpenOnlineSessionResponse(
    [property: JsonPropertyName("referenceNumber")] string ReferenceNumber,
    [property: JsonPropertyName("validUntil")] DateTimeOffset ValidUntil);
