/*
 * Turns a message's parsed blocks into WinUI elements, one per block, stacked in a panel with
 * measured gaps between them. Of walks the blocks and hands each to Block, which picks a layout by
 * kind. Text-bearing kinds go through Valued, which makes a selectable TextBlock and fills it with
 * FillValues. FillValues splits inline-marked text into runs and adds highlighters for code runs
 * and value chips, and hyperlinks for allowed links. The Mono face and CodeGround brush are shared
 * statics reused by every block built here.
 */
using System.Collections.Generic;
using Valberix.Core;
using Valberix.Windows;
using Valberix.Windows.Marks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Application = Microsoft.UI.Xaml.Application;
using UIColor = global::Windows.UI.Color;
using UIFontStyle = global::Windows.UI.Text.FontStyle;
using UITextDecorations = global::Windows.UI.Text.TextDecorations;

namespace Valberix.Windows.Pages;

// A message's blocks laid out as elements, shared by the live conversation and
// the permanent record: headings, text, code with its own scroll and copy, lists
// hanging their marker, tables scrolling as a whole. The two measures are the two
// places a message is read.
internal static class Blocks
{
    /// <summary>
    /// One shared monospace family, used both for whole code blocks and for inline code runs.
    /// </summary>
    static readonly FontFamily Mono = new("Consolas");
    /// <summary>
    /// An opaque dark grey used as the highlight behind inline code runs that are not value chips.
    /// </summary>
    static readonly Brush CodeGround = new SolidColorBrush(UIColor.FromArgb(255, 48, 48, 48));

    /// <summary>
    /// Size and Line are the body font size and line height, Code and CodeLine the same for code,
    /// Heading the heading size, and BlockGap and ItemGap the space above a block and between
    /// consecutive list items.
    /// </summary>
    internal sealed record Measure(
        double Size, double Line, double BlockGap, double ItemGap, double Code, double CodeLine, double Heading)
    {
        public static readonly Measure Chat = new(14, 22, 21, 10, 12.5, 17, 15.5);
        public static readonly Measure Step = new(15, 23, 9, 9, 13.5, 18, 15);
    }

    /// <summary>
    /// Line height for a table's header row; body rows use 20.
    /// </summary>
    public const double LineHeight = 22;

    /// <summary>
    /// A script turns off both copy buttons and inline values, since both are masked with !script
    /// below; a null measure falls back to Chat.
    /// </summary>
    public static StackPanel Of(IReadOnlyList<MessageBlock> blocks, string text, bool script = false,
        Measure measure = null, bool card = false, bool copies = false, bool centred = false,
        IReadOnlyList<ValueList<CardValue>> values = null, bool inBubble = false, System.Action<TextBlock> onText = null)
    {
        var measure_ = measure ?? Measure.Chat;
        var panel = new StackPanel();
        // With no parsed blocks, the raw text still shows as a single paragraph.
        if (blocks.Count == 0) blocks = [new MessageBlock(MessageBlock.Kinds.Paragraph, text)];
        MessageBlock previous = null;
        for (int index = 0; index < blocks.Count; index++)
        {
            var block = blocks[index];
            // Values line up with blocks by index, so a block past the end of the list gets none.
            var inline = values != null && !script && index < values.Count ? values[index] : null;
            var element = Block(
                block, script, measure_, card, copies && !script, centred, inline, inBubble, onText);
            // The first matching case wins, so the bubble quote cases outrank the item case; with
            // Chat, an item after an item gets 10, a table gets 23, other blocks 21, and in a
            // bubble a quote gets 12 and the block after one gets 6.
            double gap = previous == null ? 0
                : inBubble && previous.Kind == MessageBlock.Kinds.Quote && block.Kind != MessageBlock.Kinds.Quote ? 6
                : inBubble && block.Kind == MessageBlock.Kinds.Quote ? 12
                : previous.Kind == MessageBlock.Kinds.Item && block.Kind == MessageBlock.Kinds.Item ? measure_.ItemGap
                : block.Kind == MessageBlock.Kinds.Table ? measure_.BlockGap + 2 : measure_.BlockGap;
            // The gap replaces only the top margin; left and right from Block survive, and a
            // table's bottom is forced to 2.
            element.Margin = new(element.Margin.Left, gap,
                element.Margin.Right, block.Kind == MessageBlock.Kinds.Table ? 2.0 : element.Margin.Bottom);
            panel.Children.Add(element);
            previous = block;
        }
        return panel;
    }

