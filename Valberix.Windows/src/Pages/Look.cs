using System;
using Valberix.Core;
using Valberix.Windows.Marks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Valberix.Windows.Pages;

/// The Windows skin: cool greys, soft violet, Segoe UI Variable.
internal static class Look
{
    public const double FormWidth = 680, ReadingWidth = 780, PageWidth = 1100;

    /// Cool greys, documented here once:
    /// canvas 25, rail 32, surface 34, chrome 37, cardfill 40, lifted 46,
    /// select 48, ComposerFill and pressed 52.
    public static readonly Color Canvas        = Rgb(25, 25, 25),
                                Rail           = Rgb(32, 32, 32),
                                Chrome         = Rgb(37, 37, 37),
                                Surface        = Rgb(34, 34, 34),
                                Select         = Rgb(48, 48, 48);
    static SolidColorBrush danger, text, muted, link, orange, green, line, cardEdge;
    static SolidColorBrush surface, chrome, rail, canvas, own, select, ownOutline, markRing, clear;

    /// Shared brushes, each created on first use.
    public static SolidColorBrush Danger        => danger        ??= new(DangerColor);
    public static SolidColorBrush Text          => text          ??= new(TextColor);
    public static SolidColorBrush Muted         => muted         ??= new(MutedColor);
    public static SolidColorBrush Link          => link          ??= new(LinkColor);
    public static SolidColorBrush Orange        => orange        ??= new(OrangeColor);
    public static SolidColorBrush Green         => green         ??= new(GreenColor);
    public static SolidColorBrush Line          => line          ??= new(White(0.065));  // divider rules
    public static SolidColorBrush CardEdge      => cardEdge      ??= new(White(0.08));   // .ui-card border rgba(255,255,255,0.08)
    public static SolidColorBrush SurfaceBrush  => surface       ??= new(Surface);
    public static SolidColorBrush ChromeBrush   => chrome        ??= new(Chrome);
    public static SolidColorBrush RailBrush     => rail          ??= new(Rail);
    public static SolidColorBrush CanvasBrush   => canvas        ??= new(Canvas);
    public static SolidColorBrush OwnBrush      => own           ??= new(Own);
    public static SolidColorBrush SelectBrush   => select        ??= new(Select);
    public static SolidColorBrush Clear         => clear         ??= new(Color.FromArgb(0, 0, 0, 0));
    public static SolidColorBrush OwnOutline    => ownOutline    ??= new(White(0.16));   // web ownbubble-outline
    public static SolidColorBrush MarkRing      => markRing      ??= new(White(0.14));   // web mark-btn ring

    /// The own bubble, filled or outlined: an outlined bubble has one hairline
    /// edge, and its padding shrinks by the border width so the text stays put.
    public static void OwnBubble(Border bubble, HandLook hand, Thickness room)
    {
        bubble.Background = hand.Outlined ? Clear : OwnBrush;
        bubble.BorderBrush = hand.Outlined ? OwnOutline : null;
        bubble.BorderThickness = new(hand.Outlined ? 1 : 0);
        // Each side shrinks by the 1px border, so outlined and filled bubbles place their text
        // identically.
        bubble.Padding = hand.Outlined
            ? new(room.Left - 1, room.Top - 1, room.Right - 1, room.Bottom - 1) : room;
    }
    public static readonly Color Ink            = Rgb(17, 18, 19);     // .ui-primary-button and send control
    public static readonly Color ComposerFill   = Rgb(52, 52, 52);
    public static readonly Color CardFill       = Rgb(40, 40, 40);     // ui-card-raised
    public static readonly Color Lifted         = Rgb(46, 46, 46);
    public static readonly Color Pressed        = Rgb(52, 52, 52);
    /// The tint when there is no mark.
    public static readonly Color Accent         = Rgb(99, 91, 255);
    /// The own bubble's fill.
    public static readonly Color Own            = Rgb(61, 61, 61);
    public static readonly Color TextColor      = Rgb(230, 230, 230);
    public static readonly Color MutedColor     = Rgb(153, 153, 153);
    public static readonly Color LinkColor      = Rgb(143, 136, 255);
    public static readonly Color OrangeColor    = Rgb(255, 159, 10);
    public static readonly Color GreenColor     = Rgb(48, 209, 88);
    public static readonly Color DangerColor    = Rgb(237, 107, 97);
    public static readonly Color DangerTint     = Color.FromArgb(46, 219, 64, 56);

    public static readonly FontFamily TextFont    = new("Segoe UI Variable Text");
    public static readonly FontFamily Display     = new("Segoe UI Variable Display");
    /// Code and key text.
    public static readonly FontFamily MonoFont    = new("Cascadia Mono, Consolas");

    /// The page heading: display face, semibold, one line.
    public static TextBlock PageTitle(string words)
    {
        // The font size is LogoSettingsSide (28) with a 36 line height, so changing the settings
        // tile side also resizes every page title.
        var title = Words(words, LogoSettingsSide, 36, semibold: true, wrap: false);
        title.FontFamily = Display;
        return title;
    }

    // --- Logo tile sides, one per placement --------

