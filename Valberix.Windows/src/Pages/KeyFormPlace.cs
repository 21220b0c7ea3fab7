/*
 * Hosts a KeyCardPart as a content control that starts collapsed and only appears once Show is
 * called. Find must run before Show for a given id: it looks the need up among the fleet's open
 * and answered needs and keeps it. Show then passes that kept need to the part, and only when the
 * ids match. Changes from the part are raised again through the UI dispatcher queue, and the
 * part's Goes signal clears the need's "more" open flag.
 */
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valberix.Core;
using Valberix.Owner.Vault;
using Valberix.Windows.Fleet;
using Valberix.Windows.Pages.Cards;
using SYS = System;

namespace Valberix.Windows.Pages;

internal sealed class KeyFormPlace : ContentControl
{
    private readonly IAnswers answers;
    private readonly KeyCardPart part;
    private OwnerNeed? need;

    public event SYS.Action? Changed;

    public KeyFormPlace(IAnswers answers, KeyFormAt at)
    {
        this.answers = answers;
        part = new KeyCardPart(at);
        IsTabStop = false;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Visibility = Visibility.Collapsed;
        Content = part.View;
        part.Changed += () =>
        {
            var q = DispatcherQueue;
            // When the control has no DispatcherQueue, the change is dropped rather than raised.
            if (q is not null) UiQueue.Enqueue(q, () => Changed?.Invoke());
        };
        // Before Find has set a need, Goes does nothing.
        part.Goes += () => { if (need is { } n) answers.SetOpen(n.Id, "more", false); };
    }

    public FrameworkElement Head => part.Head;
    public bool Holds => part.Holds;

    public bool Collapsed(bool expanded) => part.Collapsed(expanded);

    public bool ShowsForm(bool open) => part.ShowsForm(open);

    /// The one it folds.
    public void Find(long id)
    {
        var keys = answers.KeyForms;
        var fleet = keys?.state.Fleet;
        // Open needs are searched before answered ones, and a null AnsweredNeeds counts as empty;
        // an unknown id or a missing fleet leaves need null.
        need = fleet is not null
            ? fleet.Needs.Concat(fleet.AnsweredNeeds ?? []).FirstOrDefault(n => n.Id == id)
            : null;
        part.Find(keys?.keys, keys?.state, need);
    }

    public void Show(long id, bool shows, bool expanded, bool headShows)
    {
        var keys = answers.KeyForms;
        Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
        // The part is filled only when the last Find used this same id and key forms exist;
        // otherwise just the head is hidden, and the control itself may still be visible.
        if (need is { Id: var nid } n && nid == id && keys is { } t)
            part.Show(t.keys, t.state, n, expanded, shows, headShows);
        else
            Head.Visibility = Visibility.Collapsed;
    }
}
