using Valberix.Core;
using Valberix.Windows.Marks;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Numerics;
using Windows.Foundation;
using UISettings = Windows.UI.ViewManagement.UISettings;

namespace Valberix.Windows.Pages;

/// <summary>
/// A visual only: a small mark that shows the state of an answer, turns while motion is on and one is pending,
/// and names a peer's answer in a tooltip that opens after a short pause.
/// </summary>
internal sealed class AnswerMarkView : Grid
{
    /// <summary>The widest the tag's words may wrap to.</summary>
    private const double TagWidest = 360;

    /// <summary>
    /// Equals the tag's side padding, so shifting the placement rectangle left by it puts the tag's
    /// words level with the mark's left edge.
    /// </summary>
    private const double TagInsetX = 9;

    /// <summary>
    /// Equals the tag's top and bottom padding; the placement rectangle reaches this far above and
    /// below the mark.
    /// </summary>
    private const double TagInsetY = 6;

    /// <summary>The breath between the mark and the tag when deciding whether the tag fits below.</summary>
    private const double TagGap = 6;

    /// <summary>
    /// The shape now drawn. It is always child 0, behind tagOwner.
    /// </summary>
    private FrameworkElement icon;

    /// <summary>The shape an <see cref="Show"/> last drew, so the same shape pushed twice does not start the turn</summary>
    private (AnswerSymbol Symbol, TaskSymbol? Row)? shown;

    /// <summary>
    /// The badge and title behind <see cref="workTag"/>, so an <see cref="Show"/> that says them again leaves
    /// the tag alone. Null is no peer.
    /// </summary>
    private (AgentBadge Badge, string Title)? tagged;

    /// <summary>Who answered what: the agent's badge first, then the title.</summary>
    private ToolTip workTag;

    /// <summary>
    /// Where the pointer rests before the tag opens, and the tag's own phase. Silenced keeps a tag closed by a
    /// press or key from reopening; <see cref="CloseTag()"/> leaves it silenced.
    /// </summary>
    private enum TagPhase { Away, Resting, Shown, Silenced }

    /// <summary>
    /// Holds the work tag instead of the grid. Because it never takes the pointer, the tag opens on
    /// this view's own pause through OpenTag, not on hover over its owner.
    /// </summary>
    private readonly Border tagOwner;

    /// <summary>The pause before the tag opens: null until it is first needed</summary>
    private DispatcherQueueTimer tagRest;

    /// <summary>The pause before the tag opens</summary>
    private static readonly TimeSpan TagRest = TimeSpan.FromMilliseconds(350);

    /// <summary>
    /// Starts as Away.
    /// </summary>
    private TagPhase phase;

    /// <summary>
    /// The mark's window position when the tag last opened.
    /// </summary>
    private Point tagAt;

    /// <summary>Whether the mark may move at all</summary>
    private bool moves;

    /// <summary>Whether the composition animation is still driving the shape, so settling twice does not stop it again</summary>
    private bool turning;

    /// <summary>The machine's animation setting</summary>
    private static readonly UISettings Settings = new();

    private static readonly SolidColorBrush FailedTint = Look.Brush(Look.Rgb(255, 69, 58));

    /// <summary>31/77 alpha over the link-blue accent.</summary>
    private static readonly SolidColorBrush BadgeFill = Look.Brush(global::Windows.UI.Color.FromArgb(31, Look.LinkColor.R, Look.LinkColor.G, Look.LinkColor.B));

    /// <summary>
    /// The same accent as BadgeFill, at 77 alpha rather than 31, so the edge reads stronger than
    /// the fill.
    /// </summary>
    private static readonly SolidColorBrush BadgeEdge = Look.Brush(global::Windows.UI.Color.FromArgb(77, Look.LinkColor.R, Look.LinkColor.G, Look.LinkColor.B));

