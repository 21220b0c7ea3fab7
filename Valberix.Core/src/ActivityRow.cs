/*
 * A record for one timeline row: the event that opened it, plus the status, output, locations,
 * changes and subagent that later updates merged in, along with flags derived from the event type,
 * title and status.
 */
using System;
using System.Collections.Generic;

namespace Valberix.Core;

public sealed record ActivityRow(
    TaskEvent Event,
    string Status,
    string? Output,
    IReadOnlyList<EventLocation> Locations,
    IReadOnlyList<FileChange> Changes,
    EventSubagent? Subagent,
    double? UpdatedAt,
    long LastEventId)
{
    /// <summary>
    /// True for a tool call still not completed or failed whose attempt is either older than
    /// current or the stopped one; for example, current 3, stopped null and a row in attempt 2 with
    /// status "pending" gives true.
    /// </summary>
    public bool EndedWithoutResult(long current, long? stopped) =>
        Event.Type == "tool_call"
        && Status is not ("completed" or "failed")
        && (Event.Attempt < current || Event.Attempt == stopped);

    /// <summary>Sanallinen kerrontatapahtuma niiden joukosta, joista kerronta koostuu.</summary>
    public bool IsSpoken => Event.Type is "agent_message" or "error" or "truncated";

    public bool IsScript => Event.Type == "tool_call" && (Event.Title?.StartsWith("exec:", StringComparison.Ordinal) ?? false);

    /// <summary>
    /// Open while no update has reached the row yet (LastEventId is still the opening event's id),
    /// or while its status is neither final value.
    /// </summary>
    public bool ScriptIsOpen => LastEventId == Event.Id || Status is not ("completed" or "failed");

    public bool IsCall => Event.Type == "tool_call" && !IsScript && Subagent == null && Status is "completed" or "failed";

    internal (long Attempt, string Session, string? Parent) Thread => (Event.Attempt, Event.Session, Event.Parent);

    /// <summary>
    /// The title must start with "fleet: ", and the text after those seven characters must not be
    /// any of the excluded names.
    /// </summary>
    public bool IsFleetTool => Event.Title is { } t && t.StartsWith("fleet: ", StringComparison.Ordinal) &&
        t[7..] is not ("sign_in" or "hand_over" or "create_login" or "save_key" or "call_api");
}
