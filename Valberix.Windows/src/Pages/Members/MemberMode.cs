using Valberix.App.Design;
using Valberix.Core.Members;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages.Members;

/// <summary>
/// Members mode: the company sidebar beside a history of pages for joining company links.
/// One sidebar for the whole history — a new page replaces only the body.
///
/// <para>History is kept in <c>back</c> and <c>forward</c> stacks, with <see cref="GoBack"/> asking <see cref="Back"/>
/// on the screens that fill the mode. A change asks <see cref="Follow"/> for the page the link has now made current:</para>
///
/// <list type="bullet">
///   <item><description>A code page whose code has been answered moves to its link: inside it once approved, to its wait when the member holds it, to its offer while it is pending.</description></item>
///   <item><description>An offer that is no longer pending goes back to the code; one the member now holds becomes a wait.</description></item>
///   <item><description>A wait becomes a reach screen once the link is approved, and leaves for the code or the company view once the member no longer holds the link.</description></item>
///   <item><description>Any other page leaves for the company view once its history entry no longer has an address.</description></item>
/// </list>
///
/// While a page still holds an in-flight action — <see cref="IMemberPage.Holds"/> — it stays, whatever the snapshot says.
/// </summary>
internal sealed class MemberMode
{
    private readonly MemberContext context;
    private readonly List<MemberPlace> back = [];
    private readonly List<MemberPlace> forward = [];
    private readonly System.Action moved;
    private readonly System.Action<bool> leave;
    private readonly Grid content = new();
    private readonly Grid body = new();
    private readonly MemberJoinFrame frame = new();
    private readonly Border notice;
    private readonly TextBlock noticeWords = Look.Words("", 13, 18, null, false, true);
    private IMemberPage? page;
    /// <summary>
    /// The place, wait phase and fill flag the current page was built for; a page is rebuilt only
    /// when one of them changes.
    /// </summary>
    private (MemberPlace Place, SharedLinkPhase? Phase, bool Exchanging)? made;
    /// <summary>
    /// The code being followed; Follow reads its answer, and Back from an offer or wait returns to
    /// it.
    /// </summary>
    private string? following;
    private SharedLinkLeftAlone? shownNotice;
    /// <summary>
    /// The snapshot of the last draw; Title and Link read it, not a fresh one.
    /// </summary>
    private SharedLinksSnapshot current;
    private bool detached;

    /// <param name="first">
    /// Where the mode opens on a first visit. Without one it opens on a code left over from an ended check,
    /// or where <see cref="Home"/> sends.
    /// </param>
    /// <param name="leave">
    /// Where Back at the top of the history goes — back into the company view (<c>false</c>), or back to Everything
    /// (<c>true</c>).
    /// </param>
    public MemberMode(MemberContext context, MemberPlace? first, System.Action moved, System.Action<bool> leave)
    {
        this.context = context;
        this.moved = moved;
        this.leave = leave;

        // The sidebar can go to a place, start a new code, or leave to Everything.
        Sidebar = new MemberSidebar(context, Go, () => Go(new MemberPlace.Code("")), () => leave(true));
        frame.Back += Back;

        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // The notice stays until someone takes it; its words are a live region, so a screen reader hears a new one.
        var ok = Capsules.Outline("OK");
        ok.VerticalAlignment = VerticalAlignment.Center;
        // Only the notice's link is taken here; the notice stays visible until a later draw finds
        // none to show.
        ok.Click += (_, _) => { if (shownNotice is { } taken) context.Members.TakeLeftAlone(taken.Link); };
        noticeWords.VerticalAlignment = VerticalAlignment.Center;
        var words = new Grid { ColumnSpacing = 16, MaxWidth = 780 };
        words.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        words.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        words.Children.Add(noticeWords);
        Grid.SetColumn(ok, 1);
        words.Children.Add(ok);
        notice = new Border
        {
            Background = Look.SurfaceBrush,
            BorderBrush = Look.Line, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 10, 20, 10),
            Child = words, Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetLiveSetting(noticeWords, AutomationLiveSetting.Polite);
        content.Children.Add(notice);

        Grid.SetRow(body, 1);
        content.Children.Add(body);

        // Set before any draw so Title can answer straight after construction.
        var snapshot = current = context.Members.Snapshot;
        // The place asked for, then a code left over from an ended check, then the company view's rule.
        MemberPlace? opening = first;
        // An ended check is taken only when no first place was asked for.
        if (opening is null && context.Members.TakeEndedCheck() is { } ended)
            opening = new MemberPlace.Code(ended);
        // The constructor never draws; nothing appears in content until the first Show.
        Place = opening ?? Home(snapshot);
        // Following an opening code lets the first Show move on if the server has already answered
        // it.
        if (Place is MemberPlace.Code typed) following = typed.Typed;
    }

