/*
 * Records how an account's usage is split: an overall share map and total, plus share maps for
 * each identifier, optionally broken into titled windows.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents
{
    public sealed record AccountShares(
        [property: JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        IReadOnlyList<AccountShare>? Windows,

        [property: JsonPropertyName("by_agent")]
        IReadOnlyDictionary<string, double>? Share,

        [property: JsonPropertyName("total_share")]
        double? Total
    )
    {
    }

    public sealed record AccountShare(
        [property: JsonPropertyName("identifier")]
        string Identifier,

        [property: JsonPropertyName("by_agent")]
        IReadOnlyDictionary<string, double> Share,

        [property: JsonPropertyName("windows")]
        IReadOnlyList<AccountShareWindow>? Windows)
    {
    }

    public sealed record AccountShareWindow(
        [property: JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        string Key,

        [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        [property: JsonPropertyName("title")]
        string Title,
        
        [property: JsonPropertyName("by_agent")]
        IReadOnlyDictionary<string, double> Share)
    {
    }
}
