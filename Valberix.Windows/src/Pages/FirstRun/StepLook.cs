using Valberix.Core;
using Valberix.Windows.Marks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages.FirstRun;

// What one wizard step is built from: its column of mark, words and controls (StepColumn), what the
// steps are handed (StepHost), and the sizes and icons they share.
internal static class StepLook
{
    // The widths the steps use, and the sizes and gap their pieces are measured by.
    public const double Width = 460;
    /// <summary>
    /// Each step gives its StepColumn one of these widths.
    /// </summary>
    public const double CardsWidth = 540;
    public const double ReportsWidth = 700;
    public const double WelcomeWidth = 800;
    public const double FieldWidth = 380;
    public const double Mark = 48;
    /// <summary>
    /// Each size sits on a taller line: the title is 22 on 28, the text 15 on 21. StepColumn
    /// centres the title in its line using half the difference, (28 − 22) / 2 = 3.
    /// </summary>
    public const double Title = 22, TitleLine = 28, Text = 15, TextLine = 21;
    public const double Gap = 18;
    /// <summary>
    /// Glyph codes for the Segoe Fluent Icons font that Glyph sets; they draw only through that
    /// font.
    /// </summary>
    public const string ChevronLeft = "\uE76B";
    public const string ChevronRight = "\uE76C";
    public const string Bug = "\uEBE8";
    public const string Send = "\uE724";
    public const string Cancel = "\uE711";
    public const string CheckMark = "\uE73E";
    // A mark's edge and a plain button's fill.
    public static readonly global::Windows.UI.Color TileEdge = Look.White(0.09);
    public static readonly global::Windows.UI.Color ButtonFill = Look.Rgb(242, 242, 242);

    // One centered words block.
    public static TextBlock Words(
        string words,
        Brush? brush = null,
        double size = 15,
        double line = 21,
        bool semibold = false,
        bool heavy = false)
    {
        // TextAlignment centres the wrapped lines within the block, and HorizontalAlignment
        // centres the block in its parent. Both are needed.
        TextBlock label = Look.Words(words, size, line, brush, semibold, true, heavy: heavy);
        label.TextAlignment = TextAlignment.Center;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        return label;
    }

    // A mark sitting on the wizard's near-white square.
    public static Border Tile(UIElement mark, double side = Mark, double corner = 12.5) => new()
    {
        Width = side,
        Height = side,
        CornerRadius = new CornerRadius(corner),
        Background = Look.SurfaceBrush,
        BorderBrush = Look.Brush(TileEdge),
        BorderThickness = new Thickness(1),
        Child = mark,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    // One WinUI glyph, in the product's text colour unless a brush is given; it takes no pointer input.
    public static FontIcon Glyph(string glyph, double size, Brush? brush = null) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontFamily = new FontFamily("Segoe Fluent Icons"),
        Foreground = brush ?? Look.Text,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
    };

    // The agent's own mark, drawn for its name in the ready state.
    public static AgentGlyph AgentMark(string name, double side) => Look.Glyph(
        MarkLook.Of(GlyphLook.Team([name])[name], AgentState.Online, false),
        side);

    // Parses path data into a Geometry, the way XAML would.
    public static Geometry Geometry(string data) =>
        (Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Geometry), data);
}
