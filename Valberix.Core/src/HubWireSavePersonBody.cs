/*
 * Defines a JSON request body for System.Text.Json, mapping each property to a wire key through
 * JsonPropertyName. Nullable properties are left out of the output when they are null. Db and
 * RequestId have no ignore condition, so they are written on every serialization, and the compiler
 * requires them at initialization. The two HubWireField properties use their own converters and
 * are skipped when they hold their type's default value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// As a record it compares by value, but its array and dictionary members compare by reference, so
/// two bodies with equal Agents or Scopes contents can still be unequal.
/// </summary>
public sealed record HubWireSavePersonBody
{
    [JsonPropertyName("agents")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Agents { get; init; }

    [JsonPropertyName("blocked")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Blocked { get; init; }

    /// <summary>
    /// Whether this is left out depends on the default of HubWireField&lt;long&gt;, not on null,
    /// and any other value is written through HubWireLongFieldConverter.
    /// </summary>
    [JsonPropertyName("daily")]
    [JsonConverter(typeof(HubWireLongFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<long> Daily { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("delete")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Delete { get; init; }

    /// <summary>
    /// Each element is a JSON object whose values stay as raw JsonElement trees, so they are
    /// written back as-is without a typed model.
    /// </summary>
    [JsonPropertyName("handles")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, JsonElement>[]? Handles { get; init; }

    [JsonPropertyName("id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Id { get; init; }

    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; init; }

    [JsonPropertyName("note")]
    [JsonConverter(typeof(HubWireStringFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<string> Note { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("role")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Role { get; init; }

    [JsonPropertyName("role_access")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RoleAccess { get; init; }

    [JsonPropertyName("scopes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, JsonElement>? Scopes { get; init; }
}
