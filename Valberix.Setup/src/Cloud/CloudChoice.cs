using System.Text.Json.Serialization;

namespace Valberix.Setup.Cloud;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(MadeServersFile))]
[JsonSerializable(typeof(InstallEndsFile))]
internal sealed partial class CloudChoiceJson : JsonSerializerContext;

internal static partial class ChoiceStoreFiles
{
    public const int LargestFile = 1024 * 1024;
    public const int Tries = 5;
    public static readonly TimeSpan RetryWait = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// A canonical key naming a hub · scheme and authority, lower-cased and with a trailing slash
    /// (a relative address kept as given) · HTTPS Host header and DNS are case-insensitive.
    /// </summary>
    public static string HubKey(Uri hub)
    {
        if (!hub.IsAbsoluteUri) return hub.OriginalString;                      // a relative address is kept as given
        return hub.GetLeftPart(UriPartial.Authority).ToLowerInvariant() + "/";
    }

    /// <summary>
    /// Whether a recorded address names the hub of this run · a host differing only in case, or a
    /// trailing slash, names the same hub, so scheme and server are compared ignoring case.
    /// </summary>
    public static bool SameHub(string? recorded, Uri hub)
    {
        if (string.IsNullOrEmpty(recorded)) return false;
        // A relative hub, or a recording that doesn't parse as absolute, falls back to a plain
        // text comparison that ignores case.
        return hub.IsAbsoluteUri && Uri.TryCreate(recorded, UriKind.Absolute, out Uri? r)
            ? Uri.Compare(r, hub, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped,
                          StringComparison.OrdinalIgnoreCase) == 0
            : string.Equals(recorded, hub.OriginalString, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads at most one byte more than LargestFile from an existing file, so a file that grew
    /// after its length was taken still reads as too large.
    /// </summary>
    public static byte[] ReadBounded(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using MemoryStream kept = new();
        byte[] chunk = new byte[8192];
        // Reading up to 1,048,577 bytes tells a file of exactly the limit apart from one that is
        // over it.
        int left = LargestFile + 1;
        while (left > 0)
        {
            int read = stream.Read(chunk, 0, Math.Min(chunk.Length, left));
            if (read == 0) break;
            kept.Write(chunk, 0, read);
            left -= read;
        }
        return kept.ToArray();
    }

    /// <summary>
    /// Reads an existing file within the largest size accepted · an absent file reads empty;
    /// anything not a regular file, holding no data, unreadable or too large is no record at all
    /// and reads null.
    /// </summary>
    /// <param name="readFile">Reads a file's raw contents.</param>
    /// <param name="onFault">Reports why a file was refused or failed.</param>
    public static byte[]? ReadBytes(string path, Func<string, byte[]> readFile, Action<string?>? onFault)
    {
        try
        {
            FileInfo info = new FileInfo(path);
            FileAttributes attrs = info.Attributes;
            // A missing path gives attributes of -1, which has every flag set and would otherwise
            // be refused. Links are checked before existence, so a dangling link is refused rather
            // than read as absent.
            if (info.LinkTarget != null || (attrs != (FileAttributes)(-1) && (attrs & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0))
            {
                onFault?.Invoke("no regular file");
                return null;
            }
            if (!info.Exists) return System.Array.Empty<byte>();
            if (info.Length > LargestFile) { onFault?.Invoke("too large"); return null; }
            byte[] bytes = Retried(() => readFile(path));
            // The size is checked again after reading, because the file may have grown since its
            // length was taken, or readFile may not be bounded.
            if (bytes.Length > LargestFile) { onFault?.Invoke("too large"); return null; }
            // An existing but empty file is refused, unlike an absent one, which reads as empty.
            if (bytes.Length == 0) { onFault?.Invoke("corrupt json"); return null; }
            return bytes;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            onFault?.Invoke($"{x.GetType().Name} 0x{x.HResult:X8}");
            return null;
        }
    }

    /// <summary>
    /// Writes an already-rendered document, retrying transient failures · a failure is reported,
    /// not thrown.
    /// </summary>
    public static void WriteBytes(string path, byte[] bytes, Action<string?>? onFault)
    {
        try
        {
            Retried(bool () => { Valberix.Setup.RootJobs.RecordFiles.Write(path, bytes); return true; });
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            onFault?.Invoke($"{x.GetType().Name} 0x{x.HResult:X8}");
        }
    }
}
