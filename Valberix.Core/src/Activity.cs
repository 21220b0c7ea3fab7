namespace Valberix.Core;

/// <summary>Why a task waits for its owner, and the small words that say so
/// on the task's own line: one question, one review of an outcome, one hold,
/// or a sign-in.</summary>
public sealed record OwnerWait(OwnerWait.Kinds Kind, long Need = 0, string Title = "")
{
    /// <summary>What is asked: a question, an outcome, a hold, a sign-in.</summary>
    public enum Kinds
    {
        Request,
        Outcome,
        Stop,
        SignIn
    }

    /// <summary>The small words on the task's own line.</summary>
    public string Words => Kind switch
    {
        Kinds.Request => Title,
        Kinds.Outcome => "Outcome not known: check it",
        Kinds.Stop => "Stop not confirmed",
        _ => "Sign-in needed"
    };
}

/// <summary>How the Activity screen splits tasks and needs into the three columns it shows.</summary>
public static class Activity
{
    /// <summary>The column name the screen draws above each column.</summary>
    public static string Title(this ActivityColumn column) => column switch
    {
        ActivityColumn.InProgress => "In progress",
        ActivityColumn.Waiting => "Waiting",
        _ => "Ended"
    };

    /// <summary>The label the period button shows.</summary>
    public static string Title(this ActivityPeriod period) => period switch
    {
        ActivityPeriod.Today => "Today",
        ActivityPeriod.Week => "Last 7 days",
        ActivityPeriod.Month => "Last 30 days",
        _ => "All"
    };

    /// <summary>The moment a period means: midnight of its start day.</summary>
    public static double? Start(this ActivityPeriod period, double now, ScreenContext context)
    {
        // The day comes from the screen context, so periods begin at local midnight. Week reaches
        // back 6 days and Month 29, so each includes today: 7 and 30 days.
        var day = context.Day(now);

        return period switch
        {
            ActivityPeriod.Today => context.Unix(day),
            ActivityPeriod.Week => context.Unix(day.AddDays(-6)),
            ActivityPeriod.Month => context.Unix(day.AddDays(-29)),
            _ => null
        };
    }

    /// <summary>The time the screen sorts a task by inside its column: its last
    /// activity once started, else its start, and creation as the fallback.</summary>
    public static double ActivityTime(this MobileTaskHead task)
    {
        // Before a task starts, only its creation counts, even if a last-activity time is present.
        if (task.Started is null)
            return task.Created;

        return task.LastActivity ?? task.Started ?? task.Created;
    }

    /// <summary>Whether a closed task ended badly: failed or rejected, or
    /// completed without being accepted.</summary>
    public static bool EndedBadly(this MobileTaskHead task)
    {
        // A canceled task is not counted as ending badly, though FailedResult still gives it a
        // word.
        return task.State is "failed" or "rejected"
               || task.State == "completed" && task.Accepted == 0;
    }

    /// <summary>The short word a failed task's row shows on the right, for
    /// failed, rejected, canceled, and the unaccepted completion; null otherwise.</summary>
    public static string? FailedResult(this MobileTaskHead task) => task.State switch
    {
        "failed" => "Failed",
        "rejected" => "Rejected",
        "canceled" => "Canceled",
        "completed" when task.Accepted == 0 => "Not accepted",
        _ => null
    };

    /// <summary>Which column a task belongs in. A task that needs its owner is
    /// Waiting and a terminal task has ended. A held task, one asking for input
    /// or sign-in, one waiting on something, or one parked is Waiting, as is an
    /// idle working task whose subtasks are still open. Work underway is
    /// In progress, and what is left is Waiting.</summary>
    public static ActivityColumn Column(this MobileTaskHead task, bool held, bool needsOwner = false, bool waitsForSubtasks = false)
    {
        // Owner need is tested before IsTerminal, so a finished task with an unconfirmed stop or
        // unknown outcome stays in Waiting instead of Ended.
        if (needsOwner)
            return ActivityColumn.Waiting;
        if (task.IsTerminal)
            return ActivityColumn.Done;
        if (held || task.State == "input-required" || task.State == "auth-required"
                 || !string.IsNullOrEmpty(task.WaitingOn)
                 || task.ParkedUntil is not null)
            return ActivityColumn.Waiting;
        if (waitsForSubtasks && task.State == "working" && task.Works == false)
            return ActivityColumn.Waiting;
        // Any open state other than "working" that none of the checks above caught lands in
        // Waiting.
        return task.State == "working" ? ActivityColumn.InProgress : ActivityColumn.Waiting;
    }

