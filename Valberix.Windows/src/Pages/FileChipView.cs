/*
 * Builds WinUI views for files from core models. A compact chip shows a badge, the name and status
 * words, and optional action buttons. A tile shows a picture preview, a fixed-size placeholder or
 * a document card, all wrapped in one tappable button. Both views read their look from the model
 * once, in the constructor, and pass user actions back through caller-supplied delegates. The chip
 * reports both of its buttons through a single callback and tells them apart with a bool.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Valberix.Core;
using Valberix.Windows.Marks;

namespace Valberix.Windows.Pages;

/// <summary>A compact file chip: thumbnail or document icon, the file's name and status words, and
/// optional buttons to send it again or take it out.</summary>
internal sealed class FileChipView : Grid
{
    /// <summary>
    /// act receives the chip plus true for send again or false for take out; with act null no
    /// buttons are made and the actions column stays empty, and thumb being null selects the
    /// document icon instead of an image.
    /// </summary>
    public FileChipView(FileChip chip, Action<FileChip, bool> act, ImageSource? thumb = null)
    {
        Background = Look.SelectBrush; CornerRadius = new CornerRadius(4);
        Padding = new Thickness(8, 6, 8, 6); MaxWidth = 190;
        // The badge and action columns size to their content and the star column gives the text
        // whatever is left, so with MaxWidth 190 and 8+8 padding the row has at most 174 to share.
        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // UniformToFill scales a thumbnail to cover the whole 26 by 26 square, cropping whatever
        // overhangs rather than leaving bars.
        FrameworkElement badge = thumb is null
            ? Icons.Of(Icons.Document, Look.Brush(Look.Accent))
            : new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(4),
                Child = new Image { Source = thumb, Stretch = Stretch.UniformToFill } };
        badge.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(badge);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Look.Words(chip.File.Name, 12, 16));
        text.Children.Add(Look.Words(chip.Words, 12, 16,
                   chip.WordsAreWarning ? Look.Orange : Look.Muted));
        Grid.SetColumn(text, 1);
        g.Children.Add(text);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Each handler captures this chip, so the shared callback knows which file was acted on;
        // send again is added before take out, so it sits to its left.
        if (act is not null && chip.ShowsSendAgain)
        {
            var b = Buttons.IconOnly(Icons.Refresh, chip.SendAgainHover, 20, 12, Look.Muted);
            b.Click += (_, _) => act(chip, true); actions.Children.Add(b);
        }
        if (act is not null && chip.ShowsTakeOut)
        {
            var b = Buttons.IconOnly(Icons.Dismiss12, chip.TakeOutHover, 20, 12, Look.Muted);
            b.Click += (_, _) => act(chip, false); actions.Children.Add(b);
        }
        Grid.SetColumn(actions, 2);
        g.Children.Add(actions);
        Children.Add(g);
        // Screen readers hear only the file name, not the status words.
        AutomationProperties.SetName(this, chip.File.Name);
    }
}

/// <summary>A file tile: the picture's preview, a placeholder while the picture is read, or a
/// document card. Tapping the tile opens the file.</summary>
internal sealed class FileTileView : Grid
{
    /// <summary>
    /// open fires on any tap of the tile, while again is only wired to the read-again button on a
    /// picture that has no image yet.
    /// </summary>
    public FileTileView(FileTile tile, ImageSource? picture, Action<FileTile> open, Action<FileTile> again)
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        UIElement visual;
        if (tile.IsPicture && picture is not null)
        {
            // Border and image are both capped at 373 by 210 and Uniform keeps the aspect ratio,
            // so for example a 746 by 210 picture shows at 373 by 105.
            visual = new Border { CornerRadius = new CornerRadius(8), MaxWidth = 373,
                MaxHeight = 210,
                Child = new Image { Source = picture, Stretch = Stretch.Uniform,
                    MaxWidth = 373, MaxHeight = 210 } };
        }
        else if (tile.IsPicture)
        {
            // Preserve the picture's own footprint while its file restores instead of changing shape
            // when the full image arrives and moving the list beneath it.
            var placeholder = Look.Words(tile.Reading ? tile.ReadingWords : tile.Words, 12, 16,
                tile.WordsAreWarning ? Look.Orange : Look.Muted);
            placeholder.HorizontalAlignment = HorizontalAlignment.Center;
            placeholder.VerticalAlignment = VerticalAlignment.Center;
            // The fixed size equals the preview's caps, so a picture that reaches both limits
            // takes exactly the space the placeholder held.
            var loading = new Grid { Width = 373, Height = 210,
                CornerRadius = new CornerRadius(8), Background = Look.SelectBrush,
                Children = { placeholder } };
            if (tile.ShowsReadAgain)
            {
                // The button shares the grid cell with the centred words and is overlaid at the
                // bottom centre, 16 above the edge.
                var b = Buttons.IconOnly(Icons.Refresh, tile.ReadAgainHover, 32, 16);
                b.HorizontalAlignment = HorizontalAlignment.Center; b.VerticalAlignment = VerticalAlignment.Bottom;
                b.Margin = new Thickness(0, 0, 0, 16);
                b.Click += (_, _) => again(tile);
                loading.Children.Add(b);
            }
            visual = loading;
        }
        else
        {
            // MinWidth 180 keeps a card with a short name from shrinking below a usable tap
            // target.
            var card = new Grid { ColumnSpacing = 9, MinWidth = 180, Padding = new Thickness(10, 7, 10, 7),
                CornerRadius = new CornerRadius(4), Background = Look.SelectBrush };
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement badge = Icons.Of(Icons.Document, Look.Brush(Look.Accent));
            badge.VerticalAlignment = VerticalAlignment.Center;
            card.Children.Add(badge);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Look.Words(tile.Name, 12, 16));
            text.Children.Add(Look.Words(tile.Words, 12, 16,
                tile.WordsAreWarning ? Look.Orange : Look.Muted));
            Grid.SetColumn(text, 1);
            card.Children.Add(text);
            visual = card;
        }
        // Whichever visual was chosen becomes the content of a single button, so all three forms
        // open the file the same way.
        var button = new Button { Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Right, Content = visual };
        // The tooltip shows the tile's hover words, while the accessible name set below uses its
        // plain name.
        ToolTipService.SetToolTip(button, tile.Hover);
        AutomationProperties.SetName(button, tile.Name);
        button.Click += (_, _) => open(tile);
        Children.Add(button);
    }
}
