/*
 * Holds a JSON body of three required strings, db, name and request_id, all of which must be
 * present.
 */
using System.Text.Json.Serialization;
namespace Valberix.Core;
public sealed record HubWireDisconnectMcpServerBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
