using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Valberix.Core;

/// <summary>
/// The DalbeTo icon catalog (dalbeto-icons.json, embedded in the library): glyphs in a 24 square,
/// each built from named layers.
/// </summary>
/// <remarks>
/// Each icon's geometry is read from that JSON into DalbeToParts at first access and held
/// for the process — a pure reading of a pinned document: the same DalbeToParts, byte for byte,
/// whenever the catalog is read.
/// </remarks>
public static partial class DalbeToIcons
{
    public const string Schema = "valberix.dalbeto.icons.v1";

    /// <summary>The square every glyph is drawn in, in its own units.</summary>
    public const double Side = 24.0;

    /// <summary>The hairline stroke width, in the glyph's own units.</summary>
    public const double ContourWidth = 0.75;

    /// <summary>The app's fade, in seconds.</summary>
    public const double FadeSeconds = 0.2;

    /// <summary>How far a rest colour is brightened for contrast (see Brighter).</summary>
    public const double ContrastBoost = 0.14;

    /// <summary>The gradient's ends, in the catalog's own units.</summary>
    public static readonly (double From, double To) GradientStart = (4, 2);
    public static readonly (double From, double To) GradientEnd = (20, 22);

    /// <summary>#B0AEBE, the body's stroke.</summary>
    private static readonly Rgb BodyLine = Hex("#B0AEBE");

    /// <summary>#191A1E, the green-lit accent's stroke.</summary>
    private static readonly Rgb GreenLitLine = Hex("#191A1E");

    /// <summary>
    /// Class names match ordinally, so "SF-Body" names no layer.
    /// </summary>
    private static readonly Dictionary<string, DalbeToLayer> Layers = new(StringComparer.Ordinal)
    {
        ["sf-body"] = DalbeToLayer.Body,
        ["sf-body-dim"] = DalbeToLayer.BodyDim,
        ["sf-body-stroke"] = DalbeToLayer.BodyStroke,
        ["sf-sheen"] = DalbeToLayer.Sheen,
        ["sf-cut"] = DalbeToLayer.Cut,
        ["sf-cut-stroke"] = DalbeToLayer.CutStroke,
        ["sf-accent"] = DalbeToLayer.Accent,
        ["sf-accent-stroke"] = DalbeToLayer.AccentStroke,
    };

    /// <summary>The glyphs, in id order.</summary>
    public static IReadOnlyList<DalbeToIcon> All => Catalog.Value.Icons;

    /// <summary>The glyph with one id.</summary>
    public static DalbeToIcon Of(DalbeToIconId id) => Catalog.Value.Icons[(int)id];

    /// <summary>The closed palette.</summary>
    public static DalbeToPalette Palette => Catalog.Value.Palette;

    /// <summary>The safe area, as the catalog gives it.</summary>
    public static (double X, double Y, double Width, double Height) SafeArea => Catalog.Value.SafeArea;

    /// <summary>The reduced-motion duration, in seconds.</summary>
    public static double ReduceMotionSeconds => Catalog.Value.ReduceMotionSeconds;

    /// <summary>
    /// What a layer is painted with: its fill, its opacity, and its stroke width where it is a stroked layer.
    /// </summary>
    public static DalbeToPaint Paint(
        DalbeToLayer layer, DalbeToTone tone, bool lit = false, bool contrast = false)
    {
        var palette = Palette;
        (Rgb Top, Rgb Bottom) rest = contrast
            ? (Brighter(palette.Rest.Violet, ContrastBoost), Brighter(palette.Rest.Indigo, ContrastBoost))
            : palette.Rest;
        // A lit layer takes its tone's pair unchanged. Contrast brightens only the rest pair, and
        // both ends by the same points.
        var baseFill = lit ? palette.Lit(tone) : rest;

        // The default arm is AccentStroke. The dark GreenLitLine is chosen only when lit and the
        // tone is Green.
        return layer switch
        {
            DalbeToLayer.Body => new DalbeToPaint(baseFill.Top, baseFill.Bottom, 1, 0),
            DalbeToLayer.BodyDim => new DalbeToPaint(palette.Secondary, palette.SecondaryOpacity, 0),
            DalbeToLayer.BodyStroke => new DalbeToPaint(BodyLine, 0.72, 2.2),
            DalbeToLayer.Sheen => new DalbeToPaint(Rgb.Grey(1), 0.22, 1.05),
            DalbeToLayer.Cut => new DalbeToPaint(palette.Cut, 1, 0),
            DalbeToLayer.CutStroke => new DalbeToPaint(palette.Cut, 1, 2.05),
            DalbeToLayer.Accent => new DalbeToPaint(Pip(tone), 1, 0),
            _ => new DalbeToPaint(lit && tone == DalbeToTone.Green ? GreenLitLine : Pip(tone), 1, 2.05),
        };
    }

