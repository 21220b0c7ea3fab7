namespace Valberix.Core;

/// <summary>
/// The answer's box as the shell draws it: the text area, the plus, the send button and the tray with
/// its attached files.
/// <para/>
/// A value the core computes, and the shell, and only the shell, draws.
/// </summary>
public sealed record AnswerBoxModel
{
    public string Placeholder { get; init; } = "";

    /// <summary>
    /// CanSend trims its text and counts text elements, not chars: "  hi " counts 2, whitespace
    /// alone counts 0, and an emoji built from several chars counts 1 towards the 16000 limit.
    /// </summary>
    public string Draft { get; init; } = "";

    public long Given { get; init; }

    /// <summary>The plus stands at the box's left.</summary>
    public bool ShowsPlus { get; init; }

    public string PlusHover { get; init; } = "";

    public ValueList<StagedFile> Files { get; init; } = ValueList<StagedFile>.Empty;

    public ValueList<FileChip> Chips { get; init; } = ValueList<FileChip>.Empty;

    public bool FilesWait { get; init; }

    public string Note { get; init; } = "";

    public bool NoteIsWarning { get; init; }

    public string SendHover { get; init; } = "";

    public KeyHoldModel KeyHold { get; init; }

    /// <summary>The need takes words alone; a send of files alone is refused.</summary>
    public bool WordsOnly { get; init; }

    /// <summary>
    /// The answer's send can be pressed now: the need's scope free to write to, no files still waiting,
    /// no held send, at most 16000 text elements, and some text or — unless the need takes words alone —
    /// a file in the tray.
    /// </summary>
    public static bool CanSend(StoreState s, DateTimeOffset now, long need, string text, int files,
        bool filesWait = false, bool held = false, bool wordsOnly = false) =>
        s.CanWrite(OutboxScope.Need(need), now) && !filesWait && !held &&
        new System.Globalization.StringInfo(text.Trim()).LengthInTextElements is <= StoreState.TextLimit and var n &&
        (n > 0 || (files > 0 && !wordsOnly));
}
