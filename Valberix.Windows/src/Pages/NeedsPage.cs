/*
 * Builds the two-column "Needs you" screen: a lane of cards with later and ended footers on the
 * left, and on the right a scrolling stage that holds either the request at hand or an empty
 * message, with an answer badge floating over it. Show is the single redraw path: it keeps the
 * incoming state, asks Screens.Needs for a page model from the current choice, order and limit,
 * and hands the pieces to the lane, footers, step view and badge before placing the badge. Actions
 * from those views come back through the IAnswers members, which mostly forward to the fleet
 * source. Whenever chosen or limit changes, Show is called again with the kept state.
 */
using System.Runtime.InteropServices;
using Valberix.Core;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Valberix.Windows.Pages.Cards;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace Valberix.Windows.Pages;

/// <summary>Needs you: Pages.NeedsPage. The lane of what needs the founder, the
/// answer rows, later, and everything already given - two columns, the floating
/// badge over the stage. The drafts, the send-gates, the later menu and the key
/// caretaking behind the label.</summary>
internal sealed class NeedsPage : Grid, IPageView, IAnswers, ILaneContext
{
    private readonly IFleetSource source;
    private readonly PageServices services;
    /// <summary>
    /// Navigates away from this page; task cards open through it.
    /// </summary>
    private readonly Action<Valberix.Core.Page> go;
    private readonly LaneView lane;
    private readonly RequestStepView step;
    /// <summary>
    /// Top padding of 66 matches the step's top margin, so the empty message starts where a request
    /// would.
    /// </summary>
    private readonly StackPanel empty = new()
    {
        Spacing = 12, Padding = new Thickness(0, 66, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top,
    };
    private readonly TextBlock emptyWords = Look.Words("", 14, 20, Look.Muted, false, false);
    /// <summary>
    /// Its callback redraws with the kept state and motion setting, so pictures that finish loading
    /// appear without outside help.
    /// </summary>
    private readonly PictureReads reads;
    private readonly ScrollViewer stage;
    private readonly AnswerBadgeView badge = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
        MaxWidth = 540, Margin = new Thickness(16, 0, 16, 0),
    };
    /// <summary>
    /// Moved only along Y to drop the badge below the content it answers.
    /// </summary>
    private readonly TranslateTransform badgeTop = new();
    /// <summary>Where the badge's top edge is telling it to be - its transform is the truth.</summary>
    private double badgePlace = double.NaN;
    /// <summary>
    /// The running slide, kept so a newer placement can stop it before starting its own.
    /// </summary>
    private Storyboard? badgeMove;
    private StoreState state = new();
    private DateTimeOffset now;
    private bool reduceMotion;
    private readonly EndedView ended;
    private readonly LaterView later;
    /// <summary>
    /// Returned by each page model and passed back into the next Screens.Needs call.
    /// </summary>
    private Valberix.Core.ValueList<long> order;
    /// <summary>
    /// Id of the request drawn last time, compared in Show so the stage scrolls to the top only
    /// when a different request appears.
    /// </summary>
    private long? shownAtHand;
    /// <summary>The lane's limit, raised by the footer's more.</summary>
    private int limit = 60;
    /// <summary>
    /// Show overwrites this with the page's own choice, so a requested id may be replaced.
    /// </summary>
    private long? chosen;
    /// <summary>
    /// Rebuilt on every Show from the page's later rows.
    /// </summary>
    private IReadOnlySet<long> laterIds = new HashSet<long>();
    /// <summary>The parts of the page the founder opened - click-shut's memory.</summary>
    private readonly HashSet<(long Need, string Part)> openParts = new();

