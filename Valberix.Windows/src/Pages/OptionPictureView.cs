/*
 * Builds a square card whose whole face is one button that opens whatever tile the `current`
 * callback returns at click time. `Show` fills the card from a tile and an optional picture: the
 * picture when there is one, otherwise the tile's words and, where the tile allows it, a
 * read-again button. Layout sizes the card from its available width alone, so the card is always
 * as tall as it is wide.
 */
using Valberix.Core;
using Valberix.Remote;
using Valberix.Windows.Marks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Display;
using Environment = System.Environment;

namespace Valberix.Windows.Pages;

/// <summary>
/// A square picture card: the whole face opens the current tile, words stand in when there is no picture, and a
/// read-again button offers a retry for a tile whose picture failed.
/// </summary>
internal sealed class OptionPictureView : Panel
{
    public OptionPictureView(Func<FileTile> current, Action<FileTile> open, Action<FileTile> again)
    {
        words.HorizontalAlignment = HorizontalAlignment.Center;
        words.VerticalAlignment = VerticalAlignment.Center;
        read = Buttons.IconOnly(Icons.Refresh, "", 32, 16, null);
        read.HorizontalAlignment = HorizontalAlignment.Center;
        read.VerticalAlignment = VerticalAlignment.Bottom;
        read.Margin = new Thickness(0, 0, 0, 16);
        // Read-again acts on the tile last passed to `Show`, not on `current()`. Before the first
        // `Show` the tile is null and a click does nothing.
        read.Click += (_, _) => { if (tile is not null) { again(tile); } };

        Button b = new()
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            CornerRadius = new CornerRadius(8),
            Content = new Grid
            {
                Children =
                {
                    new Border { CornerRadius = new CornerRadius(8), Background = Look.SelectBrush, Child = image },
                    words,
                    read,
                },
            },
        };
        // Kept in a field so `Show` can set the face's hover text and name, and so measure and
        // arrange can size it.
        face = b;
        b.Click += (_, _) => { if (current() is { } t) { open(t); } };
        Children.Add(b);
    }

    private readonly Button face;

    /// <summary>Inside the face, at its bottom.</summary>
    private readonly Button read;

    private FileTile tile;

    private readonly Image image = new() { Stretch = Stretch.Uniform };

    private readonly TextBlock words = Look.Words("", 12, 16, Look.Muted);
    public void Show(FileTile next, ImageSource picture)
    {
        tile = next;
        image.Source = picture;
        image.Visibility = picture is null ? Visibility.Collapsed : Visibility.Visible;
        // While the tile is still reading, its reading words replace its usual words.
        words.Text = next.Reading ? next.ReadingWords : next.Words;
        words.Foreground = next.WordsAreWarning ? Look.Orange : Look.Muted;
        words.Visibility = picture is null ? Visibility.Visible : Visibility.Collapsed;
        // Read-again needs both a missing picture and the tile's consent. A loaded picture hides
        // it, whatever the tile says.
        read.Visibility = picture is null && next.ShowsReadAgain ? Visibility.Visible : Visibility.Collapsed;
        ToolTipService.SetToolTip(read, next.ReadAgainHover);
        AutomationProperties.SetName(read, next.ReadAgainHover);
        ToolTipService.SetToolTip(face, next.Hover);
        AutomationProperties.SetName(face, next.Name);
    }

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width gives 0, so the card collapses to 0×0 in a horizontal stack. A width
        // of 120 gives a 120×120 card.
        double side = double.IsFinite(available.Width) ? available.Width : 0;
        face.Measure(new Size(side, side));
        return new Size(side, side);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // The width serves as the height too, so any extra height in the final size is left
        // unused.
        face.Arrange(new Rect(0, 0, final.Width, final.Width));
        return new Size(final.Width, final.Width);
    }
}
