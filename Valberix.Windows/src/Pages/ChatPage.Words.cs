namespace Valberix.Windows.Pages;

/// <summary>
/// An edit of the reply box's text: <see cref="Length"/> characters from
/// <see cref="Start"/> are replaced by <see cref="Insert"/>, and the caret
/// lands at <see cref="Caret"/>.
/// </summary>
internal readonly record struct WordsEdit(int Start, int Length, string Insert, int Caret)
{
    /// <summary>The words with this edit made.</summary>
    public string Apply(string words) => string.Concat(words.AsSpan(0, Start), Insert, words.AsSpan(Start + Length));
}
