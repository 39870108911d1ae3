/*
 * Body that opens an online session, carrying the form code and encryption data.
 */
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

public sealed record OpenOnlineSessionRequest(
    [property: JsonPropertyName("formCode")] FormCode FormCode,
    [property: JsonPropertyName("encryption")] Encryption Encryption);