    /// <summary>The company side that outlives any page.</summary>
    public MemberSidebar Sidebar { get; }

    /// <summary>The element the shell shows in Members mode.</summary>
    public UIElement Content => content;

    /// <summary>The place now shown.</summary>
    public MemberPlace Place { get; private set; }

    /// <summary>Whether Back has somewhere to go — a screen that fills the mode keeps its own way back, any other needs an earlier entry.</summary>
    public bool CanGoBack => Fills || back.Count > 0;

    /// <summary>Whether Forward has anywhere to go.</summary>
    public bool CanGoForward => !Fills && forward.Count > 0;

    /// <summary>Whether the place now shown is one of the joining screens that fill the mode:
    /// a code screen, an offer, a wait or a reach screen, shown inside the join frame.</summary>
    public bool Fills => Place is MemberPlace.Code or MemberPlace.Offer or MemberPlace.Waiting or MemberPlace.Reach;

    /// <summary>The words for a back button or entry aimed at this screen: what it is about.</summary>
    public string Title => Place switch
    {
        MemberPlace.Code or MemberPlace.Offer => "Join with a code",
        MemberPlace.Waiting w => Link(w.Link)?.Link.Phase == SharedLinkPhase.Checking ? context.Members.Words.CheckTitle : context.Members.Words.WaitTitle,
        MemberPlace.Reach => "Where do you want to reach your agents?",
        MemberPlace.AddDevice => "Add device",
        MemberPlace.Chat c => Link(c.Link)?.Link.Agents.FirstOrDefault(one => one.Agent == c.Agent)?.Words.Line ?? "",
        MemberPlace.Company k => Link(k.Link)?.Link.Company?.Name ?? "",
        _ => ""
    };

    /// <summary>Shows the current place — or where the link has taken it meanwhile.</summary>
    public void Show()
    {
        // After Detach nothing is drawn again, so a late snapshot cannot bring back a page.
        if (detached) return;
        var snapshot = context.Members.Snapshot;
        // Show follows the link first, so a place reached by history or forward is redirected if
        // its link has moved on.
        if (Follow(snapshot) is { } place)
        {
            Replace(place, snapshot);
            return;
        }
        Draw(snapshot);
    }

    /// <summary>Goes to a place from a list — the sidebar, a page — clearing anything ahead of it.</summary>
    public void Go(MemberPlace place)
    {
        // Going to the place already shown adds no history entry.
        if (detached || place == Place) return;
        back.Add(Place);
        forward.Clear();
        Place = place;
        // A code page reached from a list follows only its own code.
        if (place is MemberPlace.Code code) following = code.Typed;
        // Go draws without Follow; the place asked for is shown as is.
        Draw(context.Members.Snapshot);
    }

    /// <summary>Goes back: a screen that fills the mode decides for itself, any other goes onto the previous entry.</summary>
    public void GoBack()
    {
        if (Fills)
        {
            Back();
            return;
        }
        Return();
    }

    /// <summary>Goes forward, if there is anywhere to go.</summary>
    public void GoForward()
    {
        // A screen that fills the mode has no forward, whatever the stack holds.
        if (!CanGoForward) return;
        back.Add(Place);
        Place = forward[^1];
        forward.RemoveAt(forward.Count - 1);
        // Show, not Draw, so a stale forward entry is redirected; that Replace also clears
        // forward.
        Show();
    }

    /// <summary>
    /// Tells the mode its content was taken apart for good — the shell is closing — so the page can go away with it.
    /// </summary>
    public void Detach()
    {
        detached = true;
        page?.Detach();
        // The page is dropped so it cannot be shown or detached a second time.
        page = null;
    }

    /// <summary>Back onto the previous entry, if there is one.</summary>
    private void Return()
    {
        if (back.Count == 0)
            return;
        forward.Add(Place);
        Place = back[^1];
        back.RemoveAt(back.Count - 1);
        // Show, as in GoForward, so a stale entry is redirected on arrival.
        Show();
    }

    /// <summary>Swaps the current place for another without an entry of its own,
    /// taking any history that no longer has an address with it.</summary>
    private void Replace(MemberPlace place, SharedLinksSnapshot snapshot)
    {
        Place = place;
        // Prunes dead entries, so Back never lands on a link that has gone. For example, with back
        // [Company(A), Offer(B)] and B gone, back becomes [Company(A)].
        back.RemoveAll(was => Gone(was, snapshot));
        // Forward is cleared because a replaced place has no entry of its own to return through.
        forward.Clear();
        Draw(snapshot);
    }

