using System.Collections.Immutable;

namespace Valberix.Core;

/// <summary>
/// Everything a screen paints, computed from the store, and the comparison of
/// two of these that names the parts a command changed and the pane rows that
/// differ.
/// </summary>
internal sealed class StoreView
{
    /// <summary>The pane of fleet people.</summary>
    public required PaneModel Pane { get; init; }

    /// <summary>The connection line, read from the same store.</summary>
    public required ConnectionLine Line { get; init; }

    /// <summary>Who the open chat belongs to.</summary>
    public required string ChatAgent { get; init; }

    /// <summary>The open chat — present only when a chat is open.</summary>
    public required ChatModel? Chat { get; init; }

    /// <summary>The open need, its at-hand section and every history row.</summary>
    public required NeedsModel? Needs { get; init; }

    /// <summary>Each fleet need's last step, read when no store backs the
    /// window; empty with one.</summary>
    public required IReadOnlyDictionary<long, RequestStep> Steps { get; init; }

    /// <summary>The window's task boards — one on the window store, one per period
    /// without it.</summary>
    public required IReadOnlyList<TaskBoardModel> Boards { get; init; }

    /// <summary>The open task, and its page.</summary>
    public required long? TaskId { get; init; }
    public required TaskPageModel? Task { get; init; }

    /// <summary>The settings screen and the current search.</summary>
    public required SettingsModel Settings { get; init; }
    public required HubSearch Search { get; init; }

    /// <summary>
    /// The views of one state. With a backing store (`StoreState.ScreenDB`) the
    /// needs are built only on the needs screen and the board only on the tasks
    /// screen, both limited to the lane limit; without one every need's last
    /// step, the needs and a board for every period are built in full.
    /// </summary>
    public static StoreView Of(
        StoreState s, DateTimeOffset now, ScreenContext? context
    )
    {
        // Stays empty when a store backs the window, so Changes then sees only the needs model.
        var steps = new Dictionary<long, RequestStep>();
        var hasStore = s.ScreenDB != null;
        // With no screen chosen, the first page's kind decides which parts a store-backed window
        // builds.
        var current = s.Screen ?? Screens.FirstPage(s).Kind;
        // Without a store, every fleet need's last step is read here.
        if (!hasStore)
        {
            foreach (var need in s.Fleet?.Needs ?? Array.Empty<OwnerNeed>())
            {
                // int.MaxValue lifts the lane limit, so each need's step comes from its full
                // history.
                steps[need.Id] = Screens.Needs(
                    s,
                    need.Id,
                    null,
                    now,
                    context,
                    int.MaxValue
                ).AtHand;
            }
        }
        return new StoreView
        {
            Pane = Screens.Pane(s, Page.Tasks, now, context),
            Line = Screens.Line(s, now),
            ChatAgent = s.OpenChat,
            Chat = s.OpenChat is { } agent ? Screens.Chat(s, agent, now, context) : null,
            Needs = !hasStore || current == PageKind.Needs
                ? Screens.Needs(
                    s, s.SelectedNeed, null, now, context, hasStore ? s.LaneLimit : int.MaxValue)
                : null,
            Steps = steps,
            Boards = hasStore
                ? current == PageKind.Tasks
                    ? [Screens.Board(
                        s, s.BoardPeriod, s.BoardAgent, now, context, s.LaneLimit, s.EndedOpen)]
                    // With a backing store, a screen other than the tasks
                    // screen builds no board.
                    : new List<TaskBoardModel>()
                : Enum.GetValues<ActivityPeriod>()
                    .Select(p => Screens.Board(s, p, null, now, context))
                    .ToList(),
            TaskId = s.OpenTask,
            Task = s.OpenTask is { } idTask ? Screens.Task(s, idTask, now, context) : null,
            Settings = Screens.Settings(s, "", now, context),
            Search = s.Search,
        };
    }

