namespace KsefAPI.Security.Sessions;

/// <summary>
/// The plain AES key and IV stay here for encrypting and decrypting; the Base64 pair is what the
/// service is sent.
/// </summary>
public sealed record KsefSessionEncryptionData(
    byte[] CipherKey,
    byte[] CipherIv,
    string EncryptedSymmetricKey,
    string InitializationVector);
