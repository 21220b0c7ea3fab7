/*
 * Maps each required member to a snake_case JSON key through JsonPropertyName, and because all
 * four are required, an initializer that leaves any of them unset does not compile.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Request body for toggling an agent's <c>active</c> state.
/// </summary>
public sealed record HubWireActivateAgentBody
{
    [JsonPropertyName("active")]
    public required bool Active { get; init; }

    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
