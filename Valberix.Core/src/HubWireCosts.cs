namespace Valberix.Core;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// A cost report that came over the wire.
/// </summary>
/// <remarks>
/// The summary is <see cref="Rows"/> when that run grouped the report and
/// <see cref="Agents"/> when it did not.
/// </remarks>
public sealed record HubWireCosts
{
    /// <summary>
    /// Omitted from written JSON when null. Per the remarks, a report carries this or Rows,
    /// depending on grouping.
    /// </summary>
    [JsonPropertyName("agents")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, System.Text.Json.JsonElement>[]? Agents { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Read as JSON numbers, unlike the string from and to in HubWireCostsQuery.
    /// </summary>
    [JsonPropertyName("from")]
    public required double From { get; init; }

    [JsonPropertyName("rows")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, System.Text.Json.JsonElement>[]? Rows { get; init; }

    [JsonPropertyName("to")]
    public required double To { get; init; }

    [JsonPropertyName("unit")]
    public required string Unit { get; init; }
}