    /// <summary>The accent colour of a tone.</summary>
    public static Rgb Pip(DalbeToTone tone) => tone switch
    {
        DalbeToTone.Orange => Hex("#F08C38"),
        DalbeToTone.Green => Hex("#14C371"),
        DalbeToTone.Red => Hex("#EF5350"),
        _ => Hex("#A49EFF"),
    };

    /// <summary>Whether a layer takes the contour colour.</summary>
    public static bool TakesContour(DalbeToLayer layer) => layer is DalbeToLayer.Body or DalbeToLayer.BodyDim;

    /// <summary>The contour colour: the rest gradient's top, brightened.</summary>
    public static Rgb Contour => Brighter(Palette.Rest.Violet);

    /// <summary>
    /// A colour carried up by a number of points of its own HSL lightness, and no more.
    /// </summary>
    public static Rgb Brighter(Rgb color, double points = ContrastBoost)
    {
        var (r, g, b) = (color.Red, color.Green, color.Blue);
        var maximum = Math.Max(r, Math.Max(g, b));
        var minimum = Math.Min(r, Math.Min(g, b));
        var chroma = maximum - minimum;
        var lightness = (maximum + minimum) / 2;
        // The divisor is zero only at lightness 0 or 1, and those both mean chroma is 0, which the
        // first arm catches. Min(1, …) absorbs floating-point overshoot.
        var saturation = chroma == 0 ? 0 : Math.Min(1, chroma / (1 - Math.Abs(2 * lightness - 1)));
        // C# % keeps the sign of the dividend, so the red branch adds 6 and takes the remainder
        // again to land in [0, 6). For example, (g - b) / chroma = -0.5 gives 5.5. The green
        // branch gives [1, 3) and the blue branch [3, 5).
        var hue = chroma == 0 ? 0
            : maximum == r ? ((g - b) / chroma % 6 + 6) % 6
            : maximum == g ? (b - r) / chroma + 2
            : (r - g) / chroma + 4;

        // Saturation and hue are kept and only lightness moves. Lightness stops at 1, where chroma
        // shrinks to 0 and the result is white. Red (1, 0, 0) raised by 0.14 goes from lightness
        // 0.5 to 0.64 and comes out as (1, 0.28, 0.28).
        lightness = Math.Min(1, lightness + points);

        var c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        var x = c * (1 - Math.Abs(hue % 2 - 1));
        var m = lightness - c / 2;

        // The cast truncates hue into sectors 0 to 5. The default arm is sector 5, the
        // magenta-to-red span.
        var (R, G, B) = ((int)hue switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        });

