using System;
using System.Collections.Generic;
using System.Linq;
using Valberix.Core;

namespace Valberix.Owner.Servers;

/// <summary>
/// What a health warning's button does. A closed set of actions.
/// </summary>
public abstract record HealthWarningAction
{
    /// <summary>
    /// The private constructor lets only the records nested here derive, so the set of actions
    /// stays closed and a switch over them can list every case.
    /// </summary>
    private HealthWarningAction()
    {
    }

    /// <summary>Save a copy.</summary>
    public sealed record SaveCopy : HealthWarningAction
    {
        public override HealthWarningActionKind Kind => HealthWarningActionKind.SaveCopy;
    }

    /// <summary>Update one agent.</summary>
    public sealed record Update(string Agent) : HealthWarningAction
    {
        public override HealthWarningActionKind Kind => HealthWarningActionKind.Update;
    }

    /// <summary>Open one agent.</summary>
    public sealed record OpenAgent(string Agent) : HealthWarningAction
    {
        public override HealthWarningActionKind Kind => HealthWarningActionKind.OpenAgent;
    }

    /// <summary>Open a machine.</summary>
    public sealed record OpenMachine(string Machine) : HealthWarningAction
    {
        public override HealthWarningActionKind Kind => HealthWarningActionKind.OpenMachine;
    }

    /// <summary>The catch-all for a fault nobody planned for.</summary>
    public sealed record TellUs : HealthWarningAction
    {
        public override HealthWarningActionKind Kind => HealthWarningActionKind.TellUs;
    }

    /// <summary>Update the whole fleet.</summary>
    public sealed record UpdateFleet(IReadOnlyList<string> Agents) : HealthWarningAction
    {
        public override HealthWarningActionKind Kind => HealthWarningActionKind.UpdateFleet;

        /// <summary>
        /// Without this, the list would be compared by reference, so two fleet actions naming the
        /// same agents would differ. Agents must match one for one, in the same order and
        /// case-sensitively, so ["a","b"] does not equal ["b","a"].
        /// </summary>
        public bool Equals(UpdateFleet? other) =>
            other is not null && Agents.SequenceEqual(other.Agents, StringComparer.Ordinal);

        /// <summary>
        /// Must agree with Equals: it hashes the agents in order with the same ordinal comparer, so
        /// equal fleet actions hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = default(HashCode);
            foreach (var agent in Agents)
            {
                hash.Add(agent, StringComparer.Ordinal);
            }
            return hash.ToHashCode();
        }
    }

    /// <summary>Open the reports.</summary>
    public sealed record OpenReports : HealthWarningAction
    {
        public override HealthWarningActionKind Kind => HealthWarningActionKind.OpenReports;
    }

    /// <summary>
    /// Each action reports its own kind, which callers can read without matching on the type.
    /// </summary>
    public abstract HealthWarningActionKind Kind { get; }

    /// <summary>
    /// The label for the action. Update and Open agent name the agent through the given
    /// <see cref="AgentBook"/>; Open machine capitalizes the machine's name.
    /// </summary>
    /// <param name="names">The directory renaming applied here.</param>
    public string Label(AgentBook? names = null) =>
        this switch
        {
            SaveCopy => "Save copy",
            Update u => "Update " + (names ?? AgentBook.Empty).Label(u.Agent),
            OpenAgent a => "Open " + (names ?? AgentBook.Empty).Label(a.Agent),
            OpenMachine m => "Open " + AgentBook.Capitalized(m.Machine),
            TellUs => "Report a problem",
            UpdateFleet => "Update fleet",
            OpenReports => "Help improve Valberix",
            _ => "Report a problem",
        };

    /// <summary>
    /// The fleet action's own in-flight label: one agent just reads "Updating…", several count
    /// up.
    /// </summary>
    public static string UpdatingWords(int at, int total) => total <= 1 ? "Updating…" : $"Updating {at} of {total}…";
}
