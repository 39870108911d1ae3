/*
 * Verifies the XAdES signature of an authentication request against the certificate embedded in
 * it, then consumes the challenge and checks that the NIP has the right form.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Xml;

namespace KsefStub;

/// <summary>
/// Checks a signed AuthTokenRequest: the enveloped XAdES-BES signature against the certificate
/// it carries, then its challenge and NIP.
/// </summary>
public static class SignatureRules
{
    private const string AuthNamespace = "http://ksef.mf.gov.pl/auth/token/2.0";
    private const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";
    private const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

    static SignatureRules()
    {
        CryptoConfig.AddAlgorithm(typeof(EcdsaSha256Verifier), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
    }

    /// <summary>
    /// 200 with the NIP, 460 for a missing or wrong signature, 450 for an unknown challenge or a bad NIP.
    /// </summary>
    public static (int Code, string Description, string? Nip) Verify(StubState state, XmlDocument document)
    {
        if (!SignatureMatchesCertificate(document))
            return (460, "Nieprawidłowy podpis lub certyfikat", null);

        var challenge = document.GetElementsByTagName("Challenge", AuthNamespace).OfType<XmlElement>().FirstOrDefault()?.InnerText;
        if (challenge is null || !state.Challenges.Remove(challenge))
            return (450, "Nieprawidłowe wyzwanie autoryzacyjne", null);

        var nip = document.GetElementsByTagName("Nip", AuthNamespace).OfType<XmlElement>().FirstOrDefault()?.InnerText;
        if (nip is null || !Regex.IsMatch(nip, "^[0-9]{10}$"))
            return (450, "Nieprawidłowy identyfikator kontekstu", null);

        return (200, "Uwierzytelnianie zakończone sukcesem", nip);
    }

    private static bool SignatureMatchesCertificate(XmlDocument document)
    {
        var signatureElement = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).OfType<XmlElement>().FirstOrDefault();
        if (signatureElement is null)
            return false;

        try
        {
            var signedXml = new SignedXml(document);
            signedXml.LoadXml(signatureElement);

            var certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                .SelectMany(data => data.Certificates!.OfType<X509Certificate2>())
                .FirstOrDefault();
            var references = signedXml.SignedInfo!.References.OfType<Reference>().ToList();
            var certDigest = document.GetElementsByTagName("CertDigest", XadesNamespace).OfType<XmlElement>().FirstOrDefault();

            // verifySignatureOnly skips the certificate's chain and validity-date checks, so a
            // self-made certificate passes here, whereas the service accepts only certificates it
            // trusts.
            return certificate is not null
                && references.Any(r => r.Uri == string.Empty)
                && references.Any(r => r.Type == SignedPropertiesType)
                && certDigest?.GetElementsByTagName("DigestValue", SignedXml.XmlDsigNamespaceUrl)[0]?.InnerText
                    == Convert.ToBase64String(SHA256.HashData(certificate.RawData))
                && signedXml.CheckSignature(certificate, verifySignatureOnly: true);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// ECDSA-SHA256 verification for SignedXml, with the r||s signature value of XML signatures.
    /// </summary>
    public sealed class EcdsaSha256Verifier : SignatureDescription
    {
        public EcdsaSha256Verifier()
        {
            KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
            DigestAlgorithm = typeof(SHA256).AssemblyQualifiedName;
        }

        public override HashAlgorithm CreateDigest() => SHA256.Create();

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) => new Deformatter((ECDsa)key);

        private sealed class Deformatter(ECDsa key) : AsymmetricSignatureDeformatter
        {
            public override void SetKey(AsymmetricAlgorithm key) => throw new NotSupportedException();

            public override void SetHashAlgorithm(string strName)
            {
            }

            public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) => key.VerifyHash(rgbHash, rgbSignature);
        }
    }
}
