using Valberix.Setup.Install;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// What the step shows while it runs and what it left behind: the steps, the
/// checks that prove the setup, and what to do if one failed.
/// </summary>
public sealed record InstallView(
    bool Running, IReadOnlyList<InstallProgress> Steps, IReadOnlyList<string> Planned, DateTimeOffset RunningSince,
    string? Failure, VerifyChecklist? Checklist, string? ClaimedHub, bool NeedsNetworkKey,
    string? Server = null, string? JoinHub = null, string? NetworkFailure = null, InstallHold? Hold = null)
{
    /// <summary>Nothing run yet or cleared again.</summary>
    public static InstallView None { get; } = new(false, [], [], DateTimeOffset.MinValue, null, null, null, false);

    /// <summary>The first step still running, if any.</summary>
    internal static string? ClaimsOf(IReadOnlyList<InstallProgress> all) =>
        all.FirstOrDefault(p => p.State == ProgressState.Running)?.Step;

    /// <summary>What one more step reported, with when that step's timer starts.</summary>
    public InstallView Reported(InstallProgress progress, DateTimeOffset now)
    {
        var next = Steps.ToList();
        var at = next.FindIndex(p => p.Step == progress.Step);
        // A step that reported before is replaced where it stands, so the order stays that of
        // first report. A new step is added at the end.
        if (at >= 0) next[at] = progress; else next.Add(progress);
        var phases = InstallPhases.Of(next, Planned, 0);
        // With no phases the hold is left as it was. Otherwise an absent hold starts from None.
        var hold = phases is null ? Hold : (Hold ?? InstallHold.None).Keep(phases);
        // The timer restarts only when the first running step changes. If "a" reports running
        // twice, the first timestamp is kept. When "a" finishes and "b" becomes the first running
        // step, the timer restarts at now.
        return this with
        {
            Steps = next, Hold = hold,
            RunningSince = ClaimsOf(next) == ClaimsOf(Steps) ? RunningSince : now,
        };
    }

    /// <summary>The timing of the phases, with the hold applied.</summary>
    public InstallPhases? Phases(double runningFor)
    {
        var all = InstallPhases.Of(Steps, Planned, runningFor);
        return all is null ? null : (Hold ?? InstallHold.None).Applied(all);
    }

    /// <summary>Whether the server proved itself, and so the wizard may be left.</summary>
    public bool Passed => Checklist is { } list && (list.IsReady || list.OnlyNeedsSignIn);

    /// <summary>The network key step found in the running step's lines, or none while nothing runs.</summary>
    public NetworkSignIn? NetworkSignIn
    {
        get
        {
            if (!Running) return null;
            // Uses the last running step, where ClaimsOf takes the first.
            if (Steps.LastOrDefault(s => s.State == ProgressState.Running) is not { } running) return null;
            return NetworkSignIn.Found(running.Lines);
        }
    }
}
