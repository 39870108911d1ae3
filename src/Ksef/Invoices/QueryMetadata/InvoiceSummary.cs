/*
 * Holds one invoice's metadata as the metadata query returns it. It carries no JSON attributes, so
 * its names and enums bind through the serializer options in use. Nested objects and the
 * ThirdSubjects list start non-null, so a field the JSON omits leaves an empty object rather than
 * null. KsefNumber, InvoiceNumber, PermanentStorageDate and AuthorizedSubject stay nullable.
 */
using KsefAPI.Ksef.Invoices.QueryMetadata.Common;

namespace KsefAPI.Ksef.Invoices.QueryMetadata
{
    /// <summary>
    /// One invoice's metadata as the query returns it; it is saved whole as the .metadata.json.
    /// </summary>
    public class InvoiceSummary
    {
        public string? KsefNumber { get; set; }
        public string? InvoiceNumber { get; set; }
        /// <summary>
        /// IssueDate is a DateOnly without a time of day, unlike the three DateTimeOffset
        /// timestamps that follow.
        /// </summary>
        public DateOnly IssueDate { get; set; }
        public DateTimeOffset InvoicingDate { get; set; }
        public DateTimeOffset AcquisitionDate { get; set; }
        public DateTimeOffset? PermanentStorageDate { get; set; }
        public Seller Seller { get; set; } = new Seller();
        public Buyer Buyer { get; set; } = new Buyer();
        public decimal NetAmount { get; set; }
        public decimal GrossAmount { get; set; }
        public decimal VatAmount { get; set; }
        public string Currency { get; set; } = string.Empty;
        public string InvoicingMode { get; set; } = string.Empty;
        public string InvoiceType { get; set; } = string.Empty;
        public FormCode FormCode { get; set; } = new FormCode();
        public bool IsSelfInvoicing { get; set; }
        public bool HasAttachment { get; set; }
        public string InvoiceHash { get; set; } = string.Empty;
        public List<ThirdSubject> ThirdSubjects { get; set; } = new List<ThirdSubject>();
        public AuthorizedSubject? AuthorizedSubject { get; set; }
    }
}
