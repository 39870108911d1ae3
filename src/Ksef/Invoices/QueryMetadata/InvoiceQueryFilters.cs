/*
 * Body of the metadata query, naming the subject role and date range to search.
 */
using KsefAPI.Ksef.Invoices.QueryMetadata.Common;

namespace KsefAPI.Ksef.Invoices.QueryMetadata
{
    public class InvoiceQueryFilters
    {
        public InvoiceSubjectType SubjectType { get; set; }
        public DateRange DateRange { get; set; } = new DateRange();
    }
}
