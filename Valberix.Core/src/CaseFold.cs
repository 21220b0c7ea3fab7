using System.Text;

namespace Valberix.Core;

/// <summary>Unicode case folding of one rune, so texts that differ only in case compare alike:
/// each rune goes to its lower case by way of its upper case (final sigma folds with sigma), and
/// the sharp s folds to "ss".</summary>
public static class CaseFold
{
    public static string Of(Rune rune)
    {
        if (rune.Value is 0x00DF or 0x1E9E) return "ss";
        return Rune.ToLowerInvariant(Rune.ToUpperInvariant(rune)).ToString();
    }
}