    public NeedsPage(PageServices services, long? chosen)
    {
        this.services = services;
        source = services.Source;
        go = services.Go;
        this.chosen = chosen;
        // Uses the current clock rather than the stored now.
        reads = new(source, () => Show(state, DateTimeOffset.UtcNow, reduceMotion));
        ended = new(OpenNeed);
        // If the selected need was put off, the choice is cleared, letting Screens.Needs pick
        // another on the redraw. It reads laterIds from the last Show.
        later = new(OpenNeed, () =>
        {
            if (this.chosen is long l && laterIds.Contains(l))
                Choose(null);
        });

        Padding = new Thickness(24, 0, 24, 0);
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        var title = Look.PageTitle("Needs you");
        title.Margin = new Thickness(0, 30.5, 0, 19.5);
        Children.Add(title);

        var columns = new Grid { ColumnSpacing = 24 };
        columns.ColumnDefinitions.Add(new() { Width = new GridLength(341) });
        columns.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        // Each press of more raises the limit by 60, for example 60 to 120, then redraws.
        lane = new(this) { MoreRows = () => { limit += 60; Show(state, now, reduceMotion); } };
        lane.Footer(later);
        lane.Footer(ended);
        columns.Children.Add(lane);

        step = new(this) { Margin = new Thickness(0, 66, 0, 56), VerticalAlignment = VerticalAlignment.Top };

        var check = Icons.Of(Icons.CheckCircle, Look.Text, 22);
        check.HorizontalAlignment = HorizontalAlignment.Center;
        emptyWords.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetAutomationId(emptyWords, "NeedsEmpty");
        empty.Children.Add(check);
        empty.Children.Add(emptyWords);

        // Step and empty share one grid cell; Show keeps at most one of them visible.
        stage = new ScrollViewer { Content = new Grid { Children = { step, empty } }, HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsTabStop = false };
        Grid.SetColumn(stage, 1);
        columns.Children.Add(stage);

        badge.RenderTransform = badgeTop;
        // Undo runs only when the step view's SecondClick check returns false.
        step.WatchPress(badge.UndoButton);
        badge.Undone += b =>
        {
            if (!step.SecondClick())
                Undo(b.Need);
        };
        Grid.SetColumn(badge, 1);
        columns.Children.Add(badge);

        // Content size changes slide the badge, while a stage resize moves it at once.
        step.SizeChanged += (_, _) => PlaceBadge(true);
        empty.SizeChanged += (_, _) => PlaceBadge(true);
        stage.SizeChanged += (_, _) => PlaceBadge(false);

        Grid.SetRow(columns, 1);
        Children.Add(columns);
    }

    public FrameworkElement View => this;

    public void Show(StoreState next, DateTimeOffset at, bool reduce)
    {
        state = next;
        now = at;
        reduceMotion = reduce;
        // Handed to reads before the page is built, so marked options use this state.
        reads.Keep(next);

        var page = Valberix.Core.Screens.Needs(next, chosen, order, at, Valberix.Core.ScreenContext.Local, limit);
        order = page.Order;
        chosen = page.Choice;

        // Tells the source which need and how many rows to keep watching.
        source.ObserveNeeds(chosen, limit);

        lane.Show(page.LaneHeading, page.OpenCount, page.Cards.Select(LaneCard.Of).ToList());
        laterIds = page.Later.Select(r => r.Id).ToHashSet();
        later.Show(page.LaterWords, page.Later);
        // A count of zero passes null words to the ended footer.
        ended.Show([], page.EndedCount == 0 ? null : page.EndedWords,
            page.Ended.Select(day => (day.Day, (IReadOnlyList<EndedLine>)day.Rows.Select(r => new EndedLine(r.Key, r.Mark, r.Title, r.Badge, r.Id)).ToList())).ToList());

        if (page.AtHand is { } step)
        {
            this.step.Visibility = Visibility.Visible;
            // The send gate is computed from the draft, file count, key hold and words-only flag
            // of this state.
            this.step.Show(step with { Options = reads.Mark(step.Options) }, AnswerBoxModel.CanSend(next, at, step.Id, step.Answer.Draft, step.Answer.Files.Count, false, step.Answer.KeyHold is not null, step.Answer.WordsOnly));
            if (step.Id != shownAtHand)
                stage.ChangeView(null, 0, null, disableAnimation: true);
        }
        else this.step.Visibility = Visibility.Collapsed;
        shownAtHand = page.AtHand?.Id;

        emptyWords.Text = page.EmptyWords;
        empty.Visibility = page.AtHand is null && page.Empty ? Visibility.Visible : Visibility.Collapsed;

        // A badge that is just appearing is placed without a slide; PlaceBadge skips while the
        // badge is hidden, so badgePlace may still hold a stale spot.
        var fresh = !badge.Shows && page.Badge is not null;
        badge.Show(page.Badge, reduce);
        PlaceBadge(!fresh);
    }

