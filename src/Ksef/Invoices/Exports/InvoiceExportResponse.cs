using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Exports
{
    /// <summary>
    /// Represents a response containing the reference number for an invoice export operation.
    /// </summary>
    /// <param name="ReferenceNumber">The unique reference number assigned to the export operation. Used to track its status.</param>
    public sealed record InvoiceExportResponse(
        [property: JsonPropertyName("referenceNumber")]
            string? ReferenceNumber
        );

}
