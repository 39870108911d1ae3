namespace KsefAPI.Ksef.Invoices.Sessions;

/// <summary>
/// A zipped and encrypted batch, cut into parts, with the request that opens its session.
/// </summary>
public sealed record PreparedBatchPackage(
    byte[] UnencryptedZipBytes,
    byte[] EncryptedZipBytes,
    string EncryptedZipSha256Base64,
    IReadOnlyList<BatchPackagePart> EncryptedParts,
    OpenBatchSessionRequest OpenBatchSessionRequest);

/// <summary>
/// Size and hash describe the encrypted bytes of the part.
/// </summary>
public sealed record BatchPackagePart(
    int OrdinalNumber,
    byte[] Content,
    long Size,
    string Sha256Base64);
