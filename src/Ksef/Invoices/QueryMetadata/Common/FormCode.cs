/*
 * Groups three strings (system code, schema version and value), each starting empty rather than
 * null.
 */
namespace KsefAPI.Ksef.Invoices.QueryMetadata.Common
{
    public class FormCode
    {
        public string SystemCode { get; set; } = string.Empty;
        public string SchemaVersion { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
