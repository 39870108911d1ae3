/*
 * Supplies the session encryption. CreateSessionEncryptionDataAsync fetches the service's
 * public-key certificates and picks the newest one that is currently valid for
 * SymmetricKeyEncryption. It then creates a fresh 256-bit AES key and 128-bit IV and wraps the key
 * with that certificate's RSA key. The AES helpers encrypt or decrypt content with the plain key
 * and IV from the result, and ComputeSha256Base64 produces the hashes that accompany the content.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace KsefAPI.Security.Sessions;

/// <summary>
/// AES-256-CBC with PKCS#7 for invoices and packages, the AES key wrapped with the service's
/// SymmetricKeyEncryption certificate (RSA-OAEP, SHA-256), and SHA-256 hashes in Base64.
/// </summary>
public static class KsefCryptographyService
{
    private const string SymmetricKeyEncryptionUsage = "SymmetricKeyEncryption";

    public static async Task<KsefSessionEncryptionData> CreateSessionEncryptionDataAsync(HttpClient httpClient)
    {
        // The path is relative, so the HttpClient needs a BaseAddress; a JSON body of null throws.
        var certificates = await httpClient.GetFromJsonAsync<List<PublicKeyCertificate>>("security/public-key-certificates")
            ?? throw new InvalidOperationException("Brak certyfikatów klucza publicznego KSeF.");

        var now = DateTimeOffset.UtcNow;
        // A certificate qualifies only while now lies in [ValidFrom, ValidTo) and its Usage list
        // holds the exact string; among several, the latest ValidFrom wins.
        var keyCertificate = certificates
            .Where(c => c.Usage.Contains(SymmetricKeyEncryptionUsage) && c.ValidFrom <= now && c.ValidTo > now)
            .OrderByDescending(c => c.ValidFrom)
            .FirstOrDefault()
            ?? throw new InvalidOperationException("Brak ważnego certyfikatu KSeF do szyfrowania klucza symetrycznego.");

        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(keyCertificate.Certificate));
        using var rsa = certificate.GetRSAPublicKey()
            ?? throw new InvalidOperationException("Certyfikat KSeF nie zawiera klucza RSA.");

        // 32 bytes make an AES-256 key and 16 bytes match the AES block size required for a CBC
        // IV; both are new on each call.
        var key = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(16);

        return new KsefSessionEncryptionData(
            CipherKey: key,
            CipherIv: iv,
            EncryptedSymmetricKey: Convert.ToBase64String(rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256)),
            InitializationVector: Convert.ToBase64String(iv));
    }

    public static byte[] EncryptBytesWithAes256(byte[] content, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // PKCS#7 padding rounds output up to the next whole 16-byte block, always adding at least
        // one byte: 100 bytes give 112 and 32 bytes give 48.
        return aes.EncryptCbc(content, iv, PaddingMode.PKCS7);
    }

    public static byte[] DecryptBytesWithAes256(byte[] content, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(content, iv, PaddingMode.PKCS7);
    }

    public static string ComputeSha256Base64(byte[] content) => Convert.ToBase64String(SHA256.HashData(content));

    private sealed record PublicKeyCertificate(
        [property: JsonPropertyName("certificate")] string Certificate,
        [property: JsonPropertyName("validFrom")] DateTimeOffset ValidFrom,
        [property: JsonPropertyName("validTo")] DateTimeOffset ValidTo,
        [property: JsonPropertyName("usage")] IReadOnlyList<string> Usage);
}
