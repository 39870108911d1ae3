/*
 * Immutable records that map a JSON invoice export package: the package totals, a truncation flag
 * and the latest dates, plus one entry per part to download. Each JSON name is fixed by attribute,
 * so renaming a C# property leaves the JSON mapping unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Exports;

/// <summary>
/// The four date fields are nullable, so a missing or null JSON value becomes null instead of a
/// default date.
/// </summary>
public sealed record InvoiceExportPackage(
    [property: JsonPropertyName("invoiceCount")] long InvoiceCount,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("parts")] IReadOnlyList<InvoiceExportPackagePart> Parts,
    [property: JsonPropertyName("isTruncated")] bool IsTruncated,
    [property: JsonPropertyName("lastIssueDate")] DateOnly? LastIssueDate,
    [property: JsonPropertyName("lastInvoicingDate")] DateTimeOffset? LastInvoicingDate,
    [property: JsonPropertyName("lastPermanentStorageDate")] DateTimeOffset? LastPermanentStorageDate,
    [property: JsonPropertyName("permanentStorageHwmDate")] DateTimeOffset? PermanentStorageHwmDate);

/// <summary>
/// Each part gives its ordinal, the method and URL to fetch it, sizes and hashes in plain and
/// encrypted form, and an expiration date.
/// </summary>
public sealed record InvoiceExportPackagePart(
    [property: JsonPropertyName("ordinalNumber")] int OrdinalNumber,
    [property: JsonPropertyName("partName")] string PartName,
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("partSize")] long PartSize,
    [property: JsonPropertyName("partHash")] string PartHash,
    [property: JsonPropertyName("encryptedPartSize")] long EncryptedPartSize,
    [property: JsonPropertyName("encryptedPartHash")] string EncryptedPartHash,
    [property: JsonPropertyName("expirationDate")] DateTimeOffset ExpirationDate);
