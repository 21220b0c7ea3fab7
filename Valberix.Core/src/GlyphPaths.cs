using System.Text.Json;

namespace Valberix.Core;

/// <summary>
/// The catalogue of glyph shapes, as the surface paths the vector renderer draws (see AESTHETIC.md, “the marks”).
/// </summary>
/// <remarks>
/// The paths live in the embedded <c>agent-marks.json</c> resource, read once on first use.
/// </remarks>
public static class GlyphPaths
{
    /// <summary>The outer shape's path for one kind.</summary>
    public static string Outline(GlyphKind kind) => Table.Value[kind].Outline;

    /// <summary>The core shape's path for one kind.</summary>
    public static string Core(GlyphKind kind) => Table.Value[kind].Core;

    /// <summary>Loads the committed table. A missing or incomplete resource is an error naming what the library lacks.</summary>
    private static Dictionary<GlyphKind, (string Outline, string Core)> Load()
    {
        var assembly = typeof(GlyphPaths).Assembly;
        // The lookup needs the exact manifest name. If it is absent, this throws rather than
        // returning an empty table.
        using var stream = assembly.GetManifestResourceStream("agent-marks.json") ?? throw new InvalidOperationException("the library carries no agent-marks.json");
        using var document = JsonDocument.Parse(stream);
        var table = new Dictionary<GlyphKind, (string Outline, string Core)>();
        foreach (var shape in document.RootElement.GetProperty("shapes").EnumerateArray())
        {
            // An unrecognised kind name throws here. A repeated kind overwrites the earlier entry
            // and leaves the count short.
            var kind = Enum.Parse<GlyphKind>(shape.GetProperty("kind").GetString()!, ignoreCase: true);
            table[kind] = (shape.GetProperty("outline").GetString()!, shape.GetProperty("core").GetString()!);
        }

        // Every kind committed to the catalogue carries its two paths; the renderers index the table directly.
        return table.Count == Enum.GetValues<GlyphKind>().Length
            ? table
            : throw new InvalidDataException("agent-marks.json does not hold every kind");
    }

    /// <summary>
    /// In Lazy's default thread-safe mode, Load runs once. If it throws, every later access
    /// rethrows the same exception.
    /// </summary>
    private static readonly Lazy<Dictionary<GlyphKind, (string Outline, string Core)>> Table = new(Load);
}
