/*
 * Holds the JSON body of a secret grant request; all five strings are required and are written
 * under the names their attributes give.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireSecretGrantBody
{
    [JsonPropertyName("agent")]
    public required string Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("grant")]
    public required string Grant { get; init; }

    [JsonPropertyName("login")]
    public required string Login { get; init; }

    /// <summary>
    /// Serialized as request_id, so the wire name differs from the C# property name.
    /// </summary>
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
