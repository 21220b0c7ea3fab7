/*
 * Holds the filters of a costs request as JSON wire fields; when serialized, each null filter is
 * left out, so only Db is always written.
 */
namespace Valberix.Core;

using System.Text.Json.Serialization;

/// <summary>What a costs answer is narrowed to, as wire fields.</summary>
public sealed record HubWireCostsQuery
{
    [JsonPropertyName("agent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("by")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? By { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// From and To are strings here, whereas the costs answer carries them as doubles.
    /// </summary>
    [JsonPropertyName("from")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? From { get; init; }

    [JsonPropertyName("minimum")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Minimum { get; init; }

    [JsonPropertyName("to")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? To { get; init; }
}
