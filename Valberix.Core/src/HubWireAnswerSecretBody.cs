/*
 * Body with a required login, db and request_id. The optional note is omitted when null.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireAnswerSecretBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
    [JsonPropertyName("login")]
    public required string Login { get; init; }
    [JsonPropertyName("note")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Note { get; init; }
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
