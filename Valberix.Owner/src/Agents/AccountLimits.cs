/*
 * Holds one source's usage windows and account details, with computed checks that are never
 * written to JSON.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents
{
    public sealed record AccountLimits(
        string Source,
        IReadOnlyList<UsageWindow> Windows,
        double? CollectedAt = null,
        string? Plan = null,
        string? AccountKey = null,
        string? Error = null,
        [property: JsonPropertyName("account_email")]
        string? RawAccountEmail = null
        )
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        public string? AccountEmail => RawAccountEmail?.Trim();

        /// <summary>
        /// Valid needs a trimmed email, no error and a hyphenated account key; an all-space email
        /// trims to an empty string, which still passes.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        public bool IsValid => AccountEmail is not null && Error is null && WeekMissing is false;

        /// <summary>
        /// A null key becomes an empty string, so it counts as missing; "a-b" passes, "ab" does
        /// not.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
        public bool WeekMissing => (AccountKey ?? "").Contains("-") is false; 
    }
}
