/*
 * Maps a file extension, with its leading dot and ignoring case, to an image MIME type through a
 * frozen lookup table.
 */
using System.Collections.Frozen;

namespace Valberix.Core;

public static class MimeTypes
{
    private static readonly FrozenDictionary<string, string> Map =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".png"] = "image/png",
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".gif"] = "image/gif",
            [".bmp"] = "image/bmp",
            [".tif"] = "image/tiff",
            [".tiff"] = "image/tiff",
            [".webp"] = "image/webp",
            [".svg"] = "image/svg+xml",
        }.ToFrozenDictionary();

    public static string FromExtension(string? extension)
    {
        var normalized = extension ?? "";
        // A null or empty extension is treated as PNG, so FromExtension(null) returns "image/png".
        if (normalized == "") return "image/png";

        // Unknown extensions fall back to a generic binary type, and so does a dotless one such as
        // "png".
        return Map.GetValueOrDefault(normalized) ?? "application/octet-stream";
    }
}
