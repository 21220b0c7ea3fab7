/*
 * Turns one task head, its holds and a limited flag into a mark. The mark is a symbol, the words
 * to say, whether it wants the reader and whether it counts as in work. TaskMark.Of first asks
 * TaskConditions for the condition that outranks the rest. It falls back to the task's own state
 * only when that condition is None. TaskLimit picks which usage limit holds a task, and AnswerMark
 * turns that into the limited flag.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Core;

// A shared mark: the state it shows, the words it says, and whether it wants the reader.
public sealed record TaskMark(TaskSymbol Symbol, string Words, bool Attention, bool InWork)
{
    public static TaskMark Of(MobileTaskHead task, IReadOnlyList<TaskHold> holds, AgentBook names, bool limited, bool outcomeUnknown = false)
    {
        // An unknown outcome is tested before holds and conditions, so it outranks even a hold in
        // hand.
        if (outcomeUnknown)
            return new TaskMark(TaskSymbol.Unknown, "Outcome not known: check it", true, false);

        // Only the first hold for this task that is not released counts. TaskConditions.Of ignores
        // released holds again on its own.
        var hold = holds.FirstOrDefault(h => h.Task == task.Id && h.State != "released");
        var stalled = TaskConditions.Stalled(task);
        var reconnecting = TaskConditions.Reconnecting(task);
        var words = TaskWords.State(task.State, task.Accepted, task.Requester, names, task.WaitingOn, stalled, reconnecting, hold, limited);

        // Any condition other than None decides the mark outright. A stopping, paused or stopped
        // hold shows as Paused without asking for the reader. An unconfirmed stop, a limit, a
        // stall or a reconnect asks for the reader.
        switch (TaskConditions.Of(task.State, hold, limited, stalled, reconnecting))
        {
            case TaskCondition.StopNotConfirmed:
                return new TaskMark(TaskSymbol.Alert, words, true, false);
            case TaskCondition.Stopping:
            case TaskCondition.Paused:
            case TaskCondition.Stopped:
                return new TaskMark(TaskSymbol.Paused, words, false, false);
            case TaskCondition.Limited:
                return new TaskMark(TaskSymbol.Limit, words, true, false);
            case TaskCondition.Stalled:
                return new TaskMark(TaskSymbol.Alert, words, true, false);
            case TaskCondition.Reconnecting:
                return new TaskMark(TaskSymbol.Reconnecting, words, true, false);
        }

        // Only an accepted completion shows a check. A terminal task with no failed result ends as
        // Ended, as does a completion whose Accepted is anything but 1.
        if (task.IsTerminal)
        {
            if (task.Accepted == 1 && task.State == "completed")
                return new TaskMark(TaskSymbol.Checked, words, false, false);
            // A failure wants the reader; a cancellation does not.
            if (Activity.FailedResult(task) != null)
                return new TaskMark(TaskSymbol.Failed, words, task.State != "canceled", false);
            return new TaskMark(TaskSymbol.Ended, words, false, false);
        }

        // These states are tested before WaitingOn, so a task that both asks a question and waits
        // on someone shows the question.
        if (task.State == "input-required")
            return new TaskMark(TaskSymbol.Question, words, true, false);
        if (task.State == "auth-required")
            return new TaskMark(TaskSymbol.SignIn, words, true, false);
        if (!string.IsNullOrEmpty(task.WaitingOn))
            return new TaskMark(TaskSymbol.Limit, words, true, false);

        // A working task counts as in work only with no ParkedUntil and Works not false, so a null
        // Works still counts. Any state not named here shows as Ended.
        return task.State switch
        {
            "working" => new TaskMark(TaskSymbol.Working, words, false, !task.ParkedUntil.HasValue && task.Works != false),
            "submitted" => new TaskMark(TaskSymbol.Queued, words, false, false),
            _ => new TaskMark(TaskSymbol.Ended, words, false, false),
        };
    }
}

// The condition rule, decided once for the fleet's states and anything that speaks them.
// A hold in hand outranks everything, a finished task is nothing at all, and after those
// limit outranks stalled, stalled outranks reconnecting.
public static class TaskConditions
{
    /// <summary>
    /// For these four states Of returns None once no hold is in hand, so a finished task shows no
    /// limit, stall or reconnect.
    /// </summary>
    public static bool IsOver(string state) =>
        state == "completed" || state == "failed" || state == "rejected" || state == "canceled";

    /// <summary>
    /// A null nudge level counts as zero. Only a StalledSince or a nudge level above zero makes a
    /// task stalled.
    /// </summary>
    public static bool Stalled(MobileTaskHead task) =>
        task.StalledSince.HasValue || task.NudgeLevel.GetValueOrDefault() > 0L;

    /// <summary>The hub has lost the task's runner since MissingSince and waits for it to come back.</summary>
    public static bool Reconnecting(MobileTaskHead task) => task.MissingSince.HasValue;

    public static TaskCondition Of(string state, TaskHold hold, bool limited, bool stalled, bool reconnecting)
    {
        // Example: a hold in state "requested" gives Stopping, and in "not_confirmed" gives
        // StopNotConfirmed. In any other unreleased state, a pause hold gives Paused and a hold of
        // any other kind gives Stopped.
        if (hold is not null && hold.State != "released")
        {
            return hold.State switch
            {
                "requested" => TaskCondition.Stopping,
                "not_confirmed" => TaskCondition.StopNotConfirmed,
                _ => hold.Kind == "pause" ? TaskCondition.Paused : TaskCondition.Stopped,
            };
        }
        if (IsOver(state))
            return TaskCondition.None;
        if (limited)
            return TaskCondition.Limited;
        if (stalled)
            return TaskCondition.Stalled;
        if (reconnecting)
            return TaskCondition.Reconnecting;
        return TaskCondition.None;
    }
}

// Which usage limit holds a task: its own when the hub serves task limits, else its owner's.
public static class TaskLimit
{
    public const string Feature = "task_limit";

    /// <summary>
    /// Example: with served true, a task with no limit of its own is not held even when its owner
    /// is limited, because the task's null is returned.
    /// </summary>
    public static RuntimeLimit Holding(RuntimeLimit task, RuntimeLimit agent, bool served) =>
        served ? task : agent;

    /// <summary>
    /// The owner's limit comes from the first agent in the fleet with that name. With no fleet or
    /// no match it stays null, and a null fleet counts as not serving task limits.
    /// </summary>
    public static RuntimeLimit Of(MobileSnapshot fleet, string owner, RuntimeLimit limit)
    {
        RuntimeLimit agentLimit = null;
        if (fleet is not null)
        {
            foreach (var agent in fleet.Agents)
            {
                if (agent.Name == owner)
                {
                    agentLimit = agent.Limit;
                    break;
                }
            }
        }
        return Holding(limit, agentLimit, fleet?.Offers(Feature) ?? false);
    }

    public static RuntimeLimit Of(MobileSnapshot fleet, MobileTaskHead task) => Of(fleet, task.Owner, task.Limit);

    public static RuntimeLimit Of(MobileSnapshot fleet, FleetTask task) => Of(fleet, task.Owner, task.Limit);
}
