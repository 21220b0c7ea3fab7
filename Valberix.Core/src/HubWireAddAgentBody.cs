/*
 * Builds the JSON body for adding an agent: the five required strings are always written, while
 * account, runtime and spelling are dropped from the output whenever they are null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Request body for adding an agent.
/// </summary>
public sealed record HubWireAddAgentBody
{
    [JsonPropertyName("account")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Account { get; init; }

    [JsonPropertyName("agent")]
    public required string Agent { get; init; }

    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Read and written through HubWireStringFieldConverter, and left out entirely when the value
    /// equals its type's default, so an unset ReportsTo produces no reports_to key.
    /// </summary>
    [JsonPropertyName("reports_to")]
    [JsonConverter(typeof(HubWireStringFieldConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public HubWireField<string> ReportsTo { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("role")]
    public required string Role { get; init; }

    [JsonPropertyName("runtime")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Runtime { get; init; }

    [JsonPropertyName("spelling")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Spelling { get; init; }
}
