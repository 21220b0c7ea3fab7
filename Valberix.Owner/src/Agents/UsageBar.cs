/*
 * Builds the per-agent usage cards. Bars groups agent readings by account identity, keeps the
 * newest reading for each account, and makes one UsageBar per agent name with its highest window,
 * pause, shared-account names and error. Each bar then derives a rounded percent, a level and a
 * 0–1 fill, judges staleness against the time it was built with, and renders short card words or
 * longer help text. Columns gathers distinct window titles across bars for a table, ordered by
 * window length.
 */
using System.Globalization;

namespace Valberix.Owner.Agents;

/// <summary>One agent's usage right now: its most-used window, the reading it comes from, its pause, and the usable time.</summary>
public sealed record UsageBar
{
    public UsageBar(
        UsageWindow? window,
        AccountLimits? reading,
        Valberix.Core.RuntimeLimit? limit,
        IReadOnlyList<string>? sharedWith,
        bool isLocalModel,
        string? problem,
        bool isFresh,
        double serverTime)
    {
        Window = window;
        Reading = reading;
        Limit = limit;
        // A null sharedWith becomes an empty list, so SharedWith is never null and Help and
        // HasSharedAccount can read Count directly.
        SharedWith = sharedWith ?? [];
        IsLocalModel = isLocalModel;
        Problem = problem;
        IsFresh = isFresh;
        ServerTime = serverTime;
    }

    public UsageWindow? Window { get; init; }
    public AccountLimits? Reading { get; init; }
    public Valberix.Core.RuntimeLimit? Limit { get; init; }
    public IReadOnlyList<string> SharedWith { get; init; }
    public bool IsLocalModel { get; init; }
    public string? Problem { get; init; }
    public bool IsFresh { get; init; }
    /// <summary>
    /// The time the bar was built for. IsStale compares reading and reset times against it, and
    /// equality includes it, so the same reading built at another time is a different bar.
    /// </summary>
    private double ServerTime { get; init; }

    public enum Level { Low, High, Full }

    /// <summary>
    /// 100 or more is Full, 80 to 99 is High, and anything below 80, including negatives, is Low;
    /// e.g. 79 is Low and 80 is High.
    /// </summary>
    public static Level LevelOf(int percent) => percent switch { >= 100 => Level.Full, >= 80 => Level.High, _ => Level.Low };

    /// <summary>
    /// Rounds half away from zero, so 79.5 becomes 80. No window, NaN, infinity, or a rounded value
    /// outside int range gives null rather than an overflowing cast.
    /// </summary>
    public int? Percent => Window is null || !double.IsFinite(Window.UsedPercent)
        ? null
        : Math.Round(Window.UsedPercent, MidpointRounding.AwayFromZero) is >= int.MinValue and <= int.MaxValue ? (int)Math.Round(Window.UsedPercent, MidpointRounding.AwayFromZero) : null;
    public Level? BarLevel => Percent is { } percent ? LevelOf(percent) : null;
    /// <summary>
    /// Clamps to 0–100 before scaling, so 130% fills fully (1.0), -5 fills 0, and a missing percent
    /// draws an empty bar.
    /// </summary>
    public double Fill => Math.Min(100, Math.Max(0, Percent ?? 0)) / 100.0;

    /// <summary>
    /// Needs a shown percent and a reading. It is then stale if the bars were built from data that
    /// is not fresh, if the reading itself is stale at ServerTime, or if the window's reset has
    /// already passed.
    /// </summary>
    public bool IsStale => Window is not null && Reading is not null && Percent is not null && (!IsFresh || Reading.IsStale(ServerTime) || Window.ResetIsPast(ServerTime));

    /// <summary>
    /// When a limit pause is shown, the words come from the limit rather than the window, so only
    /// freshness matters.
    /// </summary>
    public bool WordsAreOld => Limit is not null ? !IsFresh : IsStale;

    /// <summary>The words on the card: which allowance, how far through it, or the state that explains its absence.</summary>
    public string Words(Func<double, string> time)
    {
        // The pause takes priority, so a limited agent shows the limit text even when a window
        // reading exists.
        if (Limit is not null)
        {
            return "Usage limit until " + time(Limit.Until);
        }

        if (Window is { } window && Percent is { } percent)
        {
            return window.ShortLabel + " · " + percent.ToString(CultureInfo.InvariantCulture) + "%";
        }

        // With no usable window, a local model has no account to report; otherwise nothing was
        // reported.
        return IsLocalModel ? "Local model" : "Not reported";
    }

