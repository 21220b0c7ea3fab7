/*
 * Turns a byte count into short, culture-formatted words using decimal units of 1000, each step
 * rounded half away from zero.
 */
using System.Globalization;

namespace Valberix.Core;

public static class FileSize
{
    public static string Words(long bytes, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        if (bytes == 0) return "Zero KB";
        if (bytes == 1) return "1 byte";
        if (bytes < 1000) return bytes.ToString(culture) + " bytes";
        // A value that rounds up to 1000 moves to the next unit: 999500 bytes gives 999.5, rounds
        // to 1000 KB, so it becomes 1.0 MB and prints "1 MB".
        var kb = Math.Round(bytes / 1000m, 0, MidpointRounding.AwayFromZero);
        if (kb < 1000) return kb.ToString("0", culture) + " KB";
        var mb = Math.Round(bytes / 1000000m, 1, MidpointRounding.AwayFromZero);
        if (mb < 1000) return mb.ToString("#,0.#", culture) + " MB";
        return Math.Round(bytes / 1000000000m, 2, MidpointRounding.AwayFromZero).ToString("#,0.##", culture) + " GB";
    }
}