    /// <summary>The subtasks an idle task waits on: open children of tasks that
    /// are working but not busy, grouped by their parent, with the children's
    /// owners listed newest first by activity time with id breaking ties, the
    /// same rule as the lanes. Empty once no task sits idle.</summary>
    public static IReadOnlyDictionary<long, IReadOnlyList<string>> SubtaskWaits(MobileSnapshot snapshot)
    {
        var idle = AllTasks(snapshot)
                           .Where(t => t.State == "working" && t.Works == false)
                           .Select(t => t.Id)
                           .ToHashSet();

        // With no idle parent there is nothing to group, so the second pass is skipped.
        if (idle.Count == 0)
            return new Dictionary<long, IReadOnlyList<string>>();

        // Children are sorted before Distinct, so each owner keeps the place of its newest open
        // subtask.
        return AllTasks(snapshot)
                       .Where(t => !t.IsTerminal && t.Parent is { } parent && idle.Contains(parent))
                       .GroupBy(t => t.Parent!.Value)
                       .ToDictionary(g => g.Key, g => (IReadOnlyList<string>) g.OrderByDescending(t => t.ActivityTime())
                                                                              .ThenByDescending(t => t.Id)
                                                                              .Select(t => t.Owner)
                                                                              .Distinct()
                                                                              .ToList());
    }

    /// <summary>The line on a task card naming the assistants its subtasks sit on.</summary>
    public static string SubtaskWords(IReadOnlyList<string> agents, AgentBook names)
    {
        return "Waiting for " + string.Join(", ", agents.Select(names.Label));
    }

    /// <summary>Current tasks plus the recent list the server keeps finished ones in.</summary>
    public static IReadOnlyList<MobileTaskHead> AllTasks(MobileSnapshot snapshot,
                                                         IReadOnlyList<MobileTaskHead>? ended = null)
    {
        // The first row seen for an id wins. That means a current task beats its copy in the ended
        // list, and both beat the server's recent list, so the order of the Concat calls matters.
        var seen = new HashSet<long>();

        return snapshot.Tasks
                       .Concat(ended ?? [])
                       .Concat(snapshot.Recent)
                       .Where(t => seen.Add(t.Id))
                       .ToList();
    }

    /// <summary>
    /// The row can be null when the task appears in no list. Shell-off is then false and the
    /// terminal flag is passed as null.
    /// </summary>
    private static bool OwnerChecks(MobileSnapshot snapshot, long task, MobileTaskHead? row)
    {
        var shellOff = row is not null && ShellOff(snapshot, row.Owner);
        var routed = snapshot.Offers("outcome_checks");

        return snapshot.Outcomes.Any(o => o.Task == task && o.WaitsOnOwner(snapshot.Holds, row?.IsTerminal, shellOff, routed));
    }

    /// <summary>The tasks waiting on the signed-in account: those with an
    /// unconfirmed stop, plus those whose unknown outcome waits on the owner.</summary>
    public static IReadOnlySet<long> OwnerOnly(MobileSnapshot snapshot,
                                               IReadOnlyList<MobileTaskHead>? ended = null)
    {
        var held = snapshot.Holds.Where(h => h.State == "not_confirmed")
                                 .Select(h => h.Task)
                                 .ToHashSet();

        var unknown = snapshot.Outcomes.Where(o => o.State == "unknown")
                                       .Select(o => o.Task)
                                       .ToHashSet();

        // With no unknown outcome, only the unconfirmed stops wait on the owner.
        if (unknown.Count == 0)
            return held;

        // AllTasks has already dropped repeated ids, so ToDictionary cannot meet a duplicate key.
        var rows = AllTasks(snapshot, ended).Where(t => unknown.Contains(t.Id))
                                            .ToDictionary(t => t.Id);

        foreach (var task in unknown)
        {
            // An id with an unknown outcome but no task row is still checked, with a null row.
            if (OwnerChecks(snapshot, task, rows.GetValueOrDefault(task)))
                held.Add(task);
        }

        return held;
    }

    /// <summary>Whether an unknown outcome on this task waits on the
    /// signed-in account.</summary>
    public static bool OutcomeUnknown(MobileSnapshot snapshot, MobileTaskHead task)
    {
        return OwnerChecks(snapshot, task.Id, task);
    }

    /// <summary>Whether the named assistant's role and abilities say its shell
    /// is off; false when the assistant is not known.</summary>
    public static bool ShellOff(MobileSnapshot snapshot, string name)
    {
        var agent = snapshot?.Agents.FirstOrDefault(a => a.Name == name);

        return agent is not null && TaskOutcome.ShellOff(agent.Role, agent.Can ?? []);
    }

