using Valberix.Core;
using Valberix.Core.Members;
using Valberix.Windows.Marks;
using Valberix.Windows.Pages.FirstRun;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;
using Run = Microsoft.UI.Xaml.Documents.Run;

namespace Valberix.Windows.Pages.Members;

// One exchange with one agent on one shared link — the only thing a member ever reads
// or says to them.
internal sealed class MemberChatPage : IMemberPage
{
    // A gap of an hour or more gets a line of its own, so you can tell "just now" from
    // "this morning" by scrolling, without every message carrying its own time.
    const long StampGap = 3600;

    readonly MemberContext context;
    readonly Guid link;
    readonly string agent;
    readonly Grid page = new();
    readonly Border band;
    readonly TextBlock bandWords;
    readonly ScrollViewer scroll;
    readonly StackPanel messages = new();
    readonly StackPanel tail = new();
    readonly AgentGlyph pillMark;
    readonly TextBlock pillWords;
    readonly Field composer;
    readonly TextBlock notSent;
    readonly Border ended;
    readonly List<long> drawn = [];

    // The empty box's own words. Held so a change of where the words come from — the
    // agent's name, the language — reaches a caret that is already sitting in the box.
    string placeholder = "";
    /// <summary>
    /// Starts empty, which is also the key for an empty outbox with no reply running and motion
    /// allowed. A first call in that state draws nothing, and nothing needs drawing.
    /// </summary>
    string tailKey = "";
    // The page is gone; whatever a context change still sends is a second chat over
    // the same word on screen. Set before the page leaves the frame, so the empty box
    // no longer takes the focus those changes ask for on the way out.
    bool detached;

    public MemberChatPage(MemberContext context, Guid link, string agent)
    {
        this.context = context;
        this.link = link;
        this.agent = agent;
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        pillMark = new AgentGlyph { Side = 22, VerticalAlignment = VerticalAlignment.Center };
        pillWords = Look.Words("", 14, 20, semibold: true);
        notSent = Look.Words("", 12, 16, Look.Orange);

        // While the link has gone silent, a band above the chat says that the company
        // itself does not answer here.
        band = new Border
        {
            Background = Look.SurfaceBrush,
            BorderBrush = Look.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 9, 16, 9),
            Visibility = Visibility.Collapsed,
        };
        bandWords = Look.Words("", 12, 16, Look.Muted);
        bandWords.TextAlignment = TextAlignment.Center;
        band.Child = bandWords;
        page.Children.Add(band);

        var column = new StackPanel { MaxWidth = 692, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top, Children = { messages, tail } };
        scroll = new ScrollViewer
        {
            Content = new Grid { Padding = new Thickness(23.5, 70, 23.5, 140), Children = { column } },
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsTabStop = false,
        };

        // Text scrolling up under the pill fades rather than meeting a hard line.
        var scrim = new Rectangle
        {
            Height = 72,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Fill = new LinearGradientBrush
            {
                StartPoint = new global::Windows.Foundation.Point(0, 0),
                EndPoint = new global::Windows.Foundation.Point(0, 1),
                GradientStops =
                {
                    new GradientStop { Color = Look.Canvas, Offset = 0 },
                    new GradientStop { Color = Look.Canvas, Offset = 20.0 / 72 },
                    new GradientStop { Color = Color.FromArgb(0, 25, 25, 25), Offset = 1 },
                },
            },
        };

        pillWords.VerticalAlignment = VerticalAlignment.Center;

