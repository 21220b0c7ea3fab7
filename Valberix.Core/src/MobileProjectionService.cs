using System.Collections.Immutable;
using System.Linq;

namespace Valberix.Core;

/**
 * <summary>
 * The task screen's whole state, projected off the device it ran on and bundled so that it can be
 * swapped in without a frame ever showing half of it.
 * </summary>
 */
public sealed record TaskPageState
{
    /// <summary>
    /// Required, so no page state can be built without its task.
    /// </summary>
    public required FleetTask Task { get; init; }
    /// <summary>
    /// Lists left unset read as empty rather than null.
    /// </summary>
    public ValueList<ProgressNote> Notes { get; init; } = ValueList<ProgressNote>.Empty;
    public ValueList<TaskHold>     Holds { get; init; } = ValueList<TaskHold>.Empty;
    public ValueList<TaskOutcome> Outcomes { get; init; } = ValueList<TaskOutcome>.Empty;
    public ValueList<TaskPermission> Permissions { get; init; } = ValueList<TaskPermission>.Empty;
    public ValueList<TaskSteer> Steers { get; init; } = ValueList<TaskSteer>.Empty;
    public ValueList<MobileTaskHead> Subtasks { get; init; }

    /**
     * <remarks>`null` for a top-level task.</remarks>
     */
    public MobileTaskHead? ParentTask { get; init; }

    public TaskActivity?  Activity { get; init; }

    /**
     * <summary>
     * Why reading this task's activity failed on the device it runs on, when it did, and `null`
     * in every other case.
     * </summary>
     */
    public string?        ActivityError { get; init; }
}

/** <summary>One run of a task, and which runtime hosted it.</summary> */
public sealed record AttemptRuntime(long Attempt, string Runtime);

/**
 * <summary>
 * An open sheet's read of the task: its rows and the runtime each attempt of it ran on.
 * </summary>
 */
public sealed record TaskActivity
{
    /**
     * <summary>
     * Builds the read from a parsed timeline and the cursor it was read up to.
     * </summary>
     */
    public static TaskActivity Of(ActivityTimeline timeline, long cursor) => new()
    {
        Cursor      = cursor,
        Rows        = ValueList.Of(timeline.Rows),
        KeptScripts = timeline.KeptScripts.ToImmutableHashSet(),
        Models      = ValueList.Of(timeline.Models),
        Plan        = ValueList.Of(timeline.Plan),
        Children    = ValueList.Of(ActivityTimeline.ChildAgents(timeline.Rows)),
        TopRows     = ValueList.Of(timeline.TopRows),
        // Every runtime an attempt ran on, oldest attempt first.
        Runtimes = ValueList.Of(from r in timeline.Runtimes
                                 orderby r.Key
                                 from runtime in r.Value
                                 select new AttemptRuntime(r.Key, runtime)),
        // The task's whole change list in one place, as the parse groups it.
        ChangedFiles = ValueList.Of(timeline.ChangedFiles)
    };

    /// <summary>
    /// The cursor the timeline was read up to, as passed to Of.
    /// </summary>
    public long Cursor { get; init; }
    public ValueList<ShownRow> TopRows { get; init; } = ValueList<ShownRow>.Empty;

    /** <summary>One (attempt, runtime) pair at a time, oldest attempt first.</summary> */
    public ValueList<AttemptRuntime> Runtimes { get; init; } = ValueList<AttemptRuntime>.Empty;

    public ValueList<FileChange> ChangedFiles { get; init; } = ValueList<FileChange>.Empty;

    /** <summary>Every row, as it was parsed.</summary> */
    public ValueList<ActivityRow> Rows { get; init; } = ValueList<ActivityRow>.Empty;

    /// <summary>
    /// This is a set, so a script number listed twice appears once, and the order is not kept.
    /// </summary>
    public ImmutableHashSet<long> KeptScripts { get; init; } = ImmutableHashSet<long>.Empty;
    public ValueList<ModelUse> Models { get; init; } = ValueList<ModelUse>.Empty;
    public ValueList<PlanEntry> Plan { get; init; } = ValueList<PlanEntry>.Empty;
    /// <summary>
    /// Built from Rows when Of makes the read, so a copy that gets new Rows through `with` keeps
    /// the old children until it is rebuilt through Of.
    /// </summary>
    public ValueList<TaskChild> Children { get; init; } = ValueList<TaskChild>.Empty;
}

/** <summary>The chat's whole state (see `TaskPageState`).</summary> */
public sealed record ChatPageState
{
    /// <summary>
    /// Required, so a chat state cannot be built without its agent.
    /// </summary>
    public required string Agent { get; init; }
    public ValueList<MobileChatItem> Items { get; init; } = ValueList<MobileChatItem>.Empty;
    public bool Whole { get; init; }

    /// <summary>Whether the items are the window read from the state database.</summary>
    public bool Historic { get; init; }
}

/** <summary>The outputs screen's state, stamped with the task it was opened for.</summary> */
public sealed record OutputsState
{
    /// <summary>
    /// Not required, so a state built without it carries task 0.
    /// </summary>
    public long Task { get; init; }
    public ValueList<ArtifactFile> Files { get; init; } = ValueList<ArtifactFile>.Empty;
    public bool Listed { get; init; }

    /** <summary>The open file, when there is one.</summary> */
    public ArtifactContent? Opened { get; init; }
    public string? Loading { get; init; }
    public string? Error { get; init; }
}
