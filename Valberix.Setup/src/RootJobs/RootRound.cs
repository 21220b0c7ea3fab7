using Valberix.Owner.Reads;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

/// <summary>What one root round is given of a hub: its servers with their raw rows, the hub's time and join, and,
/// where the fleet belongs to this generation, its agents and tasks (null otherwise).</summary>
public sealed record RootFleet(Uri Hub, double Time, JoinState? Join, IReadOnlyList<RootServer> Rows,
    IReadOnlyList<BrowserAgent>? Agents, IReadOnlyList<BrowserTask>? Tasks);

/// <summary>
/// The root round over a hub's machines, as root over SSH: the hardening sweep (sshd keys only and the npm rule) on
/// the hub and each joined Linux member, and the browser parts on each member that calls for them. A job runs only
/// when what calls for it was also seen in the round before; failed tries wait and are given up after a few, and a
/// machine nothing ran on is struck until the app starts again. The browser memory is kept in the records.
/// </summary>
public sealed class RootRound(RootRecords records)
{
    /// <summary>The longest one root program may take.</summary>
    public static readonly TimeSpan RunLimit = TimeSpan.FromSeconds(120);

    private readonly object gate = new();
    private readonly Dictionary<string, SweepMemory> sweeps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JobTries?> unreached = new(StringComparer.Ordinal);
    private readonly HashSet<string> faultySeen = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string?> wantSeen = new(StringComparer.Ordinal);

    /// <summary>One round over the fleet's machines; the lines say what ran and what was left.</summary>
    public async Task<IReadOnlyList<string>> RunAsync(RootFleet fleet, ServerRecords connections, string? tailscaleStatus,
        Func<InstallTarget, string, TimeSpan, Task<string>> run, Func<double> now, CancellationToken cancel = default)
    {
        var lines = new List<string>();
        var memories = records.BrowserMemories();
        var kept = false;
        foreach (var row in fleet.Rows)
        {
            cancel.ThrowIfCancellationRequested();
            var server = row.Entry;
            var key = fleet.Hub.AbsoluteUri + " " + server.Name;
            Func<Task<InstallTarget>> connection = () => connections.RootConnectionAsync(server, tailscaleStatus ?? "");
            Func<InstallTarget, string, Task<string>> runs = (target, program) => run(target, program, RunLimit);

            var sweep = await SweepAsync(key, server, fleet.Join, now(), connection, runs).ConfigureAwait(false);
            lines.AddRange(sweep.Turn.Lines.Select(l => server.Name + ": " + l));

            if (fleet.Agents is not { } agents || fleet.Tasks is not { } tasks) continue;
            var work = Browser.WorkFor(row, agents, tasks, fleet.Join, now());
            bool seenBefore;
            JobTries? strikes;
            lock (gate)
            {
                seenBefore = work?.Digest is { } digest && wantSeen.GetValueOrDefault(key) == digest;
                wantSeen[key] = work?.Digest;
                strikes = unreached.GetValueOrDefault(key);
            }
            var memory = memories.GetValueOrDefault(key) ?? new BrowserMemory();
            var turn = await Browser.TurnAsync(work, memory, strikes, seenBefore, now(), connection, runs).ConfigureAwait(false);
            lock (gate) unreached[key] = turn.Unreached;
            if (turn.Memory != memory)
            {
                memories[key] = turn.Memory;
                kept = true;
            }
            lines.AddRange(turn.Turn.Lines.Select(l => server.Name + ": " + l));
        }
        if (kept) records.KeepBrowserMemories(memories);
        return lines;
    }

    /// <summary>
    /// One turn of the hardening sweep on one machine: nothing while its reading is unread, settled while it holds, the
    /// program run while it stays faulty from one round to the next and its tries are due.
    /// </summary>
    private async Task<SweepTurn> SweepAsync(string key, ServerEntry server, JoinState? join, double now,
        Func<Task<InstallTarget>> connection, Func<InstallTarget, string, Task<string>> run)
    {
        SweepMemory memory;
        JobTries? strikes;
        bool seen;
        var reading = Hardening.ReadingOf(server, join!, now);
        lock (gate)
        {
            memory = sweeps.GetValueOrDefault(key) ?? new SweepMemory();
            strikes = unreached.GetValueOrDefault(key);
            seen = faultySeen.Contains(key);
            if (reading == SweepReading.Faulty) faultySeen.Add(key);
            else faultySeen.Remove(key);
        }
        var step = reading switch
        {
            SweepReading.Holds => SweepStep.Settle,
            SweepReading.Faulty when !seen => SweepStep.Seen,
            SweepReading.Faulty when strikes is { } s && !s.IsDue(now) || memory.Tries is { } t && !t.IsDue(now) => SweepStep.Wait,
            SweepReading.Faulty => SweepStep.Run,
            _ => SweepStep.Nothing,
        };
        var lines = new List<string>();
        switch (step)
        {
            case SweepStep.Settle:
                memory = new SweepMemory(Settled: true);
                break;
            case SweepStep.Run:
                string? nothingRan = null;
                try
                {
                    switch (Hardening.Outcome(await run(await connection().ConfigureAwait(false), Hardening.Program()).ConfigureAwait(false)))
                    {
                        case SweepOutcome.Holds:
                            memory = new SweepMemory(Settled: true);
                            lines.Add("hardened: ssh takes keys only, npm waits for a release to age");
                            break;
                        case SweepOutcome.LeftAsItIs:
                            memory = new SweepMemory(Settled: true);
                            lines.Add("left as it is: no key logs in to it, so ssh keeps its passwords");
                            break;
                        case SweepOutcome.Failed failed:
                            memory = memory.Failed(now, failed.Said);
                            lines.Add("hardening stopped: " + failed.Said);
                            break;
                        case SweepOutcome.NotStarted not:
                            nothingRan = not.Said;
                            break;
                    }
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    nothingRan = RootJob.Describe(e);
                }
                if (nothingRan is not null)
                {
                    strikes = JobTries.Failed(strikes, now, nothingRan);
                    if (strikes.GivenUp)
                        lines.Add($"nothing ran there in {strikes.Failures} tries ({strikes.Reason}): left until this app starts again");
                }
                else if (memory.Tries is { GivenUp: true })
                    lines.Add($"hardening left after {memory.Failures} tries ({memory.Reason})");
                break;
        }
        lock (gate)
        {
            sweeps[key] = memory;
            unreached[key] = strikes;
        }
        return new SweepTurn(step == SweepStep.Run ? new JobTurn(true, lines)
            : step == SweepStep.Nothing ? JobTurn.None : JobTurn.SeenOnly, memory, strikes);
    }
}