        var calling = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children = { pillMark, pillWords },
        };
        var pill = new Border
        {
            Height = 32,
            Padding = new Thickness(4, 0, 13, 0),
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Look.SurfaceBrush,
            BorderBrush = Look.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(15),
            Child = calling,
        };
        var pillShadow = Shadows.Under(pill, Look.Surface, 15, 10, 3, 0.35f);
        composer = new Field(40, textSize: 14, radius: 10);
        composer.Typed += text =>
        {
            // Same rule as in Show: the placeholder state follows whether the text is blank.
            composer.Show(placeholder, false, send: text.Trim().Length > 0);
        };
        composer.Sent += Send;

        notSent.Margin = new Thickness(2, 0, 0, 0);
        notSent.Visibility = Visibility.Collapsed;
        var composing = new StackPanel
        {
            Spacing = 6,
            MaxWidth = 692,
            Margin = new Thickness(23.5, 0, 23.5, 12),
            VerticalAlignment = VerticalAlignment.Bottom,
            Children = { notSent, composer },
        };

        // No reply rides a closed link, so the box leaves rather than invites one.
        var endedWords = new TextBlock
        {
            Text = context.Members.Words.NoLongerShared,
            FontFamily = Look.TextFont,
            FontSize = 14,
            Foreground = Look.Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ended = new Border
        {
            Height = 40,
            MaxWidth = 692,
            Margin = new Thickness(23.5, 0, 23.5, 12),
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(4),
            Background = Look.Brush(Look.Surface),
            BorderBrush = Look.CardEdge,
            BorderThickness = new Thickness(1),
            Child = endedWords,
            Visibility = Visibility.Collapsed,
        };

        // Order is z-order. The scrim covers the scrolling text, the shadow sits under the pill,
        // and the composer and the ended notice sit on top.
        var floor = new Grid();
        floor.Children.Add(scroll);
        floor.Children.Add(scrim);
        floor.Children.Add(pillShadow);
        floor.Children.Add(pill);
        floor.Children.Add(composing);
        floor.Children.Add(ended);
        Grid.SetRow(floor, 1);
        page.Children.Add(floor);

        page.Loaded += (_, _) =>
        {
            // The edit point is on the open for this link by design, so the caret
            // does not need a click: opening a conversation is the same invitation.
            if (detached) return;
            // Only a visible box takes focus, and never after Detach.
            if (composer.Visibility == Visibility.Visible) composer.Box.Focus(FocusState.Programmatic);
            // Hard down on open; exchanges land the same way through Show.
            scroll.UpdateLayout();
            scroll.ChangeView(null, scroll.ScrollableHeight, null, disableAnimation: true);
            Show(context.Members.Snapshot);
        };
    }

    public FrameworkElement View => page;

    // The page is gone from the frame but the context still answers for another few
    // lines: the open, and its word as the claim declines. Nothing typed is lost — the
    // service still holds the draft — and a second box over the same word would be a
    // chat the member is not in.
    public void Detach()
    {
        // Only a flag. Show and the Loaded handler check it and return early.
        detached = true;
    }

    public void Show(SharedLinksSnapshot snapshot)
    {
        if (detached) return;
        var view = snapshot.Links.FirstOrDefault(one => one.Id == link);
        var who = view?.Link.Agents.FirstOrDefault(one => one.Agent == agent);
        // A link or agent missing from the snapshot leaves the page as it was, not blanked.
        if (view is null || who is null) return;
        var conversation = view.Link;
        var name = who.Words;

        var look = MemberLook.Marks(conversation.Agents.Select(one => one.Words)).GetValueOrDefault(name.Name);
        pillMark.Mark = look;
        pillWords.Inlines.Clear();
        pillWords.Inlines.Add(new Run { Text = name.Title });
        if (name.Grey is { } grey)
        {
            pillWords.Inlines.Add(new Run { Text = " · " + grey, Foreground = Look.Muted, FontWeight = FontWeights.Normal });
        }
        AutomationProperties.SetName(pillWords, name.Line);

        // Without a company name the band names whoever shared the link, or an empty sender.
        var company = conversation.Company?.Name ?? context.Members.Words.SharedBy(conversation.From ?? "");
        bandWords.Text = context.Members.Words.CompanyDoesNotAnswer(company);
        band.Visibility = view.Silent ? Visibility.Visible : Visibility.Collapsed;

        var open = conversation.Phase == SharedLinkPhase.Active;
        composer.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        ended.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        // A closed link also hides any earlier refusal, since the box it referred to is gone.
        if (!open) notSent.Visibility = Visibility.Collapsed;

        var (tintCore, tintFar) = Look.Tint(look);
        composer.Tint(tintCore, tintFar);
        // Named for the agent it answers, so the edit point says whom you are about to
        // show your business to — the desk, and no one else, reads what is typed here.
        placeholder = MemberWords.Message(name.Title);
        // Re-shown on every snapshot so a name change reaches the box. The last argument is true
        // while the box holds non-blank text.
        composer.Show(placeholder, false, send: composer.Text.Trim().Length > 0);

        var keptChat = conversation.Conversations.GetValueOrDefault(agent);
        // Pinned only if you were at the end: reading back up should not be yanked.
        var atEnd = scroll.ScrollableHeight - scroll.VerticalOffset < 24;
        var moved = Draw(keptChat?.Messages ?? new(), name);
        // A single bar, not a double one, so DrawTail runs even when Draw already moved. A short
        // circuit would leave the outbox and "Working…" stale.
        if ((moved | DrawTail(keptChat, name)) && atEnd)
        {
            // Lay out first so ScrollableHeight is the new page, not the old one.
            scroll.UpdateLayout();
            scroll.ChangeView(null, scroll.ScrollableHeight, null, disableAnimation: true);
        }

        // Seeing it is what clears it — on the open, never by arithmetic on a count.
        if (keptChat?.Unread > 0 && page.IsLoaded) context.Members.Drew(link, agent);
    }

    // Appends only what is new; an empty list is a different conversation and starts over.
    bool Draw(IReadOnlyList<SharedMessage> kept, SharedAgentName name)
    {
        var now = DateTimeOffset.UtcNow;
        // The drawn numbers must be a prefix of the kept ones, in order. drawn [4,5] against kept
        // [4,5,9] appends 9; against [4,7] or [4] the list is cleared and drawn again from the
        // start.
        var same = drawn.Count <= kept.Count && drawn.Select((n, i) => kept[i].N == n).All(same => same);
        if (!same)
        {
            messages.Children.Clear();
            drawn.Clear();
        }
        // Nothing new to add. Returns true only if the clear above emptied the page, for example
        // when kept is empty but drawn was not.
        if (drawn.Count == kept.Count) return !same;

        for (var i = drawn.Count; i < kept.Count; i++)
        {
            var message = kept[i];
            // A stamp goes above the first message, and above any message more than StampGap after
            // the one before it. Exactly StampGap apart gets no stamp.
            if (i == 0 || message.At - kept[i - 1].At > StampGap)
            {
                var stamp = MemberLook.Stamp(message.At, now);
                // An empty stamp from MemberLook means no line at all, not a blank one.
                if (!string.IsNullOrEmpty(stamp))
                {
                    var line = Look.Words(stamp, 12, 16, Look.Muted);
                    line.HorizontalAlignment = HorizontalAlignment.Center;
                    // The first stamp sits flush with the top; later ones get room from the
                    // message above.
                    line.Margin = new Thickness(0, i == 0 ? 0 : 10, 0, 18);
                    messages.Children.Add(line);
                }
            }
            messages.Children.Add(message.Who == SharedWho.You ? Bubble(message.Text, 1) : AgentWords(message.Text, name));
            drawn.Add(message.N);
        }
        return true;
    }

    // The outbox renders beneath the conversation, which is why it ships beside it
    // rather than inside it. Returns whether anything moved.
    bool DrawTail(SharedConversation? conversation, SharedAgentName name)
    {
        var outbox = conversation?.Outbox ?? new();
        // A send we knew we could not have delivered comes back into the box
        // rather than vanishing — you had typed it, and losing that is worse
        // than being asked once more.
        foreach (var one in outbox.Where(one => one.State == SharedOutgoingState.Newer).ToList())
        {
            // Trailing newlines are dropped before joining. "hi\n\n" plus a returned "later"
            // becomes "hi\nlater". A blank box takes the returned text alone.
            var keep = composer.Text.TrimEnd('\n');
            composer.Load(keep.Trim().Length == 0 ? one.Text : keep + "\n" + one.Text);
            // The caret goes after the restored text so typing carries on from there.
            composer.Box.SelectionStart = composer.Box.Text.Length;
            context.Members.Drop(link, agent, one.Id);
        }

        var replying = conversation?.Replying ?? false;
        var still = context.ReduceMotion();
        // One string stands for everything the tail shows, for example "7:Pending:|working". A
        // null code adds nothing after its colon. "still" is part of the key so a reduce-motion
        // change rebuilds the shimmer. The same key means no rebuild and a return of false.
        var key = string.Join("|", outbox.Select(one => $"{one.Id}:{one.State}:{one.Code}")) + (replying ? "|working" : "") + (still ? "|still" : "");
        if (key == tailKey) return false;
        tailKey = key;
        tail.Children.Clear();

        // Ours, so they sit at our margin — and under the same ceiling the saved
        // bubbles have, so a pending ask is not wider than the answer it drew.
        foreach (var one in outbox.Where(one => one.State != SharedOutgoingState.Newer))
        {
            // Pending sends are drawn faded at 0.55 to set them apart from delivered ones.
            tail.Children.Add(Bubble(one.Text, opacity: 0.55));
            if (one.State == SharedOutgoingState.Refused)
            {
                // "we'll try later" is always true and tells you nothing. The code is
                // what can actually be acted on — what to allow, when to try again.
                var why = new Grid { ColumnSpacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(80, -8, 0, 16) };
                why.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                why.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // NotSent may give null; it is shown as empty text.
                var reason = Look.Words(context.Members.Words.NotSent(one.Code ?? "", name) ?? "", 12, 16, Look.Orange);
                reason.TextAlignment = TextAlignment.Right;
                why.Children.Add(reason);
                var remove = StepControls.Link("Remove", "member-remove-message");
                remove.Padding = new Thickness(0);
                remove.VerticalAlignment = VerticalAlignment.Top;
                if (remove.Content is TextBlock caption) caption.FontSize = 12;
                remove.Click += (_, _) => context.Members.Drop(link, agent, one.Id);
                Grid.SetColumn(remove, 1);
                why.Children.Add(remove);
                tail.Children.Add(why);
            }
        }

        if (replying)
        {
            var working = MemberLook.Moving("Working…", 14, 22);
            working.HorizontalAlignment = HorizontalAlignment.Left;
            working.Shimmer = !still;
            tail.Children.Add(working);
        }
        return true;
    }

    // The agent's words sit on the page itself rather than in a bubble.
    static TextBlock AgentWords(string text, SharedAgentName name)
    {
        var words = Look.Words(text, 14, 22);
        words.IsTextSelectionEnabled = true;
        words.Margin = new Thickness(0, 0, 0, 18);
        AutomationProperties.SetName(words, name.Title + ": " + text);
        return words;
    }

    static Border Bubble(string text, double opacity)
    {
        var words = Look.Words(text, 14, 22);
        words.IsTextSelectionEnabled = true;
        return new Border
        {
            Background = Look.OwnBrush,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 8, 12, 8),
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(80, 0, 0, 18),
            Opacity = opacity,
            Child = words,
        };
    }

    void Send()
    {
        var text = composer.Text;
        // Blank or whitespace-only text is never sent.
        if (text.Trim().Length == 0) return;
        var started = context.Members.Send(link, agent, text);
        if (started.Sent)
        {
            composer.Clear();
            notSent.Visibility = Visibility.Collapsed;
            scroll.ChangeView(null, scroll.ScrollableHeight, null, disableAnimation: true);
            return;
        }
        // The words stay in the box: being refused is no reason to retype them.
        var view = context.Members.Snapshot.Links.FirstOrDefault(view => view.Id == link);
        // If the agent has left the snapshot, the raw agent value stands in for the name in the
        // refusal wording.
        var name = view?.Link.Agents.FirstOrDefault(one => one.Agent == agent)?.Words ?? new SharedAgentName(agent, "");
        notSent.Text = context.Members.Words.NotSent(started.Code ?? "", name) ?? "";
        // A refusal with no wording leaves the line hidden rather than showing an empty orange
        // row.
        notSent.Visibility = notSent.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
