using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireStartManagerSessionBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
