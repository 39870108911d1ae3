using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

/// <summary>
/// Status przetwarzania pojedynczej faktury w sesji (wszystkie pola + dowolne rozszerzenia).
/// </summary>
public sealed record SessionInvoiceProcessingStatus(
    [property: JsonPropertyName("code")]
    int Code,
    [property: JsonPropertyName("description")]
    string Description,
    [property: JsonPropertyName("details")]
    IReadOnlyList<string>? Details,
    [property: JsonPropertyName("extensions")]
    IReadOnlyDictionary<string, JsonElement>? Extensions)
{
    /// <summary>
    /// Wygodny skrót: numer sesji referencyjny (jeśli serwer go zwrócił).
    /// </summary>
    public string? OriginalSessionReferenceNumber => Extensions.TryGetString("originalSessionReferenceNumber");

    /// <summary>
    /// Wygodny skrót: numer KSeF (jeśli serwer go zwrócił).
    /// </summary>
    public string? OriginalKsefNumber => Extensions.TryGetString("originalKsefNumber");
}

/// <summary>
/// Helpers for reading the optional extension fields that the server may add to a status.
/// </summary>
public static class JsonExtensions
{
    /// <summary>
    /// A missing dictionary and a missing key both give null, so callers cannot tell them apart.
    /// </summary>
    public static string? TryGetString(this IReadOnlyDictionary<string, JsonElement>? dict, string key)
    {
        if (dict is null) return null;
        if (!dict.TryGetValue(key, out var el)) return null;
        // GetString throws on non-string kinds, so those fall back to their JSON text; a number 5
        // yields "5".
        return el.ValueKind is JsonValueKind.String ? el.GetString() : el.ToString();
    }
}
