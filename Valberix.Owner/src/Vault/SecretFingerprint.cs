/*
 * Turns an item's JSON value into salted SHA-256 fingerprints of the parts an agent could print
 * back: the password and, when present, the TOTP seed both as typed and in canonical form. Of gets
 * those parts from Printable and hashes each one as its kind's salt followed by the value.
 * CanonicalSeed strips an otpauth wrapper, decoding the percent escapes with Unescaped and Digit.
 * AreValid checks a list against the same limits that Printable's output keeps.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Valberix.Owner.Vault;

/// <summary>One printable value's fingerprint, ready to send to the hub, which never sees the value.</summary>
public sealed partial record SecretFingerprint(string Kind, string Hash, int Len)
{
    /// <summary>At most one password, and at most two TOTP seeds: the value's own, and the same thing
    /// rewritten by a different website (now an otpauth address, now the bare seed).</summary>
    public static bool AreValid(IReadOnlyList<SecretFingerprint> items)
    {
        // The upper bound of three is one password plus two seed forms. An empty list, such as one
        // whose password was dropped for being shorter than eight code points, fails the check.
        var count = items.Count;
        return count is >= 1 and <= 3
            && items.Count(i => i.Kind == "password") <= 1
            && items.Count(i => i.Kind == "totp") <= 2
            && items.All(i => (i.Kind is "password" or "totp") && i.Len >= 8 && Hex64().IsMatch(i.Hash));
    }

    /// <summary>
    /// Len counts the code points of the bare value, without its salt.
    /// </summary>
    public static IReadOnlyList<SecretFingerprint> Of(ReadOnlySpan<byte> value, SecretSalts salts) => [.. Printable(value)
        .Select(part => {
            var exposed = (part.Item1 == "password" ? salts.Password : salts.Totp) + part.Item2;
            var bytes = Encoding.UTF8.GetBytes(exposed);
            try { return new SecretFingerprint(part.Item1, Convert.ToHexStringLower(SHA256.HashData(bytes)), CodePoints(part.Item2)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }  // the exposed value is a secret too
        })];

    /// <summary>
    /// Throws FormatException when the value is not a JSON object or has no non-empty password
    /// string. A password or totp that is not a string counts as absent.
    /// </summary>
    internal static IReadOnlyList<(string, string)> Printable(ReadOnlySpan<byte> value)  // what an agent is able to get back out
    {
        string? password = null;
        string? totp = null;
        try {
            var reader = new Utf8JsonReader(value);
            using var document = JsonDocument.ParseValue(ref reader);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("an item value is a JSON object");
            if (root.TryGetProperty("password", out var p) && p.ValueKind == JsonValueKind.String)
                password = p.GetString();
            if (root.TryGetProperty("totp", out var t) && t.ValueKind == JsonValueKind.String)
                totp = t.GetString();
        } catch (JsonException e) { throw new FormatException("an item value is a JSON object", e); }

        if (string.IsNullOrEmpty(password))
            throw new FormatException("an item value has a password");
        var kinds = new List<(string, string)> { ("password", password) };
        if (!string.IsNullOrEmpty(totp)) {
            kinds.Add(("totp", totp));
            var canon = CanonicalSeed(totp);
            // The canonical form is added only when it differs from the typed value, so a bare
            // upper-case seed with no separators yields a single totp entry.
            if (canon != totp) kinds.Add(("totp", canon));
        }
        // Filtering comes after both forms are built. For example, "abcd efgh ijkl" is dropped for
        // its spaces, but its canonical form "ABCDEFGHIJKL" stays.
        return [.. kinds.Where(v => CodePoints(v.Item2) >= 8 && !v.Item2.EnumerateRunes().Any(IsWhitespace))];
    }

    /// <summary>
    /// Tests whole runes by code point value, so characters outside the basic plane are never
    /// split.
    /// </summary>
    internal static bool IsWhitespace(Rune rune) => rune.Value is >= 9 and <= 13 or >= 28 and <= 32 or 133 or
        160 or 5760 or >= 8192 and <= 8202 or 8232 or 8233 or 8239 or 8287 or 12288;

    /// <summary>A TOTP seed in its bare form, whether or not a wrapper was typed around it.</summary>
    public static string CanonicalSeed(string value)
    {
        var seed = value;
        // The match is ordinal and case-sensitive. Any other value is treated as the seed itself.
        if (value.StartsWith("otpauth://", StringComparison.Ordinal)) {
            var clean = new string(value.Where(c => c is not ('\t' or '\n' or '\r')).ToArray());
            var query = clean.Split('#', 2)[0];
            var q = query.IndexOf('?');
            var part = q >= 0 ? query[(q + 1)..] : "";
            // An address with no non-empty secret parameter gives "". That empty form is later
            // dropped by the length filter.
            seed = "";
            foreach (var pair in part.Split('&')) {
                var e = pair.IndexOf('=');
                // The key is compared after unescaping, and the first matching pair wins.
                if (e >= 0 && e + 1 < pair.Length && Unescaped(pair[..e]) == "secret") {
                    seed = Unescaped(pair[(e + 1)..]);
                    break;
                }
            }
        }
        var b = new StringBuilder(seed.Length);
        foreach (var rune in seed.EnumerateRunes())
            if (!IsWhitespace(rune) && rune.Value is not ('=' or '-')) b.Append(rune.ToString());
        return b.ToString().ToUpperInvariant();
    }

    internal static int CodePoints(string text) => text.EnumerateRunes().Count();

    static string Unescaped(string part)
    {
        // '+' is turned into a space before percent-decoding, so "%2B" still decodes to '+'.
        var bytes = Encoding.UTF8.GetBytes(part.Replace('+', ' '));
        var output = new List<byte>(bytes.Length);
        for (var index = 0; index < bytes.Length; index++) {
            // 37 is '%'. An escape with a missing or non-hex digit is copied as literal bytes.
            if (bytes[index] == 37 && index + 2 < bytes.Length && Digit(bytes[index + 1]) is { } a
                                                               && Digit(bytes[index + 2]) is { } b) {
                output.Add((byte)((a << 4) | b));
                index += 2;
            } else output.Add(bytes[index]);
        }
        return Encoding.UTF8.GetString([.. output]);
    }

    static int? Digit(byte b) => b switch { >= 48 and <= 57 => b - 48, >= 97 and <= 102 => b - 97 + 10, >= 65 and <= 70 => b - 65 + 10, _ => null };

    /// <summary>
    /// Matches exactly the output of ToHexStringLower on a SHA-256 hash. The \z anchor also rejects
    /// a trailing newline.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant)] private static partial Regex Hex64();
}
