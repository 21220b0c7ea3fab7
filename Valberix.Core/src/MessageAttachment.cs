using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Unicode;

namespace Valberix.Core;

/// <summary>
/// One file attached to a question: its metadata on the message row, the
/// bytes themselves being the blob under <c>sha256</c>, plus the optional
/// kept form of the file.
/// </summary>
public sealed record MessageAttachment(long Id, string Name, string Mime, long Size, string Sha256, double Created, AttachmentKept? Kept = null)
{
    /// Per file, bytes.
    public const long SizeLimit = 26214400;

    /// Most files to one question.
    public const int PerMessage = 4;

    /// Bytes per second added to the upload's idle limit for its size.
    internal const double UploadFloor = 25000;

    /// Every mime type the app stores and sends as bytes, with its extension.
    public static readonly IReadOnlyDictionary<string, string> Types = new Dictionary<string, string>
    {
        ["image/png"] = "png",
        ["image/jpeg"] = "jpg",
        ["image/gif"] = "gif",
        ["image/webp"] = "webp",
        ["application/pdf"] = "pdf",
        ["application/zip"] = "zip",
        ["text/plain"] = "txt",
        ["text/markdown"] = "md",
        ["text/csv"] = "csv",
        ["application/json"] = "json",
    };

    /// Image types the app draws as a picture.
    public static readonly IReadOnlySet<string> DrawnPictureTypes = new HashSet<string>(new[]
    {
        "image/png",
        "image/jpeg",
        "image/gif",
        "image/webp",
    }, StringComparer.Ordinal);

    /// A file is a picture exactly when the renderer draws it as one.
    public bool IsImage => DrawnPictureTypes.Contains(Mime);

    /// The generic symbol a file is drawn with, derived from [Mime].
    public FileSymbol Symbol => Mime switch
    {
        var m when m.StartsWith("image/", StringComparison.Ordinal) => FileSymbol.Picture,
        "application/pdf" => FileSymbol.Pdf,
        "application/zip" => FileSymbol.Zip,
        _ => FileSymbol.Text,
    };

    /// The upload's idle limit for these many bytes: [FileIdle] plus the
    /// size (capped at [UploadBudget]) divided by [UploadFloor], never past
    /// [FileWhole].
    public static TimeSpan UploadIdle(long bytes) =>
        UploadIdle(bytes, FileIdle, FileWhole, UploadFloor);

    internal static TimeSpan UploadIdle(long bytes, TimeSpan idle,
        TimeSpan whole, double floor)
    {
        // Negative sizes count as 0, giving 30 s. With the defaults, 1,000,000 bytes gives 30 + 40
        // = 70 s. The cap of 4194304 bytes gives at most 30 + 167.8 = 197.8 s, below FileWhole.
        var extra = Math.Min(Math.Max(bytes, 0), (double)UploadBudget);
        return TimeSpan.FromSeconds(Math.Min(whole.TotalSeconds,
            idle.TotalSeconds + extra / floor));
    }

    /// The transfer's own limits: the whole and the idle.
    public static readonly TimeSpan FileWhole = TimeSpan.FromSeconds(600);
    public static readonly TimeSpan FileIdle = TimeSpan.FromSeconds(30);

    /// How many bytes count at most in the idle limit's formula.
    private const long UploadBudget = 4194304;

    /// Feature names that permit readable text types, zips and Office files.
    public const string TextFilesFeature = "text_files";
    public const string ZipFilesFeature = "zip_files";
    public const string OfficeFeature = "office_files";

    /// Whether the row is valid with only the stored types allowed.
    public bool IsValid => IsValidOn(false);

    public bool IsValidOn(bool textFiles)
    {
        // The 200 limit counts UTF-8 bytes, not characters. For example, 100 two-byte characters
        // reach it exactly.
        if (Id <= 0 || Name.Length is 0 || Encoding.UTF8.GetByteCount(Name) is > 200) return false;

        // With text files on, any well-formed mime type is accepted;
        // otherwise only the stored types.
        if (!(textFiles ? IsTypeToken(Mime) : Types.ContainsKey(Mime))) return false;

        if (Size is <= 0 or > SizeLimit || Created <= 0) return false;

        // Exactly the lowercase 64 hex digits of a sha256.
        if (Sha256.Length is not 64 || Sha256.Any(c => c is < '0' or > '9' and < 'a' or > 'f')) return false;

        // A kept form, when there is one, needs its time and no empty text.
        return Kept == null || Kept.At is > 0 && Kept.Knowledge is not "";
    }

