/*
 * Represents the UPO as a read-only list of pages under JSON key "pages".
 */
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Invoices.Sessions;

public sealed record SessionUpo(
    [property: JsonPropertyName("pages")] IReadOnlyList<SessionUpoPage> Pages);