    /// <summary>Why each task waits for its owner. An unknown outcome that waits
    /// on the owner comes first, then an unconfirmed stop; an open task then
    /// waits on the open need its waiting reference names by id or by question,
    /// or else on a sign-in when it asks for one.</summary>
    public static IReadOnlyDictionary<long, OwnerWait> OwnerWaits(
        MobileSnapshot snapshot, IReadOnlyList<MobileTaskHead>? ended = null)
    {
        var unknown = snapshot.Outcomes.Where(o => o.State == "unknown")
                                       .Select(o => o.Task)
                                       .ToHashSet();

        // Only unconfirmed holds give a Stop wait here, while Lanes treats any hold not yet
        // released as held.
        var held = snapshot.Holds.Where(h => h.State == "not_confirmed")
                                 .Select(h => h.Task)
                                 .ToHashSet();

        var needs = snapshot.Needs.Where(n => n.IsOpen).ToList();
        var byId = new Dictionary<long, OwnerNeed>();
        var byQuestion = new Dictionary<long, OwnerNeed>();

        foreach (var need in needs)
        {
            // When two open needs share an id or a question, the first one listed is used.
            byId.TryAdd(need.Id, need);

            if (need.Question is { } question)
                byQuestion.TryAdd(question, need);
        }

        var waits = new Dictionary<long, OwnerWait>();

        foreach (var task in AllTasks(snapshot, ended))
        {
            // The set lookup is tried first, so the costlier outcome check runs only for tasks
            // with an unknown outcome.
            if (unknown.Contains(task.Id) && OutcomeUnknown(snapshot, task))
            {
                waits[task.Id] = new(OwnerWait.Kinds.Outcome);

                continue;
            }

            if (held.Contains(task.Id))
            {
                waits[task.Id] = new(OwnerWait.Kinds.Stop);

                continue;
            }

            // A finished task can wait only on an outcome or a stop, never on a need or a sign-in.
            if (task.IsTerminal)
                continue;

            OwnerNeed? need = null;

            if (Reference(task.WaitingOn, "N") is { } id)
                byId.TryGetValue(id, out need);

            // One reference starts with either "N-" or "Q-", so at most one of the two lookups can
            // find a need.
            if (need is null && Reference(task.WaitingOn, "Q") is { } question)
                byQuestion.TryGetValue(question, out need);

            // An open need named by the reference wins over a sign-in request on the same task.
            if (need is not null)
                waits[task.Id] = new(OwnerWait.Kinds.Request, need.Id, need.Title);
            else if (task.State == "auth-required")
                waits[task.Id] = new(OwnerWait.Kinds.SignIn);
        }

        return waits;
    }

    /// <summary>For each need, the owners of the tasks waiting on it, one entry
    /// per owner, so a need's card can say who is waiting on the reply. Needs
    /// nobody waits on are left out.</summary>
    public static IReadOnlyDictionary<long, IReadOnlyList<string>> NeedWaits(MobileSnapshot snapshot)
    {
        // Only current and recent tasks are looked at here, with no ended list.
        var waits = OwnerWaits(snapshot);
        var owners = new Dictionary<long, List<string>>();

        foreach (var task in AllTasks(snapshot))
        {
            if (!waits.TryGetValue(task.Id, out var wait) || wait.Kind != OwnerWait.Kinds.Request)
                continue;

            if (!owners.TryGetValue(wait.Need, out var people))
                owners[wait.Need] = people = [];

            // Owners keep the order their tasks first appear in AllTasks.
            if (!people.Contains(task.Owner))
                people.Add(task.Owner);
        }

        return owners.ToDictionary(p => p.Key, p => (IReadOnlyList<string>) p.Value);
    }

    /// <summary>How many things are waiting on the signed-in account: active open
    /// needs, plus tasks that wait on the signed-in account.</summary>
    public static int NeedsYouCount(MobileSnapshot snapshot, IReadOnlyList<MobileTaskHead>? ended = null)
    {
        var owner = OwnerOnly(snapshot, ended);

        // OwnerOnly holds only outcome and stop waits, so a task waiting on an open need is not
        // counted a second time beside that need.
        return snapshot.Needs.Count(n => n.IsActiveOpen(snapshot.Time))
               + AllTasks(snapshot, ended).Count(t => owner.Contains(t.Id));
    }

    /// <summary>Needs for the owner's screens: those not replaced by another,
    /// plus replaced ones whose id is in the given set.</summary>
    public static IEnumerable<OwnerNeed> Drawn(this IEnumerable<OwnerNeed> needs,
                                               IReadOnlySet<long>? holding = null)
    {
        return needs.Where(n => n.ReplacedBy is null || (holding?.Contains(n.Id) ?? false));
    }

