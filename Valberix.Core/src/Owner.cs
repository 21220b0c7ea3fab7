namespace Valberix.Core;

/// <summary>How an owner message should be framed on the human's own screens — one rule for
/// every client. <see cref="OwnerHand.Of"/> decides it from the account's features and the hand
/// a queued request was written with; without the feature, and for the human's own hands, a
/// message stays unmarked.</summary>
public sealed record HandLook(bool Outlined, AiMark? Mark)
{
    /// <summary>
    /// Not outlined and without a mark. This is the rendering used whenever Of declines to mark.
    /// </summary>
    public static readonly HandLook His = new(false, null);

    /// <summary>The voice reads what the human's screen shows, so a marked line opens with the
    /// mark's speakable name — "Sent by your AI session: …" once per line, never per chunk.</summary>
    public string Spoken(string text) =>
        !Outlined ? "You: " + text :
        Mark.HasValue ? "Sent by your AI session: " + text :
        text;
}

public static class OwnerHand
{
    /// <summary>The /feature value an account carries when its clients render marked hands.</summary>
    public const string Feature = "message_hands";

    /// <summary>
    /// Must match the prefix HandLook.Spoken writes, which spells the same words out separately.
    /// </summary>
    public const string Words = "Sent by your AI session";

    /// <summary>Hands the human writes with directly; these are never outlined.</summary>
    private static readonly HashSet<string> HisHands = new(StringComparer.Ordinal) { "app", "device", "chat" };

    /// <summary>The marked view of a request: HisHands never; accounts without the feature (or
    /// no features listed) fall back to classic unmarked rendering; otherwise the hand is outlined,
    /// and a tool's hand carries its runtime's mark (<see cref="MarkOf"/>).</summary>
    public static HandLook Of(IReadOnlyList<string>? features, string? hand, string? runtime)
    {
        // The checks short-circuit in this order, so a null hand or a missing feature returns the
        // unmarked look before the hand is examined. Hand names compare case-sensitively.
        if (hand is null || features is null || !features.Contains(Feature) || HisHands.Contains(hand))
            return HandLook.His;
        // Any hand outside HisHands is outlined. Only "tool" gets a mark, and an unknown runtime
        // leaves it outlined without one.
        return new HandLook(true, hand == "tool" ? MarkOf(runtime) : null);
    }

    /// <summary>
    /// Runtime names match exactly and case-sensitively; anything else yields no mark.
    /// </summary>
    public static AiMark? MarkOf(string? runtime) => runtime switch
    {
        "claude-code" => AiMark.Claude,
        "codex" => AiMark.Codex,
        "grok" => AiMark.Grok,
        "opencode" => AiMark.OpenCode,
        _ => null
    };

    /// <summary>
    /// Any mark without its own arm, OpenCode included, takes the opencode-mark image, and Tones
    /// falls back the same way. A new AiMark needs arms in both.
    /// </summary>
    public static string Logo(AiMark mark) => mark switch
    {
        AiMark.Claude => "claude",
        AiMark.Codex => "codex",
        AiMark.Grok => "grok",
        _ => "opencode-mark"
    };

    public static string LogoResource(AiMark mark) => $"Valberix.Windows.Assets.{Logo(mark)}.png";

    /// <summary>Clear/solid alpha pair per mark: Codex clear 215 / solid 170, OpenCode clear 40 /
    /// solid 215, Claude clear 170 / solid 215, Grok clear 90 / solid 150.</summary>
    public static GlyphTones Tones(AiMark mark) => mark switch
    {
        AiMark.Claude => new GlyphTones(170.0, 215.0),
        AiMark.Codex => new GlyphTones(215.0, 170.0),
        AiMark.Grok => new GlyphTones(90.0, 150.0),
        _ => new GlyphTones(40.0, 215.0)
    };
}

/// <summary>Clear and solid alpha per 8-bit code value (alpha = value / 255).</summary>
public readonly record struct GlyphTones(double Clear, double Solid);

/// <summary>Converts layout units to physical pixels at a display scale.</summary>
public static class ScreenPixels
{
    /// <summary>Snaps a unit extent to the nearest whole physical pixel at the scale, returned in
    /// units.</summary>
    public static double Whole(double units, double scale) => Math.Round(units * scale, MidpointRounding.AwayFromZero) / scale;

