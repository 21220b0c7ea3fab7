/*
 * Turns the thread's items into row views: each RowView subclass reports its RowKind and, in
 * DrawRow, reads its ThreadItem's Model and fills its controls from it. Each DrawRow sets again
 * every property it touches, clearing lists and hiding the footer where the model has nothing for
 * them, so one view can be drawn with another item without keeping the last item's look.
 * MessageFooter is shared by the own and reply rows: DrawRow calls Show or Hide on it, and the
 * row's pointer events call Pointer. RequestRowView keeps measured card heights under the shown
 * request's id, and Recycled must be called when the view stops showing that request so its height
 * is forgotten.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Valberix.Windows.Marks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Valberix.Core;
using Valberix.Remote;
using Screens = Valberix.Core.Screens;

namespace Valberix.Windows.Pages;

/// <summary>One piece of the thread: the kind that places it, the room it is given, and what it shows.</summary>
internal sealed record ThreadItem(string Key, RowKind Kind, double Gap, object Model);

/// <summary>A caution line, drawn in orange by the who row.</summary>
internal sealed record AlertLine(string Words);

/// <summary>The line under a message: its age and a copy button. It shows while the pointer is over the
/// message, or always while the message's time words are still trailing off.</summary>
internal sealed class MessageFooter : StackPanel
{
    /// <summary>
    /// Stays empty until Show or Pointer sets it, and an empty time keeps the footer hidden even
    /// under the pointer.
    /// </summary>
    private readonly TextBlock time = Look.Words("", 12, 16, Look.Muted);
    private readonly Button copy;
    private ChatRow? row;
    private string text = "";
    private bool pointer;
    private bool always;

    public MessageFooter(bool right)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 10;
        // A bottom margin of minus its own height means the footer adds no height to the row, so
        // showing or hiding it never moves the rows below.
        Margin = new Thickness(0, 0, 0, -20);
        Padding = new Thickness(0, 4, 0, 0);
        Height = 20;
        // A transparent brush, unlike no brush, lets the whole panel take pointer input.
        Background = new SolidColorBrush(Colors.Transparent);
        HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        copy = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            Content = Look.Words("", 12, 16, Look.Link),
        };
        // Copies the text kept by the last Show; after Hide that is the empty string.
        copy.Click += (_, _) => ClipboardText.Copy(text, false);
        Children.Add(time);
        Children.Add(copy);
        Visibility = Visibility.Collapsed;
    }

    public void Show(ChatRow row)
    {
        this.row = row;
        text = row.Text;
        // A null age becomes empty, which keeps the footer hidden unless it is pinned visible.
        time.Text = row.AgeWords ?? "";
        time.Foreground = row.SlotIsWarning ? Look.Orange : Look.Muted;
        ToolTipService.SetToolTip(time, row.AgeHover);
        ((TextBlock)copy.Content).Text = row.CopyWords;
        AutomationProperties.SetName(copy, row.CopyWords);
        // A TimeWords ending in '…' pins the footer visible and hides the copy button; a null
        // TimeWords, or one with any other ending, leaves visibility to the pointer.
        always = row.TimeWords is { } words && words.EndsWith('…');
        copy.Visibility = always ? Visibility.Collapsed : Visibility.Visible;
        Draw();
    }

    public void Hide()
    {
        row = null;
        text = "";
        time.Text = "";
        always = false;
        Draw();
    }

    public void Pointer(bool over)
    {
        pointer = over;
        // Only on entering, and only for a row whose age moves, the age is worked out again from
        // the row's Time against now, so a relative age is current when seen; leaving keeps the
        // last text.
        if (over && row is { AgeMoves: true } shownRow)
            time.Text = Screens.MessageAge(shownRow.Time, DateTimeOffset.UtcNow, ScreenContext.Local);
        Draw();
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: visible when pinned, or when the pointer is over and there
    /// is text. With always false, pointer true and time empty, it collapses.
    /// </summary>
    private void Draw() =>
        Visibility = always || pointer && time.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>A date/time milestone: its own words, its own vertical space, on no bubble at all.</summary>
internal sealed class StampRowView : RowView
{
    private readonly TextBlock words = Look.Words("", 12, 16, Look.Muted);

    public StampRowView()
    {
        words.HorizontalAlignment = HorizontalAlignment.Center;
        words.Margin = new Thickness(0, 0, 0, 14);
        Children.Add(words);
    }

    public override RowKind Kind => RowKind.Stamp;

    /// <summary>
    /// The model must be a ChatRow; any other type throws here.
    /// </summary>
    protected override void DrawRow(ThreadItem item) => words.Text = ((ChatRow)item.Model!).Text;
}

/// <summary>Your own words in a bubble on the right, with the footer under it and any files the message
/// arrived with.</summary>
internal sealed class OwnRowView : RowView
{
    private static readonly Thickness Room = new(16, 12, 16, 12);
    private readonly IThreadContext? context;
    private readonly Border bubble;
    private readonly Grid bubbleCell;
    private readonly TextBlock words = Blocks.Selectable("", brush: null, size: 14, lineHeight: 20);
    /// <summary>
    /// Shares the bubble's grid cell, so the mark is drawn over the bubble.
    /// </summary>
    private readonly AiSessionMark mark = new();

    private readonly StackPanel files = new()
    {
        Spacing = 8,
        Margin = new Thickness(0, 6, 0, 0), // so the card reads as an attachment, not as the message's words.
        HorizontalAlignment = HorizontalAlignment.Right,
    };

    private readonly MessageFooter footer = new(true);

    public OwnRowView(IThreadContext? context = null)
    {
        this.context = context;
        bubble = new Border
        {
            Background = Look.OwnBrush,
            CornerRadius = new CornerRadius(16),
            Padding = Room,
            MaxWidth = 498.24,
            Child = words,
        };
        bubbleCell = new Grid { HorizontalAlignment = HorizontalAlignment.Right, Children = { bubble, mark } };
        Children.Add(new StackPanel { Children = { bubbleCell, files, footer } });
        PointerEntered += (_, _) => footer.Pointer(true);
        PointerExited += (_, _) => footer.Pointer(false);
    }

    public override RowKind Kind => RowKind.Own;

    protected override void DrawRow(ThreadItem item)
    {
        // The model may be an OwnRow, a ChatRow or raw text; anything else draws as empty text.
        var text = item.Model switch { OwnRow r => r.Row.Text, ChatRow r => r.Text, string t => t, _ => "" };
        var blocks = text.Length > 0 ? MessageBlock.Parse(text) : null;
        // Only structured text goes through Blocks.Of: one paragraph block, no blocks or empty
        // text stay in the plain TextBlock, while two blocks, or one block of another kind, become
        // the rich view.
        if (blocks is not null && blocks.Count > 0 && (blocks.Count > 1 || blocks[0].Kind != MessageBlock.Kinds.Paragraph))
            bubble.Child = Blocks.Of(blocks, text, false, null, false, false, false, null, true, null);
        else
        {
            words.Text = text;
            // Set again because an earlier draw may have replaced the bubble's child with a rich
            // view.
            bubble.Child = words;
        }
        // Empty text hides the bubble, leaving only any files and the footer.
        bubbleCell.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Raw text and unknown models fall back to HandLook.His.
        var hand = item.Model switch { OwnRow r => r.Row.Hand, ChatRow r => r.Hand, _ => HandLook.His };
        Look.OwnBubble(bubble, hand, Room);
        mark.Show(hand.Mark);
        if (item.Model is OwnRow mine) footer.Show(mine.Row);
        else if (item.Model is ChatRow chat) footer.Show(chat);
        else footer.Hide();

        // Cleared on every draw so tiles from the previous item never stay.
        files.Children.Clear();
        // Tiles are made only for an OwnRow with files and only when the view was given a context.
        if (item.Model is OwnRow { Files.Count: > 0 } own && context is not null)
            foreach (var tile in own.Files)
                files.Children.Add(new FileTileView(tile, context.Picture(tile), context.OpenFile, context.ReadAgain));
        files.Visibility = files.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>Another's words, with the footer under them.</summary>
internal sealed class ReplyRowView : RowView
{
    private readonly IThreadContext? context;
    private readonly ContentControl content = new() { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock paragraph = Blocks.Selectable("", brush: null, size: 14, lineHeight: 22);
    private readonly MessageFooter footer = new(false);

    public ReplyRowView(IThreadContext? context = null)
    {
        this.context = context;
        // Attached once here because this TextBlock is reused; the rich path attaches each new
        // text through onText instead.
        context?.AttachQuotable(paragraph);
        Children.Add(new StackPanel { Children = { content, footer } });
        PointerEntered += (_, _) => footer.Pointer(true);
        PointerExited += (_, _) => footer.Pointer(false);
    }

    public override RowKind Kind => RowKind.Reply;

    protected override void DrawRow(ThreadItem item)
    {
        // ChatRow and NoteRow bring blocks already parsed; raw text is parsed here, and a null
        // parse leaves no blocks so the raw text is shown as it is.
        var (blocks, text) = item.Model switch
        {
            ChatRow r => (r.Blocks, r.Text),
            NoteRow r => (r.Blocks, r.Text),
            string raw => (MessageBlock.Parse(raw) is { } parsed ? ValueList.Of(parsed) : ValueList<MessageBlock>.Empty, raw),
            _ => (ValueList<MessageBlock>.Empty, ""),
        };
        // Only a ChatRow gets a footer; notes and raw text hide it.
        if (item.Model is ChatRow chat) footer.Show(chat);
        else footer.Hide();
        // No blocks fills the paragraph with the whole text; a single paragraph block fills it
        // with that block's text; anything else goes to Blocks.Of.
        if (blocks.Count <= 1 && (blocks.Count == 0 || blocks[0].Kind == MessageBlock.Kinds.Paragraph))
        {
            Blocks.Fill(paragraph, blocks.Count == 0 ? text : blocks[0].Text, null, 12.5);
            content.Content = paragraph;
            return;
        }
        content.Content = Blocks.Of(blocks, text, onText: context is null ? null : context.AttachQuotable);
    }
}

/// <summary>A working card: the request's card, redrawn from the model each time the row is drawn.</summary>
internal sealed class RequestRowView : RowView
{
    private readonly IThreadContext? context;
    private readonly RequestCardView card;
    /// <summary>
    /// Called with this row when the height check below says so.
    /// </summary>
    private readonly Action<UIElement> shrinks;
    private readonly CardHeights heights = new();

    /// <summary>The request on screen, or -1 for none: the key heights are kept under.</summary>
    private long shown = -1;

    public RequestRowView(IThreadContext context, Action<UIElement> shrinks, Action grows)
    {
        this.context = context;
        this.shrinks = shrinks;
        card = new RequestCardView(context);
        card.Grows += grows;
        Children.Add(card);
    }

    public override RowKind Kind => RowKind.Request;

    public void Recycled()
    {
        // Resetting to -1 also stops MeasureOverride from reporting heights until the next
        // DrawRow.
        heights.Forget(shown);
        shown = -1;
    }

    protected override void DrawRow(ThreadItem item)
    {
        var request = ((ChatRow)item.Model!).Request!;
        if (request.Id != shown) heights.Forget(shown); // the row now shows another request: the last one's height is stale.
        shown = request.Id;
        // The constructor takes a context that is not nullable, so the null-forgiving operator
        // rests on that.
        card.Show(request, context!.CanSendAnswer(request));
    }

    protected override Size MeasureOverride(Size available)
    {
        var desired = base.MeasureOverride(available);
        // Skipped while no request is shown or when the width is unbounded; the time passed is in
        // seconds, so a TickCount64 of 125500 gives 125.5.
        if (shown >= 0 && double.IsFinite(available.Width)
            && heights.Measured(shown, available.Width, desired.Height, Environment.TickCount64 / 1000.0))
            shrinks(this);
        return desired;
    }
}

/// <summary>The turn passing: the directed agent's mark and words.</summary>
internal sealed class WaitingRowView : RowView
{
    private readonly AgentGlyph mark = new() { Side = 16, VerticalAlignment = VerticalAlignment.Center };
    private readonly ShimmerText words = new() { VerticalAlignment = VerticalAlignment.Center };

    public WaitingRowView() =>
        Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { mark, words } });

    public override RowKind Kind => RowKind.Waiting;

    protected override void DrawRow(ThreadItem item)
    {
        var row = (WaitingRow)item.Model!;
        mark.Mark = row.Mark;
        words.Text = row.Line.Says;
        // Shimmers only while the line is moving and the mark moves as well.
        words.Shimmer = row.Line.Moving && row.Mark.Moves;
    }
}

/// <summary>A who line, an alert line or a muted status line, in small words.</summary>
internal sealed class WhoRowView : RowView
{
    private readonly TextBlock words = Look.Words("", 12, 16, Look.Muted);

    public WhoRowView() => Children.Add(words);

    public override RowKind Kind => RowKind.Who;

    protected override void DrawRow(ThreadItem item)
    {
        // A model that is neither an AlertLine nor a MutedLine must be a string, or the cast
        // throws.
        words.Text = item.Model switch { AlertLine a => a.Words, MutedLine m => m.Words, _ => (string)item.Model! };
        words.Foreground = item.Model is AlertLine ? Look.Orange : Look.Muted;
        // Plain string lines stay on one line; alert and muted lines wrap.
        words.TextWrapping = item.Model is string ? TextWrapping.NoWrap : TextWrapping.Wrap;
    }
}

/// <summary>Step the conversation back, and the button IS the remainder line: its words say how many are
/// between here and the start.</summary>
internal sealed class EarlierRowView : RowView
{
    private readonly Button button;
    private readonly TextBlock words = Look.Words("", 12, 16, Look.Link);

    public EarlierRowView(IThreadContext context)
    {
        button = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14),
            Content = words,
        };
        // The context is held only by this handler; the view keeps no field for it.
        button.Click += (_, _) => context.ShowEarlier();
        Children.Add(button);
    }

    public override RowKind Kind => RowKind.Earlier;

    protected override void DrawRow(ThreadItem item)
    {
        // The model must be the remainder words as a string; they also name the button for
        // assistive tools, since its content is only this TextBlock.
        words.Text = (string)item.Model!;
        AutomationProperties.SetName(button, words.Text);
    }
}