    /// <summary>The same, for grower and screen reader.</summary>
    public string Help(Func<double, string> date, Valberix.Core.AgentBook? names = null)
    {
        // Adds one line per fact that applies and joins them with newlines, so a limit, a window,
        // a problem and a shared account can all appear together.
        var lines = new List<string>();
        if (Limit is not null)
        {
            lines.Add(Limit.ResetKnown
                ? "Usage limit reached. The hub holds this agent's work until " + date(Limit.Until) + "."
                : "Usage limit reached. The hub holds this agent's work until about " + date(Limit.Until) + ". The provider gave no reset time.");
        }

        if (Window is { } window && Percent is { } percent)
        {
            // A missing or non-finite reset time is written out in words instead of being passed
            // to the date formatter.
            var reset = window.ResetsAt is { } r && double.IsFinite(r) ? "resets " + date(r) : "reset not reported";
            lines.Add($"{window.Label}: {percent.ToString(CultureInfo.InvariantCulture)}% used · {reset}");
            if (IsStale)
            {
                // Only stale readings add their collection time, so the reader can judge how old
                // the percent is.
                lines.Add("Last reading: " + (Reading?.CollectedAt is { } collected && double.IsFinite(collected) ? date(collected) : "time not reported"));
            }
        }
        else if (IsLocalModel)
        {
            lines.Add("A local model has no account limits.");
        }
        else if (Problem is null)
        {
            // Skipped when a problem exists, because the problem line below explains the absence
            // instead.
            lines.Add("No usage reading yet.");
        }

        if (Problem is not null)
        {
            lines.Add(Problem);
        }

        if (SharedWith.Count > 0)
        {
            // Labels come from the AgentBook, falling back to an empty book when none is given.
            lines.Add("Same account as " + FormatAgentList(SharedWith, names ?? Valberix.Core.AgentBook.Empty) + ".");
        }

        return string.Join("\n", lines);
    }

    /// <summary>Fresh readings are usage as the agents bill it, so agents on one account agree.</summary>
    public static IReadOnlyDictionary<string, UsageBar> Bars(IReadOnlyList<OwnerAgentState> agents, double time, bool isFresh)
    {
        // First pass: for each account identity, keep the newest reading seen across all agents,
        // taken from either the direct account limits or the screen-read limits.
        var readingsByIdentity = new Dictionary<string, AccountLimits>(StringComparer.Ordinal);
        foreach (var agent in agents)
        {
            foreach (var reading in new[] { agent.AccountLimits, agent.Usage?.Screen?.Limits })
            {
                // Readings with no identity are never shared. This includes readings whose error
                // says sign-in is missing or changed.
                if (reading is null || AccountIdentity(reading) is not { } key)
                {
                    continue;
                }

                // A strict comparison means ties keep the first reading found, and an untimed
                // reading (time 0) loses to any timed one.
                if (!readingsByIdentity.TryGetValue(key, out var kept) || ReadingTime(kept) < ReadingTime(reading))
                {
                    readingsByIdentity[key] = reading;
                }
            }
        }

        var bars = new Dictionary<string, UsageBar>(StringComparer.Ordinal);
        foreach (var agent in agents)
        {
            // Duplicate agent names keep only the first agent's bar.
            if (bars.ContainsKey(agent.Name))
            {
                continue;
            }

            var key = AccountIdentity(agent.AccountLimits);
            // The key comes only from the agent's direct AccountLimits. With a key, the agent gets
            // the newest reading for that account, so agents on one account show the same percent.
            var reading = key is not null && readingsByIdentity.TryGetValue(key, out var matched) ? matched : agent.AccountLimits;
            // Lists every other agent whose direct reading carries the same identity, in agent
            // order.
            IReadOnlyList<string> sharedWith = key is null
                ? []
                : agents.Where(other => other.Name != agent.Name && AccountIdentity(other.AccountLimits) == key).Select(other => other.Name).ToList();
            var window = HighestWindow(reading?.Windows);
            // The agent's own usage error wins over the reading's error. LocalModel counts as
            // false when unreported.
            var bar = new UsageBar(window, reading, agent.Limit, sharedWith, agent.LocalModel ?? false, agent.UsageError ?? reading?.Error, isFresh, time);
            bars.Add(agent.Name, bar);
        }

        return bars;
    }

