/*
 * Gathers a session's status with its creation and update times, plus optional expiry, invoice
 * counts and UPO page listing.
 */
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

/// <summary>
/// Only Status and the two dates are non-nullable; the other five members are nullable, so absent
/// counts arrive as null rather than zero.
/// </summary>
public sealed record SessionStatusResponse(
    [property: JsonPropertyName("status")] SessionStatusInfo Status,
    [property: JsonPropertyName("dateCreated")] DateTimeOffset DateCreated,
    [property: JsonPropertyName("dateUpdated")] DateTimeOffset DateUpdated,
    [property: JsonPropertyName("validUntil")] DateTimeOffset? ValidUntil,
    [property: JsonPropertyName("invoiceCount")] int? InvoiceCount,
    [property: JsonPropertyName("successfulInvoiceCount")] int? SuccessfulInvoiceCount,
    [property: JsonPropertyName("failedInvoiceCount")] int? FailedInvoiceCount,
    [property: JsonPropertyName("upo")] SessionUpo? Upo);
