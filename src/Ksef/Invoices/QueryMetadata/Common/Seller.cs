/*
 * Holds a Nip and a name, both starting as empty strings.
 */
namespace KsefAPI.Ksef.Invoices.QueryMetadata.Common
{
    public class Seller
    {
        public string Nip { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
