using Valberix.Core;

namespace Valberix.Windows.Marks;

/// <summary>
/// A provider's logo turned into a colourless coverage mask: each pixel's grey value is read
/// against the logo's tones, so a value at the clear tone is see-through and one at the solid tone
/// fully covered (either way round), times the pixel's own alpha.
/// </summary>
internal static class ProviderGlyph
{
    /// <summary>The mask of straight-alpha BGRA pixels; null when they don't hold the size given.</summary>
    public static GlyphMask? Mask(byte[] bgra, int width, int height, GlyphTones tones)
    {
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4 || tones.Clear == tones.Solid)
            return null;
        var opacity = new byte[width * height];
        for (var i = 0; i < opacity.Length; i++)
        {
            double b = bgra[i * 4], g = bgra[i * 4 + 1], r = bgra[i * 4 + 2], a = bgra[i * 4 + 3];
            // Rec. 709 luma of the pixel's own colour.
            var grey = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            var cover = Math.Clamp((grey - tones.Clear) / (tones.Solid - tones.Clear), 0, 1);
            opacity[i] = (byte)Math.Round(cover * a, MidpointRounding.AwayFromZero);
        }
        return new GlyphMask(width, height, opacity);
    }
}
