namespace Valberix.Core;

/// <summary>
/// A single row in the steer task pane, with its text, line and hover text.
/// </summary>
public sealed record SteerRowModel(string Text, string Line, string Hover)
{
    /// <summary>
    /// The hand the row is drawn with; 'His' unless set otherwise.
    /// </summary>
    public HandLook Hand { get; init; } = HandLook.His;
}
