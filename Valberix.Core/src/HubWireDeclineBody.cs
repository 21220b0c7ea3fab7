/*
 * Names a refused switch by three required strings, each always written, under the keys db,
 * decline and request_id.
 */
namespace Valberix.Core;

using System.Text.Json.Serialization;

/// <summary>A switch being refused.</summary>
public sealed record HubWireDeclineBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("decline")]
    public required string Decline { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
