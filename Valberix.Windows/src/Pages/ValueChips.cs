using System.Globalization;
using Valberix.Core;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace Valberix.Windows.Pages;

// A text block with its copyable values highlighted: one clickable part
// per line a value spans, and a copy button on the value's last line.
// Hovering a value changes its highlight.
internal sealed class ValueChips : Grid
{
    /// <summary>
    /// Runs starts empty and is filled by the caller; a value with no runs gets no chip.
    /// </summary>
    internal sealed class Words
    {
        public Words(CardValue value, TextHighlighter fill)
        {
            Value = value;
            Fill = fill;
            Runs = [];
        }

        public CardValue Value { get; }
        public TextHighlighter Fill { get; }
        public List<Run> Runs { get; }
    }

    // The copy button's width and glyph size, relative to the font size.
    public const double Room = 1.45;
    const double Side = 0.9;
    /// <summary>
    /// How long the checkmark stays after a copy.
    /// </summary>
    static readonly TimeSpan Copied = TimeSpan.FromSeconds(1.5);
    public static readonly Brush Fill = Look.Brush(Look.Rgb(0x30, 0x30, 0x30));
    static readonly Brush Over = Look.Brush(Look.Rgb(0x3c, 0x3c, 0x3c));
    // Transparent, so the parts take pointer input.
    static readonly Brush Clear = Look.Brush(Color.FromArgb(0, 0, 0, 0));

    /// <summary>
    /// ProtectedCursor is protected, so a subclass is needed just to show the hand cursor.
    /// </summary>
    sealed class ChipKey : Button
    {
        public ChipKey() =>
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }

    sealed class ChipPart : Grid
    {
        public ChipPart()
        {
            Background = Clear;
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
        }
    }

    // One value: a part over each line it spans and the copy button.
    sealed class Chip
    {
        readonly ValueChips owner;
        readonly Words value;
        readonly double size;
        readonly double room;
        readonly List<ChipPart> parts = [];
        readonly ChipKey key;
        DispatcherQueueTimer? timer;
        /// <summary>
        /// Parts and the button both count, so moving from a part onto the button keeps the hover.
        /// </summary>
        int inside;      // pointers over the parts and the copy button
        bool copied;     // the copy button shows a checkmark for a moment
        public Chip(ValueChips owner, Words value, double size)
        {
            this.owner = owner;
            this.value = value;
            this.size = size;
            room = Room * size;
            key = new ChipKey
            {
                Style = (Style)Application.Current.Resources["ChipKeyStyle"],
                Width = room,
                Padding = new Thickness(0),
                Visibility = Visibility.Collapsed,
            };
            AutomationProperties.SetName(key, "Copy " + value.Value.Text);
            key.Click += (_, _) => Copy();
            Hover(key);
            // The button is added first and parts are later inserted before it, so it is drawn
            // above them.
            owner.over.Children.Add(key);
            Show();
        }

        // Sets the highlight and the copy glyph for the hover and copied state.
        void Show()
        {
            var over = inside > 0;
            var backing = over ? Over : Fill;
            // A reference check is enough because backing is always one of the two shared brushes.
            // The highlighter is removed and re-added around the change, and only when the brush
            // differs.
            if (!ReferenceEquals(value.Fill.Background, backing))
            {
                owner.words.TextHighlighters.Remove(value.Fill);
                value.Fill.Background = backing;
                owner.words.TextHighlighters.Add(value.Fill);
            }
            // At font size 14 the glyph is Math.Round(12.6) = 13 and the button 20.3 wide.
            var glyph = Icons.Of(copied ? Icons.Check : Icons.Copy16,
                over ? Look.Text : Look.Muted,
                Math.Round(size * Side));
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            key.Content = glyph;
        }

        // Adds parts until there is one per line, then places them over
        // the lines and the copy button at the last line's right edge.
        public void Place()
        {
            var rects = Lines(value.Runs);
            // Parts are only ever added. When a reflow leaves fewer lines, the extra ones are
            // collapsed below.
            while (parts.Count < rects.Count)
            {
                var part = new ChipPart();
                // Marking the tap handled keeps it from reaching elements under the part.
                part.Tapped += (_, e) => { e.Handled = true; Copy(); };
                Hover(part);
                // Parts are hidden from assistive tools; the named copy button stands for the
                // value.
                AutomationProperties.SetAccessibilityView(part, AccessibilityView.Raw);
                var index = owner.over.Children.IndexOf(key);
                owner.over.Children.Insert(index, part);
                parts.Add(part);
            }
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // A zero-width line gets no visible part.
                part.Visibility = i < rects.Count && rects[i].Width > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                if (i < rects.Count)
                {
                    Canvas.SetLeft(part, rects[i].X);
                    Canvas.SetTop(part, rects[i].Y);
                    part.Width = rects[i].Width;
                    part.Height = rects[i].Height;
                }
            }
            // A last line too short for the copy button shows none.
            if (rects.Count == 0 || rects[^1].Width < room)
            {
                key.Visibility = Visibility.Collapsed;
                return;
            }
            var last = rects[^1];
            Canvas.SetLeft(key, last.X + last.Width - room);
            Canvas.SetTop(key, last.Y);
            key.Height = last.Height;
            key.Visibility = Visibility.Visible;
        }

