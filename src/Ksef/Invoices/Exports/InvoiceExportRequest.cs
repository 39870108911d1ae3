using System.Text.Json.Serialization;
using KsefAPI.Ksef.Invoices.QueryMetadata;
using KsefAPI.Ksef.Invoices.Sessions;

namespace KsefAPI.Ksef.Invoices.Exports
{
    /// <summary>
    /// Represents a request to export invoices based on specified filters and encryption settings.
    /// </summary>
    /// <remarks>Use this type to provide both the invoice filtering criteria and the encryption
    /// configuration when initiating an invoice export operation.</remarks>
    /// <param name="Filters">The criteria used to filter invoices for export. Specifies which invoices are included in the export operation.</param>
    /// <param name="Encryption">The encryption settings to apply to the exported invoices. Determines how the exported data is protected.</param>
    /// <seealso cref="InvoiceQueryFilters"/>
    /// <seealso cref="Encryption"/>
    public sealed record InvoiceExportRequest(
        [property: JsonPropertyName("filters")]
        InvoiceQueryFilters Filters,
        [property: JsonPropertyName("encryption")]
        Encryption Encryption);

}
