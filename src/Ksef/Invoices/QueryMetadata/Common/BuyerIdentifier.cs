/*
 * Holds an identifier type and its string value, which starts empty.
 */
namespace KsefAPI.Ksef.Invoices.QueryMetadata.Common
{
    public class BuyerIdentifier
    {
        public BuyerIdentifierType Type { get; set; }
        public string Value { get; set; } = string.Empty;
    }

}
