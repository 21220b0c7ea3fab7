using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Valberix.Windows.Fleet;
using Windows.Foundation;
using Windows.UI.ViewManagement;
namespace Valberix.Windows.Marks;

/// <summary>
/// The product mark -- a rounded violet plate with two white chevrons -- drawn on a 512-unit
/// grid and scaled to whatever size it is given.
/// </summary>
public sealed class ProductMark : Grid
{
    /// <summary>
    /// Plate colour of the default mark; the faint and header variants pass their own colours.
    /// </summary>
    public static readonly global::Windows.UI.Color Violet = global::Windows.UI.Color.FromArgb(255, 0x63, 0x5B, 0xFF);
    /// <summary>
    /// Set only by Muted, and decides which peer OnCreateAutomationPeer returns.
    /// </summary>
    private bool named;

    public ProductMark() : this(Violet, global::Windows.UI.Color.FromArgb(255, 255, 255, 255)) { }

    private ProductMark(global::Windows.UI.Color plate, global::Windows.UI.Color chevrons)
    {
        // Decorative by default, so clicks reach whatever lies beneath; Muted turns hit testing
        // back on.
        IsHitTestVisible = false;
        // The geometry is authored in 512-unit coordinates, and the Viewbox scales the whole
        // canvas to the mark's size.
        var art = new Canvas { Width = 512, Height = 512 };
        art.Children.Add(new Rectangle
        {
            Width = 512, Height = 512, RadiusX = 116, RadiusY = 116,
            Fill = new SolidColorBrush(plate),
        });
        // Stroke widths are grid units too, so they scale with the mark: at a 64-unit side the
        // upper stroke is 50 × 64 / 512 = 6.25.
        art.Children.Add(Chevron("M172 217L256 133L340 217", 50, chevrons));
        art.Children.Add(Chevron("M148 373L256 265L364 373", 62, chevrons));
        Children.Add(new Viewbox { Child = art });
    }

    /// <summary>
    /// A faint mark, and the only one that gives automation a peer of its own.
    /// </summary>
    public static ProductMark Muted(double side) => new(
        global::Windows.UI.Color.FromArgb(13, 255, 255, 255),
        global::Windows.UI.Color.FromArgb(33, 255, 255, 255))
    { Width = side, Height = side, IsHitTestVisible = true, named = true };

    /// <summary>
    /// The hub header's mark: a faint plate behind a light grey glyph.
    /// </summary>
    public static ProductMark Hub(double side) => new(
        global::Windows.UI.Color.FromArgb(18, 255, 255, 255),
        global::Windows.UI.Color.FromArgb(255, 0xD1, 0xD1, 0xD1)) { Width = side, Height = side };

    /// <summary>
    /// Only the faint mark gets a FrameworkElementAutomationPeer; the others keep the Grid's
    /// default peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
    {
        if (!named) return base.OnCreateAutomationPeer();
        return new FrameworkElementAutomationPeer(this);
    }

    /// <summary>
    /// Path data goes through the XAML converter, the same parsing a Data attribute gets in markup.
    /// </summary>
    private static Path Chevron(string data, double width, global::Windows.UI.Color ink) => new()
    {
        Data = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data),
        Stroke = new SolidColorBrush(ink), StrokeThickness = width,
        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
    };
}

/// <summary>
/// Text that shimmers: a soft highlight band sweeps across the glyphs, pass after pass.
/// The mask is the text itself: a surface of the live text masks a light gradient, and the
/// gradient's offset is animated on the composition thread.
/// </summary>
public sealed partial class ShimmerText : Grid
{
    /// <summary>
    /// Forwarded to the inner TextBlock; new text that changes its size rebuilds the band through
    /// SizeChanged.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(ShimmerText),
        new PropertyMetadata("", (d, e) => ((ShimmerText)d).words.Text = (string)e.NewValue));

    public static readonly DependencyProperty ShimmerProperty = DependencyProperty.Register(
        nameof(Shimmer), typeof(bool), typeof(ShimmerText),
        new PropertyMetadata(false, (d, _) => ((ShimmerText)d).Update()));

    /// <summary>
    /// Swaps between two application-wide brushes, so both resource keys must exist in the
    /// application's resources.
    /// </summary>
    public static readonly DependencyProperty OrangeProperty = DependencyProperty.Register(
        nameof(Orange), typeof(bool), typeof(ShimmerText), new PropertyMetadata(false,
        (d, e) => ((ShimmerText)d).words.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[
            (bool)e.NewValue ? "OrangeBrush" : "MutedBrush"]));

    /// <summary>
    /// One UISettings for every label; each label subscribes only while loaded, so this static
    /// instance doesn't keep unloaded labels alive.
    /// </summary>
    private static readonly UISettings Settings = new();

    /// <summary>
    /// Seconds per sweep.
    /// </summary>
    private const double Pass = 2.8;
    /// <summary>
    /// The gradient spans four text widths, so its clear ends still cover the whole text at both
    /// ends of the sweep.
    /// </summary>
    private const double Box = 4.0;
    /// <summary>
    /// The light fills the middle fifth of the gradient, 0.4 to 0.6, which is 0.8 text widths.
    /// </summary>
    private const double LightBegins = 2.0 / 5.0;
    private const double LightEnds = 3.0 / 5.0;

    private readonly TextBlock words;
    private SpriteVisual? band;
    private CompositionLinearGradientBrush? gradient;
    private CompositionVisualSurface? surface;
    /// <summary>
    /// Size the current band was built for; zero when there is none.
    /// </summary>
    private System.Numerics.Vector2 shown;

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public bool Shimmer { get => (bool)GetValue(ShimmerProperty); set => SetValue(ShimmerProperty, value); }
    public bool Orange { get => (bool)GetValue(OrangeProperty); set => SetValue(OrangeProperty, value); }
    /// <summary>
    /// A plain property, read only when the band is built, so a change shows after the next
    /// rebuild.
    /// </summary>
    public global::Windows.UI.Color Light { get; set; } = global::Windows.UI.Color.FromArgb(255, 230, 230, 230);

    public ShimmerText()
    {
        IsHitTestVisible = false;
        // Left alignment lets the TextBlock take its text's width and start at the grid's origin,
        // where the band is placed.
        words = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI Variable Text"),
            FontSize = 12, LineHeight = 16, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["MutedBrush"]
        };
        Children.Add(words);
        // The size is known only after layout, so this is what starts the band; the sweep has
        // to cross exactly this box.
        words.SizeChanged += (_, _) => Update();
        Loaded += (_, _) => { Settings.AnimationsEnabledChanged += AnimationsChanged; Update(); };
        Unloaded += (_, _) => { Settings.AnimationsEnabledChanged -= AnimationsChanged; Clear(); };
    }

    public TextBlock Words => words;

    /// <summary>
    /// This event may be raised off the UI thread while Update touches XAML objects, so it goes
    /// through the control's queue and is dropped when there is none.
    /// </summary>
    private void AnimationsChanged(UISettings sender, UISettingsAnimationsEnabledChangedEventArgs args)
    {
        if (DispatcherQueue is { } q)
            UiQueue.Enqueue(q, Update);
    }
}