    /// <summary>Physical pixel count spanning a unit extent: a side, a stroke. Floored at 1
    /// — a half-unit side at 100% scale must neither vanish nor go negative.</summary>
    public static int Side(double units, double scale) => Math.Max(1, (int)Math.Round(units * scale, MidpointRounding.AwayFromZero));
}

/// <summary>A glyph's coverage shape: one opacity byte per pixel, the source's own edge-soft
/// antialiasing preserved. Colorless on purpose — a caller paints it with its own ink through
/// <see cref="Bgra"/>. <see cref="Scaled"/> fits a render target's side.</summary>
public sealed record GlyphMask(int Width, int Height, byte[] Opacity)
{
    /// <summary>Mask coverage shape with chosen color, pre-multiplied BGRA.</summary>
    public byte[] Bgra(byte r, byte g, byte b)
    {
        // Opacity must hold Width × Height bytes. The output is B, G, R, A per pixel.
        var bgra = new byte[Width * Height * 4];
        for (var i = 0; i < Opacity.Length; i++)
        {
            // Adding 127 rounds to the nearest value. Color 200 at alpha 128 gives (25600 + 127) /
            // 255 = 100. Alpha 255 leaves the color unchanged, and alpha 0 yields 0.
            var a = (int)Opacity[i];
            // Premultiplied byte = color*alpha/255, rounded.
            bgra[i * 4] = (byte)((b * a + 127) / 255);
            bgra[i * 4 + 1] = (byte)((g * a + 127) / 255);
            bgra[i * 4 + 2] = (byte)((r * a + 127) / 255);
            bgra[i * 4 + 3] = (byte)a;
        }
        return bgra;
    }

    /// <summary>The glyph at a render target: the longer edge shrinks to <paramref name="side"/>
    /// when larger — the mask's own aspect preserved and never enlarged — with <b>box filtering</b>
    /// (area-weighted average over the covered source pixels). A non-positive side returns the
    /// mask unchanged.</summary>
    public GlyphMask Scaled(int side)
    {
        // A mask that already fits is returned as the same instance, not a copy.
        if (side <= 0 || (Width <= side && Height <= side))
            return this;
        // Example: 48×24 at side 16 gives factor 1/3 and a 16×8 result, and each output pixel
        // averages a 3×3 source block.
        var factor = (double)side / Math.Max(Width, Height);
        // Floored at 1 so a thin mask keeps a row: 100×1 at side 10 would otherwise round its
        // height to 0.
        var outW = Math.Max(1, (int)Math.Round(Width * factor, MidpointRounding.AwayFromZero));
        var outH = Math.Max(1, (int)Math.Round(Height * factor, MidpointRounding.AwayFromZero));
        var scaleX = (double)Width / outW;
        var scaleY = (double)Height / outH;
        var scaled = new byte[outW * outH];
        for (var y = 0; y < outH; y++)
        {
            var top = y * scaleY;
            var bottom = top + scaleY;
            for (var x = 0; x < outW; x++)
            {
                var left = x * scaleX;
                var right = left + scaleX;
                double sum = 0;
                // The Min against Height guards the last row, where floating-point error can push
                // Ceiling(bottom) past the mask.
                for (var sy = (int)top; sy < Math.Min(Height, (int)Math.Ceiling(bottom)); sy++)
                {
                    var vert = Math.Min(bottom, sy + 1.0) - Math.Max(top, sy);
                    for (var sx = (int)left; sx < Math.Min(Width, (int)Math.Ceiling(right)); sx++)
                        sum += Opacity[sy * Width + sx] * vert * (Math.Min(right, sx + 1.0) - Math.Max(left, sx));
                }
                // The weights over one output pixel sum to scaleX × scaleY, so dividing gives the
                // average coverage, at most 255.
                scaled[y * outW + x] = (byte)Math.Round(sum / (scaleX * scaleY), MidpointRounding.AwayFromZero);
            }
        }
        return new GlyphMask(outW, outH, scaled);
    }
}

/// <summary>How the owner's lines in a need's talk and a task's guidance are framed: the one
/// <see cref="OwnerHand.Of"/> rule, read with the snapshot's features.</summary>
public static class OwnerHandLooks
{
    public static HandLook Look(NeedMessage message, MobileSnapshot? fleet) =>
        OwnerHand.Of(fleet?.UiFeatures, message.Hand, message.Runtime);

    public static HandLook Look(TaskSteer steer, MobileSnapshot? fleet) =>
        OwnerHand.Of(fleet?.UiFeatures, steer.Hand, steer.Runtime);
}
