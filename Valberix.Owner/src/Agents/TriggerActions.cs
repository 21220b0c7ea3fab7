/*
 * Records that describe a trigger's action and its runs, each checking its own shape through
 * computed properties that JsonIgnore keeps out of serialized JSON. TriggerTask holds the work to
 * perform and an optional TriggerSend target. TriggerRun records one scheduled or manual execution
 * and its outcome. TriggerArmed carries an armed flag with an optional reason.
 */
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

public sealed record TriggerSend(string To, string? Name = null) {
    [JsonIgnore]
    public string? Title {
        // Name is trimmed first, so a whitespace-only Name counts as absent. Chat or conversation
        // without a usable Name, or any other To value, gives null, while owner ignores Name.
        get {
            var name = (Name ?? "").Trim();
            return To switch {
                "owner" => "Send to you",
                "chat" when name.Length > 0 => $"Send to {name}",
                "conversation" when name.Length > 0 => $"Reminder for {name}",
                _ => null,
            };
        }
    }
}

public sealed record TriggerTask(
    string Title,
    string Details,
    string DoneWhen,
    string Needs,
    long? GoalId = null,
    TriggerSend? Send = null) {
    [JsonIgnore]
    public TriggerTask Normalized => this with {
        Title = NormalizeText(Title),
        Details = NormalizeText(Details),
        DoneWhen = NormalizeText(DoneWhen),
    };

    [JsonIgnore]
    public bool IsValid => Normalized is var task &&
        task.Title.Length > 0 &&
        !Title.Contains('\n') && !Title.Contains('\r') &&
        RuneCount(Title) <= 200 &&
        RuneCount(Details) <= 8000 &&
        task.DoneWhen.Length > 0 && RuneCount(DoneWhen) <= 2000 &&
        Needs is "none" or "browser" or "screen" &&
        GoalId is null or > 0;

    /// <summary>
    /// Only CRLF pairs become LF, so a lone CR stays; surrounding whitespace is then trimmed.
    /// </summary>
    static string NormalizeText(string text) {
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
    }

    /// <summary>
    /// Counts Unicode scalar values, so an emoji stored as a surrogate pair counts 1 toward the
    /// limits while its Length is 2.
    /// </summary>
    static int RuneCount(string text) {
        var count = 0;
        foreach (var _ in text.EnumerateRunes())
            count++;
        return count;
    }
}

public sealed record TriggerRun(
    long Id,
    double Due,
    bool Manual,
    int Revision,
    string State,
    double Created,
    string? Reason = null,
    long? Task = null,
    bool? CheckNow = null,
    int? Attempts = null,
    double? RetryAt = null,
    double? Value = null,
    string? Summary = null,
    string? Error = null,
    string? Detail = null,
    double? Finished = null,
    long? EventId = null,
    long? ParentTask = null) {
    public static readonly IReadOnlySet<string> GoodStates =
        new HashSet<string>(["started", "quiet", "sent", "joined"], StringComparer.Ordinal);

    [JsonIgnore]
    public bool IsGood => GoodStates.Contains(State);

    [JsonIgnore]
    public bool IsCheckMatch => CheckNow == true && State == "not_started"
        && Value is not null && Error is null;

    [JsonIgnore]
    public bool IsValid =>
        Id > 0 && Revision > 0 &&
        double.IsFinite(Due) && double.IsFinite(Created) &&
        State.Length > 0 &&
        Task is null or > 0 &&
        EventId is null or > 0 &&
        ParentTask is null or > 0 &&
        (CheckNow != true || (Manual && Task is null)) &&
        Attempts is null or >= 0 &&
        (RetryAt is not { } retryAt || double.IsFinite(retryAt)) &&
        (Value is not { } value || double.IsFinite(value)) &&
        (Finished is not { } finished || double.IsFinite(finished));
}

public sealed record TriggerArmed(bool Armed, string? Reason = null);
