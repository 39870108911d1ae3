using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Exports
{
    /// <summary>
    /// Represents information about the status of an invoice export operation, including the status code, a description, and additional details.
    /// </summary>
    /// <param name="Code">The numeric code that identifies the current status of the invoice export.</param>
    /// <param name="Description">A human-readable description of the export status.</param>
    /// <param name="Details">An optional list of additional details providing further context about the export status.</param>
    public sealed record InvoiceExportStatusInfo(
        [property: JsonPropertyName("code")]
            int Code,
        [property: JsonPropertyName("description")]
            string? Description,
        [property: JsonPropertyName("details")]
            IReadOnlyList<string>? Details);

}
