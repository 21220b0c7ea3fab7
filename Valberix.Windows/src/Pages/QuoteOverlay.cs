/*
 * Turns text selected in read-only message blocks into quotes with an optional reply. Attach wires
 * each block's selection events and right-click menu into this coordinator. A non-empty selection
 * shows a floating Quote pill, and the pill or the menu's Quote item opens a reply card in a
 * separate popup. Committing builds a ChatQuote and passes it to the onAdd callback. Both popups,
 * and the last excerpt, anchor and selection rectangle, are shared by every attached block, so
 * only one pill and one reply card exist at a time.
 */
using Windows.Foundation;
using Valberix.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI;

namespace Valberix.Windows.Pages;

/// <summary>
/// The quote-selection + reply flow, shared by every surface that shows
/// assistant prose. Each message body is a read-only, selectable
/// <see cref="TextBlock"/>; this coordinator wires the right-click menu and
/// the floating popovers.
///
/// Selection → one pill at the selection: right-click the selection for
/// Copy / Quote, or click the pill for the keyboard-first path — the reply
/// popover mints a <see cref="ChatQuote"/> and hands it to the page. Both
/// popovers float in their own <see cref="Popup"/> layers, so opening one
/// never disturbs the selection underneath.
/// </summary>
internal sealed class QuoteOverlay
{
    private static readonly Color MenuFill = Color.FromArgb(255, 44, 44, 44);
    private static readonly Color LinkColor = Color.FromArgb(255, 143, 136, 255);

    private readonly Action<ChatQuote> onAdd;
    private readonly Action onFocusComposer;
    private readonly Func<bool> canQuote;
    /// <summary>
    /// The pill has no light dismiss, so it stays open until a selection change, a quote action or
    /// Hide closes it. The reply card light-dismisses when the user clicks outside it.
    /// </summary>
    private readonly Popup pillPopup = new() { IsLightDismissEnabled = false };
    private readonly Popup replyPopup = new() { IsLightDismissEnabled = true };

    /// <summary>
    /// These are stored when the pill is shown, so the pill's click handler opens the reply for the
    /// excerpt and position captured then rather than reading the block again.
    /// </summary>
    private string? activeExcerpt;
    private FrameworkElement? activeAnchor;
    private Rect activeSelectionRect;

    /// <param name="canQuote">
    /// Whether a selection may become a quote right now. Copy is offered
    /// regardless.
    /// </param>
    public QuoteOverlay(
        Action<ChatQuote> onAdd, Action onFocusComposer, Func<bool> canQuote)
    {
        this.onAdd = onAdd;
        this.onFocusComposer = onFocusComposer;
        this.canQuote = canQuote;
    }

    public void Attach(TextBlock block)
    {
        // The tag marks blocks that are already wired, so calling Attach again on the same block
        // returns here and does not add duplicate handlers or a second menu.
        if (block.Tag is "quotable") return;
        block.Tag = "quotable";
        block.SelectionChanged += (_, _) => OnSelectionChanged(block);

        // Right-click a selection for Copy / Quote — the native gesture.
        var menu = new MenuFlyout();
        var copy = new MenuFlyoutItem { Text = "Copy" };
        copy.Click += (_, _) =>
        {
            if (!string.IsNullOrEmpty(block.SelectedText))
                ClipboardText.Copy(block.SelectedText);
        };
        var quote = new MenuFlyoutItem { Text = "Quote" };
        quote.Click += (_, _) =>
        {
            // canQuote is checked again on click because it can change between the menu opening
            // and the item being chosen.
            if (!canQuote()) return;
            var excerpt = ChatQuote.NormalizeExcerpt(block.SelectedText);
            if (excerpt.Length == 0) return;
            var rect = SelectionRectInRoot(block);
            OpenReplyPopover(excerpt, block, rect);
        };
        menu.Opening += (_, _) =>
        {
            // Both states are recomputed on every opening because the selection and canQuote can
            // change between openings. Copy stays in the menu and is only disabled, while Quote is
            // hidden when it cannot apply.
            bool can = canQuote()
                && ChatQuote.NormalizeExcerpt(block.SelectedText).Length > 0;
            copy.IsEnabled = !string.IsNullOrEmpty(block.SelectedText);
            quote.Visibility = can ? Visibility.Visible : Visibility.Collapsed;
        };
        menu.Items.Add(copy);
        menu.Items.Add(quote);
        block.ContextFlyout = menu;
    }

    /// <summary>Close any open pill / popover, e.g. when the page disappears.</summary>
    public void Hide()
    {
        // Closing the popups leaves the stored excerpt and anchor in place; a later selection
        // change overwrites them.
        pillPopup.IsOpen = false;
        replyPopup.IsOpen = false;
    }

