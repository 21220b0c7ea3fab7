/*
 * Describes the hub's health report as records: warnings, helper agents and the last backup. Each
 * warning turns its Kind, and its Agent when set, into a suggested action through Act and into a
 * headline through Title. Both depend only on the record, plus an optional manager name or agent
 * book. Kinds are matched by exact string or by prefix, so the order of the switch arms decides
 * overlaps.
 */
using System.Text.Json.Serialization;
using Valberix.Core;

namespace Valberix.Owner.Servers;

/// <summary>
/// One thing the hub reports as not right: <c>Kind</c> is the stable key,
/// <c>Fix</c> the instruction, <c>Agent</c> the name the line is about
/// (null for the hub itself).
/// </summary>
public sealed record HealthWarning(
    string Kind,
    string Detail,
    string? Fix = null,
    string? Agent = null)
{
    /// <summary>
    /// Left out of JSON because it is derived. With no manager, allowance kinds never redirect to a
    /// manager.
    /// </summary>
    [JsonIgnore]
    public HealthWarningAction DefaultAction => Act(null);

    /// <summary>
    /// An allowance_ kind goes to the manager's page only when a manager is named and the warning
    /// is about another agent; otherwise it falls through to the switch. The manager_down arm is
    /// tested before the manager_ prefix arm, so it gives TellUs even when Agent is set. For
    /// example, allowance_spent with Agent a and manager m gives OpenAgent(m). With no manager it
    /// reaches the last arms and gives OpenMachine(a).
    /// </summary>
    public HealthWarningAction Act(string? manager = null) =>
        Kind.StartsWith("allowance_", StringComparison.Ordinal) && manager != null && Agent != manager
            ? new HealthWarningAction.OpenAgent(manager)
            : Kind switch
            {
                "backup_missing" or "backup_old" => new HealthWarningAction.SaveCopy(),
                "machine_behind" or "machine_failed" =>
                    Agent is null ? new HealthWarningAction.TellUs() : new HealthWarningAction.Update(Agent),
                "machine_refused" => new HealthWarningAction.TellUs(),
                "manager_down" => new HealthWarningAction.TellUs(),
                var k when k.StartsWith("manager_", StringComparison.Ordinal) =>
                    Agent is null ? new HealthWarningAction.TellUs() : new HealthWarningAction.OpenAgent(Agent),
                _ when Agent is not null => new HealthWarningAction.OpenMachine(Agent),
                _ => new HealthWarningAction.TellUs(),
            };

    /// <summary>
    /// A null or empty Agent leaves who empty, so the agent-free wording is used. When names is
    /// null, AgentBook.Empty supplies the label.
    /// </summary>
    public string Title(AgentBook? names = null)
    {
        // One wording per kind; a kind in none of the lists (a vocabulary
        // the shell does not know yet) falls back to the kind itself.
        var who = string.IsNullOrEmpty(Agent) ? "" : (names ?? AgentBook.Empty).Label(Agent);
        // As in Act, manager_down must come before the manager_ prefix arm, or it would get the
        // generic manager title. An unknown kind such as disk_full becomes "disk full" before it
        // is passed to AgentBook.Capitalized.
        return Kind switch
        {
            "backup_missing"   => "No copy of your fleet",
            "backup_old"       => "Your copy is old",
            "integrity"       => "The hub's own records",
            "schema"          => "The hub runs without a step",
            "disk_low"        => "The hub's disk is nearly full",
            "helper_offline"  => who.Length == 0 ? "An agent is not answering" : who + " is not answering",
            "allowance_pace"  => who.Length == 0 ? "An agent nears its usage limit" : who + " nears its usage limit",
            "machine_stale"   => who.Length == 0 ? "A server sent no status" : who + " sent no status",
            "machine_behind"  => who.Length == 0 ? "A server is behind" : who + " is behind",
            "machine_failed"  => who.Length == 0 ? "An update failed" : "The update of " + who + " failed",
            "machine_refused" => "A release did not start",
            "manager_down"    => who.Length == 0 ? "The manager session is not running" : who + "'s session is not running",
            var k when k.StartsWith("manager_", StringComparison.Ordinal)
                              => "The manager needs you",
            "allowance_spent" => who.Length == 0 ? "An agent reached its usage limit" : who + " reached its usage limit",
            "timers_stalled"  => "The hub's timers stopped",
            "vault_behind"    => who.Length == 0 ? "A server's vault is out of date" : who + "'s vault is out of date",
            "vault_pin_ends"  => who.Length == 0 ? "The trust in a server's vault ends soon" : "The trust in " + who + "'s vault ends soon",
            "vault_pin_ended" => who.Length == 0 ? "The trust in a server's vault has ended" : "The trust in " + who + "'s vault has ended",
            "tasks_stuck"     => "Some tasks are stuck",
            "circles_stuck"   => "Some work runs in circles",
            "reports_undecided" => "Reports wait for a decision",
            "hub_fault"       => "The hub hit an error",
            _                 => AgentBook.Capitalized(Kind.Replace('_', ' '))
        };
    }
}

public sealed record HealthHelper(string Agent, bool Offline, double? LastSeen = null);

/// <summary>
/// IsDigest accepts exactly 64 characters from 0-9 and a-f. Null, uppercase hex or any other length
/// fail, because IndexOfAnyExcept returns -1 only when every character is in that set.
/// </summary>
public sealed record HealthBackup(double At, long Bytes, string? Sha256, double? Age = null)
{
    /// <summary>
    /// A digest is sixty-four lowercase hex characters.
    /// </summary>
    public static bool IsDigest(string? text) =>
        text is { Length: 64 } && text.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;
}
