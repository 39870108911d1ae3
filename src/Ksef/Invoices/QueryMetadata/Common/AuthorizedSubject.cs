/*
 * Holds a Nip, a name and an integer role; both strings start empty rather than null.
 */
namespace KsefAPI.Ksef.Invoices.QueryMetadata.Common
{
    public class AuthorizedSubject
    {
        public string Nip { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Role { get; set; }
    }
}
