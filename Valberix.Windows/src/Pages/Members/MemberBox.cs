using Valberix.Windows.Pages.FirstRun;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Valberix.Windows.Pages.Members;

/// <summary>
/// The shared field language of the member screens: one frame, one accent when it is being typed in, the
/// same type everywhere, and room inside the box for the mark that belongs at its end.
/// </summary>
internal sealed class MemberBox : Grid
{
    /// <summary>
    /// A fully transparent brush, shared by every box, for the background and border states that
    /// are cleared below.
    /// </summary>
    private static readonly SolidColorBrush Clear = new(Color.FromArgb(0, 0, 0, 0));

    private readonly Border frame;

    public TextBox Box { get; }

    public MemberBox(string placeholder, double width, double height, double size, bool centred,
        bool spaced = true, UIElement? inside = null)
    {
        Width = width;
        Height = height;
        HorizontalAlignment = HorizontalAlignment.Center;

        frame = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = Look.SurfaceBrush,
            BorderThickness = new Thickness(1.5),
        };

        // With a mark inside, the right margin grows to 96 so typed text stops short of it. For
        // example, a left-aligned box with a mark gets margins of 22 on the left and 96 on the
        // right.
        Box = new PlainTextBox
        {
            FontFamily = Look.TextFont,
            FontSize = size,
            FontWeight = spaced ? FontWeights.Medium : FontWeights.Normal,
            CharacterSpacing = spaced ? 160 : 0,
            // The frame is the field: the template's own Padding, MinHeight and border are cleared along with
            // its every border and background, so the box is exactly the height the screen asked for and
            // never grows a second frame inside it. The text is kept clear of both ends by its own margins.
            Padding = new Thickness(0),
            MinHeight = 0,
            BorderThickness = new Thickness(0),
            Background = Clear,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = centred ? TextAlignment.Center : TextAlignment.Left,
            Margin = new Thickness(centred ? 12 : 22, 0, inside == null ? (centred ? 12 : 22) : 96, 0),
            AcceptsReturn = false,
            TextWrapping = TextWrapping.NoWrap,
            PlaceholderText = placeholder,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            PlaceholderForeground = Look.Muted,
        };
        // The box also paints its own frame states, one set per state, and every one of them is cleared — so
        // all the ways of being focused, hovered or disabled read as one.
        foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            Box.Resources["TextControlBackground" + state] = Clear;
            Box.Resources["TextControlBorderBrush" + state] = Clear;
            Box.Resources["TextControlForeground" + state] = Look.Text;
            Box.Resources["TextControlPlaceholderForeground" + state] = Look.Muted;
        }
        // The border thicknesses are not per-state keys in the loop above, so the resting and
        // focused ones are zeroed here.
        Box.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        Box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        // The box has no visible label, so the placeholder doubles as its accessible name.
        AutomationProperties.SetName(Box, placeholder);
        Box.GotFocus += (_, _) => Paint();
        Box.LostFocus += (_, _) => Paint();

        // Grid draws children in the order they are added: the frame goes behind the box, and the
        // mark goes on top of both.
        Children.Add(frame);
        Children.Add(Box);
        if (inside is FrameworkElement mark)
        {
            mark.HorizontalAlignment = HorizontalAlignment.Right;
            mark.VerticalAlignment = VerticalAlignment.Center;
            mark.Margin = new Thickness(0, 0, 10, 0);
            Children.Add(mark);
        }
        // The first paint gives the frame its resting edge; until then it has no border brush.
        Paint();
    }

    private void Paint()
    {
        // Keyboard, pointer and programmatic focus all count as focused.
        frame.BorderBrush = Box.FocusState != FocusState.Unfocused ? Look.Brush(Look.Accent) : Look.Brush(Look.White(0.10));
    }
}
