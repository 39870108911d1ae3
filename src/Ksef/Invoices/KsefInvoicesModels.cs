/*
 * Defines the exception for 403 answers and the records carrying results of sending invoices and
 * of session-invoice and attachment-permission lookups. Result records pair each file with its
 * reference number and SessionInvoiceStatusResponse. Response records bind to the service's
 * camelCase JSON names through JsonPropertyName.
 */
using System.Text.Json.Serialization;
using KsefAPI.Ksef.Invoices.Sessions;

namespace KsefAPI.Ksef.Invoices;

/// <summary>
/// Thrown for a 403 answer: the context may not make the call.
/// </summary>
public sealed class KsefForbiddenException(string message) : Exception(message);

public sealed record InvoiceFileToSend(string FilePath);

public sealed record SentInvoiceFileResult(
    string FilePath,
    string FileName,
    string InvoiceReferenceNumber,
    SessionInvoiceStatusResponse Status);

/// <summary>
/// Successful and failed invoices are kept in two lists of the same record type.
/// </summary>
public sealed record SendInvoicesSessionResult(
    string SessionReferenceNumber,
    IReadOnlyList<SentInvoiceFileResult> SuccessfulInvoices,
    IReadOnlyList<SentInvoiceFileResult> FailedInvoices);

public sealed record SendInvoicesBatchSessionResult(
    string SessionReferenceNumber,
    int InvoiceCount,
    int PartsCount,
    SessionStatusResponse FinalStatus);

/// <summary>
/// A null continuation token means the last page.
/// </summary>
public sealed record SessionInvoicesResponse(
    [property: JsonPropertyName("continuationToken")] string? ContinuationToken,
    [property: JsonPropertyName("invoices")] IReadOnlyList<SessionInvoiceStatusResponse> Invoices);

/// <summary>
/// RevokedDate is null when the JSON omits it or sends null.
/// </summary>
public sealed record AttachmentPermissionStatusResponse(
    [property: JsonPropertyName("isAttachmentAllowed")] bool IsAttachmentAllowed,
    [property: JsonPropertyName("revokedDate")] DateTimeOffset? RevokedDate);
