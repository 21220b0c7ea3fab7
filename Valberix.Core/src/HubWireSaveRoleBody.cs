/*
 * Defines the role request body with the same serialization scheme as the person body. Db, Name
 * and RequestId are required and always written, and the nullable options are omitted when null.
 * Access and Daily go through custom field converters and are omitted at their default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireSaveRoleBody
{
    /// <summary>
    /// The dictionary is wrapped in HubWireField, so whether it is omitted depends on that field's
    /// default rather than on the dictionary being null.
    /// </summary>
    [JsonPropertyName("access")]
    [JsonConverter(typeof(HubWireDictionaryStringJsonElementFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<Dictionary<string, JsonElement>> Access { get; init; }

    [JsonPropertyName("daily")]
    [JsonConverter(typeof(HubWireLongFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<long> Daily { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("delete")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Delete { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("prompt")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Prompt { get; init; }

    [JsonPropertyName("rename")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Rename { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("tools")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Tools { get; init; }
}
