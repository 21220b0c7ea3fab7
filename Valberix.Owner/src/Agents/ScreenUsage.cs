using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

/// <summary>Token usage and account limits, kept together as one JSON document.</summary>
public sealed record ScreenUsage(TokenUsage? Tokens = null, AccountLimits? Limits = null)
{
    /// <summary>
    /// A missing part counts as valid; only a part that is present is checked.
    /// </summary>
    [JsonIgnore] public bool IsValid => (Tokens?.IsValid ?? true) && (Limits?.IsValid ?? true);
}

public sealed record TokenUsage(long Input, long Output, long CacheRead, long CacheWrite,
    long Total, long Sessions, double CollectedAt, string Source, string Scope,
    double? Since = null, double? LastActivity = null, string? Error = null)
{
    public const long MaxTokenCount = 1_000_000_000_000_000;

    /// <summary>
    /// Every part is capped at 10^15, so the four-part sum is at most 4×10^15. That is far below
    /// long.MaxValue, so the Total check cannot overflow.
    /// </summary>
    [JsonIgnore] public bool IsValid =>
        InRange(Input) && InRange(Output) && InRange(CacheRead) && InRange(CacheWrite) && InRange(Total)
        && Total == Input + Output + CacheRead + CacheWrite
        && InRange(Sessions) && UsageTime.IsValid(CollectedAt)
        && UsageTime.IsValidOptional(Since) && UsageTime.IsValidOptional(LastActivity)
        && !string.IsNullOrEmpty(Source) && !string.IsNullOrEmpty(Scope);

    /// <summary>
    /// A reading is current only from 60 before CollectedAt up to 600 after it. For example, with
    /// CollectedAt 1000, a time of 939 or 1601 is stale.
    /// </summary>
    public bool IsStale(double time) => Error != null || !double.IsFinite(time) || !double.IsFinite(CollectedAt)
        || time < CollectedAt - 60d || time - CollectedAt > 600d;
    private static bool InRange(long count) => count is >= 0 and <= MaxTokenCount;
}

public sealed record AccountLimits(string Source, IReadOnlyList<UsageWindow> Windows,
    double? CollectedAt = null, string? Plan = null, string? AccountKey = null, string? Error = null,
    [property: JsonPropertyName("account_email")] string? RawAccountEmail = null)
{
    public const string EmailFeature = "account_email";

    /// <summary>The reporting account's e-mail, for the profile popup header.
    /// Null when the reading has no finite collection time or the raw value is not
    /// a reportable e-mail.</summary>
    [JsonIgnore] public string? AccountEmail => CollectedAt is { } time && double.IsFinite(time)
        ? UsageTime.ReportedEmail(RawAccountEmail)
        : null;

    [JsonIgnore] public bool IsValid
    {
        get
        {
            if (!UsageTime.IsValidOptional(CollectedAt) || string.IsNullOrEmpty(Source)
                || Windows == null || Windows.Count > 24)
                return false;
            // Windows need a collection time to be judged for staleness, so windows without one
            // make the limits invalid.
            if (Windows.Count > 0 && !CollectedAt.HasValue) return false;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var window in Windows)
            {
                // A null entry, an invalid window or a repeated id makes the file corrupt.
                if (window is null || !window.IsValid || !ids.Add(window.Id)) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A missing or non-finite collection time always counts as old.
    /// </summary>
    private bool IsOld(double time) => CollectedAt is not { } collected || !double.IsFinite(collected) || !double.IsFinite(time)
        || time < collected - 60d || time - collected > 600d;
    public bool IsStale(double time) => Error != null || IsOld(time);

    /// <summary>An old reading names no account.</summary>
    public string? CurrentEmail(double time) => IsOld(time) ? null : AccountEmail;

    /// <summary>The non-null windows; a scoped window only once its rounded usage is above zero.</summary>
    public IReadOnlyList<UsageWindow> OwnWindows(double time) => Windows == null || Windows.Count == 0
        ? []
        : [.. Windows.Where(w => w is not null && (!w.IsScoped
            || double.IsFinite(w.UsedPercent) && Math.Round(w.UsedPercent, MidpointRounding.AwayFromZero) > 0))];

    /// <summary>True when there are windows but none of them covers a whole week.</summary>
    [JsonIgnore] public bool WeekMissing => Windows is { Count: > 0 } && !Windows.Any(w => w is not null && w.IsWholeWeek);

    /// <summary>
    /// Records compare list members by reference, so Windows is compared item by item here. Two
    /// readings with equal windows in different list instances therefore still count as equal.
    /// </summary>
    public bool Equals(AccountLimits? other) => other is not null && Source == other.Source
        && Nullable.Equals(CollectedAt, other.CollectedAt) && Plan == other.Plan && AccountKey == other.AccountKey
        && Error == other.Error && RawAccountEmail == other.RawAccountEmail
        && (Windows is null) == (other.Windows is null)
        && (Windows is null || Windows.SequenceEqual(other.Windows!));

    /// <summary>
    /// Only the window count goes into the hash. That keeps the hash consistent with the
    /// item-by-item Equals above.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Source, CollectedAt, Plan, AccountKey, Error,
        RawAccountEmail, Windows?.Count ?? 0);
}
