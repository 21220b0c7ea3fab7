/*
 * Works out which screen rows differ between two StoreState snapshots. The public Between
 * overloads build a StoreView of each state at one shared clock and context, and compare the two
 * views to get the changed parts and agents. Rows fills the other sets from the raw states: fleet
 * lists, chat pages, seen marks, drafts, kept keys, staged uploads, per-need maps, task pages,
 * pending sends and connection fields. Differ is the keyed list comparison Rows uses for agents,
 * needs and tasks.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace Valberix.Core;

/// What moved between two store states, as the set of store parts and the
/// rows each screen shows
public sealed record StoreChange
{
    public required StoreState Before { get; init; }
    public required StoreState After { get; init; }
    public StoreParts Parts { get; init; }
    public bool Fleet { get; init; }
    public IReadOnlySet<string> Agents { get; init; } = ImmutableHashSet<string>.Empty;
    public IReadOnlySet<string> Chats { get; init; } = ImmutableHashSet<string>.Empty;
    public IReadOnlySet<long> Needs { get; init; } = ImmutableHashSet<long>.Empty;
    public IReadOnlySet<long> Tasks { get; init; } = ImmutableHashSet<long>.Empty;
    public IReadOnlySet<long> TaskPages { get; init; } = ImmutableHashSet<long>.Empty;
    public bool Connection { get; init; }
    public bool Pending { get; init; }

    /// <summary>
    /// Uses the after state's own Clock when it has one, else the current UTC time, and the Local
    /// context.
    /// </summary>
    public static StoreChange Between(StoreState before, StoreState after) =>
        Between(before, after, after.Clock ?? DateTimeOffset.UtcNow, ScreenContext.Local);

    /// <summary>
    /// Both views get the same now, so the comparison does not report a difference that comes only
    /// from the time passing.
    /// </summary>
    public static StoreChange Between(StoreState before, StoreState after,
        DateTimeOffset now, ScreenContext context) => Between(before, after,
            StoreView.Of(before, now, context), StoreView.Of(after, now, context));

    internal static StoreChange Between(StoreState before, StoreState after,
        StoreView was, StoreView now)
    {
        var rows = Rows(before, after);
        var (parts, agents) = now.Changes(was);
        // The Agents set that Rows builds is replaced here by the one from the views. Inside Rows
        // it still feeds the chat set.
        return rows with { Parts = parts, Agents = agents };
    }

    static StoreChange Rows(StoreState before, StoreState after)
    {
        // the lists under a healthy read, told apart from how it ended when
        // neither was good enough to show
        var fleet = !ReferenceEquals(before.Fleet, after.Fleet) ||
            !ReferenceEquals(before.Ended, after.Ended);
        var agents = new HashSet<string>();
        var chats = new HashSet<string>();
        var needs = new HashSet<long>();
        var tasks = new HashSet<long>();
        if (fleet)
        {
            Differ(before.Fleet?.Agents ?? [], after.Fleet?.Agents ?? [], a => a.Name, agents);
            // Open and answered needs form one list per side, keyed by Id. A need that moves
            // between the two lists with an equal value is not flagged.
            Differ([.. before.Fleet?.Needs ?? [], .. before.Fleet?.AnsweredNeeds ?? []],
                [.. after.Fleet?.Needs ?? [], .. after.Fleet?.AnsweredNeeds ?? []], n => n.Id, needs);
            // a read that carried its task changes against this very snapshot
            // names them; otherwise the two task lists are compared
            IReadOnlyList<MobileTaskHead> was = [], now = [];
            // Full holds only when the after fleet's task changes point, through a still-live weak
            // reference, to exactly the before fleet, and Ended is the same object in both states.
            var full = after.Fleet?.TaskChanges is { } chg &&
                chg.Predecessor.TryGetTarget(out var snap) && ReferenceEquals(snap, before.Fleet) &&
                ReferenceEquals(before.Ended, after.Ended);
            if (full)
                tasks.UnionWith(after.Fleet!.TaskChanges!.Value.Changed);
            else
            {
                was = before.AllTasks();
                now = after.AllTasks();
                Differ(was, now, t => t.Id, tasks);
            }
            // Holds and outcomes are compared in order. If either list differs at all, every task
            // named in either state's holds or outcomes is marked, not only the entries that
            // moved.
            if (!(before.Fleet?.Holds ?? []).SequenceEqual(after.Fleet?.Holds ?? []) ||
                !(before.Fleet?.Outcomes ?? []).SequenceEqual(after.Fleet?.Outcomes ?? []))
                foreach (var t in (before.Fleet?.Holds ?? []).Concat(after.Fleet?.Holds ?? [])
                             .Select(h => h.Task)
                             .Concat((before.Fleet?.Outcomes ?? []).Concat(after.Fleet?.Outcomes ?? [])
                                 .Select(o => o.Task)))
                    _ = tasks.Add(t);
            // Each marked task's owner is added to agents. Full mode searches the after tasks,
            // then after Recent, then the before tasks. Otherwise the after list is searched
            // before the before list, so a task moved from one owner to another adds only its new
            // owner.
            foreach (var id in tasks)
                if ((full ? after.Fleet!.Tasks.FirstOrDefault(t => t.Id == id) ??
                            after.Fleet.Recent.FirstOrDefault(t => t.Id == id) ??
                            before.Fleet?.Tasks.FirstOrDefault(t => t.Id == id)
                        : now.Concat(was).FirstOrDefault(t => t.Id == id)) is { } t)
                    _ = agents.Add(t.Owner);
            // The need's By name is looked up in the after lists first, and the before lists are
            // searched only when the need is gone.
            foreach (var need in needs)
                if ((after.Fleet?.Needs.Concat(after.Fleet.AnsweredNeeds) ?? [])
                    .Concat(before.Fleet?.Needs ?? []).Concat(before.Fleet?.AnsweredNeeds ?? [])
                    .FirstOrDefault(n => n.Id == need)?.By is { } by)
                    _ = chats.Add(by);
            // Every agent with a changed task also gets its chat row redrawn.
            foreach (var name in agents) _ = chats.Add(name);
            // A change in the fleet's Time or Db marks every agent in the after fleet.
            if (before.Fleet?.Time != after.Fleet?.Time || before.Fleet?.Db != after.Fleet?.Db)
                foreach (var agent in after.Fleet?.Agents ?? [])
                    _ = agents.Add(agent.Name);
        }
        // A chat page that is new or unequal marks both the chat and the agent. A page that was
        // removed (below) marks only the chat.
        foreach (var pair in after.Chats)
        {
            var name = pair.Key;
            var page = pair.Value;
            // a ChatPageState record's own equality compares every member
            if (!before.Chats.TryGetValue(name, out var was) || !was.Equals(page))
            {
                _ = chats.Add(name);
                _ = agents.Add(name);
            }
        }
        foreach (var name in before.Chats.Keys)
            if (!after.Chats.ContainsKey(name)) _ = chats.Add(name);

        // A missing key compares as the default value, so adding an entry with the default value
        // is not a change.
        foreach (var need in after.Seen.Keys.Concat(before.Seen.Keys))
            if (after.Seen.GetValueOrDefault(need) != before.Seen.GetValueOrDefault(need))
                _ = agents.Add(need);
        foreach (var (desk, _) in after.Drafts.Concat(before.Drafts))
            if (after.Drafts.GetValueOrDefault(desk) != before.Drafts.GetValueOrDefault(desk))
                _ = chats.Add(desk);

        // Only keys that are kept in exactly one of the two states count. For example, "agent:ava"
        // yields chat "ava". Other keys are parsed as a need id from their sixth character on, and
        // a key that fails to parse is skipped.
        foreach (var part in after.KeysKept.SymmetricExcept(before.KeysKept))
        {
            if (part.StartsWith("agent:", StringComparison.Ordinal))
                _ = chats.Add(part[6..]);
            else if (long.TryParse(part.AsSpan(5), out var id)) _ = needs.Add(id);
        }

        // files being uploaded, in either direction as it is staged, added to
        // and deleted
        foreach (var target in after.Staged.Keys.Concat(before.Staged.Keys))
            if (!Equals(after.Staged.GetValueOrDefault(target), before.Staged.GetValueOrDefault(target)))
            {
                // Targets are decoded the same way as the kept keys above.
                if (target.StartsWith("agent:", StringComparison.Ordinal))
                    _ = chats.Add(target[6..]);
                else if (long.TryParse(target.AsSpan(5), out var id)) _ = needs.Add(id);
            }

        // Keys from all the per-need maps are merged, and since needs is a set, repeated ids do no
        // harm. WaitingPresses defaults to -1, so a stored 0 differs from an absent entry.
        // ClarifyDrafts and LaterTaken also compare key presence, so adding or removing an entry
        // counts even when its value equals the default.
        foreach (var id in after.AnswerDrafts.Keys.Concat(before.AnswerDrafts.Keys)
                     .Concat(after.AnswersTaken.Keys).Concat(before.AnswersTaken.Keys)
                     .Concat(after.WaitingPresses.Keys).Concat(before.WaitingPresses.Keys)
                     .Concat(after.ClarifyDrafts.Keys).Concat(before.ClarifyDrafts.Keys)
                     .Concat(after.TalkTaken.Keys).Concat(before.TalkTaken.Keys)
                     .Concat(after.LaterTaken.Keys).Concat(before.LaterTaken.Keys)
                     .Concat(after.HeldAnswers.Keys).Concat(before.HeldAnswers.Keys)
                     .Concat(after.Undone.Keys).Concat(before.Undone.Keys)
                     .Concat(after.Presses.Keys).Concat(before.Presses.Keys))
            if (after.AnswerDrafts.GetValueOrDefault(id) != before.AnswerDrafts.GetValueOrDefault(id) ||
                !Equals(after.Presses.GetValueOrDefault(id), before.Presses.GetValueOrDefault(id)) ||
                !Equals(after.HeldAnswers.GetValueOrDefault(id), before.HeldAnswers.GetValueOrDefault(id)) ||
                !Equals(after.Undone.GetValueOrDefault(id), before.Undone.GetValueOrDefault(id)) ||
                !Equals(after.AnswersTaken.GetValueOrDefault(id), before.AnswersTaken.GetValueOrDefault(id)) ||
                after.WaitingPresses.GetValueOrDefault(id, -1) != before.WaitingPresses.GetValueOrDefault(id, -1) ||
                after.ClarifyDrafts.GetValueOrDefault(id) != before.ClarifyDrafts.GetValueOrDefault(id) ||
                after.ClarifyDrafts.ContainsKey(id) != before.ClarifyDrafts.ContainsKey(id) ||
                !Equals(after.TalkTaken.GetValueOrDefault(id), before.TalkTaken.GetValueOrDefault(id)) ||
                after.LaterTaken.GetValueOrDefault(id) != before.LaterTaken.GetValueOrDefault(id) ||
                after.LaterTaken.ContainsKey(id) != before.LaterTaken.ContainsKey(id))
                _ = needs.Add(id);
        // Only pages present in the after state are checked, each against its before page.
        var taskPages = new HashSet<long>();
        foreach (var (id, page) in after.TaskPages)
            if (!before.TaskPages.TryGetValue(id, out var was) || !was.Equals(page))
                _ = taskPages.Add(id);

        // a send in flight is the request and its pickup together, the card
        // may be on that agent's chat screen, which is named by its own need
        // rather than poll-id alone
        var pending = !Equals(before.Pending, after.Pending) ||
            !Equals(before.Delivered, after.Delivered) ||
            before.Sending != after.Sending ||
            before.SendError != after.SendError ||
            before.StorageError != after.StorageError;
        if (pending)
        {
            // Each of the four request slots gets one target. The first of these that is set wins:
            // NeedId, TalkNeed, LaterNeed, the command's target task page, and otherwise the
            // Recipient chat or "manager".
            foreach (var request in (IEnumerable<PendingRequest?>)
                [before.Pending, after.Pending, before.Delivered, after.Delivered])
                if (request is { } r)
                {
                    if (r.NeedId is { } iD) _ = needs.Add(iD);
                    else if (r.TalkNeed is { } talk) _ = needs.Add(talk);
                    else if (r.LaterNeed is { } later) _ = needs.Add(later);
                    // a command-addressed request sits on its target task's page
                    else if (r.Command is { } command)
                        _ = taskPages.Add(command.Target);
                    else _ = chats.Add(r.Recipient ?? "manager");
                }
            // Any change to sending state redraws every agent's chat in the after fleet.
            foreach (var agent in after.Fleet?.Agents ?? [])
                _ = chats.Add(agent.Name);
        }

        var connection = before.Hub != after.Hub ||
            before.Key != after.Key ||
            !Equals(before.Device, after.Device) ||
            before.LastRead != after.LastRead ||
            before.ReadHeld != after.ReadHeld ||
            before.FirstReadWaits != after.FirstReadWaits ||
            before.AuthProblem != after.AuthProblem ||
            before.ReadError != after.ReadError ||
            before.AddressError != after.AddressError ||
            before.Refreshing != after.Refreshing;

        return new StoreChange { Before = before, After = after,
            Fleet = fleet, Agents = agents, Chats = chats, Needs = needs, Tasks = tasks, TaskPages = taskPages,
            Connection = connection, Pending = pending };
    }

    /// <summary>
    /// An id is marked when it is new in after, gone from after, or its item differs. For example,
    /// before [A, B1] and after [B2, C] with B2 unequal to B1 mark A, B and C. When keys repeat in
    /// before, the first item wins.
    /// </summary>
    internal static void Differ<T, TKey>(
        IReadOnlyList<T> before, IReadOnlyList<T> after, Func<T, TKey> key,
        HashSet<TKey> changed) where TKey : notnull where T : class
    {
        Dictionary<TKey, T> was = [];
        foreach (var t in before) _ = was.TryAdd(key(t), t);
        HashSet<TKey> seen = [];
        foreach (var t in after)
        {
            var id = key(t);
            _ = seen.Add(id);
            // Equals is tried first. An item counts as changed only when RecordValues.Equal also
            // reports it unequal.
            if (!was.TryGetValue(id, out var old) || (!old.Equals(t) && !RecordValues.Equal(old, t)))
                _ = changed.Add(id);
        }
        foreach (var id in was.Keys)
            if (!seen.Contains(id)) _ = changed.Add(id);
    }
}
