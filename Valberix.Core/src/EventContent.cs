/*
 * Small immutable records describe event locations, subagents, plan entries and file changes; only
 * FileChange checks its own values.
 */
using System;
using System.Text.Json.Serialization;

namespace Valberix.Core
{
    public sealed record EventLocation(string Path) { }

    public sealed record EventSubagent(string Name) { }

    public sealed record PlanEntry(
        string Content,
        string Status
    );

    public sealed record FileChange(
        string Path,
        string Action,
        long? Added = null,
        long? Removed = null
    )
    {
        /// <summary>
        /// True when the path has 1 to 300 characters, the action is one of four words, and any
        /// given counts are non-negative; a null count passes. JsonIgnore keeps this flag out of
        /// serialized JSON.
        /// </summary>
        [JsonIgnore] public bool IsValid =>
            Path.Length is > 0 and <= 300 &&
            Action is "add" or "modify" or "delete" or "move" &&
            (!Added.HasValue || Added.Value >= 0) &&
            (!Removed.HasValue || Removed.Value >= 0);
    }
}
