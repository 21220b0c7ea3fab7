using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Valberix.Core;
using Valberix.Windows.Pages;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Valberix.Windows.Marks;

/// <summary>
/// The action glyphs: each a filled outline in the square it was drawn for (16 unless its name says
/// otherwise), and <see cref="Of(Icon, Brush, double)"/>, which draws one at a size and in an ink.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Shared outlines are joined to glyph data by plain concatenation. The path mini-language
    /// fills even-odd by default, so here the inner circle of radius 5 cuts a hole in the outer one
    /// of radius 6, leaving a ring 1 unit wide. Any figure added later that overlaps another is cut
    /// out too, not doubled.
    /// </summary>
    const string Ring16 = "M8 2a6 6 0 1 0 0 12A6 6 0 0 0 8 2Zm0 1a5 5 0 1 1 0 10A5 5 0 0 1 8 3Z";
    /// <summary>
    /// The page outline with its folded corner. Figures appended after it start with their own M,
    /// so they parse as further subpaths.
    /// </summary>
    const string Page16 = "M5 1h4.5L13 4.5V13a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V3a2 2 0 0 1 2-2Zm0 1a1 1 0 0 0-1 1v10a1 1 0 0 0 1 1h6a1 1 0 0 0 1-1V5.5H9.5A1.5 1.5 0 0 1 8 4V2Zm4 .21V4a.5.5 0 0 0 .5.5h1.79Z";

    /// <summary>
    /// The first argument is the square the data was drawn in. Of sizes the Path to that square, so
    /// the Viewbox scales the whole square and keeps its margins, not just the outline's bounds.
    /// </summary>
    public static readonly Icon ArrowDown = new(16, "M8 2a.5.5 0 0 1 .5.5v9.79l3.65-3.64a.5.5 0 0 1 .7.7l-4.5 4.5a.5.5 0 0 1-.7 0l-4.5-4.5a.5.5 0 1 1 .7-.7l3.65 3.64V2.5A.5.5 0 0 1 8 2Z");
    public static readonly Icon BackArrow = new(16, "M7.35 3.15a.5.5 0 0 1 0 .7L3.71 7.5h9.79a.5.5 0 0 1 0 1H3.71l3.64 3.65a.5.5 0 0 1-.7.7l-4.5-4.5a.5.5 0 0 1 0-.7l4.5-4.5a.5.5 0 0 1 .7 0Z");
    public static readonly Icon Check = new(16, "M13.35 4.15a.5.5 0 0 1 0 .7l-7 7a.5.5 0 0 1-.7 0l-3-3a.5.5 0 1 1 .7-.7L6 10.79l6.65-6.64a.5.5 0 0 1 .7 0Z");
    /// <summary>
    /// Ring16 on its own.
    /// </summary>
    public static readonly Icon Circle = new(16, Ring16);
    /// <summary>
    /// The check sits inside the ring's hole and does not touch the ring, so both parts stay
    /// filled.
    /// </summary>
    public static readonly Icon CheckCircle = new(16, Ring16 + "M10.85 6.15a.5.5 0 0 1 0 .7l-3 3a.5.5 0 0 1-.7 0l-1.5-1.5a.5.5 0 1 1 .7-.7L7.5 8.79l2.65-2.64a.5.5 0 0 1 .7 0Z");
    /// <summary>
    /// Drawn on a 20 grid with its own ring, so Ring16 cannot be reused here; Of scales it by size
    /// / 20.
    /// </summary>
    public static readonly Icon CheckCircle20 = new(20, "M10 2a8 8 0 1 0 0 16a8 8 0 0 0 0-16Zm0 1a7 7 0 1 1 0 14a7 7 0 0 1 0-14Zm3.35 4.65a.5.5 0 0 1 0 .7l-4 4a.5.5 0 0 1-.7 0l-2-2a.5.5 0 1 1 .7-.7L9 11.29l3.65-3.64a.5.5 0 0 1 .7 0Z");
    public static readonly Icon ChevronDown = new(16, "M3.15 5.65a.5.5 0 0 1 .7 0L8 9.79l4.15-4.14a.5.5 0 0 1 .7.7l-4.5 4.5a.5.5 0 0 1-.7 0l-4.5-4.5a.5.5 0 0 1 0-.7Z");
    public static readonly Icon ChevronRight = new(16, "M5.65 3.15a.5.5 0 0 0 0 .7L9.79 8l-4.14 4.15a.5.5 0 0 0 .7.7l4.5-4.5a.5.5 0 0 0 0-.7l-4.5-4.5a.5.5 0 0 0-.7 0");
    public static readonly Icon Child = new(16, "M4 2.5a.5.5 0 0 1 1 0V8a2 2 0 0 0 2 2h5.29l-1.64-1.65a.5.5 0 0 1 .7-.7l2.5 2.5a.5.5 0 0 1 0 .7l-2.5 2.5a.5.5 0 0 1-.7-.7L12.29 11H7a3 3 0 0 1-3-3Z");
    public static readonly Icon Clock = new(16, Ring16 + "M7.5 4.5a.5.5 0 0 1 1 0V8h2a.5.5 0 0 1 0 1H8a.5.5 0 0 1-.5-.5Z");
    public static readonly Icon Console = new(16, "M2 4a2 2 0 0 1 2-2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2Zm2-1a1 1 0 0 0-1 1v8a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1V4a1 1 0 0 0-1-1Zm.65 2.65a.5.5 0 0 1 .7 0l2 2a.5.5 0 0 1 0 .7l-2 2a.5.5 0 0 1-.7-.7L6.29 8 4.65 6.35a.5.5 0 0 1 0-.7ZM8 10h3.5a.5.5 0 0 1 0 1H8a.5.5 0 0 1 0-1Z");
    public static readonly Icon Copy16 = new(16, "M5 3a2 2 0 0 1 2-2h5a2 2 0 0 1 2 2v7a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2Zm2-1a1 1 0 0 0-1 1v7a1 1 0 0 0 1 1h5a1 1 0 0 0 1-1V3a1 1 0 0 0-1-1ZM3 5a1 1 0 0 1 1-1v6.5A2.5 2.5 0 0 0 6.5 13H11a1 1 0 0 1-1 1H6.5A3.5 3.5 0 0 1 3 10.5Z");
    public static readonly Icon Desktop = new(16, "M2 4a2 2 0 0 1 2-2h8a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2Zm2-1a1 1 0 0 0-1 1v5a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1V4a1 1 0 0 0-1-1ZM5.5 13h5a.5.5 0 0 1 0 1h-5a.5.5 0 0 1 0-1Z");
    /// <summary>
    /// Drawn on a 12 grid: at size 16 it is scaled by 16 / 12, about 1.33.
    /// </summary>
    public static readonly Icon Dismiss12 = new(12, "M2.15 2.15a.5.5 0 0 1 .7 0L6 5.29l3.15-3.14a.5.5 0 1 1 .7.7L6.71 6l3.14 3.15a.5.5 0 0 1-.7.7L6 6.71 2.85 9.85a.5.5 0 0 1-.7-.7L5.29 6 2.15 2.85a.5.5 0 0 1 0-.7Z");
    public static readonly Icon Dismiss16 = new(16, "M3.15 3.15a.5.5 0 0 1 .7 0L8 7.29l4.15-4.14a.5.5 0 0 1 .7.7L8.71 8l4.14 4.15a.5.5 0 0 1-.7.7L8 8.71l-4.15 4.14a.5.5 0 0 1-.7-.7L7.29 8 3.15 3.85a.5.5 0 0 1 0-.7Z");
    public static readonly Icon Document = new(16, Page16);
    /// <summary>
    /// Each text line is a 1-unit bar below the fold, with a gap of 1 between the bars.
    /// </summary>
    public static readonly Icon DocumentText = new(16, Page16 + "M6 8h4a.5.5 0 0 1 0 1H6a.5.5 0 0 1 0-1Zm0 2h4a.5.5 0 0 1 0 1H6a.5.5 0 0 1 0-1Z");
    public static readonly Icon Earlier = new(16, "M8 2A6 6 0 1 1 2.35 10l.94-.33A5 5 0 1 0 3.85 5.5H5.5a.5.5 0 0 1 0 1h-3a.5.5 0 0 1-.5-.5V3a.5.5 0 0 1 1 0v1.53A6 6 0 0 1 8 2Zm-.5 2.5a.5.5 0 0 1 1 0V8h2a.5.5 0 0 1 0 1H8a.5.5 0 0 1-.5-.5Z");
    public static readonly Icon Edit = new(16, "M11.15 1.85a1.9 1.9 0 0 1 2.7 2.7l-8.2 8.2a1 1 0 0 1-.46.26l-3 .8a.5.5 0 0 1-.61-.61l.8-3a1 1 0 0 1 .26-.46Zm2 .7a.9.9 0 0 0-1.3 0L3.7 10.7l-.5 1.9 1.9-.5 8.15-8.15a.9.9 0 0 0 0-1.3Z");
    public static readonly Icon ErrorCircle = new(16, Ring16 + "M7.5 4.5a.5.5 0 0 1 1 0v4a.5.5 0 0 1-1 0ZM8 10a.75.75 0 1 1 0 1.5A.75.75 0 0 1 8 10Z");
    public static readonly Icon Globe = new(16, Ring16 + "M7.5 3.1h1v9.8h-1ZM3.1 7.5h9.8v1H3.1ZM8 3a2.5 5 0 1 1 0 10A2.5 5 0 0 1 8 3Zm0 1a1.5 4 0 1 0 0 8A1.5 4 0 0 0 8 4Z");
    public static readonly Icon Hand = new(16, "M6 2.5a1 1 0 0 1 2 0V7h.5V3.5a1 1 0 0 1 2 0V7h.5V4.5a1 1 0 0 1 2 0V10a5 5 0 0 1-5 5 4.5 4.5 0 0 1-3.7-2L2.3 10.3a1 1 0 0 1 1.6-1.2L5.5 11V2.5Z");
    public static readonly Icon Hint = new(16, Ring16 + "M8 5.5a2.5 2.5 0 1 1 0 5A2.5 2.5 0 0 1 8 5.5Z");
    public static readonly Icon Hourglass = new(16, "M4 1.5h8a.5.5 0 0 1 0 1h-.5v1.3a3.5 3.5 0 0 1-1.54 2.9L8.9 8l1.06 1.3A3.5 3.5 0 0 1 11.5 12.2v1.3h.5a.5.5 0 0 1 0 1H4a.5.5 0 0 1 0-1h.5v-1.3a3.5 3.5 0 0 1 1.54-2.9L7.1 8 6.04 6.7A3.5 3.5 0 0 1 4.5 3.8V2.5H4a.5.5 0 0 1 0-1Zm1.5 1v1.3a2.5 2.5 0 0 0 1.1 2.08L8 7.36l1.4-1.48a2.5 2.5 0 0 0 1.1-2.08V2.5Zm2.5 6.14L6.6 10.12a2.5 2.5 0 0 0-1.1 2.08v1.3h5v-1.3a2.5 2.5 0 0 0-1.1-2.08Z");
    public static readonly Icon Image = new(16, "M2 4a2 2 0 0 1 2-2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2Zm2-1a1 1 0 0 0-1 1v7.29l2.65-2.64a.5.5 0 0 1 .7 0L8 10.29l2.65-2.64a.5.5 0 0 1 .7 0L13 9.29V4a1 1 0 0 0-1-1Zm6.5 1.5a1 1 0 1 1 0 2 1 1 0 0 1 0-2Z");
    public static readonly Icon OpenThread = new(16, "M9 2.5a.5.5 0 0 1 .5-.5h4a.5.5 0 0 1 .5.5v4a.5.5 0 0 1-1 0V3.71L8.35 8.35a.5.5 0 1 1-.7-.7L12.29 3H9.5a.5.5 0 0 1-.5-.5ZM4 4a1 1 0 0 0-1 1v7a1 1 0 0 0 1 1h7a1 1 0 0 0 1-1V9.5a.5.5 0 0 1 1 0V12a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h2.5a.5.5 0 0 1 0 1Z");
    public static readonly Icon Pause = new(16, "M4.5 2.5h2a.5.5 0 0 1 .5.5v10a.5.5 0 0 1-.5.5h-2A.5.5 0 0 1 4 13V3a.5.5 0 0 1 .5-.5Zm5 0h2a.5.5 0 0 1 .5.5v10a.5.5 0 0 1-.5.5h-2A.5.5 0 0 1 9 13V3a.5.5 0 0 1 .5-.5Z");
    public static readonly Icon PauseCircle = new(16, Ring16 + "M6 5.5h1v5H6Zm3 0h1v5H9Z");
    public static readonly Icon Play = new(16, "M5 3.1a.6.6 0 0 1 .9-.52l7.3 4.9a.6.6 0 0 1 0 1.04l-7.3 4.9A.6.6 0 0 1 5 12.9Z");
    public static readonly Icon Refresh = new(16, "M8 2a6 6 0 0 1 4.5 2.03V2.5a.5.5 0 0 1 1 0v3a.5.5 0 0 1-.5.5h-3a.5.5 0 0 1 0-1h1.96A5 5 0 1 0 13 8a.5.5 0 0 1 1 0A6 6 0 1 1 8 2Z");
    public static readonly Icon Search = new(16, "M6.5 2a4.5 4.5 0 0 1 3.52 7.31l3.83 3.84a.5.5 0 0 1-.7.7l-3.84-3.83A4.5 4.5 0 1 1 6.5 2Zm0 1a3.5 3.5 0 1 0 0 7 3.5 3.5 0 0 0 0-7Z");
    public static readonly Icon ShieldCheck = new(16, "M8 1.5c1.6 1.1 3.3 1.7 5.1 1.8a.5.5 0 0 1 .4.5V7c0 3.3-1.8 5.7-5.3 7.46a.5.5 0 0 1-.4 0C4.3 12.7 2.5 10.3 2.5 7V3.8a.5.5 0 0 1 .4-.5C4.7 3.2 6.4 2.6 8 1.5Zm0 1.2C6.5 3.6 5 4.1 3.5 4.3V7c0 2.8 1.5 4.8 4.5 6.4 3-1.6 4.5-3.6 4.5-6.4V4.3C11 4.1 9.5 3.6 8 2.7Zm2.35 3.45a.5.5 0 0 1 0 .7l-2.5 2.5a.5.5 0 0 1-.7 0l-1.5-1.5a.5.5 0 1 1 .7-.7L7.5 8.29l2.15-2.14a.5.5 0 0 1 .7 0Z");
    public static readonly Icon Sparkle = new(16, "M8 1.5c.4 2.9 2.1 4.6 5 5-2.9.4-4.6 2.1-5 5-.4-2.9-2.1-4.6-5-5 2.9-.4 4.6-2.1 5-5Zm4.5 8.5c.15 1.1.8 1.75 1.9 1.9-1.1.15-1.75.8-1.9 1.9-.15-1.1-.8-1.75-1.9-1.9 1.1-.15 1.75-.8 1.9-1.9Z");
    public static readonly Icon Steps = new(16, "M3 3.25a.75.75 0 1 1 0 1.5.75.75 0 0 1 0-1.5ZM5.5 3.5h8a.5.5 0 0 1 0 1h-8a.5.5 0 0 1 0-1ZM3 7.25a.75.75 0 1 1 0 1.5.75.75 0 0 1 0-1.5ZM5.5 7.5h8a.5.5 0 0 1 0 1h-8a.5.5 0 0 1 0-1ZM3 11.25a.75.75 0 1 1 0 1.5.75.75 0 0 1 0-1.5ZM5.5 11.5h8a.5.5 0 0 1 0 1h-8a.5.5 0 0 1 0-1Z");
    public static readonly Icon Stop = new(16, "M4.5 3h7A1.5 1.5 0 0 1 13 4.5v7a1.5 1.5 0 0 1-1.5 1.5h-7A1.5 1.5 0 0 1 3 11.5v-7A1.5 1.5 0 0 1 4.5 3Z");
    public static readonly Icon Warning = new(16, "M7.13 2.5a1 1 0 0 1 1.74 0l5.5 9.5a1 1 0 0 1-.87 1.5h-11a1 1 0 0 1-.87-1.5Zm.87.5L2.5 12.5h11ZM7.5 6a.5.5 0 0 1 1 0v3a.5.5 0 0 1-1 0Zm.5 4.25a.75.75 0 1 1 0 1.5.75.75 0 0 1 0-1.5Z");

    /// <summary>The glyph drawn at size pixels square, filled with ink.</summary>
    public static FrameworkElement Of(Icon icon, Brush ink, double size) => new Viewbox
    {
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        IsHitTestVisible = false,
        Child = new Path
        {
            Width = icon.Side,
            Height = icon.Side,
            Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), icon.Data),
            Fill = ink,
        },
    };

    /// <summary>The glyph in the text colour.</summary>
    public static FrameworkElement Of(Icon icon, double size) => Of(icon, Look.Text, size);

    /// <summary>The glyph at 16.</summary>
    public static FrameworkElement Of(Icon icon, Brush ink) => Of(icon, ink, 16);

    /// <summary>
    /// A chat app's mark: its white glyph on a disc of the app's own colour, or of ink where one is given.
    /// </summary>
    public static FrameworkElement Of(ChatBrand brand, double size, Brush? ink = null)
    {
        // Every brand but Telegram falls to the discard arm. A new ChatBrand value shows this
        // second mark until it gets an arm of its own.
        var (colour, glyph) = brand switch
        {
            ChatBrand.Telegram => (Look.Rgb(0x2A, 0xAB, 0xEE),
                "M3.6 7.7 11.9 4.5c.4-.15.75.1.62.7l-1.4 6.6c-.1.47-.4.58-.8.36L8.2 10.6l-1.05 1c-.12.12-.22.22-.45.22l.16-2.2 4-3.62c.17-.15-.04-.24-.27-.09L5.65 9 3.5 8.33c-.47-.15-.48-.47.1-.63Z"),
            _ => (Look.Rgb(0x25, 0xD3, 0x66),
                "M6 4.5c.3 0 .5.1.6.4l.5 1.2c.1.2 0 .4-.1.6l-.4.5c.4.8 1.1 1.5 1.9 1.9l.5-.4c.2-.1.4-.2.6-.1l1.2.5c.3.1.4.3.4.6v.8c0 .5-.4.9-.9.9C7.2 11.4 4.6 8.8 4.6 5.4c0-.5.4-.9.9-.9Z"),
        };
        // Both children fill the same cell at size. The disc is added first, so the glyph (drawn
        // on a 16 grid) sits on top. Neither one takes pointer input.
        return new Grid
        {
            Width = size,
            Height = size,
            IsHitTestVisible = false,
            Children =
            {
                new Ellipse { Fill = ink ?? Look.Brush(colour) },
                Of(new Icon(16, glyph), Look.Brush(Look.White(1)), size),
            },
        };
    }
}
