namespace Valberix.Core;

/// <summary>One agent candidate row.</summary>
public sealed record AgentChoice(string Agent, string Words, MarkLook Mark);

/// <summary>One task card row.</summary>
public sealed record TaskCardRow
{
    public string Key { get; init; } = "";
    public long Id { get; init; }
    public string Title { get; init; } = "";
    /// <summary>
    /// Unlike the string members defaulted to empty, OwnerLine and Why stay null when not set.
    /// </summary>
    public string OwnerLine { get; init; }
    public long? OwnerLineNeed { get; init; }
    public string Agent { get; init; } = "";
    public string AgentLabel { get; init; } = "";
    public MarkLook Mark { get; init; }
    public string Why { get; init; }
    public string Hover { get; init; } = "";
}

/// <summary>One ended task under a day/agent group.</summary>
public sealed record EndedTask(long Id, string Title, string Time);

/// <summary>One group inside a day — one agent, many tasks.</summary>
public sealed record EndedGroup(string Key, string Title, string Agent, string AgentLabel,
    string Note, ValueList<EndedTask> Tasks)
{
    /// <summary>
    /// Kept outside the positional parameters, so it is set by an initializer or a with-expression
    /// and otherwise keeps its default.
    /// </summary>
    public MarkLook Mark { get; init; }
}

/// <summary>One day of ended work, grouped by agent.</summary>
public sealed record EndedTaskDay(string Day, ValueList<EndedGroup> Groups);