    /// A mime type's own shape: exactly one `/`, each side 1 through 127
    /// characters of lowercase ASCII letters, digits or `!#$&^_.+-`,
    /// starting with a letter or digit.
    public static bool IsTypeToken(string mime)
    {
        var parts = mime.Split('/');
        // For example, "text/plain" passes, while "Text/Plain", "a/b/c" and "/plain" are refused.
        return parts.Length is 2 && parts.All(part => part is
        {
            Length: >= 1 and <= 127,
        } && part.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c)
            || "!#$&^_.+-".Contains(c)) && (char.IsAsciiLetterLower(part[0]) || char.IsAsciiDigit(part[0])));
    }

    /// Valid UTF-8 without a NUL byte.
    public static bool IsText(ReadOnlySpan<byte> bytes) =>
        Utf8.IsValid(bytes) && bytes.IndexOf((byte)0) < 0;

    /// What a file is sent as: its own type when its name names an allowed
    /// one and its bytes pass that type's check, else plain text when it is
    /// text, else a zip of it when zips are allowed; otherwise refused.
    public static (string Name, string Mime, byte[] Bytes, bool Zipped) ToSend(
        string name, byte[] bytes, bool office, bool zipFiles)
    {
        var text = IsText(bytes);
        var typed = MimeFor(name, office);
        // The extension's type wins only when the bytes agree. A ".png" holding text falls through
        // to text/plain.
        if (typed is not null && PassesCheck(typed, bytes, text))
            return (SafeName(name, typed, true), typed, bytes, false);
        // SafeName keeps a text type's name as it is, so a text file named "notes.bin" is sent as
        // "notes.bin" with text/plain.
        if (text) return (SafeName(name, "text/plain", true), "text/plain", bytes, false);
        if (!zipFiles) throw new AttachmentException(AttachmentException.Problem.Type);
        // The ".zip" suffix means SafeName adds no second extension, while the entry inside keeps
        // the original name.
        return (SafeName(name + ".zip", "application/zip", true),
            "application/zip", Zipped(name, bytes), true);
    }

    /// Each type's signature check; Office types must also be a readable
    /// package, text types must be text.
    public static bool PassesCheck(string mime, byte[] bytes, bool text)
    {
        // StartsWith is false on a buffer that is too short, so short files fail the check instead
        // of throwing.
        var head = bytes.AsSpan();
        return mime switch
        {
            "image/png" => head.StartsWith(PngStart),
            "image/jpeg" => head.StartsWith(JpegStart),
            "image/gif" => head.StartsWith("GIF87a"u8) || head.StartsWith("GIF89a"u8),
            "image/webp" => head.StartsWith("RIFF"u8) && head.Length >= 12
                && head.Slice(8, 4).SequenceEqual("WEBP"u8),
            "application/pdf" => head.StartsWith("%PDF-"u8),
            "application/zip" => head.StartsWith(ZipStart) || head.StartsWith(EmptyZipStart),
            _ when OfficeTypes.ContainsKey(mime) => head.StartsWith(ZipStart)
                && IsOfficePackage(mime, bytes),
            _ => TextTypes.Contains(mime) && text,
        };
    }

    /// An Office file: a zip of at most [MaxParts] entries, counted by
    /// their directory signatures before anything is opened, holding
    /// `[Content_Types].xml` and the main part of its kind; an unreadable
    /// archive is no Office file at all.
    public static bool IsOfficePackage(string mime, byte[] bytes)
    {
        var signature = bytes.AsSpan();
        var signatures = 0;
        // Each central-directory signature is counted before ZipArchive parses anything, so an
        // archive with more than MaxParts entries is refused without being opened. A match inside
        // compressed data also counts, so the count can only be too high, never too low.
        for (var hit = signature.IndexOf(EntrySignature); hit >= 0;
            hit = signature.IndexOf(EntrySignature))
        {
            if (++signatures > MaxParts) return false;
            // Slicing past the match makes each signature count once and lets the loop end.
            signature = signature[(hit + EntrySignature.Length)..];
        }
        try
        {
            using var archive = new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read);
            var names = archive.Entries.Select(e => e.FullName).ToList();
            // The count is checked again on the parsed entries, since the archive is read from its
            // own directory and not from the scan above.
            return names.Count <= MaxParts && names.Contains("[Content_Types].xml")
                && names.Contains(OfficeMain[mime]);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// A file in a zip of its own under its own name, control characters
    /// dropped and path separators replaced, with a fixed date so the
    /// result depends on the bytes alone. An archive past [SizeLimit] is
    /// refused as too large.
    public static byte[] Zipped(string name, byte[] bytes)
    {
        // Removing separators keeps the entry a single name, never a path. A name that ends up
        // empty becomes "file".
        var entry = new string([.. name.Where(c => !char.IsControl(c)).Select(c =>
            c is '/' or '\\' ? '_' : c)]).Trim();
        using var capped = new LimitedStream(SizeLimit);
        try
        {
            // leaveOpen is true so that capped can still be read after the archive is disposed.
            // Disposing writes the central directory, and that write can also cross the limit
            // inside this try.
            using var archive = new ZipArchive(capped, ZipArchiveMode.Create, true);
            var member = archive.CreateEntry(
                entry.Length is 0 ? "file" : entry, CompressionLevel.Optimal);
            // With a fixed date, the same name and bytes always give the same archive.
            member.LastWriteTime = ZipDate;
            using var stream = member.Open();
            stream.Write(bytes);
        }
        catch (Exception) when (capped.Over)
        {
            // The filter on Over lets only limit refusals become TooLarge. Other failures pass
            // through unchanged.
            throw new AttachmentException(AttachmentException.Problem.TooLarge);
        }
        return capped.ToArray();
    }

    /// A [MemoryStream] that refuses any write taking it past its limit,
    /// before a byte of that write lands.
    private sealed class LimitedStream(long limit) : MemoryStream
    {
        /// <summary>
        /// Over is set before the throw so the caller's filter can tell this refusal apart from
        /// other IO errors.
        /// </summary>
        public bool Over { get; private set; }
        private void Check(long count)
        {
            // The check runs before base.Write, so no part of an over-limit write is stored.
            if (Position + count <= limit) return;
            Over = true;
            throw new IOException("past the limit of a file");
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(count);
            base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length);
            base.Write(buffer);
        }
        public override void WriteByte(byte value)
        {
            Check(1);
            base.WriteByte(value);
        }
    }

    /// The Office types, with their extensions.
    public static readonly IReadOnlyDictionary<string, string> OfficeTypes =
        new Dictionary<string, string>
    {
        ["application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"] = "xlsx",
        ["application/vnd.openxmlformats-officedocument.wordprocessingml.document"] = "docx",
        ["application/vnd.openxmlformats-officedocument.presentationml.presentation"] = "pptx",
    };
    private static readonly HashSet<string> TextTypes = new(new[]
    {
        "text/plain", "text/markdown", "text/csv", "application/json",
    }, StringComparer.Ordinal);
    private static readonly IReadOnlyDictionary<string, string> OfficeMain =
        new Dictionary<string, string>
        {
            ["application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"]
                = "xl/workbook.xml",
            ["application/vnd.openxmlformats-officedocument.wordprocessingml.document"]
                = "word/document.xml",
            ["application/vnd.openxmlformats-officedocument.presentationml.presentation"]
                = "ppt/presentation.xml",
        };

    /// File signatures and the fixed date of a zip entry.
    private static readonly byte[] PngStart =
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly byte[] JpegStart = [0xFF, 0xD8, 0xFF];
    private static readonly byte[] ZipStart = [0x50, 0x4B, 0x03, 0x04];
    private static readonly byte[] EmptyZipStart = [0x50, 0x4B, 0x05, 0x06];
    private static readonly byte[] EntrySignature = [0x50, 0x4B, 0x01, 0x02];
    private static readonly DateTimeOffset ZipDate = new(2026, 1, 1, 0, 0, 0,
        TimeSpan.Zero);

    /// Most entries an Office package may have.
    private const int MaxParts = 5_000;

    /// A size in words: bytes below a kilobyte, whole kilobytes below a
    /// megabyte, then megabytes to one place.
    public static string SizeWords(long size, CultureInfo culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // For example, in en-US 1023 gives "1,023 B" and 1536 gives "1 KB", since integer division
        // truncates.
        if (size < 1024) return $"{size.ToString("N0", culture)} B";
        if (size < 1048576) return $"{(size / 1024).ToString("N0", culture)} KB";
        // For example, 1572864 gives "1.5 MB" and SizeLimit gives "25.0 MB".
        return $"{Math.Round(size / 1048576.0, 1, MidpointRounding.ToEven).ToString("N1", culture)} MB";
    }

    /// Whether these bytes are the file: its size and its sha256.
    public bool Matches(ReadOnlySpan<byte> data) =>
        data.Length == Size
        && Convert.ToHexStringLower(SHA256.HashData(data)) == Sha256;

    /// The mime type behind a file name's extension, or null when the app
    /// does not take that kind (Office kinds only with office on).
    public static string MimeFor(string name, bool office = false)
    {
        // The extension is lowercased, so "A.PNG" maps the same as "a.png". Only the last
        // extension counts.
        var extension = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        // These aliases are not in Types, which holds one extension per type.
        if (extension is "jpeg") return "image/jpeg";
        if (extension is "markdown") return "text/markdown";
        foreach (var (mime, e) in Types)
            if (e == extension) return mime;
        if (office) foreach (var (mime, e) in OfficeTypes)
                if (e == extension) return mime;
        return null;
    }

    /// A name safe to send: every character but ASCII letters, digits,
    /// `-`, `_`, space and `.` becomes `_`, spaces are trimmed, and leading
    /// dashes and dots become one `_`. With text files on the name is cut
    /// by [Cut] and a text type keeps it as it is; otherwise it is cut to
    /// 80 characters. The type's extension is then appended unless the
    /// name already ends in it.
    public static string SafeName(string name, string mime, bool textFiles = false)
    {
        var safe = new StringBuilder();
        foreach (var c in name)
            safe.Append(c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')
                or (>= '0' and <= '9') or '-' or '_' or ' ' or '.'
                ? c : '_');
        var sent = safe.ToString().Trim(' ');
        var leading = 0;
        while (leading < sent.Length && sent[leading] is '-' or '.') leading++;
        // For example, "..-x.pdf" becomes "_x.pdf" and "résumé.pdf" becomes "r_sum_.pdf".
        if (leading > 0) sent = "_" + sent[leading..];

        if (textFiles)
        {
            sent = Cut(sent);
            // Text types return here without an extension being appended. An empty name becomes
            // "file.txt", "file.md" and so on.
            if (TextTypes.Contains(mime))
                return sent.Length is 0 ? "file" + "." + Types[mime] : sent;
        }
        else if (sent.Length > 80) sent = sent[..80];

        // A mime type found in neither table gets ".bin".
        var extension = "." + (Types.TryGetValue(mime, out var grouped) || OfficeTypes.TryGetValue(mime, out grouped)
            ? grouped : "bin");
        // Only the suffix comparison is lowercased, so "A.PNG" is returned with its case
        // unchanged.
        return sent.ToLowerInvariant().EndsWith(extension, StringComparison.Ordinal)
            ? sent
            : (sent.Length is 0 ? "file" : sent) + extension;
    }

    /// A name past 80 characters cut to 80: keeping its extension when
    /// the part after the last dot is 1 through 20 letters, digits,
    /// hyphens or underscores and the stem is not blank, else cut plainly;
    /// trailing spaces of the cut are trimmed.
    private static string Cut(string safe)
    {
        if (safe.Length <= 80) return safe;
        var dot = safe.LastIndexOf('.');
        var tail = dot < 0 ? "" : safe[(dot + 1)..];
        // For example, a 90-character stem plus ".pdf" (94 characters) keeps 80 - 3 - 1 = 76 stem
        // characters and then ".pdf", giving 80. Because the name is over 80, the stem is always
        // longer than that cut.
        if (dot >= 0 && safe[..dot].Trim().Length > 0 && tail.Length is >= 1 and <= 20
            && tail.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            return safe[..dot]
                [..(80 - tail.Length - 1)].TrimEnd(' ') + "." + tail;
        return safe[..80].TrimEnd(' ');
    }
}
