using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Valberix.Owner.Vault;

/// <summary>
/// Foundation's text rules: which characters are blank space and which end
/// a line. The blank set is tab, U+0020, U+00A0, U+1680, U+2000–U+200B,
/// U+202F, U+205F and U+3000 — never newlines. `char.IsWhiteSpace` also
/// takes the line breaks, so the rule is spelled out here.
/// </summary>
internal static class FoundationText
{
    /// <summary>
    /// The range U+2000–U+200B includes the zero width space. Newlines are left out, so TrimBlanks
    /// keeps a line break at an edge.
    /// </summary>
    public static bool IsBlank(char c) =>
        c is '\t' or ' ' or '\u00A0' or '\u1680'
            or (>= '\u2000' and <= '\u200B') or '\u202F' or '\u205F' or '\u3000';

    /// <summary>
    /// Vertical tab and form feed count as line breaks here, not as blanks, so only Trim removes
    /// them.
    /// </summary>
    public static bool IsNewline(char c) =>
        c is '\n' or '\v' or '\f' or '\r' or '\u0085' or '\u2028' or '\u2029';

    /// <summary>Both edges, free of blanks and breaks — a name or an address.</summary>
    public static string Trim(string text) =>
        Trim(text, c => IsBlank(c) || IsNewline(c));

    /// <summary>
    /// Both edges, free of blanks only: a line break at an edge stays.
    /// </summary>
    public static string TrimBlanks(string text) => Trim(text, IsBlank);

    /// <summary>
    /// Returns the slice between the first and last kept characters. Empty text, or text made only
    /// of removed characters, gives "".
    /// </summary>
    private static string Trim(string text, Func<char, bool> goes)
    {
        int begin = 0, end = text.Length;
        while (begin < end && goes(text[begin])) { begin++; }
        // Bounded by begin, so an all-removed text stops at "" and no character is tested twice.
        while (end > begin && goes(text[end - 1])) { end--; }
        return text[begin..end];
    }
}

/// <summary>
/// An address split into its parts. The scheme is the text before the
/// first colon when it has a scheme's shape. A "//" after it opens the
/// authority: the user info (only whether there is one is kept), the host
/// (a "[…]" literal, or the text to the next colon), and the port — its
/// decimal value, so a port is always given without a padding zero. No
/// "//", no authority: only the scheme is kept. A host or a port of the
/// wrong shape, or a "[" with no closing "]", is no address (null).
/// </summary>
internal sealed partial record WebAddress(
    string Scheme, bool HasUser, string Host, string AsciiHost, string Port)
{
    /// <summary>
    /// Gives null only for a bad host, port or literal. A colon at index 0 or a badly shaped prefix
    /// leaves the scheme null and the whole text as the rest.
    /// </summary>
    public static WebAddress Parse(string text)
    {
        string? scheme = null;
        string rest = text;
        int at = text.IndexOf(':');
        if (at > 0 && SchemeShape().IsMatch(text[..at]))
        {
            scheme = text[..at];
            rest = text[(at + 1)..];
        }
        if (!rest.StartsWith("//", StringComparison.Ordinal))
        {
            // Host and Port are null here, not "", so callers must test for null.
            return new WebAddress(scheme, false, null, null, null);
        }
        int cut = rest.AsSpan(2).IndexOfAny('/', '?', '#');
        string authority = cut < 0 ? rest[2..] : rest[2..(2 + cut)];
        // The last '@' ends the user info, so "a@b@host" gives host "host".
        int mark = authority.LastIndexOf('@');
        if (mark >= 0)
        {
            authority = authority[(mark + 1)..];
        }
        string host, port;
        if (authority.StartsWith('['))
        {
            int close = authority.IndexOf(']');
            if (close < 0 || !LiteralShape().IsMatch(authority[1..close]))
            {
                return null;
            }
            host = authority[..(close + 1)];
            // After "]" only a colon may follow: "[::1]x" is no address.
            if (authority.Length > close + 1 && authority[close + 1] != ':')
            {
                return null;
            }
            // "[::1]:" leaves port "", which is read as no port.
            port = authority.Length > close + 1 ? authority[(close + 2)..] : "";
        }
        else
        {
            // The first colon splits, so "h:1:2" leaves port "1:2", which the digit check refuses.
            int colon = authority.IndexOf(':');
            host = colon < 0 ? authority : authority[..colon];
            port = colon < 0 ? "" : authority[(colon + 1)..];
            // An empty host passes this test; IsAddress refuses it by its length.
            if (!IsHost(host))
            {
                return null;
            }
        }
        // Only digits: no sign and no white space around the number.
        if (port.AsSpan().IndexOfAnyExcept("0123456789") >= 0)
        {
            return null;
        }
        if (port.Length > 0)
        {
            // Twenty or more digits overflow long and give no address. No range check follows.
            if (!long.TryParse(
                    port, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out long number))
            {
                return null;
            }
            // Padding zeros go: "0443" becomes "443", and "000" becomes "0".
            port = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Host is percent-decoded, but AsciiHost keeps the raw text: "ex%41mple" gives Host
        // "exAmple" and AsciiHost "ex%41mple". Any non-ASCII char makes AsciiHost null.
        return new WebAddress(
            scheme,
            mark >= 0,
            host.Contains('%') ? Uri.UnescapeDataString(host) : host,
            host.All(char.IsAscii) ? host : null,
            port.Length > 0 ? port : null);
    }

    /// <summary>
    /// Whether a host text has a host's shape: every rune a letter or a
    /// digit (beyond ASCII also a combining mark), one of
    /// "-._~!$&amp;'()*+,;=", or "%" with two hexadecimal digits.
    /// </summary>
    private static bool IsHost(string host)
    {
        int unit = 0;
        while (unit < host.Length)
        {
            // A lone surrogate is no rune, so the host is refused.
            if (!Rune.TryGetRuneAt(host, unit, out Rune rune))
            {
                return false;
            }
            unit += rune.Utf16SequenceLength;
            if (!rune.IsAscii)
            {
                if (!Rune.IsLetterOrDigit(rune)
                    && Rune.GetUnicodeCategory(rune) is
                        not UnicodeCategory.NonSpacingMark
                        and not UnicodeCategory.SpacingCombiningMark)
                {
                    return false;
                }
            }
            else if (rune.Value == '%')
            {
                // The index is already past the '%', so "a%4" is refused for lack of a second
                // digit.
                if (unit + 1 >= host.Length
                    || !char.IsAsciiHexDigit(host[unit])
                    || !char.IsAsciiHexDigit(host[unit + 1]))
                {
                    return false;
                }
            }
            else if (!Rune.IsLetterOrDigit(rune) && !"-._~!$&'()*+,;=".Contains((char)rune.Value))
            {
                return false;
            }
        }
        return true;
    }

    [GeneratedRegex(@"\A[A-Za-z][A-Za-z0-9+\-.]*\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex SchemeShape();

    /// <summary>
    /// Hex digits, colons and dots, with an optional zone such as "%25eth0".
    /// </summary>
    [GeneratedRegex(@"\A[0-9A-Fa-f:.]+(%25[A-Za-z0-9\-._~]+)?\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex LiteralShape();
}
