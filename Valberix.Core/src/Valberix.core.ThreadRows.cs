
/*
 * Immutable records for the thread pane: a row carries a kind with optional payloads, and step
 * groups, subtasks and child agents hold their own rows.
 */
namespace Valberix.Core;

public sealed record ChildAgentRow(ToolKey Key, string Name, ChildState State, string Hover)
{
}

public sealed record ParentTaskModel(long Id, string Words)
{
}

public sealed record SubtaskRow(long Id, string Title, string Status)
{
}

    public sealed record SubtasksModel(ValueList<SubtaskRow> Rows)
    {
        /// <summary>
        /// Computed on each read with no backing field, so it plays no part in record equality.
        /// </summary>
        public string Heading => "Subtasks";
    }

    public sealed record ChildAgentsModel(ValueList<ChildAgentRow> Rows, string MoreWords)
    {
        public string Heading => "Child agents";
    }

// One row of the thread pane.
public sealed record ThreadRowModel
{
    public string Key { get; init; } = "";

    public ThreadRowKind Kind { get; init; }

    /// <summary>
    /// Nothing here ties which payload is set to Kind.
    /// </summary>
    public StepsModel? Steps { get; init; }

    public NoteRow? Words { get; init; }

    public PermissionRowModel? Permission { get; init; }

    public SteerRowModel? Guidance { get; init; }

    public string? Text { get; init; }
}
    
// A step group body.
public sealed record StepsModel
{    
    public string Title { get; init; } = "";

    public string Status { get; init; } = "";

    public bool Orange { get; init; }

    public StepSymbol Symbol { get; init; }

    /// <summary>
    /// Starts as the shared empty list rather than null.
    /// </summary>
    public ValueList<StepRowModel> Rows { get; init; } = ValueList<StepRowModel>.Empty;
}
