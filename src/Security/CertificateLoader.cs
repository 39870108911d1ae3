using System.Security.Cryptography.X509Certificates;

namespace KsefAPI.Security;

public static class CertificateLoader
{
    /// <summary>
    /// Loads a PEM certificate with its PEM private key; the key is read as encrypted when a
    /// password is given.
    /// </summary>
    public static X509Certificate2 LoadCertificate(string certificatePath, string privateKeyPath, string? password)
    {
        if (!File.Exists(certificatePath))
            throw new FileNotFoundException($"Nie znaleziono pliku certyfikatu: {certificatePath}", certificatePath);

        if (!File.Exists(privateKeyPath))
            throw new FileNotFoundException($"Nie znaleziono pliku klucza prywatnego: {privateKeyPath}", privateKeyPath);

        return string.IsNullOrEmpty(password)
            ? X509Certificate2.CreateFromPemFile(certificatePath, privateKeyPath)
            : X509Certificate2.CreateFromEncryptedPemFile(certificatePath, password, privateKeyPath);
    }
}
