using System;
using System.Collections.Generic;
using Valberix.Remote;

namespace Valberix.Setup.RootJobs;

/// <summary>
/// What is known about jobs this PC has tried but not reached: a schedule
/// for waiting, not a notice of failure.
/// </summary>
public sealed record JobTries(int Failures, double Last, string Reason)
{
    public const double Wait = 600.0;
    public const int Most = 6;

    public bool GivenUp => Failures >= Most;

    /// <summary>
    /// Due once the wait has passed since Last: with Last 1000, a call at 1600 is due and one at
    /// 1599 is not. Never due once given up.
    /// </summary>
    public bool IsDue(double now) => !GivenUp && (now - Last) >= Wait;

    /// <summary>
    /// A null earlier counts as the first failure. The count is not capped at Most.
    /// </summary>
    public static JobTries Failed(JobTries? earlier, double now, string reason)
        => new((earlier?.Failures ?? 0) + 1, now, reason);
}

/// <summary>
/// What one sweep knows about this PC's jobs.
/// </summary>
public sealed record SweepMemory(
    int Failures = 0, double Last = 0.0, string Reason = "", bool Settled = false)
{
    /// <summary>
    /// Zero failures means nothing to schedule, so Last and Reason are ignored and no tries are
    /// reported.
    /// </summary>
    public JobTries? Tries => Failures == 0 ? null : new JobTries(Failures, Last, Reason);

    public SweepMemory Failed(double now, string reason)
    {
        var t = JobTries.Failed(Tries, now, reason);
        // Settled is carried over unchanged.
        return this with { Failures = t.Failures, Last = t.Last, Reason = t.Reason };
    }
}

/// <summary>
/// What a sweep did about a pass that did no work.
/// </summary>
public abstract record SweepOutcome
{
    /// <summary>
    /// The private constructor keeps the nested records as the only outcomes.
    /// </summary>
    private SweepOutcome() { }

    /// <summary>Every job is done.</summary>
    public sealed record Holds : SweepOutcome;
    /// <summary>The PC is not servable, or it is a guest: what you left as
    /// you left it, rather than un-serving. A guest never runs these, so
    /// there is nothing to count against it.</summary>
    public sealed record LeftAsItIs : SweepOutcome;
    /// <summary>The PC is not reachable as itself.</summary>
    public sealed record NotStarted(string Said) : SweepOutcome;
    /// <summary>Could not be brought to convergence.</summary>
    public sealed record Failed(string Said) : SweepOutcome;
}

/// <summary>
/// What one turn over the PC's jobs did.
/// </summary>
public sealed record JobTurn(bool Seen, IReadOnlyList<string> Lines)
{
    public static readonly JobTurn None = new(false, []);
    public static readonly JobTurn SeenOnly = new(true, []);
}

/// <summary>
/// What one turn of a sweep did.
/// </summary>
public sealed record SweepTurn(JobTurn Turn, SweepMemory Memory, JobTries? Unreached);

/// <summary>Where a root stops is for a dialled session: it raises this.</summary>
public sealed class RootUnreached(string reason) : Exception(reason)
{
    public static RootUnreached NoConnection() => new("noConnection");
    public static RootUnreached RecordNotRead() => new("recordNotRead");
    public static RootUnreached NotThatServer()
        => new("this PC's Tailscale does not name the connection's address as this server");
}
