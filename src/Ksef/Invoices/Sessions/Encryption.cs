/*
 * Carries an encrypted symmetric key and initialization vector as strings under explicit camelCase
 * JSON names.
 */
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

public sealed record Encryption(
    [property: JsonPropertyName("encryptedSymmetricKey")] string EncryptedSymmetricKey,
    [property: JsonPropertyName("initializationVector")] string InitializationVector);
