namespace Valberix.Core;

/// <summary>
/// A file or picture the person is about to send, shown as a small chip above the composer until
/// they send the message or take it out.
/// </summary>
public sealed record FileChip
{
    /// <summary>The file.</summary>
    public required StagedFile File { get; init; }

    /// <summary>True for a picture, which the app phrases differently in its tooltips.</summary>
    public required bool IsPicture { get; init; }

    /// <summary>What the file is and whether it is ready. The app draws this on the chip.</summary>
    public string Words { get; init; } = "";

    /// <summary>True when it refuses to send: the app draws it in the warning tone.</summary>
    public bool WordsAreWarning { get; init; }

    /// <summary>
    /// True when the chip carries the control that offers to send the file again another way,
    /// described by <see cref="SendAgainHover"/>.
    /// </summary>
    public bool ShowsSendAgain { get; init; }

    /// <summary>
    /// What the send-again control says. Only set when <see cref="ShowsSendAgain"/> is.
    /// </summary>
    public string SendAgainHover { get; init; } = "";

    /// <summary>
    /// True when the chip carries the control that takes the file out.
    /// </summary>
    public bool ShowsTakeOut { get; init; }

    /// <summary>What the take-out control says when hovered or named.</summary>
    public string TakeOutHover { get; init; } = "";
}
