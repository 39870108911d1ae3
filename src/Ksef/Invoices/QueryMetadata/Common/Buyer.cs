/*
 * Pairs a name, empty by default, with an optional BuyerIdentifier that starts null.
 */
namespace KsefAPI.Ksef.Invoices.QueryMetadata.Common
{
    public class Buyer
    {
        public BuyerIdentifier? Identifier { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
