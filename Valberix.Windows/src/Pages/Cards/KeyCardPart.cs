using Valberix.Core;
using Valberix.Owner.Vault;
using Valberix.Windows.Fleet;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Valberix.Windows.Pages.Cards;

/// <summary>
/// One keeper-request card's secure-answer part: the paste box the human
/// pastes their key into, the saved mark beside the card title and the
/// <c>Saved</c> mark under the box.
/// </summary>
internal sealed class KeyCardPart
{
    /// <summary>
    /// Decides whether the card sits in a box or a walk-through step; a step ignores the expanded
    /// flag when folding.
    /// </summary>
    private readonly KeyFormAt at;
    private readonly KeyFormView form;
    /// <summary>The card showing now and the one that stopped showing it; the
    /// second keeps showing its own <c>Saved</c> while it finishes on screen.
    /// </summary>
    private KeyFormShelf.Hold hold;
    private KeyFormShelf.Hold settling;
    /// <summary>
    /// Made on the first save and reused after that. It stays null while the thread has no
    /// dispatcher queue.
    /// </summary>
    private DispatcherQueueTimer settle;

    /// <summary>Something on the card changed and it should render again.</summary>
    public event Action Changed;

    /// <summary>The card's answer went through.</summary>
    public event Action Goes;

    private readonly Grid head = new() { ColumnSpacing = 8 };
    private readonly TextBlock headTitle
        = Look.Words("", 14, 20, semibold: true, wrap: false);
    private readonly KeySaveMark mark = new(14);
    private readonly KeySaveMark stepMark
        = new(22) { HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>What takes the place of the paste box for a keeper request
    /// that takes no answer in words (update the hub).</summary>
    private readonly TextBlock noForm = Look.Words(
        "Update the hub to answer this request here. It takes no answer in words.",
        12, 16, Look.Orange);
    private readonly Grid place = new();

    public KeyCardPart(KeyFormAt at = KeyFormAt.Card)
    {
        this.at = at;
        form = new KeyFormView(at);
        form.Looked += Took;
        form.Ended += () => Changed?.Invoke();

        headTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(headTitle);
        Grid.SetColumn(mark, 1);
        mark.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(mark);
        head.Visibility = Visibility.Collapsed;
        stepMark.Visibility = Visibility.Collapsed;

        noForm.Visibility = Visibility.Collapsed;
        place.Children.Add(form);
        place.Children.Add(noForm);
        place.Children.Add(stepMark);
    }

    /// <summary>The content under the card's header.</summary>
    public FrameworkElement View => place;

    /// <summary>The card's header line: the request's title and its saved
    /// mark.</summary>
    public FrameworkElement Head => head;

    /// <summary>True once it is this card's answer.</summary>
    public bool Holds => hold?.Card.Holds ?? false;

    /// <summary>True when this card's own body hides, as the card's model
    /// decides.</summary>
    public bool Collapsed(bool expanded) => hold?.Card.Collapsed(expanded) ?? false;

    /// <summary>True when the form is meant to be there; with no card held it
    /// follows <paramref name="open"/>.</summary>
    public bool ShowsForm(bool open) => hold?.Card.ShowsForm(open) ?? open;

    /// <summary>
    /// Find the card's answer, keeping the fleet's shelf and drafts to what is
    /// still asked. Nothing is found when the hub has no box to save to or
    /// when the hub does not take an answer here.
    /// </summary>
    public void Find(IKeyForms forms, StoreState s, OwnerNeed need)
    {
        // Kept so the box's preview is released only when the hold really changes, not on every
        // pass.
        var before = hold;
        // All of these must hold, or the card holds nothing at all.
        if (forms != null && s != null && need != null
            && SecretForm.IsOffered(s.Fleet?.UiFeatures ?? [])
            && s.Hub is { } hub && s.Fleet?.Db is { } db)
        {
            // The shelf and drafts are pruned to the open requests before this card looks up its
            // own entry.
            KeyCards.Keep(forms, s);
            // An open request gets a hold made on first sight. The maker returns null when the
            // request yields no preset, which leaves the card empty. A closed request only reuses
            // what the shelf still has.
            hold = need.IsOpen
                ? forms.Shelf.Of(hub, db, need.Id, () => SecretPreset.Of(need) is { } preset
                    ? forms.Make(preset) : null)
                : forms.Shelf.Holds.GetValueOrDefault(need.Id);
        }
        else { hold = null; }
        // Swapping card (two keeper requests side by side) keeps that card's
        // move preview apart from the other's answer.
        if (before != null && before != hold) { form.Release(); }
    }

    /// <summary>
    /// One card's own parts for this pass: the header, the saved mark, the
    /// paste box or what stands in for it, and the <c>Saved</c> mark under
    /// the body while the body is folded.
    /// </summary>
    public void Show(IKeyForms forms, StoreState s, OwnerNeed need,
        bool expanded, bool shows, bool headShows)
    {
        head.Visibility = headShows ? Visibility.Visible : Visibility.Collapsed;
        headTitle.Text = need.Title;
        AutomationProperties.SetName(head, need.Title);
        var look = hold?.Card.Look;
        // True only between a save and its settle, so the mark shows a save as new until the timer
        // runs out.
        bool fresh = look == KeySaveLook.Saved && hold?.Card.Settled == false;
        // The first argument turns false once the answer has been sent. With no hold, the look is
        // null, so the mark still shows.
        mark.Show(look != KeySaveLook.Goes, fresh);

        bool take = forms != null && SecretForm.IsOffered(s.Fleet?.UiFeatures ?? []);
        // What takes the place of the box when the hub takes no answer in
        // words here.
        noForm.Visibility = shows && !take ? Visibility.Visible : Visibility.Collapsed;
        form.Visibility = shows && hold is not null
            ? Visibility.Visible : Visibility.Collapsed;
        // The box is filled only when it shows and the hub, box and hold are all present.
        // Otherwise it keeps what it last had.
        if (shows && hold is { } h && forms != null && s.Hub is { } hb && s.Fleet?.Db is { } db)
        {
            form.Show(h, forms.Drafts, hb, db, expanded,
                names: n => s.Names.Label(n),
                faces: n => s.Agent(n) is not null ? MarkLook.Of(s.MarkOf(n),
                    AgentState.Attention, moves: false) : null);
        }
        // The card's body collapses as the card's model decides.
        bool collapsed = Collapsed(at == KeyFormAt.Step ? false : expanded);
        // In a walk-through the save mark shows under the folded body.
        bool stepping = at == KeyFormAt.Step && collapsed;
        stepMark.Visibility = stepping ? Visibility.Visible : Visibility.Collapsed;
        if (stepping) { stepMark.Show(look != KeySaveLook.Goes, fresh); }

        // Folded, the box takes no room, does not show, takes no input and is
        // hidden from automation.
        form.Height = collapsed ? 0 : double.NaN;
        form.Opacity = collapsed ? 0 : 1;
        form.IsHitTestVisible = !collapsed;
        AutomationProperties.SetAccessibilityView(form,
            collapsed ? AccessibilityView.Raw : AccessibilityView.Content);
    }

    /// <summary>A new save look from the box: once the answer went through
    /// the card goes, and a save is announced on the header and settles
    /// after the mark's beat.</summary>
    private void Took(KeySaveLook? look)
    {
        // A look the card does not take changes nothing and raises no event.
        if (hold is not { } h || !h.Card.Take(look)) { return; }
        if (look == KeySaveLook.Goes) { Goes?.Invoke(); }
        if (look == KeySaveLook.Saved)
        {
            (FrameworkElementAutomationPeer.FromElement(head)
                    ?? FrameworkElementAutomationPeer.CreatePeerForElement(head))
                ?.RaiseNotificationEvent(
                    AutomationNotificationKind.ActionCompleted,
                    AutomationNotificationProcessing.ImportantMostRecent,
                    "Saved", "key-saved");
            // Stop before Start, so a second save restarts the full interval. Only the latest hold
            // is settled.
            settle ??= MakeSettle();
            settle?.Stop();
            settling = h;
            settle?.Start();
        }
        Changed?.Invoke();
    }

    private DispatcherQueueTimer MakeSettle()
    {
        // Null when the thread has no dispatcher queue. The save then stays fresh, and the next
        // save tries to make the timer again.
        var t = DispatcherQueue.GetForCurrentThread()?.CreateTimer();
        if (t is null) { return null; }
        t.Interval = KeySaveMark.Settles;
        t.IsRepeating = false;
        UiQueue.OnTick(t, () =>
        {
            // Runs once per start, because the timer does not repeat.
            settling?.Card.Settle();
            settling = null;
            Changed?.Invoke();
        });
        return t;
    }
}
