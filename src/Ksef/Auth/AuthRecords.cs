/*
 * Immutable records that deserialize the authentication challenge and init responses, mapping each
 * property to an explicit camelCase JSON name.
 */
using System.Text.Json.Serialization;

namespace KsefAPI.Ksef.Auth;

public sealed record ChallengeResponse([property: JsonPropertyName("challenge")] string Challenge);

public sealed record AuthInitResponse(
    [property: JsonPropertyName("referenceNumber")] string ReferenceNumber,
    [property: JsonPropertyName("authenticationToken")] AuthenticationToken AuthenticationToken
);
