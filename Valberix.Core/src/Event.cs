/*
 * Defines the task runtime event record and a page of such events, and checks both against fixed
 * bounds. TaskEventPage.IsValid checks the page against the caller's database, task and cursor,
 * and uses TaskEvent.ValidDetails for each event's detail limits.
 */
namespace Valberix.Core;

/// <summary>A task runtime delta.</summary>
public sealed record TaskEvent(long Id, long Attempt, string Session, long Seq, double? Ts, string Type, string? Runtime = null, string? RequestedModel = null, string? RequestedEffort = null, string? Model = null, string? Effort = null, string? Text = null, string? ToolCallId = null, string? Title = null, string? Kind = null, string? Status = null, string? Output = null, string? Message = null, IReadOnlyList<PlanEntry>? Entries = null, string? Parent = null, IReadOnlyList<EventLocation>? Locations = null, IReadOnlyList<FileChange>? Changes = null, EventSubagent? Subagent = null)
{
    /// <summary>True when every supplied text/detail stays within its fixed public bound.</summary>
    public bool ValidDetails => Runtime is not { Length: > 100 } && new[] { RequestedModel, RequestedEffort, Model, Effort }.All(v => v is null or { Length: <= 160 }) && (Locations is null || (Locations.Count <= 20 && Locations.All(l => l.Path.Length is > 0 and <= 300))) && (Changes is null || (Changes.Count <= 50 && Changes.All(c => c.IsValid))) && (Subagent is null || Subagent.Name.Length is > 0 and <= 100);
    /// <summary>Attempt/session/parent/tool-call key.</summary>
    public (long Attempt, string Session, string? Parent, string Call)? ToolKey => ToolCallId is { } call ? (Attempt, Session, Parent, call) : null;
}

/// <summary>A deterministic task-local page of events.</summary>
public sealed record TaskEventPage(string Db, long Task, IReadOnlyList<TaskEvent> Events, long Next, bool More)
{
    /// <summary>
    /// Largest event count a page may hold; IsValid rejects any larger page.
    /// </summary>
    public const int Most = 500;
    /// <summary>
    /// The after argument is an exclusive cursor, so every event id must be greater than it.
    /// </summary>
    public bool IsValid(string database, long task, long after)
    {
        // Copying the ids once lets the order and distinctness checks share one list.
        List<long> ids = Events.Select(e => e.Id).ToList();
        // Sorted plus distinct means ids strictly increase. With after 10 and ids 11 and 14, Next
        // must be 14; an empty page needs Next 10 and More false.
        return Db == database && Task == task && Events.Count <= Most && Next >= after && ids.SequenceEqual(ids.Order()) && ids.Distinct().Count() == ids.Count && Events.All(e => e.Id > after && e.Attempt > 0 && e.Seq > 0 && e.ValidDetails) && Next == (Events.Count == 0 ? after : Events[^1].Id) && (!More || Events.Count > 0);
    }
}
