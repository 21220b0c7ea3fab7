/*
 * Immutable records that group the values for several kinds of rows. Value equality comes from
 * their fields, and copies can be changed through with-expressions.
 */
using Valberix.Core;

namespace Valberix.Windows.Pages;

internal sealed record FoldRowModel(
    string Key, FoldMark Mark, string Title, string Status,
    bool Warn, bool Open, string? Code = null, string? Words = null);

internal sealed record StepRow(StepRowModel Step, FoldMark Mark,
    bool First, bool Last, bool Open,
    bool ScriptOpen, bool Boxed = true)
{
    /// <summary>
    /// This is set outside the constructor, so it is false unless an object initializer or a
    /// with-expression sets it.
    /// </summary>
    public bool AfterOpen { get; init; }
}

internal sealed record ThreadLine(string Text, LineLook Look);
internal sealed record GuidanceRow(SteerRowModel Steer);
internal sealed record PlanRow(ValueList<PlanStep> Steps);

internal sealed record EarlierActivity(string Words);

internal sealed record ChildHeadRow(string BackWords, string Title, string AttemptWords);
