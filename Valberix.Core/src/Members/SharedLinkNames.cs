using System.Globalization;

namespace Valberix.Core.Members;

/// <summary>
/// Names, roles, and what a host pastes: the small words that the two sides must count the
/// same way.
/// </summary>
public static class SharedLinkNames
{
    /// <summary>What a company calls a place.</summary>
    public const int Most = 60;

    /// <summary>Whose turn it is to work somewhere, with room for a thread id ahead of the name.</summary>
    public const int AgentMost = 64;

    /// <summary>More digits than this in a page and it carries a code, whatever was written around it.</summary>
    public const int DigitsInText = 4;

    /// <summary>
    /// One and at most <paramref name="most"/> characters, with at least a word, none of which
    /// is a marker. Counts what a person sees, which is what the sender means too.
    /// </summary>
    public static bool Ok(string text, int most = Most)
    {
        // This counts code points, so a character outside the BMP counts as one.
        var points = SharedLinkTyped.CodePoints(text);
        // Trim refuses text made only of whitespace, even when its length is within range.
        return points.Length >= 1 && points.Length <= most && text.Trim().Length > 0
            && points.All(point =>
            {
                var category = Category(point);
                // This refuses line breaks, control characters, invisible format marks,
                // private-use and unassigned points. Through Category, a lone surrogate counts as
                // Surrogate and is refused too.
                return category is not (UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                    or UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate
                    or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned);
            });
    }

    /// <summary>A role may be empty, which is the whole picture of a flat company.</summary>
    public static bool RoleOk(string text) => text.Length == 0 || Ok(text);

    /// <summary>An agent's name may carry a thread id before it, so its limit is larger.</summary>
    public static bool AgentOk(string text) => Ok(text, AgentMost);

    /// <summary>
    /// A host page: a place name, and room around it for a sentence in which somebody invites
    /// somebody. A full code embedded in one is not that, it is a key, and a page that carries
    /// one where a name should be is rejected rather than read.
    /// </summary>
    public static bool PageText(string text)
    {
        var points = SharedLinkTyped.CodePoints(text);
        // Text is refused past 60 code points or past four numeric characters. Digits of any
        // script and numeric letters all count, so a fifth digit anywhere fails.
        return points.Length <= Most
            && points.Count(point => Category(point) is UnicodeCategory.DecimalDigitNumber
                or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber) <= DigitsInText;
    }

    /// <summary>
    /// The category of a whole code point. A surrogate is its own case: .NET classifies each
    /// half of a pair as an unpaired surrogate, which is not what half of a character is.
    /// </summary>
    private static UnicodeCategory Category(int point) =>
        point is >= 0xD800 and <= 0xDFFF ? UnicodeCategory.Surrogate : CharUnicodeInfo.GetUnicodeCategory(point);
}
