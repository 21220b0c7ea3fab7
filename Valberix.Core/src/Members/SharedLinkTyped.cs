using System.Collections.Frozen;

namespace Valberix.Core.Members;

/// <summary>
/// What the two sides must count and key the same way. Pure functions over code points, which
/// is the only way to be identical on both sides.
/// </summary>
public static class SharedLinkTyped
{
    /// <summary>The twenty letters a code is written in.</summary>
    public const string Alphabet = "BCDFGHJKLMNPQRSTVWXZ";
    public const int NumberDigits = 10;
    public const int CheckDigits = 4;

    /// <summary>The seven weights, one per character before the check letter.</summary>
    public static readonly IReadOnlyList<int> Weights = [3, 1, 7, 9, 11, 17, 13];

    /// <summary>
    /// Marks that change display direction. Any one of them makes the whole input refused, not
    /// stripped.
    /// </summary>
    public static readonly FrozenSet<int> Direction = new[] { 0x061C, 0x200E, 0x200F, 0x202A, 0x202B, 0x202C, 0x202D, 0x202E,
        0x2066, 0x2067, 0x2068, 0x2069 }.ToFrozenSet();

    /// <summary>
    /// Zero-width characters and the soft hyphen are dropped before reading.
    /// </summary>
    public static readonly FrozenSet<int> Invisible = new[] { 0x00AD, 0x200B, 0x200C, 0x200D, 0x2060, 0xFEFF }.ToFrozenSet();

    public static readonly FrozenSet<int> Spaces = new[] { 0x000A, 0x000C, 0x000D, 0x001C, 0x001D, 0x001E, 0x0020, 0x0085,
        0x00A0, 0x1680, 0x2000, 0x2001, 0x2002, 0x2003, 0x2004, 0x2005, 0x2006, 0x2007, 0x2008, 0x2009, 0x200A,
        0x2028, 0x2029, 0x202F, 0x205F, 0x3000 }.ToFrozenSet();

    public static readonly FrozenSet<int> Dashes = new[] { 0x002D, 0x058A, 0x05BE, 0x1400, 0x1806, 0x2010, 0x2011, 0x2012, 0x2013,
        0x2014, 0x2015, 0x2212, 0x2E17, 0x2E1A, 0x2E3A, 0x2E3B, 0x2E40, 0x2E5D, 0x301C, 0x3030, 0x30A0, 0xFE31, 0xFE32,
        0xFE58, 0xFE63, 0xFF0D }.ToFrozenSet();

    /// <summary>
    /// Only these may stand between the two groups of four in a longer text, and at most one of
    /// them.
    /// </summary>
    public static readonly FrozenSet<int> Separators = new[] { 0x0020, 0x00A0, 0x002D, 0x2010, 0x2011, 0x2012, 0x2013,
        0x2014, 0x2212 }.ToFrozenSet();

    /// <summary>
    /// What one piece of typing means: the eight letters of a code, typed on their own, or two
    /// groups of four found within a longer text. Too few letters yield <see cref="TypedCode.Short"/>;
    /// a mark of direction, a wrong check letter, or anything but exactly one reading yields
    /// <see cref="TypedCode.Fault"/>.
    /// </summary>
    public static TypedCode Code(string text)
    {
        var points = CodePoints(text);
        if (points.Any(Direction.Contains)) return TypedCode.Fault;
        var cleaned = points.Where(point => !Invisible.Contains(point)).ToArray();
        // core drops spaces and dashes for the typed-alone case. cleaned keeps them so that the
        // scan below can see word boundaries.
        var core = cleaned.Where(point => !Spaces.Contains(point) && !Dashes.Contains(point)).ToArray();

        // The input is read as a bare code only when nothing but code letters remains. For
        // example, "bcdf-ghjk" is read as BCDFGHJK.
        if (core.Length <= 8 && core.All(IsCodeLetter))
        {
            // Fewer than eight letters is Short, kept distinct from Fault.
            if (core.Length < 8) return TypedCode.Short;
            var code = core.Select(Upper).ToArray();
            if (!RightCheckLetter(code)) return TypedCode.Fault;
            return new TypedCode(TypedCodeKind.Code, Text(code));
        }

        var readings = new HashSet<string>(StringComparer.Ordinal);
        for (var start = 0; start < cleaned.Length; start++)
        {
            // A group must begin at a boundary, not straight after an ASCII letter or digit.
            if (start > 0 && IsAsciiLetterOrDigit(cleaned[start - 1])) continue;
            var first = Letters(cleaned, start);
            if (first is null) continue;
            var next = start + 4;
            // "BCDF GHJK", "BCDF-GHJK" and "BCDFGHJK" all read the same way.
            if (next < cleaned.Length && Separators.Contains(cleaned[next])) next++;
            var second = Letters(cleaned, next);
            if (second is null) continue;
            // The second group must end at a boundary as well.
            if (next + 4 < cleaned.Length && IsAsciiLetterOrDigit(cleaned[next + 4])) continue;

            var candidate = first.Concat(second).ToArray();
            if (RightCheckLetter(candidate)) readings.Add(Text(candidate));
        }

        // The same code found twice counts once because of the set. Two different valid codes give
        // Fault, the same as none.
        return readings.Count == 1 ? new TypedCode(TypedCodeKind.Code, readings.First()) : TypedCode.Fault;
    }