    /// <summary>Where a page the link no longer belongs on should send its person — <c>null</c> where the page fits still.</summary>
    private MemberPlace? Follow(SharedLinksSnapshot snapshot)
    {
        // An action still in hand finishes on its own page, whatever has happened to the row behind it.
        if (page?.Holds is true) return null;
        // A null result means the current place still fits and Show only redraws it.
        switch (Place)
        {
            case MemberPlace.Code:
                // A code the server has answered: the link it led to is the page for it.
                if (following is not null && context.Members.CodeState(following) is
                    {
                        // Only a code the server has answered with a link moves on; any other
                        // stage stays on the code page.
                        Stage: SharedLinkCodeStage.Link, Link: { } answered
                    }
                    && snapshot.Links.FirstOrDefault(view => view.Id == answered) is { } joined)
                {
                    // Approval takes priority over holding, so an approved link held by the member
                    // goes straight inside.
                    if (joined.Link.Phase == SharedLinkPhase.Active) return Inside(answered, snapshot);
                    if (joined.Member) return new MemberPlace.Waiting(answered);
                    // A joined link that is neither approved, held nor pending leaves the code
                    // page where it is.
                    return joined.Link.Phase == SharedLinkPhase.Waiting ? new MemberPlace.Offer(answered) : null;
                }
                return null;
            case MemberPlace.Offer offer:
                // A pending offer stays while it is still open to answer, and becomes a wait once the member holds it;
                // anything else goes back to the code it came from.
                if (snapshot.Links.FirstOrDefault(view => view.Id == offer.Link) is { Link.Phase: SharedLinkPhase.Waiting } pending)
                    return pending.Member ? new MemberPlace.Waiting(offer.Link) : null;
                // Following may be null here, giving an empty code page.
                return new MemberPlace.Code(following);
            case MemberPlace.Waiting waiting:
                // An approved link is reached next; one the member still holds keeps waiting; otherwise back to the code,
                // or to the company view when there is none.
                var waited = snapshot.Links.FirstOrDefault(view => view.Id == waiting.Link);
                // Approval moves to the reach screen even when the member no longer holds the
                // link.
                if (waited?.Link.Phase == SharedLinkPhase.Active) return new MemberPlace.Reach(waiting.Link);
                if (waited is { Member: true }) return null;
                // A code from an ended check replaces the one being followed.
                if (context.Members.TakeEndedCheck() is { } ended) following = ended;
                return following is null ? Home(snapshot) : new MemberPlace.Code(following);
            default:
                // Other places move only once their entry has gone, to where Home sends.
                return Gone(Place, snapshot) ? Home(snapshot) : null;
        }
    }

    /// <summary>Where the mode sits with nothing addressed — inside an approved or left link if there is one, then a link the
    /// member holds, then any link past pending, and joining when there is nothing at all.</summary>
    private static MemberPlace Home(SharedLinksSnapshot snapshot) =>
        new SharedLinkPhase[] { SharedLinkPhase.Active, SharedLinkPhase.Left }.Select(phase => snapshot.Links.FirstOrDefault(view => view.Link.Phase == phase))
               .FirstOrDefault(view => view is not null) is { } entered
            ? Inside(entered.Id, snapshot)
            : snapshot.Links.FirstOrDefault(view => view.Member) is { } member ? new MemberPlace.Waiting(member.Id)
            : snapshot.Links.FirstOrDefault(view => view.Link.Phase != SharedLinkPhase.Waiting) is { } waiting
                ? new MemberPlace.Company(waiting.Id)
                : new MemberPlace.Code("");

    /// <summary>Inside a link: its first agent's chat if it has one, its company page otherwise.</summary>
    private static MemberPlace Inside(Guid id, SharedLinksSnapshot snapshot) =>
        snapshot.Links.FirstOrDefault(view => view.Id == id)?.Link.Agents.FirstOrDefault() is { } agent ? new MemberPlace.Chat(id, agent.Agent) : new MemberPlace.Company(id);

    /// <summary>Whether a history entry no longer has an address in the snapshot.</summary>
    private static bool Gone(MemberPlace place, SharedLinksSnapshot snapshot) => place switch
    {
        MemberPlace.Offer offer => snapshot.Links.All(view => view.Id != offer.Link),
        MemberPlace.Waiting waiting => snapshot.Links.All(view => view.Id != waiting.Link),
        MemberPlace.Reach reach => snapshot.Links.FirstOrDefault(view => view.Id == reach.Link)?.Link.Phase != SharedLinkPhase.Active,
        MemberPlace.Chat chat => snapshot.Links.FirstOrDefault(view => view.Id == chat.Link) is not { } left || left.Link.Agents.All(one => one.Agent != chat.Agent),
        MemberPlace.Company token => snapshot.Links.All(view => view.Id != token.Link),
        MemberPlace.AddDevice device => snapshot.Links.All(view => view.Id != device.Link || view.Link.Phase != SharedLinkPhase.Active),
        _ => false
    };

    /// <summary>The view behind a link id in the current snapshot.</summary>
    private MemberLinkView? Link(Guid id) => current.Links.FirstOrDefault(view => view.Id == id);