    // === the answer badge =================================================

    /// <summary>Keeps the badge's top edge below whatever the badge is answering,
    /// inside the stage. Its transform is the truth.</summary>
    private void PlaceBadge(bool animate)
    {
        if (!badge.Shows) return;

        // Example: a visible step of height 300 gives 66 + 300 + 20 = 386; with nothing shown the
        // badge sits at 86.
        var height = step.Visibility == Visibility.Visible ? 66 + step.ActualHeight + 20
            : empty.Visibility == Visibility.Visible ? empty.ActualHeight + 20
            : 86;
        // Clamped to the stage's height less 52 and never above 66: a 400-high stage turns 386
        // into 348, and an 80-high stage yields 66.
        var at = Math.Max(Math.Min(height, stage.ActualHeight - 28 - 24), 66);
        if (at == badgePlace) return;

        // No slide the first time (badgePlace is NaN), under reduced motion, or when the caller
        // asked for none.
        var move = animate && !double.IsNaN(badgePlace) && !reduceMotion;
        var from = badgePlace;
        badgePlace = at;
        badgeMove?.Stop();
        // Y is set to the target directly, so stopping a slide still leaves the badge at its new
        // place.
        badgeTop.Y = at;
        if (!move) return;

        var slide = new DoubleAnimation { From = from, To = at, Duration = TimeSpan.FromSeconds(0.2), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(slide, badgeTop);
        Storyboard.SetTargetProperty(slide, "Y");
        badgeMove = new Storyboard();
        badgeMove.Children.Add(slide);
        badgeMove.Begin();
    }

    // === [ IAnswers ] ======================================================

    public void Open(LaneCard card)
    {
        // Task cards leave for the task page instead of being chosen here.
        if (card.IsTask) { go(Valberix.Core.Page.OfTask(card.Id)); return; }
        chosen = card.Id;
        Show(state, DateTimeOffset.UtcNow, reduceMotion);
    }

    public void OpenNeed(long need) => Choose(need);

    private void Choose(long? need)
    {
        chosen = need;
        Show(state, DateTimeOffset.UtcNow, reduceMotion);
    }

    public void Press(long need, int choice)
        => Answered(need, () => source.Hold(need, CardAnswer.Option(choice), Valberix.Core.Page.Needs));

    /// <summary>
    /// Returns whatever Hold returned, captured through the closure that Answered runs first.
    /// </summary>
    public string? Reply(long need, string words)
    {
        string? standing = null;
        Answered(need, () => standing = source.Hold(need, CardAnswer.Reply(words), Valberix.Core.Page.Needs));
        return standing;
    }

    /// <summary>After an action: what changed goes out as a live announcement.</summary>
    private void Answered(long need, Action answer)
    {
        // The action runs before anything is checked, so it happens even when nothing is
        // announced.
        answer();
        var now = source.State;
        // Announces only when the held answer sits on the Needs page, belongs to this need and
        // yields a badge model.
        if (now.HeldOnAPage() is not { Place.Kind: PageKind.Needs } held
            || held.Need != need
            || AnswerBadgeModel.Of(now, held) is not { } badge)
            return;

        // Rebuilt from the fresh source state to name what follows: the announcement becomes the
        // badge's words plus a new line with the next request's title, or the empty words.
        var page = Valberix.Core.Screens.Needs(now, chosen, order, DateTimeOffset.UtcNow, Valberix.Core.ScreenContext.Local, limit);
        var rest = badge.Announced + (page.AtHand is { } next ? "\n" + next.Title : page.Empty ? "\n" + page.EmptyWords : "");

        // Uses the element's existing automation peer or creates one.
        var peer = FrameworkElementAutomationPeer.FromElement(this)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(this);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.ImportantMostRecent, rest, "answer-badge");
    }

