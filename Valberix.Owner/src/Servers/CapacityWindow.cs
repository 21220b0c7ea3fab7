using System.Text.Json.Serialization;

namespace Valberix.Owner.Servers;

/// <summary>
/// One usage window of a server's own capacity report: a rate limit the
/// server itself read, never a number the client derived.
/// </summary>
public sealed record CapacityWindow(
    string Label,
    double? UsedPercent = null,
    double? RemainingPercent = null,
    double? ResetsAt = null,
    long? WindowMinutes = null)
{
    /// <summary>
    /// This window is a number the client is willing to show: a label of
    /// 1 to 120 characters, a used share from 0 to 1,000,000, a remaining
    /// share from 0 to 100, a finite reset and a positive window.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Label.Length is > 0 and <= 120
        && (UsedPercent is not { } used || double.IsFinite(used) && used >= 0 && used <= 1_000_000)
        && (RemainingPercent is not { } left || double.IsFinite(left) && left is >= 0 and <= 100)
        && (ResetsAt is not { } reset || double.IsFinite(reset))
        && (WindowMinutes is not { } minutes || minutes > 0);

    /// <summary>
    /// Whether this window's reset is already behind the given hub time
    /// (seconds).
    /// </summary>
    public bool ResetIsPast(double time) => ResetsAt is { } at && at <= time;
}
