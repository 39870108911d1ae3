/*
 * Checks a downloaded export package part against the size and SHA-256 hash declared in its part
 * metadata. One check covers the encrypted bytes and another the decrypted bytes. Size is compared
 * before hashing, so a length mismatch fails without computing a hash. Any mismatch throws
 * InvalidOperationException naming the part.
 */
namespace KsefAPI.Ksef.Invoices.Exports;

public static class KsefPackageIntegrityValidator
{
    public static void ValidateDownloadedEncryptedPart(InvoiceExportPackagePart part, byte[] encryptedBytes)
    {
        if (encryptedBytes.Length != part.EncryptedPartSize)
        {
            throw new InvalidOperationException(
                $"Niezgodny rozmiar zaszyfrowanej części {part.PartName}. " +
                $"Oczekiwano {part.EncryptedPartSize}, pobrano {encryptedBytes.Length}.");
        }

        // The hash is compared as a Base64 string with ordinal, case-sensitive equality, since
        // Base64 letters differ by case.
        var actualHash = KsefAPI.Security.Sessions.KsefCryptographyService.ComputeSha256Base64(encryptedBytes);

        if (!string.Equals(actualHash, part.EncryptedPartHash, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Niezgodny hash zaszyfrowanej części {part.PartName}.");
        }
    }

    /// <summary>
    /// Checks against PartSize and PartHash, not the encrypted fields, because decryption changes
    /// both length and content.
    /// </summary>
    public static void ValidateDownloadedDecryptedPart(InvoiceExportPackagePart part, byte[] decryptedBytes)
    {
        if (decryptedBytes.Length != part.PartSize)
        {
            throw new InvalidOperationException(
                $"Niezgodny rozmiar odszyfrowanej części {part.PartName}. " +
                $"Oczekiwano {part.PartSize}, pobrano {decryptedBytes.Length}.");
        }

        var actualHash = KsefAPI.Security.Sessions.KsefCryptographyService.ComputeSha256Base64(decryptedBytes);

        if (!string.Equals(actualHash, part.PartHash, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Niezgodny hash odszyfrowanej części {part.PartName}.");
        }
    }
}