    /// <summary>
    /// Each selection change either places the pill for the new selection or closes it.
    /// </summary>
    private void OnSelectionChanged(TextBlock block)
    {
        // No pill while a reply popover is open — the selection going away
        // (e.g. the reply's own focus moving) must not close it.
        if (!canQuote() || replyPopup.IsOpen)
        {
            pillPopup.IsOpen = false;
            return;
        }
        var excerpt = ChatQuote.NormalizeExcerpt(block.SelectedText);
        // A block without a XamlRoot is not in a live visual tree, so there is nothing to position
        // the pill against.
        if (excerpt.Length == 0 || block.XamlRoot is null)
        {
            pillPopup.IsOpen = false;
            return;
        }
        activeExcerpt = excerpt;
        activeAnchor = block;
        activeSelectionRect = SelectionRectInRoot(block);
        ShowPill(block.XamlRoot, activeSelectionRect);
    }

    private void ShowPill(XamlRoot root, Rect rect)
    {
        var label = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    Text = "“", FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Look.Brush(LinkColor),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    Text = "Quote", FontSize = 12.5,
                    FontWeight = FontWeights.Medium,
                    Foreground = Look.Text,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        // A new pill is built on every selection change and replaces the popup's previous child.
        // IsTabStop is false so the pill does not join keyboard focus order.
        var pill = new Button
        {
            Content = label,
            Padding = new Thickness(10, 5, 12, 5),
            CornerRadius = new CornerRadius(15),
            Background = Look.Brush(MenuFill),
            BorderBrush = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            IsTabStop = false,
        };
        pill.Click += (_, _) =>
        {
            if (activeExcerpt is { } excerpt && activeAnchor is { } anchor)
                OpenReplyPopover(excerpt, anchor, activeSelectionRect);
        };

        // Popup offsets are in root coordinates, which is why the selection rect is transformed to
        // root space first.
        pillPopup.XamlRoot = root;
        pillPopup.Child = pill;
        var size = root.Size;
        // The pill is treated as 84 wide and centred on the selection, with a 12 margin on each
        // side. For example, a selection at X=100 with Width=60 gives 130 - 42 = 88. Max(12, ...)
        // keeps the upper bound valid when the root is narrower than the pill.
        double left = Math.Clamp(
            rect.X + rect.Width / 2 - 42,
            12, Math.Max(12, size.Width - 84 - 12));
        // The pill is treated as 30 tall and sits 8 above the selection. If that would come within
        // 12 of the top, for example rect.Y = 20 gives -18, it goes 8 below the selection instead,
        // capped so it stays 12 above the bottom edge.
        double above = rect.Y - 30 - 8;
        double y = above >= 12
            ? above
            : Math.Min(size.Height - 30 - 12, rect.Bottom + 8);
        pillPopup.HorizontalOffset = left;
        pillPopup.VerticalOffset = y;
        pillPopup.IsOpen = true;
    }

