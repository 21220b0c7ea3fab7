namespace Valberix.Core;

/// <summary>
/// Describes what the task pane shows for <c>CheckedOutputs</c>: the outputs of one
/// step, an optional message instead of that list, and whatever file the user opened.
/// </summary>
public sealed record CheckedOutputsModel()
{
    /// <summary>
    /// The heading over the list.
    /// </summary>
    public string Heading => "Checked outputs";

    /// <summary>
    /// The command that looks inside one output.
    /// </summary>
    public string ViewWords { get; init; } = "View outputs";

    /// <summary>
    /// True when the command is offered.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Words shown about the connection, or nothing.
    /// </summary>
    public string? ConnectionWords { get; init; }

    /// <summary>
    /// Words shown while the list is being fetched, or nothing.
    /// </summary>
    public string? Loading { get; init; }

    /// <summary>
    /// The cancel command shown next to whatever is Loading.
    /// </summary>
    public string CancelWords => "Cancel";

    /// <summary>
    /// Why the outputs could not be loaded, or nothing.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Words saying there are no outputs, or nothing to show.
    /// </summary>
    public string? NoFilesWords { get; init; }

    /// <summary>
    /// The outputs of the step.
    /// </summary>
    public ValueList<OutputFileRow> Files { get; init; } = ValueList<OutputFileRow>.Empty;

    /// <summary>
    /// The file the user opened, when one is open.
    /// </summary>
    public OpenedOutputModel? Opened { get; init; }
}