    /// <summary>Renders whatever sits behind the current place — the page kept while it is still a page for the place —
    /// the company's sidebar and the notice.</summary>
    private void Draw(SharedLinksSnapshot snapshot)
    {
        current = snapshot;
        // Only a wait tracks a phase; for any other place the id is null, no view matches, and the
        // phase stays null.
        var waiting = Place is MemberPlace.Waiting w ? w.Link : (Guid?)null;
        var phase = snapshot.Links.FirstOrDefault(view => view.Id == waiting)?.Link.Phase;
        var filling = Fills;

        // A page still holding an action for the same place is kept as it is.
        var transient = page?.Holds is true && made?.Place == Place;
        // A page is rebuilt when place, phase or fill changes or there is none, unless it holds an
        // action for this same place. For example, a wait built as (Waiting(A), Pending, true) is
        // rebuilt as a check page once A turns Revising.
        if ((made is not { } shown || shown.Place != Place || shown.Phase != phase || shown.Exchanging != filling || page is null) && !transient)
        {
            // The old page is detached before its replacement is made.
            page?.Detach();
            page = Make(snapshot, phase);
            made = (Place, phase, filling);
            body.Children.Clear();
            // One frame for the whole history, kept in place while the page in it is swapped for the next — a screen
            // that does not fill the mode stands alone instead.
            if (page is not null) if (filling)
                {
                    frame.Show(page.View);
                    body.Children.Add(frame);
                }
                else
                    body.Children.Add(page.View);
        }

        // A kept page still receives each new snapshot.
        page?.Show(snapshot);
        Sidebar.Show(snapshot, Place);
        // A waiting page shows no notice over it.
        shownNotice = Place is MemberPlace.Waiting ? null : snapshot.LeftAlone.FirstOrDefault();
        notice.Visibility = shownNotice is null ? Visibility.Collapsed : Visibility.Visible;
        // The company name falls back to the sender, then to empty words.
        if (shownNotice is { } left) noticeWords.Text = context.Members.Words.LeftAlone(left.Company ?? left.From ?? "", left.From ?? "");
        // Called after every draw so the shell can refresh Back, Forward and the title.
        moved();
    }

    /// <summary>A fresh page for the current place; <c>null</c> where there is none.</summary>
    private IMemberPage? Make(SharedLinksSnapshot snapshot, SharedLinkPhase? phase) => Place switch
    {
        // A code the person is typing or sending; once sent, it is followed.
        MemberPlace.Code code => new MemberCodePage(context, code.Typed, typed => { following = typed; Show(); }),
        MemberPlace.Offer offer => snapshot.Links.FirstOrDefault(view => view.Id == offer.Link) is { } link
            ? new MemberOfferPage(context, link)
            : null,
        // A link under revision is waited on through its check page.
        MemberPlace.Waiting waiting when phase == SharedLinkPhase.Checking && snapshot.Links.FirstOrDefault(view => view.Id == waiting.Link) is { } revising
            => new MemberCheckPage(context, revising),
        MemberPlace.Waiting waiting => new MemberWaitPage(context, waiting.Link),
        MemberPlace.Reach reach => new MemberReachPage(context, reach.Link, () => Replace(Inside(reach.Link, context.Members.Snapshot), context.Members.Snapshot)),
        MemberPlace.Chat chat => new MemberChatPage(context, chat.Link, chat.Agent),
        MemberPlace.Company token => new MemberCompanyPage(context, token.Link, () => Go(new MemberPlace.AddDevice(token.Link))),
        MemberPlace.AddDevice device => new MemberAddDevicePage(context, device.Link, () => Replace(new MemberPlace.Company(device.Link), context.Members.Snapshot)),
        _ => null
    };

    /// <summary>Back for a screen that fills the mode: off an offer back to the code, off a reach screen into the link,
    /// off a wait still holding an action back to the code; otherwise onto the previous entry, or out of the mode from the first.</summary>
    private void Back()
    {
        switch (Place)
        {
            case MemberPlace.Offer offer:
                // Backing off an offer takes the link out of the join too.
                context.Members.BackJoin(offer.Link);
                // BackJoin runs first, so the snapshot read for Replace already lacks the link and
                // the pruning drops its entries.
                Replace(new MemberPlace.Code(following), context.Members.Snapshot);
                break;
            case MemberPlace.Reach reach:
                Replace(Inside(reach.Link, context.Members.Snapshot), context.Members.Snapshot);
                break;
            // A wait with no action in hand falls through to ordinary history.
            case MemberPlace.Waiting when page?.Holds is true:
                Replace(new MemberPlace.Code(following), context.Members.Snapshot);
                break;
            default:
                // At the top of the history Back leaves into the company view rather than to
                // Everything.
                if (back.Count > 0)
                    Return();
                else leave(false);
                break;
        }
    }
}