    private void OpenReplyPopover(
        string excerpt, FrameworkElement anchor, Rect rect)
    {
        // The pill is closed first so the two popups never show together; OnSelectionChanged also
        // keeps it closed while the reply is open.
        pillPopup.IsOpen = false;
        var root = anchor.XamlRoot;
        if (root is null) return;

        var quoteText = new TextBlock
        {
            Text = excerpt, FontSize = 12,
            Foreground = Look.Muted,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var quoteBar = new Rectangle
        {
            Width = 2,
            Fill = Look.Brush(LinkColor),
            RadiusX = 1, RadiusY = 1,
        };
        var quoteCard = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 5, 8, 5),
            Child = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                },
                Children = { quoteBar },
            },
        };
        // The text goes in the star column next to the accent bar, so long excerpts wrap to at
        // most two lines and end in an ellipsis.
        Grid.SetColumn(quoteText, 1);
        ((Grid)quoteCard.Child).Children.Add(quoteText);

        var input = new TextBox
        {
            PlaceholderText = "Add your reply…",
            PlaceholderForeground = Look.Muted,
            FontSize = 13.5,
            FontFamily = Look.TextFont,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Look.Brush(Look.ComposerFill),
            BorderBrush = Look.Brush(Look.Accent),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
        };
        var add = new Button
        {
            Content = "Add", Height = 32,
            Padding = new Thickness(13, 0, 13, 0),
            CornerRadius = new CornerRadius(16),
            Background = Look.Text,
            Foreground = Look.CanvasBrush,
            FontSize = 12.5, FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Bottom,
        };

        // The popup closes before onAdd runs, whether or not a quote is made. When ChatQuote.Make
        // returns null, nothing is added.
        void Commit()
        {
            var reply = BoxDraft.Lines(input.Text).Trim();
            replyPopup.IsOpen = false;
            var quote = ChatQuote.Make(excerpt, reply);
            if (quote is not null)
            {
                onAdd(quote);
                // Quote-only → straight on to the composer.
                if (quote.Reply.Length == 0)
                    onFocusComposer();
            }
        }

        // This runs on Loaded so it can read the Padding and BorderThickness the TextBox has at
        // that point.
        void UpdateInputMetrics()
        {
            // The whole native editor, including its border, stays four rows max.
            input.MaxHeight = ComposerKeys.BoxMost(
                ComposerKeys.Line(input.FontSize), 4)
                + input.Padding.Top + input.Padding.Bottom
                + input.BorderThickness.Top + input.BorderThickness.Bottom;
        }

        add.Click += (_, _) => Commit();
        // Track IME composition so its Enter is not taken as a commit.
        bool composing = false;
        input.TextCompositionStarted += (_, _) => composing = true;
        input.TextCompositionEnded += (_, _) => composing = false;
        // Ending IME work with the field already unfocused has no ended
        // event left to read either.
        input.LostFocus += (_, _) => composing = false;
        input.Loaded += (_, _) => UpdateInputMetrics();
        // PreviewKeyDown runs before the TextBox handles the key. This matters because
        // AcceptsReturn is true, so Enter would otherwise insert a newline instead of committing.
        input.PreviewKeyDown += (_, e) =>
        {
            // Plain Enter commits.
            if (Field.Enter(input, true, composing, e)) Commit();
        };
        input.KeyDown += (_, e) =>
        {
            // Handled stops Escape from travelling further up the tree once it has closed the
            // card.
            if (e.Key == VirtualKey.Escape)
            {
                e.Handled = true;
                replyPopup.IsOpen = false;
            }
        };

        var actionRow = new Grid
        {
            ColumnSpacing = 7,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Children = { input },
        };
        Grid.SetColumn(add, 1);
        actionRow.Children.Add(add);

        var hintRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Children =
            {
                new TextBlock { Text = "Enter adds to composer · Esc cancels", FontSize = 11.5, Foreground = Look.Muted },
            },
        };
        var rightHint = new TextBlock
        {
            Text = "Leave blank to quote only", FontSize = 11.5,
            Foreground = Look.Muted,
        };
        Grid.SetColumn(rightHint, 1);
        hintRow.Children.Add(rightHint);

        var rootSize = root.Size;
        // The card is at most 420 wide and at least 280. For example, a root 400 wide gives 368.
        // Below a root width of 312 the 280 floor wins, and the left clamp then pins the card 12
        // from the left edge.
        var width = Math.Min(420, Math.Max(280, rootSize.Width - 32));
        var card = new Border
        {
            Width = width,
            Background = Look.Brush(MenuFill),
            BorderBrush = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10),
            Child = new StackPanel
            {
                Spacing = 8,
                Children = { quoteCard, actionRow, hintRow },
            },
        };

        replyPopup.XamlRoot = root;
        // Each open builds a new card and replaces the previous one, so the handlers above belong
        // only to this card.
        replyPopup.Child = card;

        // Placement around the selection is left to the shared composer rule.
        var most = 132 + 3 * ComposerKeys.Line(input.FontSize);

        // Placement uses the selection's top and bottom in root space, the root height, the card's
        // current height and the limit most; ComposerKeys.ReplyCardTop decides the final top.
        double AnchorTop(double height)
        {
            return ComposerKeys.ReplyCardTop(
                rect.Y, rect.Bottom, rootSize.Height, height, most);
        }

        double left = Math.Clamp(
            rect.X + rect.Width / 2 - width / 2,
            12, Math.Max(12, rootSize.Width - width - 12));
        replyPopup.HorizontalOffset = left;
        // 132 is the starting height estimate, used until the card reports its real size.
        replyPopup.VerticalOffset = AnchorTop(132);
        // The card resizes after opening (paste, growth); re-place it each time.
        card.SizeChanged += (_, e) =>
            replyPopup.VerticalOffset = AnchorTop(e.NewSize.Height);
        replyPopup.IsOpen = true;
        // Focus moves into the reply box, which can clear the selection. The replyPopup.IsOpen
        // check in OnSelectionChanged keeps that change from reopening the pill.
        input.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// The selection's bounds in root space, taken from the character rects
    /// at both ends of the range. If the range cannot be measured, falls
    /// back to the whole block.
    /// </summary>
    private static Rect SelectionRectInRoot(TextBlock block)
    {
        try
        {
            // SelectionStart is measured forward and SelectionEnd backward, so each rect covers
            // the character inside the selection. When there is no start pointer, a band 20 tall
            // across the block's width is used instead.
            var start = block.SelectionStart?.GetCharacterRect(LogicalDirection.Forward)
                        ?? new Rect(0, 0, block.ActualWidth, 20);
            var end = block.SelectionEnd?.GetCharacterRect(LogicalDirection.Backward)
                      ?? start;
            double x = Math.Min(start.Left, end.Left);
            double y = Math.Min(start.Top, end.Top);
            double right = Math.Max(start.Right, end.Right);
            double bottom = Math.Max(start.Bottom, end.Bottom);
            // The minimum size of 12 by 18 keeps the rect usable for centring and placement when
            // the measured span collapses to a line or a point.
            var acc = new Rect(x, y, Math.Max(12, right - x), Math.Max(18, bottom - y));
            // TransformToVisual(null) maps the rect from block-local coordinates into the window
            // root's coordinate space.
            return block.TransformToVisual(null).TransformBounds(acc);
        }
        catch
        {
            // If measuring fails, the whole block's bounds are used, at least 40 by 20, so popups
            // still have a position to anchor to.
            return block.TransformToVisual(null).TransformBounds(
                new Rect(0, 0, Math.Max(40, block.ActualWidth), Math.Max(20, block.ActualHeight)));
        }
    }
}
