using System.Buffers.Binary;

namespace Valberix.Core;

// What the hub reports about one output file, remembered (as a value) at the moment the
// list was read so a later click can be checked against the same revision of the truth
// rather than a refetched guess.
public sealed record ArtifactFile(string Path, string Commit, string Sha256, long Bytes, string Mime)
{
    public const long TextLimit = 256 * 1024;
    public const long PictureLimit = 8L * 1024 * 1024;

    public bool IsImage => Mime is "image/png" or "image/jpeg";

    // Only a plain, well-formed output path is openable: inside outputs/, no empty, dot
    // or dot-dot segment, no control character, backslash or URL punctuation, an
    // extension that agrees with the reported type, and a size inside the display limit.
    public bool IsValid =>
        Path.StartsWith("outputs/", StringComparison.Ordinal)
        && System.Text.Encoding.UTF8.GetByteCount(Path) <= 1024
        && Path.Split('/') is [_, _, ..]
        && Path.Split('/').All(static p => p is not ("" or "." or ".."))
        && Path.Any(static c => char.IsControl(c) || c is '\\' or ':' or '?' or '%' or '#') is false
        && (System.IO.Path.GetExtension(Path).TrimStart('.').ToLowerInvariant() switch
        {
            "png" => "image/png", "jpg" or "jpeg" => "image/jpeg",
            "txt" or "csv" or "json" or "md" => "text/plain", _ => null,
        }) == Mime
        && Hex(Commit, 40) && Hex(Sha256, 64)
        && Bytes >= 0 && Bytes <= (IsImage ? PictureLimit : TextLimit);

    static bool Hex(string value, int length) =>
        value.Length == length && value.All(Uri.IsHexDigit);
}

public sealed record ArtifactList(string Db, long Task, IReadOnlyList<ArtifactFile> Artifacts);

// Everything that can go wrong when asking the hub for an output refuses with a reason
// a person can act on, matching the rest of the app's rule that errors are never bare.
public sealed class OutputException(OutputException.Problem kind, string message) : Exception(message)
{
    public OutputException(Problem kind) : this(kind, Words(kind)) { }

    public Problem Kind { get; } = kind;

    public enum Problem
    {
        Identity, Metadata, Size, Mime, Checksum, Utf8, Image, Stale, RefusedText, Refused, Absent,
    }

    public static string Words(Problem problem) => problem switch
    {
        Problem.Identity => "The output response belongs to a different hub, generation, task or revision. Reload checked outputs.",
        Problem.Metadata => "The hub returned an unsupported or invalid output reference.",
        Problem.Size => "The output size does not match its checked reference or exceeds the display limit.",
        Problem.Mime => "The output file type does not match its checked reference.",
        Problem.Checksum => "The output checksum does not match its checked reference. Reload checked outputs.",
        Problem.Utf8 => "The output is not valid UTF-8 text.",
        Problem.Image => "The image cannot be displayed safely. Supported images are PNG or JPEG, up to 40 million pixels.",
        Problem.Stale => "The checked output list changed. Reload checked outputs.",
        Problem.RefusedText => "The hub blocked text that contains a registered login. Nothing was displayed or saved.",
        Problem.Absent => "The output is no longer on the hub. Reload checked outputs.",
        _ => "Unexpected HTTP response.",
    };

    /// <summary>
    /// A blank hub message falls back to the generic text, e.g. "Hub refused the request (403):
    /// Unexpected HTTP response."
    /// </summary>
    public static OutputException Refusal(int status, string hubWords) =>
        new(Problem.Refused,
            $"Hub refused the request ({status}): {(string.IsNullOrWhiteSpace(hubWords) ? "Unexpected HTTP response." : hubWords.Trim())}");
}

// Decides an image's true pixel size from its own header bytes, so a header that lies
// about dimensions (or a truncated file) can be refused before it is decoded rather than
// after it has been turned into memory.
public static class PictureCheck
{
    public const int MostSide = 16384;
    public const long MostPixels = 40_000_000;

    public static (int Width, int Height)? Size(ReadOnlySpan<byte> bytes, string mime)
    {
        // A PNG's width and height are big-endian words at offsets 16 and 20, inside the IHDR
        // chunk that must follow the signature.
        return mime == "image/png" && bytes.Length >= 24
            && bytes[..8].SequenceEqual<byte>([137, 80, 78, 71, 13, 10, 26, 10])
            && bytes[12..16].SequenceEqual("IHDR"u8)
            ? Held(BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(16, 4)),
                BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(20, 4)))
            : mime == "image/jpeg" && bytes.Length >= 4 && bytes[0] == 255 && bytes[1] == 216 ? Jpeg(bytes) : null;
    }

    // The first frame header names the picture; segments before it are skipped by their
    // length, and a byte that does not start a marker ends the search.
    static (int Width, int Height)? Jpeg(ReadOnlySpan<byte> bytes)
    {
        var index = 2;
        // The bound keeps index + 8 inside the span, which is the last byte a frame header read
        // needs.
        while (index + 9 < bytes.Length && bytes[index] == 255)
        {
            var marker = bytes[index + 1];
            // A 255 after a 255 is fill padding before the real marker.
            if (marker == 255) { ++index; continue; }
            var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index + 2, index + 4 - (index + 2)));
            // Frame headers are markers 192 to 207 except 196, 200 and 204, which are other
            // segment types. The frame stores height at +5 and width at +7, hence the swapped
            // order.
            if (marker is >= 192 and <= 207 and not (196 or 200 or 204))
                return Held(BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index + 7, index + 9 - (index + 7))),
                    BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index + 5, index + 7 - (index + 5))));
            // A length below 2 would not move past the segment and could loop or step backwards.
            if (length < 2) return null;
            index += 2 + length;
        }
        return null;
    }

    /// <summary>
    /// Each side is checked before multiplying, so the product fits easily in a long. 8000 by 5000
    /// is exactly 40 million and passes.
    /// </summary>
    static (int Width, int Height)? Held(long width, long height) =>
        width > 0 && width <= MostSide && height > 0 && height <= MostSide && width * height <= MostPixels
            ? ((int)width, (int)height) : null;
}