    /// <summary>One column per window the readings can name; a model's own window repeats for every agent that borrows it.</summary>
    public static IReadOnlyList<string> Columns(IReadOnlyList<UsageBar> bars, double time)
    {
        // Rank is the window length in minutes, with unknown or non-positive lengths given
        // long.MaxValue. Order records first appearance.
        var columns = new List<(string Title, long Rank, int Order)>();
        var titles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var bar in bars)
        {
            foreach (var window in bar.Reading?.OwnWindows(time) ?? [])
            {
                // Titles are deduplicated by exact text, so the first bar to name a title fixes
                // its rank.
                if (titles.Add(window.ShortTitle))
                {
                    // E.g. windows of 10080 minutes, 300 minutes and no length end up ordered 300,
                    // 10080, then the unsized one.
                    columns.Add((window.ShortTitle, window.WindowMinutes is > 0 and var minutes ? minutes : long.MaxValue, columns.Count));
                }
            }
        }

        // Shorter allowances first; among equals, where the provider reported them.
        columns.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : a.Order.CompareTo(b.Order));
        return columns.Select(entry => entry.Title).ToList();
    }

    public static bool HasSharedAccount(IReadOnlyDictionary<string, UsageBar> bars) => bars.Values.Any(bar => bar.SharedWith.Count > 0);

    /// <summary>
    /// Picks the window with the largest finite UsedPercent, skipping null and NaN entries. On ties
    /// the earliest wins, and the result is null when none qualifies.
    /// </summary>
    private static UsageWindow? HighestWindow(IReadOnlyList<UsageWindow>? windows)
    {
        if (windows is null || windows.Count == 0)
        {
            return null;
        }

        UsageWindow? highest = null;
        foreach (var window in windows)
        {
            if (window is not null && double.IsFinite(window.UsedPercent) && (highest is null || window.UsedPercent > highest.UsedPercent))
            {
                highest = window;
            }
        }

        return highest;
    }

    /// <summary>
    /// A reading carrying one of these errors gets no identity, so it is never merged with another
    /// agent's account.
    /// </summary>
    public static IReadOnlySet<string> IdentityErrors { get; } = new HashSet<string>(StringComparer.Ordinal) { "CLI sign-in is required.", "The signed-in account changed." };

    /// <summary>
    /// Returns the reading's AccountKey unless its Error is one of IdentityErrors. A null reading
    /// gives null.
    /// </summary>
    internal static string? AccountIdentity(AccountLimits? reading)
        => reading is not { Error: not null } r || !IdentityErrors.Contains(r.Error) ? reading?.AccountKey : null;

    /// <summary>
    /// A missing or non-finite collection time counts as 0, the oldest possible, so in Bars it
    /// never wins over a timed reading.
    /// </summary>
    internal static double ReadingTime(AccountLimits reading)
        => reading.CollectedAt is { } collected && double.IsFinite(collected) ? collected : 0;

    /// <summary>
    /// One label stands alone, two read "a and b", three read "a, b and c", and an empty list gives
    /// an empty string.
    /// </summary>
    internal static string FormatAgentList(IReadOnlyList<string> agents, Valberix.Core.AgentBook names)
        => agents.Select(names.Label).ToList() is { Count: > 0 } list
            ? list.Count == 1 ? list[0] : string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1]
            : "";

    // Shared agents compare by content, so a rebuilt list with the same names is the same bar.
    public bool Equals(UsageBar? other)
        => other is not null
           && object.Equals(Window, other.Window)
           && object.Equals(Reading, other.Reading)
           && object.Equals(Limit, other.Limit)
           && SharedWith.SequenceEqual(other.SharedWith, StringComparer.Ordinal)
           && IsLocalModel == other.IsLocalModel
           && Problem == other.Problem
           && IsFresh == other.IsFresh
           && ServerTime.Equals(other.ServerTime);

    /// <summary>
    /// Hashes only the count of SharedWith, which stays consistent with Equals because equal
    /// sequences have equal counts. Problem is hashed ordinally to match the string equality in
    /// Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Window);
        hash.Add(Reading);
        hash.Add(Limit);
        hash.Add(SharedWith.Count);
        hash.Add(IsLocalModel);
        hash.Add(Problem, StringComparer.Ordinal);
        hash.Add(IsFresh);
        hash.Add(ServerTime);
        return hash.ToHashCode();
    }
}