    /// <summary>Which parts differ between this view and an earlier one, and
    /// the keys of the pane rows that were added, removed or changed.</summary>
    public (StoreParts Parts, IReadOnlySet<string> Paths) Changes(StoreView was)
    {
        var parts = StoreParts.None;
        // The pane's rows are diffed by key; their added, removed and changed
        // keys are the paths returned.
        var pane = RowDiff.Of(was.Pane.Agents, Pane.Agents, static r => r.Key);
        // The rows are collected into a set, so a key that appears more than once yields one path.
        // The set is empty when the rows match.
        var changedPaths = pane.Added.Concat(pane.Removed).Concat(pane.Changed)
            .ToImmutableHashSet();
        if (!Equals(was.Pane, Pane)) parts |= StoreParts.Pane;
        if (!Equals(was.Line, Line)) parts |= StoreParts.Line;
        // The chat changed when its agent or its model did.
        if (was.ChatAgent != ChatAgent || !Equals(was.Chat, Chat)) parts |= StoreParts.Chat;
        // The needs changed when their model did, or any need's last step.
        if (!Equals(was.Needs, Needs) || was.Steps.Count != Steps.Count || Steps.Any(p =>
            !was.Steps.TryGetValue(p.Key, out var old) || !Equals(old, p.Value)))
            parts |= StoreParts.Needs;
        // Task boards compare in order, board by board.
        if (!was.Boards.SequenceEqual(Boards))
            parts |= StoreParts.Board;
        // The id is compared as well as the page, so switching between two tasks whose pages are
        // equal still marks the task part.
        if (was.TaskId != TaskId || !Equals(was.Task, Task)) parts |= StoreParts.Task;
        if (!Equals(was.Settings, Settings) || was.Search != Search)
            parts |= StoreParts.Settings;
        return (parts, changedPaths);
    }
}

/// <summary>
/// What changed between two row sequences, by key: the keys only the new
/// sequence has, the keys only the old one had, the keys whose row changed,
/// and whether the keys both hold appear in a different order.
/// </summary>
public sealed record RowChanges<TKey>(
    IReadOnlyList<TKey> Added,
    IReadOnlyList<TKey> Removed,
    IReadOnlyList<TKey> Changed,
    bool Moved)
{
    /// <summary>
    /// True only when every list is empty and the shared keys kept their order.
    /// </summary>
    public bool None => Added.Count == 0 && Removed.Count == 0 && Changed.Count == 0 && !Moved;
}

/// <summary>
/// Diffs two row sequences by key. A row counts as changed when it neither
/// equals its old row nor matches it by `RecordValues.Equal`; the first row of
/// a repeated key in the old sequence is the one compared.
/// </summary>
public static class RowDiff
{
    public static RowChanges<TKey> Of<TRow, TKey>(
        IReadOnlyList<TRow> before, IReadOnlyList<TRow> after, Func<TRow, TKey> key)
        where TRow : class
    {
        // TryAdd keeps the first row of a repeated old key; later rows with that key are never
        // compared.
        var old = new Dictionary<TKey, TRow>();
        foreach (var row in before)
        {
            old.TryAdd(key(row), row);
        }
        var added = new List<TKey>();
        var changed = new List<TKey>();
        var keys = new HashSet<TKey>();
        foreach (var row in after)
        {
            var k = key(row);
            keys.Add(k);
            if (!old.TryGetValue(k, out var was))
            {
                added.Add(k);
            }
            else if (!was!.Equals(row) && !RecordValues.Equal(was!, row))
            {
                changed.Add(k);
            }
        }
        var removed = old.Keys.Where(k => !keys.Contains(k)).ToList();
        // Moves are judged only on keys present in both sequences, so pure additions and removals
        // never count as a move. With before A B C and after B A D, the compared orders are A B
        // versus B A, so Moved is true. With after A C, both orders are A C, so Moved is false.
        var survivingBefore = before.Select(key).Where(keys.Contains).ToList();
        var survivingAfter = after.Select(key).Where(old.ContainsKey).ToList();
        return new RowChanges<TKey>(
            added, removed, changed, !survivingBefore.SequenceEqual(survivingAfter));
    }
}
