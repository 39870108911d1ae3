/*
 * Describes one UPO page: its reference number, a download URL kept as a string, and when that URL
 * expires.
 */
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

public sealed record SessionUpoPage(
    [property: JsonPropertyName("referenceNumber")] string ReferenceNumber,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
    [property: JsonPropertyName("downloadUrlExpirationDate")] DateTimeOffset DownloadUrlExpirationDate);
