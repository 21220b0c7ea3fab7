/*
 * Nested screen settings hold two required strings, effort and model, which are always written.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireAgentSettingsBodyScreenFields
{
    [JsonPropertyName("effort")]
    public required string Effort { get; init; }
    [JsonPropertyName("model")]
    public required string Model { get; init; }
}
