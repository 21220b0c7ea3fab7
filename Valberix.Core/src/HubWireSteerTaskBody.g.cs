using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireSteerTaskBody
{
    [JsonPropertyName("attachments"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? Attachments { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("text")]
    public required string Text { get; init; }
}