    /// <summary>The screen's lanes, each sorted newest first by the task's
    /// activity time with id breaking ties; in the waiting lane the tasks
    /// that wait on their owner come first.</summary>
    public static IReadOnlyDictionary<ActivityColumn, IReadOnlyList<MobileTaskHead>> Lanes(
        MobileSnapshot snapshot,
        string? agent,
        ActivityPeriod period,
        ScreenContext context,
        IReadOnlyList<MobileTaskHead>? ended = null)
    {
        // The "All" period has no start, so negative infinity lets every task through.
        var start = period.Start(snapshot.Time, context) ?? double.NegativeInfinity;

        var held = snapshot.Holds.Where(h => h.State != "released")
                                 .Select(h => h.Task)
                                 .ToHashSet();

        var limits = snapshot.Offers("task_limit");

        // Each runtime's own limit, by assistant name.
        var limit = new Dictionary<string, RuntimeLimit>();

        // If two runtimes share a name, the first one's limit is kept.
        foreach (var a in snapshot.Agents)
        {
            if (a.Limit is { } l)
                limit.TryAdd(a.Name, l);
        }

        var owner = OwnerOnly(snapshot, ended);
        var waits = OwnerWaits(snapshot, ended);
        var subtasks = SubtaskWaits(snapshot);

        var lanes = new Dictionary<ActivityColumn, List<MobileTaskHead>>
        {
            [ActivityColumn.InProgress] = [],
            [ActivityColumn.Waiting] = [],
            [ActivityColumn.Done] = []
        };

        foreach (var task in AllTasks(snapshot, ended))
        {
            if (agent is not null && task.Owner != agent)
                continue;

            // A task showing an owner wait stays past the period cut.
            if (task.ActivityTime() < start && !waits.ContainsKey(task.Id))
                continue;

            // A task held back by a task limit goes to the same column as a task under a hold.
            var limited = TaskLimit.Holding(task.Limit, limit.GetValueOrDefault(task.Owner), limits) is not null;

            lanes[task.Column(held.Contains(task.Id) || limited,
                              owner.Contains(task.Id), subtasks.ContainsKey(task.Id))].Add(task);
        }

        var sorted = lanes.ToDictionary(p => p.Key,
                                        p => (IReadOnlyList<MobileTaskHead>) p.Value.OrderByDescending(t => t.ActivityTime())
                                                                                    .ThenByDescending(t => t.Id)
                                                                                    .ToList());

        // Tasks waiting on their owner lead the waiting lane.
        var parked = sorted[ActivityColumn.Waiting];

        // Where keeps the sorted order, so both groups stay newest first after the split.
        sorted[ActivityColumn.Waiting] = parked.Where(t => waits.ContainsKey(t.Id))
                                               .Concat(parked.Where(t => !waits.ContainsKey(t.Id)))
                                               .ToList();

        return sorted;
    }

    /// <summary>Assistants for the filter: every runtime the snapshot knows,
    /// then the owners of tasks not among them, then the saved name if that
    /// assistant has gone.</summary>
    public static IReadOnlyList<string> Agents(
        MobileSnapshot snapshot,
        string? saved,
        IReadOnlyList<MobileTaskHead>? ended = null)
    {
        return AgentChoices(snapshot, saved, AllTasks(snapshot, ended).Select(t => t.Owner));
    }

    /// <summary>The same list from the owners already taken out, for a caller that
    /// holds them instead of the full task rows. Owners not among the runtimes
    /// are added once each, in ordinal order.</summary>
    internal static IReadOnlyList<string> AgentChoices(MobileSnapshot snapshot, string? saved, IEnumerable<string> owners)
    {
        // Runtimes keep the snapshot's order. Owners already among them are dropped by Except.
        var agents = snapshot.Agents.Select(a => a.Name).ToList();

        agents.AddRange(owners.Distinct()
                              .Except(agents)
                              .Order(StringComparer.Ordinal));

        // Adding the saved name keeps a filter that is still selected visible after its assistant
        // has left the snapshot.
        if (!string.IsNullOrEmpty(saved) && !agents.Contains(saved))
            agents.Add(saved);

        return agents;
    }

    private static long? Reference(string? text, string letter)
    {
        // Only "N-" or "Q-" followed by digits counts as a reference. For example, "N-42" gives
        // 42, while "N-", "Q-x" and a null or unprefixed text give null.
        if (text?.StartsWith(letter + "-", StringComparison.Ordinal) != true)
            return null;

        var digits = text[(letter.Length + 1)..];

        // long.TryParse by default would also take a sign or surrounding spaces, so the ASCII
        // digit check keeps "N-+4" and "N- 4" out. A digit run too long for a long fails TryParse
        // and gives null.
        return digits.Length > 0 && digits.All(c => c is >= '0' and <= '9')
               && long.TryParse(digits, out var value)
                   ? value
                   : null;
    }
}
