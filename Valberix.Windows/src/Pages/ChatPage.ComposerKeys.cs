using Microsoft.UI.Xaml.Controls;

namespace Valberix.Windows.Pages;

/// <summary>
/// What a Return in a reply box does: left to an input method while words are
/// being composed, sends, is kept while a send is held, or adds a new line.
/// </summary>
internal enum EnterDoes { Theirs, Send, NewLine, Keep }

/// <summary>What a Return in the reply box becomes, and for a new line the edit that lands it.</summary>
internal readonly record struct EnterPress(EnterDoes Does, WordsEdit? Edit = null);

/// <summary>
/// What Enter and Shift+Enter mean in the composer, as string arithmetic with
/// no XAML in it so it can be tested: a new line is exactly
/// <see cref="WordsEdit.Apply"/> of the edit this hands back.
/// </summary>
internal static class ComposerKeys
{
    public const string NewLine = "\n";

    public static EnterPress Enter(bool composer, bool shift, bool composing, int start, int length, bool held = false)
    {
        if (!composer) return new EnterPress(EnterDoes.Send); // outside the composer, Enter sends
        if (composing) return new EnterPress(EnterDoes.Theirs); // an IME uses Enter to pick a character
        // While a send is held, Enter is swallowed instead of sending again.
        if (!shift) return new EnterPress(held ? EnterDoes.Keep : EnterDoes.Send);
        // The selection is replaced by the new line and the caret follows it: start 5, length 3
        // replaces characters 5 to 7 and puts the caret at 6.
        return new EnterPress(
            EnterDoes.NewLine,
            new WordsEdit(start, length, NewLine, start + NewLine.Length));
    }

    /// <summary>The board's gap above the composer, given everything already taken.</summary>
    public static double Gap(double rest, double nudge, double line)
        => Math.Max(0, Math.Floor((rest - nudge - line) / 2) - 1);

    /// <summary>Where the reply card sits, given the words it replies to.</summary>
    public static double ReplyCardTop(double wordsTop, double wordsBottom, double window,
        double height, double most)
    {
        // The card goes 8 below the words unless, at its tallest, it would come within 12 of the
        // window bottom. Then it goes 8 above them, but never above 12. For example, bottom 500,
        // most 300, window 780: 808 > 768, so it goes above.
        var below = wordsBottom + 8;
        return below + most > window - 12
            ? Math.Max(12, wordsTop - height - 8)
            : below;
    }

    /// <summary>
    /// For example, 13 → 17.33.
    /// </summary>
    public static double Line(double fontSize) => fontSize * 4 / 3;
    public static double BoxMost(double line, int most) => most * line;
}
