/*
 * Parses and verifies a release channel's JSON answer that describes one downloadable build. Read
 * checks the answer's byte size, parses the JSON and validates each field against fixed shapes and
 * ranges, throwing ReleaseUntrusted at the first failure. Check calls Read, then tests the decoded
 * signature over the bytes SignedText rebuilds from the parsed fields against the shipped keys.
 * IsOurs ties download and notes links to the channel's host over https. Text and Whole pull typed
 * values from the JSON root, giving null when a value is missing or of the wrong kind.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valberix.Core;

/// <summary>
/// What Valberix knows about itself: the version this build is and the
/// single file a channel answer may point at.
/// </summary>
public sealed record AppManifest(
    string Version,
    long Build,
    string Url,
    string Sha256,
    long Size,
    string? MinimumSystem,
    string? Notes,
    bool Hold,
    string Signature)
{
    /// <summary>Every signed channel answer opens with this line.</summary>
    public const string SignedPrefix = "valberix-app-1";

    /// <summary>
    /// A download bigger than this is refused.
    /// </summary>
    public const long MaximumDownload = 600L * 1024 * 1024;

    /// <summary>
    /// A channel answer bigger than this is refused.
    /// </summary>
    public const int AnswerLimit = 64 * 1024;

    /// <summary>
    /// The text that was signed, exactly: the prefix and every field in order,
    /// joined with a newline and ended with one.
    /// </summary>
    public byte[] SignedText()
    {
        // Field order and formatting are part of the signed bytes, so changing either makes every
        // existing signature fail. Null optional fields become empty strings, so an absent minimum
        // signs the same as an empty one.
        var joined = new[]
        {
            SignedPrefix,
            Version,
            Build.ToString(CultureInfo.InvariantCulture),
            Url,
            Sha256,
            Size.ToString(CultureInfo.InvariantCulture),
            MinimumSystem ?? "",
            Notes ?? "",
            Hold ? "true" : "false",
        };
        // The trailing newline is signed too: with Hold false the text ends "false\n".
        return Encoding.UTF8.GetBytes(string.Join('\n', joined) + "\n");
    }

    /// <summary>Read a channel's answer, and refuse it if we cannot COMPLETELY understand it.</summary>
    public static AppManifest Read(ReadOnlySpan<byte> data, string channel)
    {
        // The size check comes before parsing, so an answer over 65,536 bytes is never parsed.
        if (data.Length > AnswerLimit)
        {
            throw new ReleaseUntrusted("The channel did not answer with a build this app could read.");
        }
        JsonDocument document;
        // Malformed JSON is turned into ReleaseUntrusted, so callers see that exception for it
        // rather than JsonException.
        try { document = JsonDocument.Parse(data.ToArray()); }
        catch (JsonException)
        {
            throw new ReleaseUntrusted("The channel did not answer with a build this app could read.");
        }
        using (document)
        {
            var raw = document.RootElement;
            if (raw.ValueKind != JsonValueKind.Object)
            {
                throw new ReleaseUntrusted("The channel did not answer with a build this app could read.");
            }
            var version = Text(raw, "version");
            if (version is null || !Patterns.Version().IsMatch(version))
            {
                throw new ReleaseUntrusted("The channel's answer has no version name.");
            }
            var build = Whole(raw, "build");
            // Whole gives null for fractional or exponent forms, so a build of 3.0 is refused, as
            // are 0 and anything above two billion.
            if (build is null or < 1 or > 2_000_000_000)
            {
                throw new ReleaseUntrusted("The channel's answer has no build number.");
            }
            var url = Text(raw, "url");
            if (url is null || Encoding.UTF8.GetByteCount(url) > 400
                || !IsOurs(url, channel)
                || !Path.GetExtension(new Uri(url).AbsolutePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new ReleaseUntrusted(
                    "The channel's answer points the download somewhere that is not ours.");
            }
            var digest = Text(raw, "sha256");
            if (digest is null || !Patterns.Sha256Hex().IsMatch(digest))
            {
                throw new ReleaseUntrusted("The channel's answer carries no checksum for the download.");
            }
            var size = Whole(raw, "size");
            // The upper bound is MaximumDownload, 629,145,600 bytes.
            if (size is null or < 1 or > MaximumDownload)
            {
                throw new ReleaseUntrusted("The channel's answer gives the download no believable size.");
            }
            var minimum = Text(raw, "minimum");
            // An empty minimum counts as absent and is stored as null when the record is built.
            if (!string.IsNullOrEmpty(minimum) && !Patterns.SystemVersion().IsMatch(minimum))
            {
                throw new ReleaseUntrusted(
                    "The channel's answer names a system version this app cannot read.");
            }
            var notes = Text(raw, "notes");
            if (!string.IsNullOrEmpty(notes) && !IsOurs(notes, channel))
            {
                throw new ReleaseUntrusted("The channel's answer points its notes somewhere that is not ours.");
            }
            var hold = false;
            // An absent hold means false. A present one must be a JSON boolean, so the string
            // "true" is refused.
            if (raw.TryGetProperty("hold", out var mark))
            {
                if (mark.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    throw new ReleaseUntrusted(
                        "The channel's answer does not say whether this build is held.");
                }
                hold = mark.GetBoolean();
            }
            var signature = Text(raw, "signature");
            // Only the length is checked here; decoding the signature is left to Check.
            if (signature is null || Encoding.UTF8.GetByteCount(signature) is < 1 or > 200)
            {
                throw new ReleaseUntrusted("The channel's answer carries no signature.");
            }
            return new AppManifest(
                version, build.Value, url, digest, size.Value,
                string.IsNullOrEmpty(minimum) ? null : minimum,
                string.IsNullOrEmpty(notes) ? null : notes,
                hold, signature);
        }
    }

    /// <summary>Read an answer and prove it is ours; anything less is refused whole.</summary>
    public static AppManifest Check(ReadOnlySpan<byte> data, IReadOnlyList<byte[]> keys, string channel)
    {
        var manifest = Read(data, channel);
        // Read runs first, so a malformed answer reports its own problem even when no key is
        // present.
        if (keys.Count == 0)
        {
            throw new ReleaseUntrusted(
                "This build of Valberix carries no release key, so it refuses every update. "
                + "That is the safe state: an app that cannot check an update takes none.");
        }
        // The decoded signature must be exactly 64 bytes; anything else is refused before any key
        // is tried.
        if (!Base64Strict.TryDecode(manifest.Signature, out var signature) || signature.Length != 64)
        {
            throw new ReleaseUntrusted("The channel's signature is not a signature.");
        }
        // The check covers SignedText rebuilt from the parsed fields, not the raw JSON, so extra
        // properties or whitespace in the answer do not affect it.
        if (!Ed25519Check.SignedByAny(keys, manifest.SignedText(), signature))
        {
            throw new ReleaseUntrusted(
                "This build is not signed by the release key Valberix ships with. "
                + "Nothing was downloaded.");
        }
        return manifest;
    }

    /// <summary>Every address this app is allowed to download from comes from its own channel.</summary>
    public static bool IsOurs(string link, string channel)
    {
        // Only the hosts are compared, ignoring case; port and path may differ. The channel must
        // also parse as an absolute URI, and a link with user info or an empty host is refused.
        return Uri.TryCreate(link, UriKind.Absolute, out var uri)
            && uri.Scheme == "https"
            && uri.UserInfo.Length == 0
            && Uri.TryCreate(channel, UriKind.Absolute, out var home)
            && string.Equals(uri.Host, home.Host, StringComparison.OrdinalIgnoreCase)
            && uri.Host.Length > 0;
    }

    /// <summary>
    /// A value that is present but is not a JSON string, such as a number, reads as absent.
    /// </summary>
    internal static string? Text(JsonElement raw, string name)
    {
        if (!raw.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    internal static long? Whole(JsonElement raw, string name)
    {
        if (!raw.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }
        // Forms such as 1e3 or 5.0 are refused even though they are whole. TryGetInt64 then gives
        // null for values outside the range of long.
        if (value.GetRawText().AsSpan().IndexOfAny('.', 'e', 'E') >= 0)
        {
            return null;
        }
        return value.TryGetInt64(out var whole) ? whole : null;
    }
}
