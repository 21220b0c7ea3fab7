/*
 * Holds the composer row's display state as an immutable record whose init-only properties start
 * as empty strings, false or the ValueList Empty instances, so a builder sets only the parts that
 * differ.
 */
namespace Valberix.Core;

/// <summary>
/// The bottom action row: placeholder text, send gating and attachment chips.
/// </summary>
public sealed record ComposerModel
{
    public string Placeholder { get; init; } = "";
    public bool ShowsField { get; init; }
    public bool ShowsPlus { get; init; }
    public string Draft { get; init; } = "";
    public ValueList<ChatQuote> Quotes { get; init; } = ValueList<ChatQuote>.Empty;
    public ValueList<StagedFile> Files { get; init; } = ValueList<StagedFile>.Empty;
    public ValueList<FileChip> Chips { get; init; } = ValueList<FileChip>.Empty;
    public string PlusHover { get; init; } = "";
    public string Note { get; init; } = "";
    public bool NoteIsWarning { get; init; }
    public KeyHoldModel KeyHold { get; init; }
    /// <summary>
    /// Defaults to false, so sending stays off unless the builder sets it.
    /// </summary>
    public bool CanSend { get; init; }
    public string SendHover { get; init; } = "";
}
