/*
 * Holds a JSON body of action, a numeric base_revision, db, an optional note and request_id.
 */
using System.Text.Json.Serialization;
namespace Valberix.Core;
public sealed record HubWireDutyStateBody
{
    [JsonPropertyName("action")]
    public required string Action { get; init; }

    [JsonPropertyName("base_revision")]
    public required long BaseRevision { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// A null note is omitted from the written JSON, not sent as null.
    /// </summary>
    [JsonPropertyName("note")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Note { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
