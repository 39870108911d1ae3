/*
 * Adds an enveloped XAdES signature over a whole XML document and returns the signed text. Sign
 * loads the XML keeping whitespace and picks the EC private key if there is one, RSA otherwise. It
 * sets exclusive canonicalization and two SHA-256 references, one to the document without its
 * signature and one to SignedProperties. BuildQualifyingProperties creates the
 * QualifyingProperties element in the same document, and it is placed in the signature's Object.
 * XadesSignedXml lets SignedXml find SignedProperties there by Id, since the signature is attached
 * to the document only after ComputeSignature. The static constructor registers the ECDSA
 * description before any Sign call runs.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace KsefAPI.Security;

/// <summary>
/// Signs an XML document with an enveloped XAdES-BES signature: RSA-SHA256 for an RSA key,
/// ECDSA-SHA256 for an EC key, SHA-256 digests, the certificate in KeyInfo and SignedProperties
/// with SigningTime and SigningCertificate.
/// </summary>
public static class XadesSignatureService
{
    private const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";
    private const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";
    private const string EcdsaSha256Url = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";

    static XadesSignatureService()
    {
        // Registering the URL lets SignedXml resolve the ecdsa-sha256 signature method to
        // EcdsaSha256SignatureDescription; without it an EC key could not be used in
        // ComputeSignature.
        CryptoConfig.AddAlgorithm(typeof(EcdsaSha256SignatureDescription), EcdsaSha256Url);
    }

    public static string Sign(string xml, X509Certificate2 certificate)
    {
        // Whitespace is kept so the digest computed here matches one computed over the returned
        // string.
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(xml);

        // GetECDsaPrivateKey returns null for a certificate without an EC key, which lets the RSA
        // key be tried next.
        var ecdsaKey = certificate.GetECDsaPrivateKey();
        AsymmetricAlgorithm signingKey = ecdsaKey
            ?? (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("Certyfikat nie zawiera klucza prywatnego RSA ani EC.");

        // Fresh Ids on each call link QualifyingProperties' Target to the Signature and the second
        // reference to SignedProperties.
        var signatureId = "Signature-" + Guid.NewGuid().ToString("N");
        var signedPropertiesId = "SignedProperties-" + Guid.NewGuid().ToString("N");

        var signedXml = new XadesSignedXml(document) { SigningKey = signingKey };
        signedXml.Signature.Id = signatureId;
        // Exclusive canonicalization for SignedInfo matches the transform applied to both
        // references.
        signedXml.SignedInfo!.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        signedXml.SignedInfo.SignatureMethod = ecdsaKey is null ? SignedXml.XmlDsigRSASHA256Url : EcdsaSha256Url;

        // An empty URI selects the whole document, and the enveloped transform drops the Signature
        // element before hashing, so appending it later leaves the digest valid.
        var documentReference = new Reference(string.Empty) { DigestMethod = SignedXml.XmlDsigSHA256Url };
        documentReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        documentReference.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(documentReference);

        var qualifyingProperties = BuildQualifyingProperties(document, certificate, signatureId, signedPropertiesId);
        // SelectNodes(".") wraps the single element in the XmlNodeList that DataObject.Data takes.
        signedXml.AddObject(new DataObject { Data = qualifyingProperties.SelectNodes(".")! });

        // The Type URI marks the target as XAdES SignedProperties; its element is found through
        // XadesSignedXml.GetIdElement because it is not yet in the document.
        var propertiesReference = new Reference("#" + signedPropertiesId)
        {
            Type = SignedPropertiesType,
            DigestMethod = SignedXml.XmlDsigSHA256Url
        };
        propertiesReference.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(propertiesReference);

        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(certificate));
        signedXml.KeyInfo = keyInfo;

        // Both digests and the signature value are computed here, so every reference, the object
        // and KeyInfo must already be set.
        signedXml.ComputeSignature();

        // The signature is imported into the document and appended as the root's last child only
        // after signing.
        document.DocumentElement!.AppendChild(document.ImportNode(signedXml.GetXml(), true));
        return document.OuterXml;
    }

    private static XmlElement BuildQualifyingProperties(
        XmlDocument document,
        X509Certificate2 certificate,
        string signatureId,
        string signedPropertiesId)
    {
        // Element helpers with the xades prefix for XAdES names and the ds prefix for XML-DSig
        // names used inside CertDigest and IssuerSerial.
        XmlElement Xades(string name) => document.CreateElement("xades", name, XadesNamespace);
        XmlElement Ds(string name) => document.CreateElement("ds", name, SignedXml.XmlDsigNamespaceUrl);
        XmlElement Text(XmlElement element, string text)
        {
            element.InnerText = text;
            return element;
        }

        var qualifyingProperties = Xades("QualifyingProperties");
        qualifyingProperties.SetAttribute("Target", "#" + signatureId);

        var signedProperties = Xades("SignedProperties");
        signedProperties.SetAttribute("Id", signedPropertiesId);
        qualifyingProperties.AppendChild(signedProperties);

        var signatureProperties = Xades("SignedSignatureProperties");
        signedProperties.AppendChild(signatureProperties);

        // UTC time to whole seconds with a Z suffix, formatted in the invariant culture so the
        // machine's culture cannot change the digits or separators.
        signatureProperties.AppendChild(Text(Xades("SigningTime"),
            DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));

        var certDigest = Xades("CertDigest");
        var digestMethod = Ds("DigestMethod");
        digestMethod.SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
        certDigest.AppendChild(digestMethod);
        // The digest covers the certificate's raw DER bytes, the same certificate that KeyInfo
        // carries.
        certDigest.AppendChild(Text(Ds("DigestValue"), Convert.ToBase64String(SHA256.HashData(certificate.RawData))));

        var issuerSerial = Xades("IssuerSerial");
        issuerSerial.AppendChild(Text(Ds("X509IssuerName"), certificate.IssuerName.Name));
        // GetSerialNumber returns little-endian bytes; reading them unsigned yields a positive
        // decimal, so bytes 01 02 become 513 and a high top bit never produces a negative serial.
        issuerSerial.AppendChild(Text(Ds("X509SerialNumber"),
            new System.Numerics.BigInteger(certificate.GetSerialNumber(), isUnsigned: true).ToString(CultureInfo.InvariantCulture)));

        var cert = Xades("Cert");
        cert.AppendChild(certDigest);
        cert.AppendChild(issuerSerial);

        var signingCertificate = Xades("SigningCertificate");
        signingCertificate.AppendChild(cert);
        signatureProperties.AppendChild(signingCertificate);

        return qualifyingProperties;
    }

    /// <summary>
    /// SignedXml looks references up in the document only, so the SignedProperties that still sit
    /// in the signature's Object are searched here.
    /// </summary>
    private sealed class XadesSignedXml(XmlDocument document) : SignedXml(document)
    {
        /// <summary>
        /// The document is searched first; only when nothing is found are the Object's elements
        /// searched, and the first element with a matching Id attribute is returned.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
        {
            return base.GetIdElement(document, idValue)
                ?? Signature.ObjectList.OfType<DataObject>()
                    .SelectMany(dataObject => dataObject.Data.OfType<XmlElement>())
                    .SelectMany(element => element.SelectNodes("descendant-or-self::*[@Id]")!.OfType<XmlElement>())
                    .FirstOrDefault(element => element.GetAttribute("Id") == idValue);
        }
    }
}
