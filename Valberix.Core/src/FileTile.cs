namespace Valberix.Core;

/// <summary>
/// A file the person has dropped in, kept as a tile on screen. The tile carries the file and the
/// result of reading it.
/// </summary>
public sealed record FileTile
{
    /// <summary>The file.</summary>
    public required MessageAttachment File { get; init; }

    /// <summary>True for a picture; the tile shows a thumbnail then.</summary>
    public required bool IsPicture { get; init; }

    /// <summary>The symbol shown on the tile.</summary>
    public required FileSymbol Symbol { get; init; }

    /// <summary>The file's name.</summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// What to tell the person about the file, shown under the file's name.
    /// </summary>
    public string Words { get; init; } = "";

    /// <summary>
    /// True when <see cref="Words"/> reports something found in the file, so the app draws that
    /// line in the warning tone.
    /// </summary>
    public bool WordsAreWarning { get; init; }

    /// <summary>
    /// True while the file is being read and no result is known yet.
    /// </summary>
    public bool Reading { get; init; }

    /// <summary>What is written on the tile while <see cref="Reading"/> is true.</summary>
    public string ReadingWords => "Reading…";

    /// <summary>
    /// True on a file that can be read again.
    /// </summary>
    public bool ShowsReadAgain { get; init; }

    /// <summary>What the Read again control is called. Ignored unless <see cref="ShowsReadAgain"/>.</summary>
    public string ReadAgainHover { get; init; } = "";

    /// <summary>
    /// What the whole tile says in full when the wording above is not the whole story. Empty when
    /// there is nothing more to say.
    /// </summary>
    public string Hover { get; init; } = "";
}