        // The clamp holds each channel in [0, 1] against rounding in the arithmetic above.
        return new Rgb(
            Math.Clamp(R + m, 0, 1),
            Math.Clamp(G + m, 0, 1),
            Math.Clamp(B + m, 0, 1));
    }

    private static Loaded Load()
    {
        // The resource name must match the manifest name exactly.
        using var stream = typeof(DalbeToIcons).Assembly.GetManifestResourceStream("dalbeto-icons.json")
            ?? throw new InvalidOperationException("the library carries no dalbeto-icons.json");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;

        // Both checks compare exact strings. A viewBox written as "0,0,24,24" fails even though it
        // describes the same square.
        if (root.GetProperty("schema").GetString() != Schema
            || root.GetProperty("viewBox").GetString() != "0 0 24 24")
            throw new InvalidDataException("dalbeto-icons.json is no catalog of valberix.dalbeto.icons.v1 in a square of 24");

        var palette = root.GetProperty("palette");

        (Rgb Top, Rgb Bottom) Pair(string name)
        {
            var pair = palette.GetProperty(name);
            // Only the first two entries of each pair are read, as top and bottom.
            return (Opaque(pair[0].GetString()!), Opaque(pair[1].GetString()!));
        }

        // secondaryFill is the only palette colour allowed an opacity. Every colour read through
        // Opaque must be fully opaque.
        var (secondary, secondaryOpacity) = Color(palette.GetProperty("secondaryFill").GetString()!);

        // There is one slot per enum value, and Of indexes by (int)id. So the DalbeToIconId
        // values must run from 0 to count - 1 with no gaps.
        var icons = new DalbeToIcon[Enum.GetValues<DalbeToIconId>().Length];

        foreach (var icon in root.GetProperty("icons").EnumerateArray())
        {
            var key = icon.GetProperty("id").GetString()!;
            // Enum.Parse also accepts numeric text such as "3", and it throws on unknown names.
            // The exact-casing check below rejects numeric keys and keys in any other casing.
            var id = Enum.Parse<DalbeToIconId>(key, ignoreCase: true);

            // The ids are the catalog's keys, camel-cased: checked here rather than trusted.
            if (icons[(int)id] != null || key != char.ToLowerInvariant(id.ToString()[0]) + id.ToString()[1..])
                throw new InvalidDataException($"dalbeto-icons.json: {key} twice, or not as DalbeToIconId names it");

            icons[(int)id] = new DalbeToIcon(
                id,
                key,
                icon.GetProperty("group").GetString()!,
                icon.GetProperty("name").GetString()!,
                Enum.Parse<DalbeToTone>(icon.GetProperty("semantic").GetString()!, ignoreCase: true),
                Parts(key, icon.GetProperty("svgMarkup").GetString()!));
        }

        var safe = root.GetProperty("safeArea");

        // An unfilled slot is reported by its enum name rather than left null.
        return new Loaded(
            icons.Select((icon, at) => icon ?? throw new InvalidDataException($"dalbeto-icons.json has no {(DalbeToIconId)at}")).ToArray(),
            new DalbeToPalette(
                Pair("restGradient"), secondary, secondaryOpacity,
                Opaque(palette.GetProperty("cutoutFill").GetString()!),
                Pair("activeViolet"), Pair("semanticOrange"), Pair("semanticGreen"), Pair("semanticRed")),
            (safe.GetProperty("x").GetDouble(), safe.GetProperty("y").GetDouble(), safe.GetProperty("width").GetDouble(), safe.GetProperty("height").GetDouble()),
            root.GetProperty("motion").GetProperty("reduceMotion").GetProperty("durationMs").GetDouble() / 1000.0);
    }

    /// <summary>An icon's parts — the elements of its svgMarkup, in document order, each closed.</summary>
    private static DalbeToPart[] Parts(string key, string markup)
    {
        // Tags only: names and their attributes. A comment, arbitrary text or an unknown element
        // fails the catalog read rather than being skipped; attributes the parts do not read,
        // such as hard-coded colours or an opacity, are ignored.
        var parts = new List<DalbeToPart>();
        // This is the open-g depth. It never goes below 0 and must be 0 at the end.
        var groups = 0;
        var cursor = 0;

        foreach (Match match in TagPattern().Matches(markup))
        {
            // A comment, or a single-quoted attribute, does not match TagPattern. It stays as text
            // between tags and fails here.
            if (!string.IsNullOrWhiteSpace(markup[cursor..match.Index]))
                throw Unreadable(key, "words between its elements");
            // The cursor is the end of the last tag, and the text after it is checked on the next
            // match or at the end.
            cursor = match.Index + match.Length;

            var name = match.Groups["name"].Value;
            // Attribute names compare ordinally. A repeated attribute makes ToDictionary throw
            // ArgumentException, not InvalidDataException.
            var attributes = AttributePattern().Matches(match.Groups["attributes"].Value)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value, StringComparer.Ordinal);

            if (match.Groups["close"].Success)
            {
                // Only g is ever opened, because every drawable element must self-close. So the
                // only valid closing tag is a g with depth above 0.
                if (name != "g" || groups == 0)
                    throw Unreadable(key, "a closing tag that opens nothing");
                groups--;
                continue;
            }

            if (name == "g")
            {
                // A group may carry no transform; a part's own rotation is baked into its geometry.
                if (match.Groups["self"].Success || attributes.ContainsKey("transform"))
                    throw Unreadable(key, "a group that it cannot draw");
                groups++;
                continue;
            }

            if (!match.Groups["self"].Success)
                throw Unreadable(key, $"a {name} with content");

            parts.Add(Part(key, name, attributes));
        }

        // A trailing non-blank tail, an unclosed g, or markup with only groups all fail. An icon
        // always has at least one part.
        if (groups != 0 || !string.IsNullOrWhiteSpace(markup[cursor..]) || parts.Count == 0)
            throw Unreadable(key, "an open group, or no part");

        return parts.ToArray();
    }

    /// <summary>One part, with its geometry and its rotation baked into it.</summary>
    private static DalbeToPart Part(string key, string element, Dictionary<string, string> attributes)
    {
        double? Given(string name) => attributes.TryGetValue(name, out var text) ? Number(text) : null;
        double Of(string name) => Given(name) ?? 0;

        // Exactly one known class names a part's layer; none, or two at once, is unreadable.
        var layers = (attributes.GetValueOrDefault("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(Layers.ContainsKey).ToArray();
        // Classes outside Layers are ignored, so "x sf-body" is one layer. "sf-body sf-body"
        // counts twice and fails.
        if (layers.Length != 1)
            throw Unreadable(key, $"a {element} in {layers.Length} layers");

        var (shape, segments) = element switch
        {
            "path" => (DalbeToShape.Path, SvgPath.Parse(attributes["d"])),
            "rect" => (DalbeToShape.Rect, SvgPath.Rect(Of("x"), Of("y"), Of("width"), Of("height"), Given("rx"), Given("ry"))),
            "circle" => (DalbeToShape.Circle, SvgPath.Ellipse(Of("cx"), Of("cy"), Of("r"), Of("r"))),
            "ellipse" => (DalbeToShape.Ellipse, SvgPath.Ellipse(Of("cx"), Of("cy"), Of("rx"), Of("ry"))),
            "polygon" => (DalbeToShape.Polygon, SvgPath.Polygon(attributes["points"])),
            _ => throw Unreadable(key, $"an element {element}"),
        };

        // A part's rotate is baked into the geometry itself.
        if (attributes.TryGetValue("transform", out var transform))
        {
            // Angle, centre x and centre y are all required. rotate(45) alone fails. A match that
            // is not a number, such as "1.2.3", fails in Number with FormatException.
            var rotation = RotatePattern().Match(transform);
            if (!rotation.Success)
                throw Unreadable(key, $"a transform other than a rotate: {transform}");
            segments = SvgPath.Rotated(segments, Number(rotation.Groups[1].Value), Number(rotation.Groups[2].Value), Number(rotation.Groups[3].Value));
        }

        return new DalbeToPart(Layers[layers[0]], shape, SvgPath.Write(segments));
    }

    /// <summary>
    /// The invariant culture keeps "1.5" from being read by the host locale's separators. Float
    /// allows a sign, a decimal point and an exponent.
    /// </summary>
    private static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static InvalidDataException Unreadable(string key, string what)
        => new($"dalbeto-icons.json: {key} has {what}");

    /// <summary>A colour as the catalog writes it: a hex, or an rgba(r, g, b, a).</summary>
    private static (Rgb Color, double Opacity) Color(string text)
    {
        if (text.StartsWith('#'))
            return (Hex(text), 1);

        var match = RgbaPattern().Match(text);
        if (!match.Success)
            throw new InvalidDataException($"dalbeto-icons.json: a colour {text}");

        // Channels are 0 to 255 and alpha is taken as written. So rgba(255, 255, 255, 0.5) gives
        // white at opacity 0.5.
        return (new Rgb(
            Number(match.Groups[1].Value) / 255,
            Number(match.Groups[2].Value) / 255,
            Number(match.Groups[3].Value) / 255),
            Number(match.Groups[4].Value));
    }

    private static Rgb Opaque(string text)
    {
        var (color, opacity) = Color(text);
        // The comparison is exact, so an alpha of "1" or "1.0" passes, while 0.99 is rejected.
        return opacity == 1 ? color : throw new InvalidDataException($"dalbeto-icons.json: a see-through colour {text}");
    }

    private static Rgb Hex(string text)
    {
        // Only #RRGGBB is accepted. Shorthand or alpha forms throw FormatException. For example,
        // #FF8000 gives (1, 128/255 ≈ 0.502, 0).
        if (text is not { Length: 7 } || text[0] != '#')
            throw new FormatException($"a colour {text}");
        var value = int.Parse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        return new Rgb(
            ((value >> 16) & 0xFF) / 255.0,
            ((value >> 8) & 0xFF) / 255.0,
            (value & 0xFF) / 255.0);
    }

    /// <summary>The tags of a svgMarkup — names and attributes only; comments and other text
    /// are not tags, so they are left for the caller to reject.</summary>
    [GeneratedRegex("""<(?<close>/)?(?<name>[a-z]+)(?<attributes>(?:\s+[a-zA-Z-]+="[^"]*")*)\s*(?<self>/)?>""", RegexOptions.CultureInvariant)]
    private static partial Regex TagPattern();

    [GeneratedRegex("([a-zA-Z-]+)=\"([^\"]*)\"", RegexOptions.CultureInvariant)]
    private static partial Regex AttributePattern();

    /// <summary>The rotation a part may carry — its one transform.</summary>
    [GeneratedRegex("""\Arotate\(\s*([-+.\d]+)[\s,]+([-+.\d]+)[\s,]+([-+.\d]+)\s*\)\z""", RegexOptions.CultureInvariant)]
    private static partial Regex RotatePattern();

    [GeneratedRegex("""\Argba\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*([.\d]+)\s*\)\z""", RegexOptions.CultureInvariant)]
    private static partial Regex RgbaPattern();

    /// <summary>
    /// Lazy's default mode runs Load once across threads. If Load throws, the same exception is
    /// cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Loaded> Catalog = new(Load);

    /// <summary>What the catalog is read into once, and no more.</summary>
    private sealed record Loaded(
        IReadOnlyList<DalbeToIcon> Icons,
        DalbeToPalette Palette,
        (double X, double Y, double Width, double Height) SafeArea,
        double ReduceMotionSeconds);
}
