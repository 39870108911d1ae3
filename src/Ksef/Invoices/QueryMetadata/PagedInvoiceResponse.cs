/*
 * Holds a list of invoice summaries, initially empty rather than null, with HasMore and
 * IsTruncated flags and an optional PermanentStorageHwmDate.
 */
namespace KsefAPI.Ksef.Invoices.QueryMetadata
{
    public class PagedInvoiceResponse
    {
        public bool HasMore { get; set; }
        public bool IsTruncated { get; set; }
        public DateTimeOffset? PermanentStorageHwmDate { get; set; }
        public List<InvoiceSummary> Invoices { get; set; } = new List<InvoiceSummary>();
    }
}
