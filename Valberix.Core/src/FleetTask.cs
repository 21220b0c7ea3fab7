using System.Text.Json.Serialization;

namespace Valberix.Core;

// One row of fleet_tasks — a task the local office runs for its owner.
//
// `State` is kept as a plain string rather than an enum, so the stored
// format has a single definition.
public sealed record FleetTask(
    long Id,
    string Title,
    string Details,
    string DoneWhen,
    string Needs,
    string Goal,
    string Owner,
    string Requester,
    string State,
    double Created,
    long Attempt,
    long Restarts,
    long NudgeLevel,
    long StopSent,
    long? GoalId = null,
    long? TriggerId = null,
    long? TriggerRun = null,
    string? Project = null,
    string? Why = null,
    long? Parent = null,
    long? Follows = null,
    double? Started = null,
    double? LastActivity = null,
    double? Delivered = null,
    double? CheckedAt = null,
    double? MissingSince = null,
    string? LastTool = null,
    string? Outcome = null,
    string? What = null,
    [property: JsonPropertyName("where_")]
    string? Where = null,
    string? How = null,
    string? CheckNote = null,
    string? WaitingOn = null,
    string? CaseId = null,
    long? Accepted = null,
    string? LivePath = null,
    double? ParkedUntil = null,
    double? StalledSince = null,
    string? StalledReason = null,
    // The task's resource budget, if one was set.
    RuntimeLimit? Limit = null)
{
    // The terminal states.
    public bool IsTerminal => State is "completed" or "failed" or "rejected" or "canceled";

    // The task's goal prose as text, empty when there is none.
    public string GoalText => Goal ?? "";
}