    public AnswerMarkView()
    {
        // Never takes the pointer.
        tagOwner = new Border { IsHitTestVisible = false };
        // Turn's centre point of 6,6 assumes this 12 by 12 box.
        Width = Height = 12;
        VerticalAlignment = VerticalAlignment.Center;
        // A transparent brush, unlike none, makes the whole square hit-testable, so hover works
        // between the glyph's strokes.
        Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0, 0, 0, 0));
        Children.Add(tagOwner);

        Loaded += (_, _) =>
        {
            // Settings is static and outlives the view. Removing first keeps a second Loaded from
            // adding the handler twice.
            Settings.AnimationsEnabledChanged -= AnimationsChanged;
            Settings.AnimationsEnabledChanged += AnimationsChanged;
            // Turn does nothing before the view is loaded, so a pending turn starts here.
            Turn();
        };
        Unloaded += (_, _) =>
        {
            Settings.AnimationsEnabledChanged -= AnimationsChanged;
            Rest();
            CloseTag();
        };
        PointerEntered += (_, e) =>
        {
            // Only mouse and pen start the pause. Touch never opens the tag.
            if (e.Pointer.PointerDeviceType != PointerDeviceType.Touch)
                Rests();
        };
        // Leaving resets to Away even from Silenced, so the next hover may open the tag again.
        PointerExited += (_, _) => LeaveTag();
        PointerCanceled += (_, _) => LeaveTag();
    }

    /// <summary>
    /// Restarts the pause on each entry. Does nothing with no tag, or while the tag is shown or
    /// silenced.
    /// </summary>
    private void Rests()
    {
        if (workTag is null || phase is TagPhase.Shown or TagPhase.Silenced) return;

        if (tagRest is null)
        {
            tagRest = DispatcherQueue.CreateTimer();
            tagRest.Interval = TagRest;
            tagRest.IsRepeating = false;
            // The tick checks the phase again, so it cannot open a tag after the pointer has left
            // or a press has silenced it.
            UiQueue.OnTick(tagRest, () => { if (phase is TagPhase.Resting) OpenTag(); });
        }
        phase = TagPhase.Resting;
        tagRest.Stop();
        tagRest.Start();
    }

    private void OpenTag()
    {
        tagRest?.Stop();
        // An unloaded mark, or one with no XamlRoot, cannot anchor the tag.
        if (workTag is not { } tag || phase is TagPhase.Silenced || !IsLoaded || XamlRoot is null)
            return;

        phase = TagPhase.Shown;
        // Recorded for comparison with later positions.
        tagAt = TransformToVisual(null).TransformPoint(new Point());
        // Before the first open the size is 0. The Opened handler in Watch places the tag once its
        // size is known.
        if (tag.ActualWidth > 0)
            PlaceTag(tag, new Size(tag.ActualWidth, tag.ActualHeight));
        tag.IsOpen = true;
    }

    private void LeaveTag() => CloseTag(TagPhase.Away);

    /// <summary>
    /// Keeps a silenced tag silenced. Any other phase returns to Away.
    /// </summary>
    private void CloseTag() =>
        CloseTag(phase is TagPhase.Silenced ? TagPhase.Silenced : TagPhase.Away);

    private void CloseTag(TagPhase to)
    {
        tagRest?.Stop();
        phase = to;
        if (workTag is { IsOpen: true } tag)
            tag.IsOpen = false;
    }

    /// <summary>
    /// Anchors the tag at the mark and puts it below when the mark, one <see cref="TagGap"/> and the tag's height
    /// fit in the window, above otherwise.
    /// </summary>
    private void PlaceTag(ToolTip tag, Size size)
    {
        if (!IsLoaded || XamlRoot is null || size.Width <= 0) return;

        GeneralTransform to = TransformToVisual(null);
        Point at = to.TransformPoint(new Point());
        // The example: the mark at y 500, 12 high, a 6 gap and a 40 high tag give 558. A 600 high
        // window puts the tag below, and a 550 high one puts it above.
        PlacementMode mode = at.Y + ActualHeight + TagGap + size.Height
                                    <= XamlRoot.Size.Height
            ? PlacementMode.Bottom
            : PlacementMode.Top;
        if (tag.Placement != mode)
        {
            tag.Placement = mode;
            if (tag.IsOpen) tag.PlacementRect = null;
        }
        tag.PlacementRect = new Rect(-TagInsetX, -TagInsetY, size.Width, ActualHeight + 2 * TagInsetY);
    }

    /// <summary>
    /// Turns the check into the shape for what the card knows, and remembers that it did: the same shape asked
    /// again is left as it is. A peer's badge and title rebuild the tag only when they change; without them the
    /// tag is retired and the mark's own hover text is shown. The accessible name is set every time.
    /// </summary>
    public void Show(AnswerMark mark, bool marksMove)
    {
        // Rest must run while icon is still the old shape, because it stops the animation on that
        // element's visual.
        if (shown is not ({ } symbol, var row) prior
            || symbol != mark.Symbol || row != mark.Row)
        {
            Rest();
            shown = (mark.Symbol, mark.Row);
            if (icon is not null) Children.Remove(icon);
            icon = mark.Symbol switch
            {
                AnswerSymbol.Working => Icons.Of(Icons.Hint, Look.Green, 12),
                AnswerSymbol.Failed => Icons.Of(Icons.Dismiss16, FailedTint, 12),
                AnswerSymbol.Attention => Icons.Of(SearchCard.IconOf(mark.Row ?? TaskSymbol.Alert), Look.Orange, 12),
                AnswerSymbol.Paused => Icons.Of(SearchCard.IconOf(mark.Row ?? TaskSymbol.Paused), Look.Muted, 12),
                _ => Icons.Of(Icons.Check, Look.Muted, 12),
            };
            // Index 0 keeps the shape behind tagOwner.
            Children.Insert(0, icon);
        }

        // When movement is turned off, the turn stops here. When it is turned on, Turn below
        // starts it.
        if (marksMove != moves)
        {
            moves = marksMove;
            Rest();
        }
        // Runs on every call. It returns at once when already turning or when the shape is not
        // HintContinue.
        Turn();

        if (mark.Badge is { } badge && mark.Title is { } title)
        {
            // With no tag yet, tagged is null, so any badge and title count as a change.
            bool changed = tagged != (badge, title);
            if (changed)
            {
                // Read before CloseTag resets the phase, so a tag that was open reopens with the
                // new words.
                bool open = phase is TagPhase.Shown && workTag is { IsOpen: true };
                CloseTag();
                tagged = (badge, title);
                workTag = WorkTag(badge, title);
                Watch(workTag);
                // Clears the grid's hover text so it cannot show alongside the work tag.
                ToolTipService.SetToolTip(this, null);
                ToolTipService.SetToolTip(tagOwner, workTag);
                if (open)
                    OpenTag();
            }
        }
        else
        {
            if (workTag is not null)
            {
                CloseTag();
                ToolTipService.SetToolTip(tagOwner, null);
                workTag = null;
            }
            tagged = null;
            ToolTipService.SetToolTip(this, mark.Hover);
        }
        AutomationProperties.SetName(this, mark.Words ?? "");
    }

    /// <summary>Who answered and what: the agent's badge, then the title.</summary>
    private static ToolTip WorkTag(AgentBadge badge, string title)
    {
        AgentGlyph mark = Look.Glyph(badge.Mark, 10);
        mark.VerticalAlignment = VerticalAlignment.Center;
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { mark, Look.Words(badge.Label, 12, 16) },
        };
        Border label = new()
        {
            Background = BadgeFill,
            BorderBrush = BadgeEdge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(3, 0, 3, 0),
            Margin = new Thickness(0, 0, 0, -4),
            Child = row,
        };
        Paragraph paragraph = new();
        paragraph.Inlines.Add(new InlineUIContainer { Child = label });
        paragraph.Inlines.Add(new Run { Text = " · " + title });
        // BlockLineHeight holds every line at 16. That includes the badge's line, whose 16 high
        // row plus a 1 pixel border top and bottom would make it 18.
        RichTextBlock tip = new()
        {
            FontFamily = Look.TextFont,
            FontSize = 12,
            LineHeight = 16,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = Look.Text,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = false,
            MaxWidth = TagWidest,
        };
        tip.Blocks.Add(paragraph);
        // An infinite MaxWidth lifts the tooltip's own width limit, so TagWidest on the text
        // decides where words wrap.
        return new ToolTip
        {
            Content = tip,
            MaxWidth = double.PositiveInfinity,
            Padding = new Thickness(TagInsetX, TagInsetY, TagInsetX, TagInsetY),
            BorderThickness = new Thickness(1),
            // Overridden in PlaceTag once the tag's size is known.
            Placement = PlacementMode.Bottom,
        };
    }

    /// <summary>
    /// Keeps <paramref name="tag"/> placed while it is open, and silences it on a press or key while it is still
    /// this mark's tag.
    /// </summary>
    private void Watch(ToolTip tag)
    {
        // The tag may already have been replaced. The guard keeps an old tag's handlers from
        // closing or silencing the new one.
        void silence(object sender, PointerRoutedEventArgs e) { if (workTag == tag) CloseTag(TagPhase.Silenced); }
        void cancel(object sender, KeyRoutedEventArgs e) { if (workTag == tag) CloseTag(TagPhase.Silenced); }
        UIElement root = null;
        PointerEventHandler press = silence;
        KeyEventHandler key = cancel;

        // OpenTag skips placement while the size is still 0, so the tag is placed here once it is
        // open.
        tag.Opened += (_, _) => PlaceTag(tag, new Size(tag.ActualWidth, tag.ActualHeight));
        tag.SizeChanged += (_, e) => { if (tag.IsOpen) PlaceTag(tag, e.NewSize); };
        tag.Closed += (_, _) => { root?.RemoveHandler(PointerPressedEvent, press); root?.RemoveHandler(PointerWheelChangedEvent, press); root?.RemoveHandler(KeyDownEvent, key); root = null; };
    }

    /// <summary>Closes an open tag once the mark is gone, hidden, or has moved by more than half a pixel.</summary>
    private void Moved(object sender, object e)
    {
        if (workTag is not { IsOpen: true } tag)
            return;

        if (!IsLoaded || XamlRoot is null || Visibility != Visibility.Visible)
        {
            CloseTag();
            return;
        }

        Point at = TransformToVisual(null).TransformPoint(new Point());
        if (Math.Abs(at.X - tagAt.X) > 0.5 || Math.Abs(at.Y - tagAt.Y) > 0.5)
            CloseTag();
    }

    private void AnimationsChanged(UISettings sender, global::Windows.UI.ViewManagement.UISettingsAnimationsEnabledChangedEventArgs _)
    {
        // UISettings may raise this event off the UI thread, so the work is queued onto the view's
        // own queue. Rest then Turn applies the new setting either way.
        DispatcherQueue queue = DispatcherQueue;
        if (queue is null) return;
        UiQueue.Enqueue(queue, () => { Rest(); Turn(); });
    }

    /// <summary>
    /// Puts the mark in a full turn every three seconds, repeated, where motion is on and the shape is the one
    /// that turns.
    /// </summary>
    private void Turn()
    {
        if (turning || shown is not ({ } symbol, _) || symbol is not AnswerSymbol.Working)
            return;
        if (!moves || icon is null || !IsLoaded || !Settings.AnimationsEnabled)
            return;

        Visual visual = ElementCompositionPreview.GetElementVisual(icon);
        Compositor compositor = visual.Compositor;
        // The centre of the 12 by 12 box, so the shape turns in place.
        visual.CenterPoint = new Vector3(6, 6, 0);
        ScalarKeyFrameAnimation turn = compositor.CreateScalarKeyFrameAnimation();
        turn.InsertKeyFrame(0, 0);
        // Linear easing gives a steady 120 degrees a second: 360 degrees over 3 seconds.
        turn.InsertKeyFrame(1, 360, compositor.CreateLinearEasingFunction());
        turn.Duration = TimeSpan.FromSeconds(3);
        turn.IterationBehavior = AnimationIterationBehavior.Forever;
        visual.StartAnimation("RotationAngleInDegrees", turn);
        turning = true;
    }

    private void Rest()
    {
        if (!turning || icon is null) return;
        turning = false;
        Visual visual = ElementCompositionPreview.GetElementVisual(icon);
        visual.StopAnimation("RotationAngleInDegrees");
        // Stopping leaves the visual at the angle it had reached, so the angle is reset to
        // upright.
        visual.RotationAngleInDegrees = 0;
    }
}
