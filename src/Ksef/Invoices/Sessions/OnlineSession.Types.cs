/*
 * Records for sending an invoice in an online session and reading its processing status, each
 * property mapped to a fixed JSON name for System.Text.Json. The request carries hash and size for
 * both the plain and encrypted invoice, plus the encrypted content. The status record derives an
 * effective number from its own fields.
 */
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

/// <summary>
/// OfflineMode defaults to null, so callers may leave it out. The sizes are long rather than int.
/// </summary>
public sealed record SendOnlineSessionInvoiceRequest(
    [property: JsonPropertyName("invoiceHash")]
    string? InvoiceHash,
    [property: JsonPropertyName("invoiceSize")]
    long InvoiceSize,
    [property: JsonPropertyName("encryptedInvoiceHash")]
    string? EncryptedInvoiceHash,
    [property: JsonPropertyName("encryptedInvoiceSize")]
    long EncryptedInvoiceSize,
    [property: JsonPropertyName("encryptedInvoiceContent")]
    string? EncryptedInvoiceContent,
    [property: JsonPropertyName("offlineMode")]
    bool? OfflineMode = null);

public sealed record SendOnlineSessionInvoiceResponse(
    [property: JsonPropertyName("referenceNumber")]
    string? ReferenceNumber);

/// <summary>
/// InvoicingDate and Status are non-nullable, unlike the other dates.
/// </summary>
public sealed record SessionInvoiceStatusResponse(
    [property: JsonPropertyName("ordinalNumber")]
    int OrdinalNumber,
    [property: JsonPropertyName("invoiceNumber")]
    string? InvoiceNumber,
    [property: JsonPropertyName("ksefNumber")]
    string? KsefNumber,
    [property: JsonPropertyName("referenceNumber")]
    string? ReferenceNumber,
    [property: JsonPropertyName("invoiceHash")]
    string? InvoiceHash,
    [property: JsonPropertyName("invoiceFileName")]
    string? InvoiceFileName,
    [property: JsonPropertyName("acquisitionDate")]
    DateTimeOffset? AcquisitionDate,
    [property: JsonPropertyName("invoicingDate")]
    DateTimeOffset InvoicingDate,
    [property: JsonPropertyName("permanentStorageDate")]
    DateTimeOffset? PermanentStorageDate,
    [property: JsonPropertyName("upoDownloadUrl")]
    string? UpoDownloadUrl,
    [property: JsonPropertyName("upoDownloadUrlExpirationDate")]
    DateTimeOffset? UpoDownloadUrlExpirationDate,
    [property: JsonPropertyName("status")] SessionInvoiceProcessingStatus Status)
{
    /// <summary>
    /// Any whitespace-only, empty or null KsefNumber falls back to Status.OriginalKsefNumber, so "
    /// " yields the status value.
    /// </summary>
    public string? EffectiveKsefNumber => string.IsNullOrWhiteSpace(KsefNumber)
        ? Status.OriginalKsefNumber
        : KsefNumber;
}

/// <summary>
/// Holds the plain bytes, the encrypted bytes and the request as one value.
/// </summary>
public sealed record PreparedInvoiceForSession(
    byte[] OriginalInvoiceBytes,
    byte[] EncryptedInvoiceBytes,
    SendOnlineSessionInvoiceRequest Request);
