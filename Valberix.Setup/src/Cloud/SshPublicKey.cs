using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Valberix.Setup.Cloud;

/// <summary>An OpenSSH public line, checked whole (plan no-gap law 4): the wire blob must begin with the key kind as text (the server stores what it can verify from this), and its there-and-back encoding must be the same line, so no second line, no invisible mark, no key option can ride along. Private key lines are not accepted: they can never travel here.</summary>
internal sealed partial record SshPublicKey(string Line, string Fingerprint)
{
    private static readonly string[] Kinds = ["ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521", "ssh-rsa"];

    /// <summary>The line's identity (kind and encoded key, comment left aside) or null when the text is not a whole OpenSSH public key. Kind checks: the encoded field and its stored length must agree with the line's own kind word (lengths are exact inside an encoding, so a lie about the length is a broken line).</summary>
    public static SshPublicKey? Of(string text)
    {
        string whole = text.Trim();
        // Any line break, including the Unicode ones, is refused, so a second key line can't
        // follow. The 16 KiB cap is counted in UTF-8 bytes.
        if (whole.Any(c => c is '\n' or '\v' or '\f' or '\r' or '\u0085' or '\u2028' or '\u2029') || System.Text.Encoding.UTF8.GetByteCount(whole) > 16 * 1024) return null;
        string[] parts = whole.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The kind must be the first word, so a line that starts with key options fails here. Any
        // words after the key are the comment and are kept.
        if (parts.Length < 2 || !Kinds.Contains(parts[0]) || parts[1].Length % 4 != 0 || !Base64Shape().IsMatch(parts[1])) return null;
        byte[] blob;
        try { blob = Convert.FromBase64String(parts[1]); } catch (FormatException) { return null; }
        // The blob needs more than its 4-byte length prefix.
        if (blob.Length <= 4) return null;
        // The prefix is a big-endian length. For ssh-ed25519 the bytes 00 00 00 0B give 11, the
        // length of the kind word.
        long stored = (long)blob[0] << 24 | (long)blob[1] << 16 | (long)blob[2] << 8 | blob[3];
        // The length check runs before the int cast. A stored length that is too large is rejected
        // before it can overflow.
        if (blob.Length < 4 + stored || System.Text.Encoding.UTF8.GetString(blob, 4, (int)stored) != parts[0]) return null;
        // The MD5 digest is 16 bytes, written as 16 hex pairs joined by colons.
        string fingerprint = string.Join(":", MD5.HashData(blob).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
        return new(whole, fingerprint);
    }

    /// <summary>The name the provider lists the key under: the tool's own prefix and the fingerprint, so a listed same-named different key is a different key, not a version of ours.</summary>
    public string Name => $"valberix-{Fingerprint.Replace(":", "", StringComparison.Ordinal)[..12]}";

    /// <summary>Whether two OpenSSH public lines are the same key (kind and encoded key; the comment a listing truncated is a presentation, not the key).</summary>
    public bool Same(string? listed) => listed != null && listed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
        .SequenceEqual(Line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2));

    [GeneratedRegex(@"\A[A-Za-z0-9+/]*={0,2}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Base64Shape();
}
