/*
 * Answer body tied to Db and RequestId, which are always written. Each optional part is dropped
 * from the JSON only when null.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireAnswerBody
{
    [JsonPropertyName("answer")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Answer { get; init; }
    [JsonPropertyName("attachments")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? Attachments { get; init; }
    /// <summary>
    /// Only null omits Choice, so a choice of 0 is still written as "choice":0.
    /// </summary>
    [JsonPropertyName("choice")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Choice { get; init; }
    [JsonPropertyName("choices")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? Choices { get; init; }
    [JsonPropertyName("db")]
    public required string Db { get; init; }
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
    [JsonPropertyName("steps")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? Steps { get; init; }
}