    /// <summary>The ten digits of a number, or <c>null</c>.</summary>
    public static string? Number(string typed) => Digits(typed, NumberDigits);

    /// <summary>The four digits of a check, or <c>null</c>.</summary>
    public static string? Check(string typed) => Digits(typed, CheckDigits);

    /// <summary>
    /// The eight as a sender writes them: ABCD-EFGH. Returns the input verbatim for any length
    /// other than eight.
    /// </summary>
    public static string ShownCode(string code) =>
        code.Length != 8 ? code : code.Substring(0, 4) + "-" + code.Substring(4);

    /// <summary>
    /// The ten as a sender writes them: 12345 67890. Same discipline as <see cref="ShownCode"/>.
    /// </summary>
    public static string ShownNumber(string number) =>
        number.Length != NumberDigits ? number : number.Substring(0, 5) + " " + number.Substring(5);

    internal static int[] CodePoints(string text)
    {
        var points = new List<int>(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                // A pair becomes one code point. A lone surrogate is kept as its own value.
                points.Add(char.ConvertToUtf32(text[i], text[i + 1]));
                i++;
            }
            else points.Add(text[i]);
        }

        return points.ToArray();
    }

    private static string? Digits(string typed, int count)
    {
        var points = CodePoints(typed);
        if (points.Any(Direction.Contains)) return null;

        var core = points.Where(point => !Invisible.Contains(point) && !Spaces.Contains(point) && !Dashes.Contains(point))
            .ToArray();
        // Only ASCII digits count here. For example, "12345 67890" yields "1234567890".
        return core.Length == count && core.All(point => point is >= 0x30 and <= 0x39) ? Text(core) : null;
    }

    private static bool IsCodeLetter(int point)
    {
        var upper = Upper(point);
        // Upper folds only ASCII a–z, so a non-ASCII letter is never a code letter.
        return upper < 128 && Alphabet.Contains((char)upper);
    }

    /// <summary>
    /// This is an ASCII-only case fold, so no culture's casing rules apply.
    /// </summary>
    private static int Upper(int point) => point is >= 0x61 and <= 0x7A ? point - 0x20 : point;

    private static bool IsAsciiLetterOrDigit(int point) => point is (>= 0x30 and <= 0x39) or (>= 0x41 and <= 0x5A) or (>= 0x61 and <= 0x7A);

    private static int[]? Letters(int[] points, int start)
    {
        if (start + 4 > points.Length) return null;
        var four = points.AsSpan(start, 4).ToArray();
        return four.All(IsCodeLetter) ? four.Select(Upper).ToArray() : null;
    }

    private static bool RightCheckLetter(int[] code)
    {
        if (code.Length != 8) return false;
        var sum = 0;
        for (var i = 0; i < 7; i++)
        {
            var value = Alphabet.IndexOf((char)code[i], StringComparison.Ordinal);
            if (value < 0) return false;
            sum += Weights[i] * value;
        }

        // The first seven letters' alphabet positions are weighted, summed, and taken mod 20 to
        // pick the eighth letter. For example, C followed by six Bs sums to 3×1 = 3, which gives
        // F, so the code is CBBBBBBF.
        return Alphabet[sum % Alphabet.Length] == code[7];
    }

    private static string Text(IEnumerable<int> points)
    {
        var builder = new System.Text.StringBuilder();
        // Only code letters and ASCII digits reach this method, so the cast to char never splits a
        // code point.
        foreach (var point in points) builder.Append((char)point);
        return builder.ToString();
    }
}
