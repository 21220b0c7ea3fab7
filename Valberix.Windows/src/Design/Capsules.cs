using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Valberix.Windows.Marks;
using Valberix.Windows.Pages;

namespace Valberix.App.Design;

/// <summary>
/// The capsule buttons of the join screens: a fully rounded face with its words, and a glyph
/// before them where one is given. Outline is the quiet one, White the one that goes on, Danger
/// the one that takes something away.
/// </summary>
internal static class Capsules
{
    /// <summary>A hairline edge round the words.</summary>
    public static Button Outline(string words, Icon? icon = null) =>
        Capsule(words, icon, Look.Clear, Look.Text, Look.Brush(Look.White(0.24)));

    /// <summary>White, with dark words: the step forward.</summary>
    public static Button White(string words, Icon? icon = null) =>
        Capsule(words, icon, Look.Brush(Colors.White), Look.Brush(Look.Ink), null);

    /// <summary>The danger tint, with danger words.</summary>
    public static Button Danger(string words, Icon? icon = null) =>
        Capsule(words, icon, Look.Brush(Look.DangerTint), Look.Danger, null);

    static Button Capsule(string words, Icon? icon, Brush fill, Brush ink, Brush? edge)
    {
        var label = Look.Words(words, 14, 20, ink, semibold: true, wrap: false);
        label.VerticalAlignment = VerticalAlignment.Center;
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (icon is not null)
        {
            var glyph = Icons.Of(icon, ink, 16);
            glyph.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(glyph);
        }
        content.Children.Add(label);
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Content = new Border
            {
                Height = 36,
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(16, 0, 16, 0),
                Background = fill,
                BorderBrush = edge,
                BorderThickness = new Thickness(edge is null ? 0 : 1),
                Child = content,
            },
        };
        AutomationProperties.SetName(button, words);
        // A disabled capsule shows dimmed, as the other buttons do.
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.45;
        return button;
    }
}
