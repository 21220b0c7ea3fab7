using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Core;

namespace Valberix.Owner.Servers;

/// <summary><para>One reading of a hub's health: what its own database checked, what each of
/// its helpers saw, and what went wrong, in words fit to put on the device.</para>
///
/// <para>The warning strings are the hub's own, in the hub's wording; nothing on this side
/// rewrites a word.  The time fields stay raw too.</para></summary>
public sealed record FleetHealth(
    string Db,
    bool Ok,
    double Time,
    HealthHub Hub,
    IReadOnlyList<HealthHelper> Helpers,
    IReadOnlyList<HealthWarning> Warnings,
    string? Revision = null,
    bool? BackupsEnabled = null,
    HealthBackup? Backup = null)
{
    public const string Feature = "health";

    /// <summary>Whether the hub copies its database away.  False from a hub that does not
    /// report it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool TakesCopies => BackupsEnabled ?? false;

    /// <summary>The helpers when this reading is under forty-five seconds old at
    /// <paramref name="now"/>, otherwise none.</summary>
    public IReadOnlyList<HealthHelper> CurrentHelpers(double now)
        => now - Time < 45 ? Helpers : Array.Empty<HealthHelper>();

    /// <summary>Why this reading must be refused, or <c>null</c> when it may be kept
    /// (<see cref="Kept"/> and <see cref="Validate"/> apply the rule): another generation, a
    /// timestamp that is no timestamp, more than 1000 helpers or warnings, a null, nameless or
    /// doubled helper, a negative size, a backup record of no valid shape, or "healthy" with
    /// warnings present.</summary>
    public string? Problem(string database)
    {
        if (Db != database) return "the health reading is of another generation";
        // NaN and infinities fail IsFinite, and zero or negative times are refused as well.
        if (!double.IsFinite(Time) || Time <= 0) return "time is not a valid timestamp";
        if (Helpers.Count > 1000) return "more than 1000 helpers";
        if (Warnings.Count > 1000) return "more than 1000 warnings";
        // This null check must come before the agent check below, which reads each helper's Agent.
        if (Helpers.Any(h => h is null)) return "a helper entry is null";
        if (Warnings.Any(w => w is null)) return "a warning entry is null";
        // Ordinal comparison, so agents differing only in case count as two, and a repeated agent
        // refuses the whole reading.
        if (Helpers.Select(h => h.Agent).Distinct(StringComparer.Ordinal).Count() != Helpers.Count)
            return "two helpers have one agent";
        // A null size does not match the pattern, so sizes the hub leaves out pass. Only a
        // reported negative refuses the reading.
        if (Hub.DbBytes is < 0 || Hub.DiskFreeBytes is < 0 || Hub.DiskTotalBytes is < 0)
            return "a storage size is negative";
        // A backup record is optional. Once present, it needs a finite positive time, at least one
        // byte and a well-formed digest.
        if (Backup is { } b && (!double.IsFinite(b.At) || b.At <= 0 || b.Bytes <= 0 || !HealthBackup.IsDigest(b.Sha256)))
            return "the backup record is of no valid shape";
        // Not ok with no warnings is still accepted. Only the reverse is refused.
        if (Ok && Warnings.Count > 0) return "ok is true while warnings are present";
        return null;
    }

    /// <summary>Refuses this reading as an invalid response when <see cref="Problem"/> finds
    /// something wrong with it for <paramref name="database"/>.</summary>
    public void Validate(string database)
    {
        if (Problem(database) is { } problem) throw HubException.InvalidResponse("GET /ui/health", problem);
    }

    /// <summary>A health reading held on disk, <b>if it may still be shown</b>: <c>null</c>
    /// when it does not parse or <see cref="Problem"/> finds something wrong.</summary>
    public static FleetHealth? Kept(ReadOnlySpan<byte> data, string database)
    {
        try
        {
            var kept = JsonSerializer.Deserialize<FleetHealth>(data, ServersJson.Default.FleetHealth);
            // A file holding the JSON literal null deserializes to null and is treated like a bad
            // reading.
            return kept is not null && kept.Problem(database) is null ? kept : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The reading as JSON — the same bytes read back by <see cref="Kept"/>.</summary>
    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, ServersJson.Default.FleetHealth);

    /// <summary><c>3496816 → 3.3 MB</c>.  With a <paramref name="rounding"/>, the value is
    /// rounded down or up to one decimal (to whole units at the KB scale).  Negative counts
    /// read as zero.</summary>
    public static string StorageWords(long bytes, StorageRounding? rounding = null,
        CultureInfo? culture = null)
    {
        var nfi = (culture ?? CultureInfo.CurrentCulture).NumberFormat;
        string[] units = ["KB", "MB", "GB", "TB", "PB"];
        // Below 1024 the count is printed in bytes, with negatives shown as "0 B".
        if (bytes < 1024) return Math.Max(bytes, 0).ToString("N0", nfi) + " B";
        var v = bytes / 1024.0;
        int i = 0;
        // Scaling stops at PB, so larger values stay in PB with a figure above 1024.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        if (rounding is { } r)
        {
            // KB is rounded to whole units and larger units to tenths. For example, 3496816 bytes
            // is about 3.33 MB, giving 3.3 with Down and 3.4 with Up.
            var step = i == 0 ? 1.0 : 10;
            v = r == StorageRounding.Down ? Math.Floor(v * step) / step : Math.Ceiling(v * step) / step;
        }
        // Without rounding, KB values are cut by the cast, so 1536 bytes reads "1 KB". Rounding
        // runs after the unit is chosen, so 1048575 bytes rounded up reads "1,024 KB".
        return (i == 0 ? ((long)v).ToString("N0", nfi) : v.ToString("N1", nfi)) + " " + units[i];
    }

    /// <summary>The warnings merged into blocks, in the order they first appear: all update
    /// warnings (<c>machine_behind</c>, <c>machine_failed</c>) form one update block, the
    /// warnings about one helper's machine form one block per helper, and every other warning
    /// stands alone.  <paramref name="manager"/> goes to each warning's action;
    /// <paramref name="reportsOff"/> adds the reports action to a block with a hub fault.</summary>
    public static IReadOnlyList<HealthBlock> Blocks(IReadOnlyList<HealthWarning> warnings,
        string? manager = null, bool reportsOff = false, AgentBook? names = null)
    {
        // The list keeps first-appearance order, which the dictionary's enumeration does not
        // promise.
        var order = new List<string>();
        var buckets = new Dictionary<string, List<HealthWarning>>(StringComparer.Ordinal);
        for (var i = 0; i < warnings.Count; i++)
        {
            var w = warnings[i];
            string key;
            // An update or machine warning that names no agent gets its own index key, so it never
            // merges.
            if (w.Agent is not null && IsUpdate(w.Kind)) key = "update";
            else if (w.Agent is not null && AboutServer(w.Kind)) key = "server " + w.Agent;
            else key = $"warning {i}";
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<HealthWarning>();
                buckets[key] = bucket;
                order.Add(key);
            }
            bucket.Add(w);
        }
        var result = new List<HealthBlock>(order.Count);
        foreach (var key in order)
        {
            var group = buckets[key];
            if (group.Count == 0) continue;
            if (key == "update") { result.Add(UpdateBlock(group, names)); continue; }
            // A helper that is offline leaves its stale-machine warning out of the text.
            bool silent = group.Any(w => w.Kind == "helper_offline");
            var shown = group.Where(w => !silent || w.Kind != "machine_stale").ToList();
            // One action per distinct label.
            var actions = new List<HealthWarningAction>();
            var seenActions = new HashSet<string>(StringComparer.Ordinal);
            // Actions come from the whole group, so a stale-machine warning hidden from the text
            // still adds its action.
            foreach (var w in group)
            {
                var action = w.Act(manager);
                // When two actions share a label, the first one wins.
                if (seenActions.Add(action.Label(names))) actions.Add(action);
            }
            if (reportsOff && group.Any(w => w.Kind == "hub_fault")) actions.Add(new HealthWarningAction.OpenReports());
            // Each detail and fix is said once; a manager that is down has no fix line.
            var before = Once(shown.Select(w => w.Kind == "manager_down"
                ? ManagerSession.BandWords(w.Detail) : w.Detail));
            var after = Once(shown.Where(w => w.Kind != "manager_down" && !string.IsNullOrEmpty(w.Fix))
                .Select(w => w.Fix!));
            // The block takes its title from its first warning.
            result.Add(new HealthBlock(group, group[0].Title(names), string.Join(" ", before), after, actions));
        }
        return result;
    }

    /// <summary>One update block naming every agent behind, marking those whose update failed,
    /// with a single action that updates them all.</summary>
    public static HealthBlock UpdateBlock(IReadOnlyList<HealthWarning> group, AgentBook? names = null)
    {
        if (group.Count == 0) throw new ArgumentException("an update block needs at least one warning", nameof(group));
        var book = names ?? AgentBook.Empty;
        var agents = Once(group.Where(w => w.Agent is not null).Select(w => w.Agent!));
        // Blocks only sends warnings that have an agent, so this throw is reached only by direct
        // callers.
        if (agents.Count == 0) throw new ArgumentException("an update block needs at least one named agent", nameof(group));
        var failed = group.Where(w => w.Kind == "machine_failed" && w.Agent is not null)
            .Select(w => w.Agent!).ToHashSet(StringComparer.Ordinal);
        // One agent is named in the lead, while several are counted.
        var lead = agents.Count == 1 ? book.Label(agents[0]) + " runs an older version" : $"{agents.Count} agents run an older version";
        var labels = agents.Select(a => failed.Contains(a) ? book.Label(a) + " (its update failed)" : book.Label(a));
        return new HealthBlock(group, lead, string.Join(", ", labels) + ".", Array.Empty<string>(),
            new[] { new HealthWarningAction.UpdateFleet(agents) });
    }

    public static bool IsUpdate(string kind) => kind is "machine_behind" or "machine_failed";

    /// <summary>
    /// A refused machine is kept out of the helper's block and stands alone.
    /// </summary>
    internal static bool AboutServer(string kind) =>
        kind == "helper_offline" || (kind.StartsWith("machine_", StringComparison.Ordinal) && kind != "machine_refused");

    private static List<T> Once<T>(IEnumerable<T> items)
    {
        // Uses the default comparer, which is ordinal for strings, and keeps items in
        // first-occurrence order.
        var seen = new HashSet<T>();
        var result = new List<T>();
        foreach (var item in items) if (seen.Add(item)) result.Add(item);
        return result;
    }
}

/// <summary>What a hub reports about itself: its integrity check, start time, versions,
/// storage sizes and machine.</summary>
public sealed record HealthHub(
    HealthIntegrity Integrity,
    double? StartedAt = null,
    string? Python = null,
    string? Sqlite = null,
    long? DbBytes = null,
    long? DiskFreeBytes = null,
    long? DiskTotalBytes = null,
    string? Machine = null);

/// <summary>The result of the hub's database integrity check and when it ran; <c>null</c>
/// where the hub did not report one.</summary>
public sealed record HealthIntegrity(string? Result = null, double? At = null);
