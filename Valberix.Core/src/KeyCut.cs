namespace Valberix.Core;

/// <summary>
/// The one place the conversation reads a clipboard that is, or opens with, a key (DESIGN
/// Sections 14 and 17). A clipboard longer than <see cref="Most"/> characters is not scanned.
/// </summary>
public static class KeyCut
{
    /// <summary>
    /// Past this the hub will not look, so the phone does not either.
    /// </summary>
    public const int Most = 100_000;

    /// <summary>The words and the key split apart, or <c>null</c>.</summary>
    public static (string Words, string Key)? Split(string text)
    {
        if (KeyInText.First(text) is not { } found) return null;
        var (index, length) = found;
        // Removing the key leaves a double gap, and Replace narrows it. "use KEY now" gives "use
        // now". Only spaces and tabs are trimmed, not line breaks.
        var words = text.Remove(index, length).Replace("  ", " ").Trim(' ', '\t');
        // The key is cut from the original text, so index and length must refer to that text.
        return (words, text.Substring(index, length));
    }

    /// <summary>
    /// The key a clipboard of at most <see cref="Most"/> characters holds, else
    /// <c>null</c> — the only place the size rule lives.
    /// </summary>
    public static string? Of(string? clipboard) =>
        clipboard is { Length: <= Most } clip && Split(clip) is { } split ? split.Key : null;

    /// <summary>
    /// This uses the same size rule as Of, so a clipboard that Of ignores is never said to hold a
    /// key.
    /// </summary>
    public static bool Holds(string? clipboard) =>
        clipboard is { Length: <= Most } clip && KeyInText.Contains(clip);
}