    /// The settings sidebar's logo tile.
    public const double LogoSettingsSide = 28;
    public const double LogoPaneSide = 18;
    /// Join's top mark, nothing else shares it.
    public const double LogoJoinSide = 64;
    public const double TitleNudge = 2.5;
    static SolidColorBrush plate;
    /// <summary>
    /// The corners are a quarter of the side, so the 28 tile gets 7. All tiles share one white
    /// plate brush.
    /// </summary>
    public static Border LogoTile(ImageSource logo, double side) => new()
    {
        Width = side, Height = side, CornerRadius = new(side / 4),
        Background = plate ??= new(Colors.White),
        Child = new Image { Source = logo, Stretch = Stretch.Uniform }
    };
    public static Color Rgb(byte r, byte g, byte b) => Color.FromArgb(255, r, g, b);
    /// <summary>
    /// Alpha is rounded to a byte: 0.08 gives 20, and 0.065 gives 17.
    /// </summary>
    public static Color White(double alpha) => Color.FromArgb((byte)Math.Round(alpha * 255), 255, 255, 255);
    public static SolidColorBrush Brush(Color color) => new(color);

    /// A body text block: fixed line height, text colour unless a brush is
    /// given, and an ellipsis instead of wrapping when wrap is off.
    public static TextBlock Words(string words, double size = 14, double lineHeight = 20,
                                  Brush brush = null, bool semibold = false, bool wrap = true,
                                  bool italic = false, bool heavy = false, bool mono = false,
                                  bool selectable = false, bool centered = false, bool heading = false)
    {
        // BlockLineHeight keeps every line exactly lineHeight tall whatever the font metrics.
        // Trimming only applies when wrapping is off.
        var block = new TextBlock
        {
            Text = words, FontFamily = TextFont, FontSize = size, LineHeight = lineHeight,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = brush ?? Text,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis
        };
        if (semibold) block.FontWeight = FontWeights.SemiBold;
        if (heavy) block.FontWeight = FontWeights.Bold;
        if (italic) block.FontStyle = global::Windows.UI.Text.FontStyle.Italic;
        if (mono) block.FontFamily = MonoFont;
        if (selectable) block.IsTextSelectionEnabled = true;
        if (centered) block.TextAlignment = TextAlignment.Center;
        if (heading) Microsoft.UI.Xaml.Automation.AutomationProperties.SetHeadingLevel(block,
            Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
        return block;
    }

    /// Hard-stop gradient: the edge colour down to the last pixel row, then the bottom colour.
    public static Brush FieldEdge(double height, Color bottom) => FieldEdge(height, White(0.08), bottom);
    public static Brush FieldEdge(double height, Color edge, Color bottom)
    {
        var brush = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new(0, 0), EndPoint = new(0, height)
        };
        // Two stops at the same offset make a hard edge, and Absolute mapping makes offsets
        // pixel-based: height 40 gives at = 0.975, so rows 0 to 38 are edge and the last row is
        // bottom. Height must be positive; a height of 1 gives at = 0, so the whole field is the
        // bottom colour.
        var at = (height - 1) / height;
        brush.GradientStops.Add(new GradientStop { Color = edge, Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = edge, Offset = at });
        brush.GradientStops.Add(new GradientStop { Color = bottom, Offset = at });
        brush.GradientStops.Add(new GradientStop { Color = bottom, Offset = 1 });
        return brush;
    }

    /// The surface-2 card: one edge, one fill, no drop shadow.
    public static Border Card(UIElement child, Thickness padding, Color? fill = null) => new()
    {
        Background = Brush(fill ?? Surface), BorderBrush = CardEdge,
        BorderThickness = new(1), CornerRadius = new(8), Padding = padding, Child = child
    };
    /// An agent glyph for a mark at the given side.
    public static AgentGlyph Glyph(MarkLook mark, double side) => new() { Side = side, Mark = mark };
    /// The tint pair: the mark's averaged Light+Deep colour, and white type on it
    /// when white reaches 3:1 contrast, 1.05/(gLum+0.05) >= 3, else ink.
    public static (Color Colour, Color Fill) Tint(MarkLook mark)
    {
        // sRGB channel to linear light; channels are expected in 0..1, since the result is scaled
        // by 255 into bytes.
        static double Linear(double v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        // With no mark, the accent is used, with white type.
        if (mark is null) return (Accent, Colors.White);
        var r = (mark.Light.Red + mark.Deep.Red) / 2.0;
        var g = (mark.Light.Green + mark.Deep.Green) / 2.0;
        var b = (mark.Light.Blue + mark.Deep.Blue) / 2.0;
        var luminance = 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);
        // White-on-colour contrast is (1 + 0.05) / (luminance + 0.05), so white is chosen while luminance <=
        // 0.3. A grey of 0.5 gives Linear about 0.214 and contrast about 3.98, so it takes white.
        var whiteInk = 1.05 / (luminance + 0.05) >= 3;
        return (Color.FromArgb(255, (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255)),
                whiteInk ? Colors.White : Ink);
    }

    /// <summary>
    /// This shadows Microsoft.UI.Colors inside Look, so Colors.White here always means this opaque
    /// white.
    /// </summary>
    static class Colors
    {
        public static readonly Color White = Color.FromArgb(255, 255, 255, 255);
    }
}