    public void TicksShown(long need, long number) => source.TicksShown(need, number);

    public void Type(long need, string text) => source.SetAnswerDraft(need, text);

    public void Answer(long need) => Answered(need, () => source.Hold(need, CardAnswer.Typed, Valberix.Core.Page.Needs));

    public void PressQuestion(long need, int question, int choice)
        => Answered(need, () => source.PressQuestion(need, question, choice, Valberix.Core.Page.Needs));

    public void BackTo(long need, int question) => source.BackTo(need, question);

    public void Undo(long need)
    {
        // Selects the undone need but does not redraw here.
        chosen = need;
        source.Undo(need);
    }

    // === the conversation ==================================================

    public bool OpenClarify(long need) => source.OpenClarify(need);
    public void TypeClarify(long need, string text) => source.SetClarifyDraft(need, text);
    /// <summary>
    /// The talk task is discarded, not awaited.
    /// </summary>
    public void SendClarify(long need) => _ = source.TalkAsync(need);

    // === [ the key, caught in the fleet ] ==================================

    public bool HoldsKey(string box, string text) => source.State.HoldsKey(box, text);

    public void KeepKey(string box) => source.KeepKey(box);

    /// <summary>The fleet's key forms, with the state they read, if the source has them.</summary>
    public (IKeyForms keys, StoreState state)? KeyForms
        => source is IKeyForms forms ? (forms, state) : null;

    /// <summary>
    /// Null when there is no fleet or no need with this id.
    /// </summary>
    public KeyHoldModel? PasteHold(long need)
        => source.State.Fleet?.Needs.FirstOrDefault(n => n.Id == need) is { } n ? KeyHold.Pasted(source.State, n.By) : null;

    /// <summary>
    /// False when the need is not found; otherwise the sheet's result.
    /// </summary>
    public bool SaveKey(long need, string key)
        => source.State.Fleet?.Needs.FirstOrDefault(n => n.Id == need) is { } n && SecretSheet.Save(this, source, n.By, key);

    public void Tick(long need, IReadOnlyCollection<int> choices)
        => Answered(need, () => source.Hold(need, CardAnswer.Ticked(choices), Valberix.Core.Page.Needs));

    public IReadOnlyList<LaterChoice> LaterChoices()
        => Valberix.Core.NeedLater.Choices(source.State.HubNow(DateTimeOffset.UtcNow), Valberix.Core.ScreenContext.Local);

    public void Later(long need, double until)
        => Answered(need, () => source.HoldLater(need, until, Valberix.Core.Page.Needs));

    public bool CanSendTicks(long need, int ticked)
        => OptionsModel.CanSendTicks(state, DateTimeOffset.UtcNow, need, ticked);

    /// <summary>
    /// Async void, so only the caught IO, access and COM errors are noted; a failed file is noted
    /// and the rest still upload.
    /// </summary>
    public async void AddFiles(long need)
    {
        try
        {
            foreach (var (name, bytes, content) in await Files.Pick(services.Window()))
            {
                // Files are keyed as "need:" plus the id, the same key Chip uses.
                var failed = await source.AddFileAsync("need:" + need, name, bytes, content);
                if (failed is not null) Readings.Note("add file: " + failed);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException)
        {
            Readings.Note("pick: " + e.Message);
        }
    }

    public void Chip(long need, FileChip chip, bool again)
    {
        // Again re-uploads the chip's file without awaiting; otherwise the file is removed.
        if (again) source.UploadAsync("need:" + need, chip.File.RequestId);
        else source.RemoveFile("need:" + need, chip.File.RequestId);
    }

    public ImageSource? Picture(FileTile tile) => reads.Of(tile.File);

    public void OpenFile(FileTile tile) => reads.Open(tile);

    public void ReadAgain(FileTile tile) => reads.Again(tile);

    /// <summary>
    /// Entries are keyed by need id and part name and kept for the page's lifetime.
    /// </summary>
    public bool IsOpen(long need, string part) => openParts.Contains((need, part));

    public void SetOpen(long need, string part, bool open)
    {
        if (open) openParts.Add((need, part));
        else openParts.Remove((need, part));
    }
}