        // Counts pointers in and out; a lost capture only redraws.
        void Hover(UIElement element)
        {
            element.PointerEntered += (_, _) => { inside++; Show(); };
            element.PointerExited += (_, _) => { inside = Math.Max(0, inside - 1); Show(); };
            element.PointerCanceled += (_, _) => { inside = Math.Max(0, inside - 1); Show(); };
            // A lost capture leaves the count unchanged.
            element.PointerCaptureLost += (_, _) => Show();
        }

        void Copy()
        {
            // A failed copy shows no checkmark.
            if (!ClipboardText.Copy(value.Value.Text, false))
                return;
            copied = true;
            // The timer is made once and restarted on each copy, so repeated clicks keep the
            // checkmark for 1.5 s after the last one. Without a dispatcher queue the timer stays
            // null, is tried again on the next copy, and the checkmark is not cleared.
            timer ??= MakeTimer();
            timer?.Stop();
            timer?.Start();
            Show();
        }

        DispatcherQueueTimer? MakeTimer()
        {
            var made = owner.DispatcherQueue?.CreateTimer();
            if (made is null) return null;
            made.Interval = Copied;
            made.IsRepeating = false;
            UiQueue.OnTick(made, () => { copied = false; Show(); });
            return made;
        }
    }

    readonly TextBlock words;
    readonly Canvas over = new();
    readonly List<Chip> chips = [];

    public ValueChips(TextBlock words, IReadOnlyList<Words> found, double size)
    {
        this.words = words;
        // The canvas is added after the text, so its parts and buttons sit over the text in the
        // same cell.
        Children.Add(words);
        Children.Add(over);
        foreach (var each in found)
            if (each.Runs.Count > 0)
                chips.Add(new Chip(this, each, size));
        // Rects depend on layout, so they are rebuilt on load and on every resize.
        words.SizeChanged += (_, _) => Place();
        Loaded += (_, _) => Place();
    }

    void Place() { foreach (var chip in chips) chip.Place(); }

    // The rects of the lines the runs cover, built from each text
    // element's rect; elements on the same line merge into one rect.
    static List<Rect> Lines(IReadOnlyList<Run> runs)
    {
        var rects = new List<Rect>();
        foreach (var run in runs)
        {
            var text = run.Text;
            // Stepping by text element keeps surrogate pairs and combining marks within one rect.
            for (var at = 0; at < text.Length; at += StringInfo.GetNextTextElementLength(text, at))
            {
                var before = run.ContentStart.GetPositionAtOffset(at, LogicalDirection.Forward)!.GetCharacterRect(LogicalDirection.Forward);
                var beforeEnd = run.ContentStart.GetPositionAtOffset(at + StringInfo.GetNextTextElementLength(text, at), LogicalDirection.Backward)!
                    .GetCharacterRect(LogicalDirection.Backward);
                var left = before.X;
                // If the start and end differ by more than 1 vertically, the element wrapped, so
                // its right edge comes from its start rect. A zero-width end rect contributes only
                // its X.
                var right = Math.Abs(beforeEnd.Y - before.Y) > 1 ? before.X + before.Width
                    : beforeEnd.Width > 0 ? beforeEnd.X + beforeEnd.Width : beforeEnd.X;
                // Elements within 1 of the last rect's Y merge into it, across runs as well, and
                // the merged height is the larger of the two.
                if (rects.Count > 0 && Math.Abs(rects[^1].Y - before.Y) <= 1)
                {
                    var last = rects[^1];
                    var l = Math.Min(last.X, left);
                    var r = Math.Max(last.X + last.Width, right);
                    rects[^1] = new Rect(l, last.Y, Math.Max(0, r - l), Math.Max(last.Height, before.Height));
                }
                else
                    rects.Add(new Rect(left, before.Y, Math.Max(0, right - left), before.Height));
            }
        }
        return rects;
    }
}
