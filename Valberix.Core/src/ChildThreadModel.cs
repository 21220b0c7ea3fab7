namespace Valberix.Core;

/// <summary>
/// What _ChildThreadView renders: the way back, the heading naming the step,
/// and the thread's own rows.
/// </summary>
public sealed record ChildThreadModel()
{
    /// <summary>
    /// The label of the back command.
    /// </summary>
    public string BackWords => "Back";

    /// <summary>
    /// The heading naming the step.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Words about the step's attempt; empty when there are none.
    /// </summary>
    public string AttemptWords { get; init; } = "";

    /// <summary>
    /// The thread's rows in order.
    /// </summary>
    public ValueList<StepRowModel> Rows { get; init; } = ValueList<StepRowModel>.Empty;

    /// <summary>
    /// What is shown after the rows while the thread is still waiting.
    /// </summary>
    public string WaitingWords { get; init; } = "";

    /// <summary>
    /// The label over the rows for earlier activity.
    /// </summary>
    public string EarlierWords => "Earlier activity";
}
