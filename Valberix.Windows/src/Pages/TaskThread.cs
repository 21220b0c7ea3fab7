using System;
using System.Collections.Generic;
using Valberix.Core;

namespace Valberix.Windows.Pages;

internal static class TaskThreadRows
{
    public const double FoldFace = 22 - 2, EarlierLine = 16, OverLine = 16, MacLine = 16 + 0.5, UnderOverLine = 19;
    public const double StepFace = 22;
    // the key under which a step's script is open
    public static string ScriptKey(string step) => step + "#script";
    // The feed's rows, each with the gap above it.
    public static IEnumerable<(string Key, RowKind Kind, double OverLine, object View)> Of(
        IReadOnlyList<ThreadRowModel> thread, IReadOnlySet<string> open,
        RowKind? above = null, double? firstGap = null)
    {
        // Only an open permission fold sets this. Under then puts FoldFace (20) below it instead
        // of MacLine (16.5).
        var line = false;   // whether the row above is an open permission fold
        foreach (var row in thread)
        {
            var isOpen = open.Contains(row.Key);
            // A caller can pass above to continue after a row it already laid out; firstGap
            // overrides the computed gap.
            var under = firstGap ?? Under(above, line);
            // firstGap is spent on the list's first row even when that row matches no case and
            // yields nothing.
            firstGap = null;
            switch (row.Kind)
            {
                // A row whose payload is null matches no case. It yields nothing and leaves above
                // and line as they were, so the next gap is measured from the last row shown.
                case ThreadRowKind.Steps when row.Steps is { } steps:
                    yield return (row.Key, RowKind.Fold, under,
                        new FoldRowModel(row.Key, Mark(steps.Symbol), steps.Title, steps.Status,
                            steps.Orange, isOpen));
                    above = RowKind.Fold;
                    line = false;
                    if (isOpen)
                    {
                        for (var i = 0; i < steps.Rows.Count; i++)
                        {
                            var step = steps.Rows[i];
                            // Only the first step gets a gap (4.5). Each step's own space comes
                            // from StepTop and StepBottom, and AfterOpen marks a step that follows
                            // an open one.
                            yield return (step.Key, RowKind.Step, i == 0 ? 4.5 : 0,
                                new StepRow(step, Mark(step.Symbol), i == 0, i == steps.Rows.Count - 1,
                                    open.Contains(step.Key), open.Contains(ScriptKey(step.Key)),
                                    true) { AfterOpen = i > 0 && open.Contains(steps.Rows[i - 1].Key) });
                        }
                        // After an open group, the next row is measured from its last step
                        // (FoldFace, 20). A closed group leaves above as Fold, which gives MacLine
                        // (16.5).
                        above = RowKind.Step;
                        line = false;
                    }
                    break;
                case ThreadRowKind.Message when row.Words is { } words:
                    yield return (row.Key, RowKind.Reply, under, words);
                    above = RowKind.Reply;
                    line = false;
                    break;
                case ThreadRowKind.Permission when row.Permission is { } permission:
                    yield return (row.Key, RowKind.Fold, under,
                        new FoldRowModel(row.Key, FoldMark.Hand, permission.Title, permission.Status,
                            true, isOpen, permission.Input, permission.Reason));
                    above = RowKind.Fold;
                    line = isOpen;
                    break;
                case ThreadRowKind.Guidance when row.Guidance is { } guidance:
                    yield return (row.Key, RowKind.Guidance, under, new GuidanceRow(guidance));
                    above = RowKind.Guidance;
                    line = false;
                    break;
                // Error and cut rows need no payload; a null text shows as an empty line.
                case ThreadRowKind.Error:
                    yield return (row.Key, RowKind.Line, under, new ThreadLine(row.Text ?? "", LineLook.Error));
                    above = RowKind.Line;
                    line = false;
                    break;
                case ThreadRowKind.Truncated:
                    yield return (row.Key, RowKind.Line, under, new ThreadLine(row.Text ?? "", LineLook.Cut));
                    above = RowKind.Line;
                    line = false;
                    break;
            }
        }
    }

    // The gap under a row of the given kind.
    public static double Under(RowKind? above, bool aboveOpen) => above switch
    {
        RowKind.Fold => aboveOpen ? FoldFace : MacLine,
        RowKind.EarlierActivity => UnderOverLine,
        RowKind.Step => FoldFace,
        _ => 21,
    };

    // The space above and below a step row.
    public static double StepTop(StepRow row) => row.First ? 10 : row.AfterOpen ? FoldFace : 14.5;
    /// <summary>
    /// Only the last step has space below it: 30 when open, 24.5 when closed.
    /// </summary>
    public static double StepBottom(StepRow row) => row.Last ? (row.Open ? 30 : 24.5) : 0;

