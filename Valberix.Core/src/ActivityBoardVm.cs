namespace Valberix.Core;

/// <summary>
/// One lane of the activity board: the header, the open cards, and the ended
/// list the lane closes with.
/// </summary>
public sealed record LaneModel
{
    /// <summary>Which lane this is.</summary>
    public ActivityColumn Column { get; init; }

    /// <summary>The lane heading.</summary>
    public string Title { get; init; } = "";

    /// <summary>Its card count — 0 on an empty lane.</summary>
    public int Count { get; init; }

    /// <summary>Its open-task rows, in order of display.</summary>
    public ValueList<TaskCardRow> Cards { get; init; } = ValueList<TaskCardRow>.Empty;

    /// <summary>The folded list of ended tasks under the lane.</summary>
    public EndedModel Ended { get; init; }
}

/// <summary>
/// The whole activity board of one agent: its lanes, the period switch and
/// the agent switch.
/// </summary>
public sealed record TaskBoardModel
{
    /// <summary>The board's title.</summary>
    public string Title => "Tasks";

    /// <summary>A period is loading.</summary>
    public bool Waiting { get; init; }

    /// <summary>The visible word of the period switch.</summary>
    public string PeriodLabel => "Period";

    /// <summary>Its hover text.</summary>
    public string PeriodHover => "Show the tasks of one period";

    /// <summary>The visible word of the agent switch.</summary>
    public string AgentLabel => "Agent";

    /// <summary>Its hover text.</summary>
    public string AgentHover => "Show the tasks of one agent";

    /// <summary>The periods offered.</summary>
    public ValueList<Choice<ActivityPeriod>> Periods { get; init; } = ValueList<Choice<ActivityPeriod>>.Empty;

    /// <summary>The shown period.</summary>
    public ActivityPeriod Period { get; init; }

    /// <summary>The agents offered.</summary>
    public ValueList<AgentChoice> Agents { get; init; } = ValueList<AgentChoice>.Empty;

    /// <summary>The shown agent's code.</summary>
    public string Agent { get; init; }

    /// <summary>The lanes.</summary>
    public ValueList<LaneModel> Lanes { get; init; } = ValueList<LaneModel>.Empty;

    /// <summary>The board has no tasks at all.</summary>
    public bool Empty { get; init; }

    /// <summary>The centre words when the board has no tasks.</summary>
    public string EmptyWords { get; init; }
}

/// <summary>
/// One note as the ended list draws it.
/// </summary>
/// <param name="Key">The prefix shown beside the note.</param>
/// <param name="Text">The note as it was written, lines intact.</param>
/// <param name="Blocks">That same text as message blocks.</param>
/// <param name="Time">When it was written.</param>
public sealed record NoteRow(
    string Key,
    string Text,
    ValueList<MessageBlock> Blocks,
    string Time);

/// <summary>
/// The ended list under a lane — this lane's share of the ended tasks.
/// </summary>
public sealed record EndedModel
{
    /// <summary>The failed tasks of this lane, in order.</summary>
    public ValueList<EndedRowModel> Failed { get; init; } = ValueList<EndedRowModel>.Empty;

    /// <summary>How many are left beyond those listed, else 0.</summary>
    public int Rest { get; init; }

    /// <summary>The line under them.</summary>
    public string RestWords { get; init; }

    /// <summary>This lane's ended days under it.</summary>
    public ValueList<EndedTaskDay> Days { get; init; } = ValueList<EndedTaskDay>.Empty;
}

/// <summary>
/// One task's result as it draws: its output, how it was checked, and when.
/// </summary>
public sealed record ResultModel
{
    /// <summary>The label of the output box.</summary>
    public string OutputLabel => "Output";

    /// <summary>The label of the check box.</summary>
    public string HowLabel => "How it was checked";

    /// <summary>What it is.</summary>
    public string What { get; init; } = "";

    /// <summary>How it was checked.</summary>
    public string Check { get; init; } = "";

    /// <summary>The saved result.</summary>
    public string Output { get; init; } = "";

    /// <summary>How it was checked, spelled out.</summary>
    public string How { get; init; } = "";

    /// <summary>The one-line words under either box, when there are any.</summary>
    public string Note { get; init; }

    /// <summary>When the check was recorded.</summary>
    public string CheckedAt { get; init; }

    /// <summary>The check opens folded.</summary>
    public bool CheckOpensFolded => true;

    /// <summary>The checked outputs.</summary>
    public CheckedOutputsModel Outputs { get; init; }
}
