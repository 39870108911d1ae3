using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Exports
{
    /// <summary>
    /// Represents the status and metadata of an invoice export operation, including completion details and package information.
    /// </summary>
    /// <param name="Status">The current status information for the invoice export operation.</param>
    /// <param name="CompletedDate">The date and time when the export operation was completed. Null if the operation has not completed yet.</param>
    /// <param name="Package">The export package containing the exported invoices, if available. Null if no package is associated with this operation.</param>
    /// <param name="PackageExpirationDate">The date and time when the exported package expires and is no longer available for download. Null if no expiration date is set.</param>
    public sealed record InvoiceExportStatusResponse(
        [property: JsonPropertyName("status")]
            InvoiceExportStatusInfo? Status,
        [property: JsonPropertyName("completedDate")]
            DateTimeOffset? CompletedDate,
        [property: JsonPropertyName("package")]
            InvoiceExportPackage? Package,
        [property: JsonPropertyName("packageExpirationDate")]
            DateTimeOffset? PackageExpirationDate
        );

}
