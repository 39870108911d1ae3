/*
 * Immutable record grouping a system code, schema version and value, each bound to a fixed JSON
 * property name.
 */
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

public sealed record FormCode(
    [property: JsonPropertyName("systemCode")] string SystemCode,
    [property: JsonPropertyName("schemaVersion")] string SchemaVersion,
    [property: JsonPropertyName("value")] string Value);
