using System.Text.RegularExpressions;

namespace Valberix.Setup.Install;

/// <summary>
/// A claim code, reduced to something the page can check and hand to the hub.
///
/// A code is twelve characters of <see cref="Alphabet"/>, which leaves out I, O, 0 and 1
/// so none gets misread.
/// </summary>
public static partial class ClaimCode
{
    /// <summary>The mark of the line a launch printed the code on.</summary>
    public const string LogMark = "FLEET_CLAIM=";

    /// <summary>All a code may contain.</summary>
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>The code as whoever typed it gave it: upper-cased, anything outside the
    /// alphabet dropped. Null when what is left is not twelve characters.</summary>
    public static string? Read(string given)
    {
        // Dashes, spaces and the left-out I, O, 0 and 1 are all dropped here. So "abcd-efgh-jkmn"
        // reads as ABCDEFGHJKMN, while a code typed with a 0 comes out short and yields null.
        var letters = new string(given.ToUpperInvariant().Where(Alphabet.Contains).ToArray());
        return letters.Length == 12 ? letters : null;
    }

    /// <summary>The code in groups of four, joined by dashes.</summary>
    public static string Grouped(string code)
    {
        var grouped = new System.Text.StringBuilder();
        // The last group is short when the length is not a multiple of four. Twelve characters
        // give ABCD-EFGH-JKMN.
        for (var i = 0; i < code.Length; i += 4)
        {
            if (i > 0) grouped.Append('-');
            grouped.Append(code.AsSpan(i, Math.Min(4, code.Length - i)));
        }
        return grouped.ToString();
    }

    /// <summary>
    /// This pattern is loose on purpose. IsPrivateAddress checks the range, and Uri.TryCreate
    /// refuses a five-digit port above 65535.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("http://[0-9.]+:[0-9]{1,5}/claim", RegexOptions.CultureInvariant)]
    private static partial Regex ClaimAddress();

    /// <summary>
    /// The code and the address behind it, out of a launch's output. No code and no
    /// address to go with it is no result.
    /// </summary>
    /// <remarks>
    /// The same launch can print the line more than once, and the one that stands last
    /// wins. A code read whole but without a claim address on the claim network on the
    /// same line is skipped.
    /// </remarks>
    public static (string Code, Uri Claim)? Found(string log)
    {
        // Reading from the end makes the last printed line win. A trailing \r is whitespace, so it
        // only ends the code and is never part of it.
        foreach (var line in log.Split('\n').Reverse())
        {
            var mark = line.IndexOf(LogMark, StringComparison.Ordinal);
            if (mark < 0) continue;
            var rest = line[(mark + LogMark.Length)..];
            // The code stops at the first whitespace after the mark. The address is searched for
            // anywhere in the rest of the line.
            var code = Read(new string(rest.TakeWhile(c => !char.IsWhiteSpace(c)).ToArray()));
            if (code is null) continue;
            var address = ClaimAddress().Match(rest);
            if (address.Success && Uri.TryCreate(address.Value, UriKind.Absolute, out var claim)
                && IsPrivateAddress(claim.Host))
                return (code, claim);
        }
        return null;
    }

    /// <summary>
    /// Whether the host is a dotted IPv4 address in 100.64.0.0/10. Every group must be a
    /// whole number from 0 to 255, with no sign in front.
    /// </summary>
    public static bool IsPrivateAddress(string host)
    {
        var groups = host.Split('.');
        if (groups.Length != 4) return false;
        var octets = new byte[4];
        for (var i = 0; i < 4; i++)
            if (!ServerCheck.WholeNumber(groups[i], out var octet) || octet is < 0 or > 255
                || groups[i].StartsWith('+') || groups[i].StartsWith('-'))
                return false;
            else octets[i] = (byte)octet;
        return octets[0] == 100 && octets[1] is >= 64 and <= 127;
    }
}
