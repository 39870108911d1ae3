/*
 * Numeric status code with description; details may be absent, so readers must null-check the list
 * before use.
 */
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

public sealed record SessionStatusInfo(
    [property: JsonPropertyName("code")] int Code,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("details")] IReadOnlyList<string>? Details);
