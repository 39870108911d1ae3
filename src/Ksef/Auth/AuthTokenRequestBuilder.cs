/*
 * Builds a one-line AuthTokenRequest XML string in the KSeF token namespace, holding the given
 * challenge, the NIP as context identifier and a fixed subject identifier type.
 */
using System.Xml.Linq;

namespace KsefAPI.Ksef.Auth;

public static class AuthTokenRequestBuilder
{
    public static string GenerateAuthXml(string challenge, string nip)
    {
        var ns = (XNamespace)"http://ksef.mf.gov.pl/auth/token/2.0";

        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement(ns + "AuthTokenRequest",
                new XElement(ns + "Challenge", challenge),
                new XElement(ns + "ContextIdentifier",
                    new XElement(ns + "Nip", nip)),
                new XElement(ns + "SubjectIdentifierType", "certificateSubject")
            )
        );

        // XDocument.ToString leaves out the XML declaration, so the result starts at the root
        // element.
        return doc.ToString(SaveOptions.DisableFormatting);
    }
}
