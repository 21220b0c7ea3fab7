/*
 * Models an agent settings message body as an immutable record that maps each property to a
 * snake_case JSON key. BaseSha256, Db and RequestId are required and always written. Every other
 * member is left out of the output when unset, so a body carries only the settings it sends.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireAgentSettingsBody
{
    /// <summary>
    /// Account, Effort, Model and Title follow one pattern: HubWireStringFieldConverter reads and
    /// writes the value, and the key is omitted whenever the field equals its type's default.
    /// </summary>
    [JsonPropertyName("account")]
    [JsonConverter(typeof(HubWireStringFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<string> Account { get; init; }
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }
    /// <summary>
    /// Null omits the "can" key, but an empty array is still written as [].
    /// </summary>
    [JsonPropertyName("can")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Can { get; init; }
    [JsonPropertyName("db")]
    public required string Db { get; init; }
    [JsonPropertyName("effort")]
    [JsonConverter(typeof(HubWireStringFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<string> Effort { get; init; }
    [JsonPropertyName("expertise")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Expertise { get; init; }
    [JsonPropertyName("model")]
    [JsonConverter(typeof(HubWireStringFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<string> Model { get; init; }
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
    /// <summary>
    /// When null, the whole nested "screen" object is dropped.
    /// </summary>
    [JsonPropertyName("screen")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HubWireAgentSettingsBodyScreenFields? Screen { get; init; }
    [JsonPropertyName("title")]
    [JsonConverter(typeof(HubWireStringFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<string> Title { get; init; }
    [JsonPropertyName("web_hosts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? WebHosts { get; init; }
}
