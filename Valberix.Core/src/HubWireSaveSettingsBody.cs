/*
 * Defines the settings request body. Db and RequestId are always written, while OnlyUnset and both
 * dictionaries drop out of the JSON when they are null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireSaveSettingsBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("only_unset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? OnlyUnset { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("runtime_facts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, JsonElement>? RuntimeFacts { get; init; }

    /// <summary>
    /// The values are raw JsonElement trees, so any JSON shape for each key passes through without
    /// typing.
    /// </summary>
    [JsonPropertyName("settings")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, JsonElement>? Settings { get; init; }
}