    static FrameworkElement Block(MessageBlock block, bool script, Measure m, bool card, bool copies, bool centred,
        IReadOnlyList<CardValue> values, bool inBubble, System.Action<TextBlock> onText)
    {
        switch (block.Kind)
        {
            case MessageBlock.Kinds.Heading:
            {
                // A heading in chat takes the display typeface.
                var (headingText, element) = Valued(
                    block.Text, values, m, semibold: true, size: m.Heading);
                // Records compare by value, so any Measure with Chat's numbers also gets the
                // display face.
                if (m == Measure.Chat) headingText.FontFamily = Look.Display;
                onText?.Invoke(headingText);
                return element;
            }
            case MessageBlock.Kinds.Item:
            {
                // An item hangs its marker in its own column and indents by its level.
                var row = new Grid { Margin = new(3 + block.Level * 20, 0, 0, 0), ColumnSpacing = 9 };
                // The marker column is at least 12 wide, and the marker is right-aligned within
                // it, so a narrow bullet sits against the text.
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto, MinWidth = 12 });
                row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                var marker = Look.Words(
                    block.Marker.Length > 0 ? block.Marker : "•", m.Size, m.Line);
                marker.HorizontalAlignment = HorizontalAlignment.Right;
                var (text, element) = Valued(block.Text, values, m);
                onText?.Invoke(text);
                element.SetValue(Grid.ColumnProperty, 1);
                row.Children.Add(marker);
                row.Children.Add(element);
                return row;
            }
            case MessageBlock.Kinds.Quote:
            {
                // A bubble quote never calls onText, so callers see no TextBlock for it.
                if (inBubble)
                {
                    // In a bubble the quote is a short, muted excerpt beside a thin
                    // rule, on a darker plate.
                    var (words, quote) = Valued(
                        block.Text, values, m, Look.Brush(Look.White(0.72)),
                        size: 12.5);
                    // Long quotes are cut to three lines ending in an ellipsis.
                    words.MaxLines = 3;
                    words.TextTrimming = TextTrimming.CharacterEllipsis;
                    var mark = new Grid { ColumnSpacing = 8 };
                    mark.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    mark.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                    mark.Children.Add(new Rectangle
                    {
                        Width = 2, Fill = Look.Brush(Look.White(0.35)), RadiusX = 1, RadiusY = 1
                    });
                    quote.SetValue(Grid.ColumnProperty, 1);
                    mark.Children.Add(quote);
                    return new Border
                    {
                        Background = new SolidColorBrush(UIColor.FromArgb(56, 0, 0, 0)),
                        CornerRadius = new(6),
                        Padding = new(9, 5, 9, 5),
                        Child = mark
                    };
                }
                // Outside a bubble the quote text is pushed 12 right, clear of the 3-wide rule
                // drawn at the left edge of the same grid cell.
                var (text, element) = Valued(block.Text, values, m, brush: Look.Muted);
                onText?.Invoke(text);
                element.Margin = new(12, 0, 0, 0);
                var grid = new Grid();
                grid.Children.Add(new Rectangle
                {
                    Width = 3, Fill = Look.Line, HorizontalAlignment = HorizontalAlignment.Left,
                    RadiusX = 1.5, RadiusY = 1.5
                });
                grid.Children.Add(element);
                return grid;
            }
            case MessageBlock.Kinds.Code:
            {
                // Code blocks ignore values and onText; their text is set directly without inline
                // marks.
                var text = Look.Words(block.Text, m.Code, m.CodeLine, null, false, script);
                text.FontFamily = Mono;
                text.IsTextSelectionEnabled = true;
                // A card gets the canvas brush instead of the surface brush.
                var surface = card ? Look.CanvasBrush : Look.SurfaceBrush;
                // A script is laid out in full; other code — a shell line that runs
                // on, a path — carries its own scroll and never squeezes the window.
                if (script)
                {
                    return new Border
                    {
                        Background = surface, CornerRadius = new(8), Padding = new(12), Child = text
                    };
                }
                var box = new Border
                {
                    Background = surface,
                    CornerRadius = new(8),
                    Padding = new(12),
                    Child = new ScrollViewer
                    {
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        HorizontalScrollMode = ScrollMode.Auto,
                        VerticalScrollMode = ScrollMode.Disabled,
                        Content = text
                    }
                };
                // A copy button appears on hover, at the block's far edge.
                return copies ? Copies(box, block.Text) : box;
            }
            case MessageBlock.Kinds.Rule:
                // Of replaces the top margin with the gap, so only the bottom 6 of this margin
                // survives.
                return new Rectangle { Height = 1, Fill = Look.Line, Margin = new(0, 6, 0, 6) };
            case MessageBlock.Kinds.Table:
                // Tables ignore the measure, values and onText.
                return Table(block);
            default:
            {
                var (text, element) = Valued(block.Text, values, m);
                if (centred) text.TextAlignment = TextAlignment.Center;
                onText?.Invoke(text);
                return element;
            }
        }
    }

    static (TextBlock Text, FrameworkElement Element) Valued(string text, IReadOnlyList<CardValue> values, Measure m,
        Brush brush = null, bool semibold = false, double? size = null)
    {
        // The block starts empty and is filled with marked text below.
        var shown = Selectable("", brush, semibold, size ?? m.Size, m.Line);
        if (values == null || values.Count == 0)
        {
            Fill(shown, text, brush, m.Code);
            return (shown, shown);
        }
        // Room after each chip is 1.45 times the font size: 14 gives 20.3.
        var chips = FillValues(shown, text, brush, m.Code, values, 1.45 * (size ?? m.Size));
        // The caller gets the TextBlock for onText, but the chip wrapper is what goes in the
        // layout.
        return (shown, new ValueChips(shown, chips, size ?? m.Size));
    }

    /// <summary>
    /// The block and the button share one grid cell, so the button floats over the block's top
    /// right.
    /// </summary>
    static FrameworkElement Copies(Border block, string code)
    {
        // Hidden and not hit-testable until the pointer enters the block.
        var copy = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            Width = 28, Height = 28, Padding = new(0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 6, 6, 0),
            Content = Icons.Of(Icons.Copy16, Look.Muted, 12),
            Opacity = 0, IsHitTestVisible = false
        };
        AutomationProperties.SetName(copy, "Copy code");
        copy.Click += (_, _) =>
        {
            // The check icon shows only when the copy reports success.
            if (ClipboardText.Copy(code))
                copy.Content = Icons.Of(Icons.Check, Look.Muted, 12);
        };
        var stack = new Grid { Children = { block, copy } };
        stack.PointerEntered += (_, _) => { copy.Opacity = 1; copy.IsHitTestVisible = true; };
        // Leaving resets the icon, so the next hover shows the copy icon again.
        stack.PointerExited += (_, _) =>
        {
            copy.Opacity = 0; copy.IsHitTestVisible = false;
            copy.Content = Icons.Of(Icons.Copy16, Look.Muted, 12);
        };
        return stack;
    }

    // A whole table in one box scrolling sideways as a unit, with the header set
    // off by its weight and a rule under it.
    static FrameworkElement Table(MessageBlock block)
    {
        var rows = block.Rows;
        // The column count is the widest row's cell count; shorter rows leave trailing cells
        // empty, and no rows means no columns.
        int columns = rows.Count == 0 ? 0 : System.Linq.Enumerable.Max(rows, r => r.Count);
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        for (int c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            for (int c = 0; c < rows[r].Count; c++)
            {
                // The first row is the header: semibold with the 22 line height, while body rows
                // use 20.
                var cell = Marked(rows[r][c], size: 14,
                    semibold: r == 0, lineHeight: r == 0 ? LineHeight : 20);
                // The header keeps its space below, above the rule; a body row
                // keeps its space above.
                cell.Margin = new(0, r == 0 ? 0 : 7, 18, r == 0 ? 7 : 0);
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        // The rule has no row set, so it lands in row 0 and aligns to that row's bottom, beneath
        // the header's 7 of bottom margin.
        if (rows.Count > 0 && columns > 0)
        {
            // The rule sits under the header across every column.
            var rule = new Rectangle { Height = 1, Fill = Look.Line, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumnSpan(rule, columns);
            grid.Children.Add(rule);
        }
        // As with code, only sideways scrolling, so the table's height follows its rows.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            Content = grid
        };
    }

    // The inline marks laid out: bold its run weight, code its run type and
    // ground, a link its ink with its address behind it.
    public static TextBlock Marked(string text, Brush brush = null, bool semibold = false,
        double size = 14, double lineHeight = 22, double codeSize = 12.5)
    {
        // Same as Valued with no values: an empty selectable block, then filled.
        var block = Selectable("", brush, semibold, size, lineHeight);
        Fill(block, text, brush, codeSize);
        return block;
    }

    // Fill an existing block with marked text, without building a new one.
    public static void Fill(TextBlock block, string text, Brush brush = null, double codeSize = 12.5) =>
        FillValues(block, text, brush, codeSize, null, 0);

    // room is the space set after the last character of each value chip.
    internal static List<ValueChips.Words> FillValues(TextBlock block, string text, Brush brush, double codeSize,
        IReadOnlyList<CardValue> values, double room)
    {
        // Clearing first lets a block be refilled without stacking old inlines or highlighters.
        block.Inlines.Clear();
        block.TextHighlighters.Clear();
        // One highlight grounds every code run that is not a value chip.
        var ground = new Microsoft.UI.Xaml.Documents.TextHighlighter
        {
            Background = CodeGround,
            Foreground = brush ?? Look.Text
        };
        var chips = new List<ValueChips.Words>();
        // Each value gets its own highlighter with the chip fill.
        foreach (var value in values ?? [])
        {
            chips.Add(new(value, new Microsoft.UI.Xaml.Documents.TextHighlighter
            {
                Background = ValueChips.Fill, Foreground = brush ?? Look.Text
            }));
        }
        // Position counts characters of the displayed run text, with marks removed; highlight
        // ranges and value Start and Length are read in that same count.
        int position = 0;
        foreach (var run in InlineMarks.Runs(text))
        {
            // A linkless code run joins the first chip whose range wholly contains it; a run that
            // only overlaps a chip gets no chip and is grounded as ordinary code.
            var chip = run.Code && run.Link == null
                ? chips.Find(c => c.Value.Start <= position && position + run.Text.Length <= c.Value.Start + c.Value.Length)
                : null;
            // Only a run ending exactly at its chip's end is split at the start of its last text
            // element: "abc" splits into "ab" and "c", while a one-element run gives 0, so it
            // stays whole yet still takes the room.
            int edge = chip != null && position + run.Text.Length == chip.Value.Start + chip.Value.Length
                ? LastElement(run.Text) : -1;
            var words = edge > 0
                ? new[] { run.Text.Substring(0, edge), run.Text.Substring(edge) } : new[] { run.Text };
            for (int index = 0; index < words.Length; index++)
            {
                var piece = new Microsoft.UI.Xaml.Documents.Run { Text = words[index] };
                if (run.Bold) piece.FontWeight = FontWeights.SemiBold;
                if (run.Italic) piece.FontStyle = global::Windows.UI.Text.FontStyle.Italic;
                if (run.Struck) piece.TextDecorations = global::Windows.UI.Text.TextDecorations.Strikethrough;
                if (run.Code)
                {
                    piece.FontFamily = Mono;
                    piece.FontSize = codeSize;
                }
                // The last character of a value carries the room after it.
                if (edge >= 0 && index == words.Length - 1)
                    piece.CharacterSpacing = (int)System.Math.Round(room / codeSize * 1000);
                // The chip keeps its pieces so the wrapper can find them.
                chip?.Runs.Add(piece);
                var link = run.Link;
                // A link becomes a hyperlink only when LinkRule.Opens returns an address;
                // otherwise the piece is added as plain text.
                if (link != null && LinkRule.Opens(link) is { } address)
                {
                    // A link the rule allows opens with whatever handles its scheme;
                    // a failure opens nothing.
                    var anchor = new Hyperlink { Foreground = Look.Link, UnderlineStyle = UnderlineStyle.None };
                    anchor.Inlines.Add(piece);
                    anchor.Click += (_, _) =>
                    {
                        // The launch task is discarded, so the catch only covers exceptions thrown
                        // as the launch starts.
                        try { _ = global::Windows.System.Launcher.LaunchUriAsync(address); } catch { }
                    };
                    block.Inlines.Add(anchor);
                }
                else
                    block.Inlines.Add(piece);
            }
            // Ranges use the run's whole length, so a split run is still grounded as one span.
            if (run.Code && chip == null)
                ground.Ranges.Add(new() { StartIndex = position, Length = run.Text.Length });
            position += run.Text.Length;
        }
        // The code ground is added only when some range exists, and ahead of every chip
        // highlighter.
        if (ground.Ranges.Count > 0) block.TextHighlighters.Add(ground);
        foreach (var chip in chips)
        {
            // Each chip highlights its value's full range, whether or not any run matched it.
            chip.Fill.Ranges.Add(new() { StartIndex = chip.Value.Start, Length = chip.Value.Length });
            block.TextHighlighters.Add(chip.Fill);
        }
        return chips;
    }

    /// <summary>
    /// Steps by text elements, so a combined mark or multi-unit character is never split; an empty
    /// string gives 0.
    /// </summary>
    static int LastElement(string words)
    {
        int index = 0, start = 0;
        while (index < words.Length)
        {
            start = index;
            index += System.Globalization.StringInfo.GetNextTextElementLength(words, index);
        }
        return start;
    }

    public static TextBlock Selectable(string words, Brush brush = null, bool semibold = false,
        double size = 14, double lineHeight = 22)
    {
        // The block is built with empty text here; callers fill it afterwards through Fill or
        // FillValues.
        var text = Look.Words(words, size, lineHeight, brush, false, true);
        if (semibold) text.FontWeight = FontWeights.SemiBold;
        text.IsTextSelectionEnabled = true;
        return text;
    }
}