    // A delegated child's rows: its head, its waiting line, then its own rows.
    public static IEnumerable<(string Key, RowKind Kind, double OverLine, object View)> Child(
        ChildThreadModel child, IReadOnlySet<string> open)
    {
        // These keys are fixed strings, not built from the child. The head always sits 21 below
        // what precedes it.
        yield return ("child-head", RowKind.ChildHead, 21, new ChildHeadRow(child.BackWords, child.Title, child.AttemptWords));
        if (child.WaitingWords is { } waiting)
            yield return ("child-waiting", RowKind.Line, 14, new ThreadLine(waiting, LineLook.Waiting));
        RowKind? before = null;
        var beforeOpen = false;
        foreach (var row in child.Rows)
        {
            // The gap is read before before is updated, so it reflects the previous row.
            var gap = ChildGap(before, beforeOpen);
            // This must agree with the switch below. A Message row with null Words falls to the
            // default arm and is laid out as a step.
            var next = row.Kind is ActivityRowKind.Message && row.Words is not null
                ? RowKind.Reply
                : row.Kind is ActivityRowKind.Error or ActivityRowKind.Truncated
                    ? RowKind.Line
                    : RowKind.Step;
            before = next;
            // This only matters when the row is a step: an open step puts FoldFace (20) above the
            // next row, a closed one 14.5.
            beforeOpen = open.Contains(row.Key);
            switch (row.Kind)
            {
                case ActivityRowKind.Message when row.Words is not null:
                    yield return (row.Key, RowKind.Reply, gap, row.Words);
                    break;
                case ActivityRowKind.Error:
                    yield return (row.Key, RowKind.Line, gap, new ThreadLine(row.Text ?? "", LineLook.Error));
                    break;
                case ActivityRowKind.Truncated:
                    yield return (row.Key, RowKind.Line, gap, new ThreadLine(row.Text ?? "", LineLook.Cut));
                    break;
                // Each child step stands alone, marked both first and last.
                default:
                    yield return (row.Key, RowKind.Step, gap,
                        new StepRow(row, Mark(row.Symbol), true, true, open.Contains(row.Key),
                            open.Contains(ScriptKey(row.Key)), false));
                    break;
            }
        }
    }

    // The gap above a child's row, by the kind of row before it.
    public static double ChildGap(RowKind? before, bool beforeOpen = false) => before switch
    {
        null => 14,
        RowKind.Step => beforeOpen ? FoldFace : 14.5,
        _ => 21,
    };

    /// <summary>
    /// Any symbol not listed maps to FoldMark.Other.
    /// </summary>
    public static FoldMark Mark(StepSymbol symbol) => symbol switch
    {
        StepSymbol.Read => FoldMark.Read,
        StepSymbol.Search => FoldMark.Search,
        StepSymbol.Edit => FoldMark.Edit,
        StepSymbol.Execute => FoldMark.Execute,
        StepSymbol.Fetch => FoldMark.Fetch,
        StepSymbol.Thought => FoldMark.Thought,
        StepSymbol.Subagent => FoldMark.Child,
        StepSymbol.Plan => FoldMark.Plan,
        StepSymbol.Steps => FoldMark.Steps,
        _ => FoldMark.Other,
    };
}

// The feed's scroll state: who holds the position, how many layouts
// still snap to the end, and whether a jump to the end is under way.
internal sealed class ThreadScroll
{
    public ScrollHand Hand { get; private set; }
    public int Settle { get; private set; }
    public bool Jumping { get; private set; }
    public bool Taken => Hand == ScrollHand.Taken;

    /// <summary>
    /// Taking the scroll drops any pending snaps and any jump under way.
    /// </summary>
    public void Take() { Hand = ScrollHand.Taken; Settle = 0; Jumping = false; }
    /// <summary>
    /// Release and AtEnd have the same effect.
    /// </summary>
    public void Release() => Hand = ScrollHand.Own;
    public void AtEnd() => Hand = ScrollHand.Own;

    /// <summary>
    /// A negative count clamps to zero; SettleFor(3) lets the next three Layout calls return true.
    /// </summary>
    public void SettleFor(int layouts) => Settle = Math.Max(0, layouts);

    // The reader touched the wheel: stop snapping now.
    public void StopSettling() => Settle = 0;

    // One layout's turn at the settle; false when it has none left.
    public bool Layout()
    {
        if (Settle <= 0) return false;
        Settle--;
        return true;
    }

    /// <summary>
    /// Passing false leaves a jump already under way in place.
    /// </summary>
    public void Jumped(bool started) { if (started) Jumping = true; }

    // Whether to measure, and whether to retry the jump; ends the jump.
    public (bool Measure, bool Retry) Rest()
    {
        // Measure when jumping or taken, retry only when jumping. The jump flag is always cleared,
        // so another retry needs Jumped(true) first.
        var result = (Measure: Jumping || Taken, Retry: Jumping);
        Jumping = false;
        return result;
    }
}
