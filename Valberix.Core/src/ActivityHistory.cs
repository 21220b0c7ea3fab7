using System.Collections.Immutable;

namespace Valberix.Core;

/// <summary>
/// A task's bounded history read backwards from an anchor, page by page, and merged into one
/// timeline: each page's events join those already held, in event order, once each.
/// </summary>
public static class ActivityHistory
{
    /// <summary>The anchor a page gives back when the page before it is older than what is loaded.</summary>
    public const string OlderThanLoaded = "older_than_loaded";

    /// <summary>The anchor a page gives back when the anchor it was read from no longer holds.</summary>
    public const string Invalid = "invalid";

    /// <summary>
    /// The timeline with one more page merged in. The cursor is the newest either holds. An event
    /// past its bounds refuses the page, naming the task and database it was read for.
    /// </summary>
    public static ActivityTimeline With(ActivityTimeline? merged, IReadOnlyList<TaskEvent> events, long cursor,
        string database, long task)
    {
        if (events.Any(e => e.Id <= 0 || e.Attempt <= 0 || e.Seq <= 0 || !e.ValidDetails))
            throw HubException.InvalidResponse($"GET /ui/tasks/{task}/events", $"an event of {database} breaks its rules", null);
        var held = merged?.Events ?? [];
        var known = held.Select(e => e.Id).ToHashSet();
        var timeline = ActivityTimeline.Of(held.Concat(events.Where(e => known.Add(e.Id))).OrderBy(e => e.Id).ToList());
        timeline.Cursor = Math.Max(merged?.Cursor ?? 0, cursor);
        return timeline;
    }
}

/// <summary>The store's empty values of its runtime maps.</summary>
public static class RuntimeValues
{
    /// <summary>A keyed context of page states: empty until something is read into it.</summary>
    public static class Context<TKey, TValue> where TKey : notnull
    {
        public static readonly ImmutableDictionary<TKey, TValue> Empty = ImmutableDictionary<TKey, TValue>.Empty;
    }
}
