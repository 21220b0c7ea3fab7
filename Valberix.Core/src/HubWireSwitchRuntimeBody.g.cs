using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireSwitchRuntimeBody
{
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("runtime")]
    public required string Runtime { get; init; }
}
