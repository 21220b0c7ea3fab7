using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Body for agent key requests: <c>db</c> and <c>request_id</c>, with optional <c>sha256</c> and <c>delete</c>.
/// </summary>
public sealed record HubWireAgentKeyBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// A null value drops the field, but false is still written.
    /// </summary>
    [JsonPropertyName("delete")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Delete { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    /// <summary>
    /// With both optional fields null, the body carries only db and request_id.
    /// </summary>
    [JsonPropertyName("sha256")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sha256 { get; init; }
}
