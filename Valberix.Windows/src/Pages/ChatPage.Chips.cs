/*
 * Builds a quote chip whose look depends on one editing flag: Render discards and rebuilds the
 * whole child grid each time that flag changes, so every control and handler is new on each
 * render. Tapping the text sets editing and re-renders with a focused TextBox. Enter, Esc or
 * losing focus calls Stop, which clears the flag, passes the reply through BoxDraft.Lines to
 * onSave unless Esc was pressed, and re-renders the read-only chip. The remove button only calls
 * onRemove with the quote's Id, and the caller decides what happens to the chip.
 */
using Valberix.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI;

namespace Valberix.Windows.Pages;

/// <summary>
/// One chip: the quoted line, with the reply typed on a second line. Tapping
/// it opens it for editing; Enter or losing focus saves the reply, Esc
/// drops the edit.
/// </summary>
internal sealed class QuoteChipView
{
    static readonly Color LinkColor = Color.FromArgb(255, 143, 136, 255);
    readonly ChatQuote item;
    readonly Action<Guid, string> onSave;
    readonly Action<Guid> onRemove;
    /// <summary>
    /// Chooses which layout Render builds; Stop clears it before saving, so only the first stop of
    /// an edit takes effect.
    /// </summary>
    bool editing;

    public Border View { get; } = new()
    {
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 5, 6, 5),
        BorderThickness = new Thickness(1),
        MaxWidth = 360,
    };

    public QuoteChipView(ChatQuote item, Action<Guid, string> onSave, Action<Guid> onRemove)
    {
        this.item = item;
        this.onSave = onSave;
        this.onRemove = onRemove;
        // Render runs here so View has content as soon as the chip is constructed.
        Render();
    }

    /// <summary>
    /// Builds a new grid on each call and swaps it into View.Child; nothing from the previous
    /// render is reused.
    /// </summary>
    void Render()
    {
        View.Background = editing ? Look.Brush(Color.FromArgb(255, 44, 44, 44)) : Look.SurfaceBrush;
        View.BorderBrush = editing
            ? new SolidColorBrush(Color.FromArgb(115, 143, 136, 255))
            : new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));

        var mark = new Rectangle
        {
            Width = 2, Fill = Look.Brush(LinkColor),
            RadiusX = 1, RadiusY = 1, Margin = new Thickness(0, 1, 0, 1),
        };

        var stack = new StackPanel { Spacing = editing ? 4 : 1 };
        stack.Children.Add(new TextBlock
        {
            Text = "“" + item.Quote + "”",
            FontSize = 12, Foreground = Look.Muted,
            MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis,
        });

        TextBox? box = null;
        if (editing)
        {
            box = new TextBox
            {
                Text = item.Reply,
                PlaceholderText = "Add your reply…", PlaceholderForeground = Look.Muted,
                FontSize = 13, FontFamily = Look.TextFont,
                MinWidth = 180,
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                Background = Look.Brush(Look.ComposerFill), BorderBrush = Look.Brush(Look.Accent),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            };
            // Set while an input method composes text, so Field.Enter can leave a Return to it.
            var composing = false;
            void Stop(bool save)
            {
                // Enter, Esc and LostFocus can each reach this for the same box; the guard makes
                // any call after the first a no-op, so the reply is saved at most once per edit.
                if (!editing) return;
                editing = false;
                if (save)
                {
                    onSave(item.Id, BoxDraft.Lines(box!.Text));
                }
                Render();
            }
            box.TextCompositionStarted += (_, _) => composing = true;
            box.TextCompositionEnded += (_, _) => composing = false;
            // Caps the height at four lines: with FontSize 13, Line gives 13 × 4 / 3 ≈ 17.33 and
            // BoxMost gives ≈ 69.33, and the padding and the 1-pixel top and bottom borders are
            // added to that.
            box.Loaded += (_, _) =>
                box.MaxHeight = ComposerKeys.BoxMost(ComposerKeys.Line(box.FontSize), 4)
                    + box.Padding.Top + box.Padding.Bottom + box.BorderThickness.Top + box.BorderThickness.Bottom;
            box.PreviewKeyDown += (_, e) =>
            {
                if (Field.Enter(box, true, composing, e))
                {
                    Stop(save: true);
                }
            };
            box.KeyDown += (_, e) =>
            {
                if (e.Key == VirtualKey.Escape)
                {
                    e.Handled = true;
                    Stop(save: false);
                }
            };
            // Losing focus keeps the draft.
            box.LostFocus += (_, _) =>
            {
                // Resets the flag because the box no longer has focus.
                composing = false;
                Stop(save: true);
            };
            stack.Children.Add(box);
        }
        else if (item.Reply.Length > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = item.Reply, FontSize = 13, Foreground = Look.Text,
                MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }

        var remove = new Button
        {
            Width = 20, Height = 20, Padding = new Thickness(0), CornerRadius = new CornerRadius(10),
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            Content = new TextBlock
            {
                Text = "×", FontSize = 13, Foreground = Look.Muted,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
            IsTabStop = false, VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(remove, "Remove quote");
        remove.Click += (_, _) => onRemove(item.Id);

        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(mark);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        Grid.SetColumn(remove, 2);
        grid.Children.Add(remove);
        View.Child = grid;

        if (!editing)
        {
            // Only the text column starts editing; the remove button sits in its own column.
            stack.Tapped += (_, _) => { editing = true; Render(); };
        }
        else if (box is not null)
        {
            box.Focus(FocusState.Programmatic);
            // Puts the caret after the existing reply.
            box.SelectionStart = box.Text.Length;
        }
    }
}
