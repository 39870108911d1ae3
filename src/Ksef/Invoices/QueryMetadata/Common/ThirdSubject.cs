/*
 * Holds an optional ThirdSubjectIdentifier, initially null, plus a name that starts empty and an
 * integer role.
 */
namespace KsefAPI.Ksef.Invoices.QueryMetadata.Common
{
    public class ThirdSubject
    {
        public ThirdSubjectIdentifier? Identifier { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Role { get; set; }
    }

}
