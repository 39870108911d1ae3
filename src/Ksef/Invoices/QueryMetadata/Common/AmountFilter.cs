/*
 * Mutable holder of an amount type and two decimal bounds, both defaulting to zero.
 */
namespace KsefAPI.Ksef.Invoices.QueryMetadata.Common
{
    public class AmountFilter
    {
        public AmountType Type { get; set; }
        public decimal From { get; set; }
        public decimal To { get; set; }
    }
}
