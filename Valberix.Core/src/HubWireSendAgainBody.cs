/*
 * Request body naming a Db and a request_id, both required strings.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireSendAgainBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
