/*
 * Builds the WinUI pieces that settings-style pages are made from. Page returns both the outer
 * grid to host and the inner column that callers fill with headings, cards and footers. A Card
 * wraps a StackPanel of Rows separated by Rules. Pressable and Plain give buttons that use the
 * QuietButtonStyle, which is looked up in the application resources on each call.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace Valberix.Windows.Pages;

// The pieces a settings-style page is put together from: a titled scrolling column, cards of
// rows, rules between them, and the quiet buttons that sit on a row's right.
internal static class Form
{
    /// <summary>
    /// Returns the outer grid to place on screen and the column inside its scroller. Anything added
    /// to the column scrolls vertically, and because horizontal scrolling is off it stays at the
    /// fixed 680 width on the left edge.
    /// </summary>
    public static (Grid, StackPanel) Page(string title)
    {
        StackPanel column = new() { Width = 680, HorizontalAlignment = HorizontalAlignment.Left };
        TextBlock heading = Look.PageTitle(title);
        heading.Margin = new Thickness(0, 30.5, 0, 19.5);
        column.Children.Add(heading);

        Grid page = new() { Padding = new Thickness(24, 0, 24, 0) };
        ScrollViewer scroll = new() { Content = column, HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Keeps the scroller out of the tab order, so Tab moves straight to the controls in the
        // column.
        scroll.IsTabStop = false;
        page.Children.Add(scroll);
        return (page, column);
    }

    public static TextBlock Heading(string words)
    {
        TextBlock text = Look.Words(words, 14, 20, null, true, false);
        text.Margin = new Thickness(2, 0, 0, 10);
        return text;
    }

    public static TextBlock Footer(string words)
    {
        TextBlock text = Look.Words(words, 12, 16, Look.Muted, false, true);
        text.Margin = new Thickness(2, 8, 2, 0);
        return text;
    }

    public static Border Card(StackPanel rows) => new()
    {
        Background = Look.SurfaceBrush,
        BorderBrush = Look.CardEdge,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Child = rows
    };

    /// <summary>
    /// The grid has no column definitions, so both children share one cell and are kept apart only
    /// by alignment: left sits at its natural left and right is pushed to the right edge. A right
    /// value that is not a FrameworkElement is not added.
    /// </summary>
    public static Grid Row(UIElement left, UIElement? right = null)
    {
        Grid row = new() { MinHeight = 44, Padding = new Thickness(16, 0, 16, 0) };
        if (left is FrameworkElement leftElement)
            leftElement.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(left);
        if (right is FrameworkElement rightElement)
        {
            rightElement.HorizontalAlignment = HorizontalAlignment.Right;
            rightElement.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(rightElement);
        }
        return row;
    }

    public static Border Rule() => new() { Height = 1, Background = Look.Line };

    /// <summary>
    /// The zero corner radius keeps the hover and pressed surface of the row square.
    /// </summary>
    public static Button Pressable(Grid row) => new()
    {
        Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["QuietButtonStyle"],
        CornerRadius = new CornerRadius(0),
        Content = row
    };

    public static Button Plain(string words)
    {
        Button button = new()
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Border
            {
                Height = 32,
                Padding = new Thickness(11, 0, 11, 0),
                CornerRadius = new CornerRadius(4),
                Background = Look.Brush(Look.White(0.06)),
                BorderBrush = Look.FieldEdge(32, Look.White(0.08), Look.White(0.04)),
                BorderThickness = new Thickness(1),
                Child = new TextBlock
                {
                    Text = words,
                    FontFamily = Look.TextFont,
                    FontSize = 14,
                    Foreground = Look.Text,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        // The content is a Border rather than a string, so the same words are also set as the
        // automation name for screen readers.
        AutomationProperties.SetName(button, words);
        return button;
    }

    /// <summary>
    /// Every field made here has the same faint white fill as Plain. Only the placeholder,
    /// alignment, weight, spacing and nudge vary.
    /// </summary>
    public static FieldLook TextBox(Brush? placeholder = null, bool centred = false, bool semibold = false, int spacing = 0, double? nudge = null)
        => new(Look.White(0.06), placeholder, centred, semibold, spacing, nudge);

    /// <summary>
    /// These match the Checked and Ended colours chosen in SearchCard.TaskRow.
    /// </summary>
    public static readonly global::Windows.UI.Color Green = Look.Rgb(48, 209, 88);
    public static readonly global::Windows.UI.Color Red = Look.Rgb(255, 69, 58);
}
