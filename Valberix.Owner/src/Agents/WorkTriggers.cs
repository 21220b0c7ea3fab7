using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>A tenant's own allowance for emitted tasks.</summary>
/// <param name="MaxTasksPerDay">the day window.</param>
/// <param name="Tasks24h">the rolling 24-hour window.</param>
public sealed record TriggerLimits(int MaxTasksPerDay, int Tasks24h);

/// <summary>One agent's standing rule, as the tenant hub hands it over.</summary>
/// <param name="Id">the hub identifier.</param>
/// <param name="Agent">the owner of the rule.</param>
/// <param name="State">"on" or "paused".</param>
/// <param name="Revision">the fence every change names.</param>
/// <param name="Schedule">the rule's clock.</param>
/// <param name="Task">the template of the emitted task.</param>
/// <param name="Created">UTC epoch seconds.</param>
/// <param name="Updated">UTC epoch seconds.</param>
/// <param name="RequestId">the id its emitted task carries.</param>
/// <param name="PausedBy">who paused the rule; absent on an on rule.</param>
/// <param name="PausedReason">free text.</param>
/// <param name="LateMinutes">how late a due task may still be emitted.</param>
/// <param name="MaxTasksPerDay">the rule's own day budget.</param>
/// <param name="NextDue">the instant the next task is due; null when nothing is due.</param>
/// <param name="LastRun">the last run the hub recorded; null before any.</param>
/// <param name="LastTask">that run's emitted task.</param>
/// <param name="Tasks24h">the rolling 24-hour window.</param>
/// <param name="Check">an agent's own check in front of the task; null without one.</param>
/// <param name="Failures">that check's consecutive failures.</param>
/// <param name="Armed">the check's notification state.</param>
/// <param name="Project">the project a rule is bound to, or null for one on every project.</param>
/// <param name="CreatedBy">who created the rule: an agent name, or absent for one the
/// owner created.</param>
public sealed partial record FleetTrigger(
    long Id,
    string Agent,
    string State,
    int Revision,
    TriggerSchedule Schedule,
    TriggerTask Task,
    double Created,
    double Updated,
    string RequestId,
    string? PausedBy = null,
    string? PausedReason = null,
    int? LateMinutes = null,
    int? MaxTasksPerDay = null,
    double? NextDue = null,
    TriggerRun? LastRun = null,
    long? LastTask = null,
    int? Tasks24h = null,
    TriggerCheck? Check = null,
    int? Failures = null,
    TriggerArmed? Armed = null,
    string? Project = null,
    string? CreatedBy = null)
{
    /// <summary>A project slug shape.</summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9-]{1,30}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ProjectShape();

    /// <summary>The rule's author: the agent that created it, else the owner.</summary>
    [JsonIgnore]
    public string Author => CreatedBy ?? "owner";

    /// <summary>True when an agent authored the rule.</summary>
    [JsonIgnore]
    public bool IsAgentRule => Author != "owner";

    /// <summary>Whether the rule recurs rather than firing once.</summary>
    [JsonIgnore]
    public bool Repeats => Schedule.Kind != "once";

    /// <summary>What a list or a calendar cell prints for the rule.</summary>
    [JsonIgnore]
    public string DisplayTitle => Task.Send?.Title ?? Task.Title;

    /// <summary>Whether the record stays inside the hub contract.</summary>
    [JsonIgnore]
    public bool IsValid =>
        Id > 0 && Revision > 0 && TriggerCheck.IsAgentName(Agent) && Schedule.IsValid && Task.IsValid
        && LateMinutes is null or >= 0
        && MaxTasksPerDay is null or >= 0
        && double.IsFinite(Created) && double.IsFinite(Updated)
        && (Check?.IsValid ?? true)
        && State.Length > 0
        && Tasks24h is null or >= 0
        && (LastRun?.IsValid ?? true)
        && (Project is null || ProjectShape().IsMatch(Project))
        && (Author == "owner" || TriggerCheck.IsAgentName(Author))
        && (Check?.IsSaved != true || IsAgentRule);
}

/// <summary>The tenant's trigger list as the hub returns it.</summary>
public sealed record TriggerList(
    string Db,
    IReadOnlyList<FleetTrigger> Triggers,
    TriggerLimits? Fleet = null)
{
    /// <summary>The viewer's feature name.</summary>
    public const string Feature = "triggers";

    /// <summary>The feature name of a rule's checks.</summary>
    public const string ChecksFeature = "trigger_checks";

    /// <summary>Finds what keeps the list from being used.</summary>
    /// <param name="database">the tenant the viewer is bound to.</param>
    /// <returns>why the tenant's data must not be used, or null when it may.</returns>
    public string? Problem(string database)
    {
        // A list from another tenant database is rejected before any entry is looked at. The
        // comparison is exact and case-sensitive.
        if (Db != database)
        {
            return "the triggers are of another generation";
        }
        // Nulls must be caught before the validity check, because calling IsValid on a null entry
        // would throw instead of returning a reason.
        if (Triggers.Any(static t => t is null))
        {
            return "a trigger entry is null";
        }
        // One rule that breaks the contract rejects the whole list. An empty list passes this
        // check.
        if (!Triggers.All(static t => t.IsValid))
        {
            return "a trigger breaks the hub contract";
        }
        // Ids must be unique across the list. For example, ids 3, 3 and 5 give 2 distinct values
        // against 3 entries, so the list is rejected.
        if (Triggers.Select(static t => t.Id).Distinct().Count() != Triggers.Count)
        {
            return "two triggers have one id";
        }
        // An absent fleet allowance is accepted, and zero limits pass. Only negative values are
        // rejected.
        if (Fleet is { } limits && (limits.MaxTasksPerDay < 0 || limits.Tasks24h < 0))
        {
            return "a fleet trigger limit is negative";
        }
        // Null means the list may be used. This includes a list with no triggers.
        return null;
    }

    /// <summary>Throws unless <see cref="Problem"/> clears the viewer's data.</summary>
    public void Validate(string database)
    {
        var problem = Problem(database);
        // Problem is consulted only once, so the message thrown is the first check that failed, in
        // the order above.
        if (problem is not null)
        {
            // The endpoint label names the request whose response failed. When no problem is
            // found, Validate returns without side effects.
            throw HubException.InvalidResponse("GET /ui/triggers", problem);
        }
    }
}
