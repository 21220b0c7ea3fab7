using System.Collections.Immutable;

namespace Valberix.Core;

// Pure presentation joins — the shapes the shells render, built here so their logic can be tested.

/// <summary>The Resolved pane's read of one ended request, joined for display.</summary>
public sealed record EndedRowModel(string Key, long Id, string Title, string Agent, string AgentLabel, MarkLook Mark, string Badge);

public sealed record LaterRowModel(string Key, long Id, string Title, string Line, string WaitWords, bool InView)
{
    /// <summary>
    /// An empty Line still leaves the trailing comma and space.
    /// </summary>
    public string Spoken => Title + ", " + Line;
}

public sealed record EndedDayModel(string Day, ValueList<EndedRowModel> Rows);
public sealed record NeedsModel
{
    /// <summary>
    /// Fixed captions are computed, so initializers and with-expressions cannot change them and
    /// record equality ignores them.
    /// </summary>
    public string Title => "Needs you";
    public string LaneHeading => "Open";
    public int OpenCount { get; init; }
    public ValueList<NeedCardRow> Cards { get; init; } = ValueList<NeedCardRow>.Empty;
    public ValueList<long> Order { get; init; } = ValueList<long>.Empty;
    public string LaterWords { get; init; } = "";
    public ValueList<LaterRowModel> Later { get; init; } = ValueList<LaterRowModel>.Empty;
    public int EndedCount { get; init; }
    public string EndedWords { get; init; } = "";
    public ValueList<EndedDayModel> Ended { get; init; } = ValueList<EndedDayModel>.Empty;
    public RequestStep AtHand { get; init; } = RequestStep.Orient;
    public bool Empty { get; init; }
    public string EmptyWords => "Nothing needs you";
    public long? Choice { get; init; }
    /// <summary>
    /// Defaults to the no-answer check, day and coming flag, so a model built without an answer
    /// still renders a badge.
    /// </summary>
    public AnswerBadgeModel Badge { get; init; } = new(
        AnswerMarkPresentation.NoAnswer.Check,
        AnswerMarkPresentation.NoAnswer.Day,
        AnswerMarkPresentation.NoAnswer.IsComing);
}

/// <summary>How an answer mark is presented before there is an answer: no check, no clock, and
/// nothing coming.</summary>
public static class AnswerMarkPresentation
{
    public static readonly (bool Check, bool Day, bool IsComing) NoAnswer = (false, false, false);
}
