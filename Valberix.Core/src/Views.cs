using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Core;

public sealed record TaskOutcome(
    long Id, long Task, long Attempt, string Title, string Kind,
    string State, string? Note = null, string? Checker = null)
{
    public const string RoutedFeature = "outcome_checks";

    /// <summary>
    /// With routing on and a Checker set, only an unknown state checked by "owner" waits. Otherwise
    /// any unknown outcome waits, except when the shell is on and taskEnded is exactly false (null
    /// counts as ended). In that case it waits only while a hold on the same Task is not released.
    /// </summary>
    public bool WaitsOnOwner(IReadOnlyList<TaskHold> holds, bool? taskEnded, bool shellOff, bool routed = false)
    {
        if (routed && Checker != null)
            return State == "unknown" && Checker == "owner";
        if (State != "unknown")
            return false;
        if (!shellOff && taskEnded == false)
            return holds.Any(h => h.Task == Task && h.State != "released");
        return true;
    }

    /// <summary>
    /// True only for worker or lead roles given a capability list that lacks "shell"; a null list
    /// gives false.
    /// </summary>
    public static bool ShellOff(string role, IReadOnlyList<string>? can) =>
        (role == "worker" || role == "lead") && can != null && !can.Contains("shell");
}

public sealed record TaskHold(
    long Id, long Task, string Kind, string State, long Attempt,
    string? Detail = null, double? Released = null,
    string? ResumeMode = null, string? By = null);

public sealed record ProgressNote(
    long Id, long Task, string Agent, double Ts, string Text);

public sealed record NeedAskedQuestion(string Agent, string Text);

public sealed record RuntimeLimit(
    double Since, double Until, bool ResetKnown, long? Task = null);

public sealed record ManagerWarning(string Kind, double Since);
