/*
 * Folds task events, batch by batch, into a timeline. Session, model and plan events without a
 * parent become per-attempt runtime sets, model uses and the current plan. Message, thought, tool
 * call, error, truncation and nested plan events become rows. A tool_call_update is merged into
 * the row indexed under its tool key. ChangedFiles reads the rows afterwards and keeps the newest
 * completed change for each path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Core;

/// <summary>
/// Tehtävän tunnus, yhden työn olemassaoloa.
/// </summary>
public sealed record ToolKey(long Attempt, string Session, string? Parent, string? Call)
{
    public static ToolKey Of((long Attempt, string Session, string? Parent, string? Call) key) =>
        new(key.Attempt, key.Session, key.Parent, key.Call);

    public (long Attempt, string Session, string? Parent, string? Call) Tuple => (Attempt, Session, Parent, Call);
}

public sealed record TaskChild(ToolKey Key, string Name, string? Status);

public sealed class ActivityTimeline
{
    private readonly List<ActivityRow> rows = [];
    /// <summary>
    /// Maps a tool key to its row's index in rows. The indexes stay valid because rows are only
    /// appended or replaced in place, never removed.
    /// </summary>
    private readonly Dictionary<(long, string, string?, string?), int> tools = [];
    private readonly Dictionary<long, SortedSet<string>> runtimes = [];
    /// <summary>
    /// Only grows; each non-empty Append adds what ShownRow.OpenScriptsWithRows reports over the
    /// rows as they were before that batch.
    /// </summary>
    private readonly HashSet<long> keptScripts = [];
    private readonly List<ModelUse> models = [];
    private IReadOnlyList<PlanEntry> plan = [];
    private readonly List<TaskEvent> events = [];

    /// <summary>The cursor the timeline was read up to, the newest event the hub has given it.</summary>
    public long Cursor { get; internal set; }

    /// <summary>Every event appended, in the order it came.</summary>
    internal IReadOnlyList<TaskEvent> Events => events;

    public IReadOnlyList<ActivityRow> Rows => rows;

    public IReadOnlyDictionary<long, SortedSet<string>> Runtimes => runtimes;

    public IReadOnlySet<long> KeptScripts => keptScripts;
    public IReadOnlyList<ModelUse> Models => models;
    public IReadOnlyList<PlanEntry> Plan => plan;

    /// <summary>
    /// The fourth key element is matched against each row's Parent, so this returns the rows nested
    /// directly under that call in the same attempt and session.
    /// </summary>
    public static IReadOnlyList<ActivityRow> Children(IEnumerable<ActivityRow> rows,
        (long Attempt, string Session, string? Parent, string? id) key) =>
        rows.Where(r => r.Event.Attempt == key.Attempt && r.Event.Session == key.Session
            && r.Event.Parent == key.id).ToList();

    /// <summary>
    /// Only tool calls that carry both a subagent and a tool key qualify; Status is passed through
    /// and may be null.
    /// </summary>
    public static IReadOnlyList<TaskChild> ChildAgents(IEnumerable<ActivityRow> rows) => rows
        .Where(r => r.Event.Type == "tool_call" && r.Subagent != null && r.Event.ToolKey != null)
        .Select(r => new TaskChild(ToolKey.Of(r.Event.ToolKey!.Value), r.Subagent!.Name, r.Status))
        .ToList();

    public IReadOnlyList<ShownRow> TopRows =>
        ShownRow.Of(rows.Where(r => r.Event.Parent == null).ToList(), keptScripts);

    public static ActivityTimeline Of(IEnumerable<TaskEvent> events)
    {
        var timeline = new ActivityTimeline();
        timeline.Append(events);
        return timeline;
    }

    public void Append(IEnumerable<TaskEvent> events)
    {
        // A batch that is already a list is used without copying, so the caller's events are
        // enumerated only once.
        var batch = events as IReadOnlyList<TaskEvent> ?? events.ToList();
        // An empty batch leaves everything untouched, including keptScripts.
        if (batch.Count == 0)
        {
            return;
        }
        this.events.AddRange(batch);
        // This runs before the batch is applied, so it reflects the rows from earlier batches
        // only.
        keptScripts.UnionWith(ShownRow.OpenScriptsWithRows(rows));

        foreach (var e in batch)
        {
            // Duplicate runtimes collapse, and each set keeps its runtimes in ordinal order; these
            // events never become rows.
            if (e is { Type: "session", Parent: null, Runtime: { Length: > 0 } })
            {
                if (!runtimes.TryGetValue(e.Attempt, out var set))
                {
                    set = runtimes[e.Attempt] = new SortedSet<string>(StringComparer.Ordinal);
                }
                set.Add(e.Runtime!);
                continue;
            }
            // A linear scan by event id skips a model event that was already recorded.
            if (e.Type == "model" && e.Parent == null
                && models.All(m => m.Id != e.Id))
            {
                models.Add(new ModelUse(e.Id, e.Attempt, e.Session, e.RequestedModel,
                    e.RequestedEffort, e.Model, e.Effort));
                continue;
            }
            // Each top-level plan replaces the previous one, and null entries clear it. A plan
            // that has a parent falls through and becomes a row.
            if (e is { Type: "plan", Parent: null })
            {
                plan = e.Entries ?? [];
                continue;
            }

            // Null fields keep their old values, while LastEventId always moves to the update. An
            // update whose key has no row matches nothing below and is dropped.
            if (e.Type == "tool_call_update" && e.ToolKey is { } key && tools.TryGetValue(key, out var index))
            {
                var existing = rows[index];
                rows[index] = existing with
                {
                    Status = e.Status ?? existing.Status,
                    Output = e.Output ?? existing.Output,
                    Locations = e.Locations ?? existing.Locations,
                    Changes = e.Changes ?? existing.Changes,
                    Subagent = e.Subagent ?? existing.Subagent,
                    UpdatedAt = e.Ts ?? existing.UpdatedAt,
                    LastEventId = e.Id
                };
                continue;
            }
            if (e.Type is "agent_message" or "agent_thought" or "tool_call" or "error" or "truncated" or "plan")
            {
                if (e.ToolKey is { } newKey)
                {
                    // A repeated key is repointed to the new row, so the earlier row stops
                    // receiving updates.
                    tools[newKey] = rows.Count;
                }
                rows.Add(new ActivityRow(e, e.Status!, e.Output, e.Locations ?? [],
                    e.Changes ?? [], e.Subagent, e.Ts, e.Id));
            }
        }
    }

    public IReadOnlyList<FileChange> ChangedFiles
    {
        get
        {
            var map = new Dictionary<string, (FileChange Change, double? UpdatedAt, long LastEventId)>();
            // Only completed rows contribute; rows are visited in order, so a later row wins
            // unless the checks below reject it.
            foreach (var row in rows.Where(r => r.Status == "completed"))
            {
                foreach (var change in row.Changes)
                {
                    if (map.TryGetValue(change.Path, out var seen))
                    {
                        var updatedAt = row.UpdatedAt;
                        // Timestamps decide only when both exist and differ; otherwise the higher
                        // LastEventId wins. For example, if the kept change has ts 5 and id 10 and
                        // a later row has ts 3 and id 20, the later row is skipped because 3 < 5.
                        if (updatedAt is { } ms && seen.UpdatedAt is { } previous && ms != previous)
                        {
                            if (ms < previous)
                            {
                                continue;
                            }
                        }
                        else if (row.LastEventId < seen.LastEventId)
                        {
                            continue;
                        }
                    }
                    map[change.Path] = (change, row.UpdatedAt, row.LastEventId);
                }
            }
            // The result holds one change per path, sorted by path using ordinal comparison.
            return map.Values.Select(v => v.Change)
                .OrderBy(c => c.Path, StringComparer.Ordinal)
                .ToList();
        }
    }
}
