/*
 * Holds a snapshot of every machine's status. Problem checks a received list against the expected
 * database and shape rules in order, returning the first failing reason or null; Of finds a
 * machine by agent.
 */
using System.Text.Json;

namespace Valberix.Owner.Reads;

/// What the whole network reported at one instant.
public sealed record MachineList(
    string Db,
    IReadOnlyList<MachineStatus> Machines,
    string? DesiredRevision = null)
{
    /// Why someone else's answer cannot be shown (null when it can).
    internal string? Problem(string database)
    {
        if (Db != database) return "the list is of another generation";
        if (Machines.Count > 1000) return "more than 1000 machines";
        // Ordinal comparison, so agents "a", "a", "b" give 2 distinct against 3 machines and fail.
        if (Machines.Select(m => m.Agent).Distinct(StringComparer.Ordinal).Count() != Machines.Count)
            return "two machines have one agent";
        // A missing report time passes; NaN, infinity, zero or negative fail.
        if (!Machines.All(m => m.ReportedAt is not { } at || (double.IsFinite(at) && at > 0)))
            return "a report time is not a time";
        // A machine with no check counts as valid.
        if (!Machines.All(m => m.Check?.IsValid ?? true)) return "a check is of no valid shape";
        if (!Machines.All(m =>
                m.Security.ValueKind == JsonValueKind.Object && m.Os.ValueKind == JsonValueKind.Object))
            return "a machine has no security or no system";
        return null;
    }

    /// Find one machine.
    public MachineStatus? Of(string agent) => Machines.FirstOrDefault(m => m.Agent == agent);
}
