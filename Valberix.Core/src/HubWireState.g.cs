using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireState
{
    [JsonPropertyName("agents")]
    public required HubWireAgent[] Agents { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("schema_version")]
    public required long SchemaVersion { get; init; }

    [JsonPropertyName("tasks")]
    public required HubWireTask[] Tasks { get; init; }

    [JsonPropertyName("time")]
    public required double Time { get; init; }

    [JsonPropertyName("ui_features"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? UiFeatures { get; init; }
}
