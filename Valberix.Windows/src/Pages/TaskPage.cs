/*
 * Shows one task as a two-column grid: the thread on the left with the controls bar, guidance
 * field and a "latest" button stacked at its bottom, and a rail on the right with the title and
 * facts. Show is the single entry point: it turns a store snapshot into a task screen model,
 * rebuilds the facts only when they differ, sets the visibility of the controls and guidance, then
 * assembles ThreadItem rows for the ThreadList. The toggles and child navigation change only local
 * view state and call Redraw, which replays Show with the last snapshot and motion setting. The
 * guidance draft travels both ways through BoxDraft, and the asynchronous picture decode re-enters
 * through Redraw. Once Detach has run, Show and any pending decode do nothing.
 */
using Valberix.Core;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Valberix.Windows.Pages;

/// <summary>The thread and facts rail of one task, with its controls and guidance box.</summary>
internal sealed class TaskPage : Grid, IPageView, IThreadContext, IAnswers
{
    /// <summary>
    /// The task this page shows; it keys the screen model, control calls, guidance drafts and the
    /// quote composer key.
    /// </summary>
    private readonly long id;
    private readonly IFleetSource source;
    private readonly LineBand band;
    private readonly PendingBarView bar;
    private readonly TextBlock stateWord = Look.Words("", 12, 16, Look.Muted);
    private readonly FrameworkElement heldMark = Icons.Of(Icons.PauseCircle, Look.Muted, 16);             // shown while held
    /// <summary>
    /// Replaced on each Show from the controls model; the resume click handler reads it at click
    /// time, so it uses the most recent action.
    /// </summary>
    private TaskControl resumeAction = TaskControl.Resume;
    private readonly TextBlock heading = Look.Words("", 14, 20, semibold: true, selectable: true);
    private readonly StackPanel facts = new() { Spacing = 15, Padding = new Thickness(16, 19, 16, 17) };
    private readonly ThreadList thread;
    private readonly Button pause, stop, resume;
    private readonly Grid controls;
    private readonly Field guidance;
    /// <summary>
    /// The last snapshot given to Show; Redraw replays it so local toggles re-render without
    /// waiting for a new store state.
    /// </summary>
    private StoreState state = new();
    /// <summary>
    /// Set by Show from whether the model has guidance and controls; Lift reads both to place the
    /// bottom elements.
    /// </summary>
    private bool guided, controlled;
    private readonly BoxDraft boxDraft = new();
    /// <summary>
    /// The facts last rendered, copied so a later model can be compared by sequence; null until the
    /// first Show that gets a model, which forces the first build.
    /// </summary>
    private List<Fact>? shownFacts;
    /// <summary>
    /// The rail panels last rendered, compared as one tuple with the facts to decide whether the
    /// rail is rebuilt.
    /// </summary>
    private (ParentTaskModel?, SubtasksModel?, ChildAgentsModel?, ChangedFilesModel?)? shownPanel;
    private DateTimeOffset now;
    /// <summary>
    /// Keys of fold rows the user has opened; ToggleFold flips membership and the row builders read
    /// it on every Show.
    /// </summary>
    private readonly HashSet<string> openFolds = [];
    /// <summary>
    /// The path of opened child threads; only its deepest entry is shown, and Show walks it upward
    /// while that entry has no thread.
    /// </summary>
    private ChildPath children = ChildPath.Task;
    /// <summary>
    /// False until the first full Show; it decides whether the draft is loaded directly and whether
    /// the thread list is told to reset.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// How many of the newest thread rows are shown; ShowEarlierActivity widens it by 80, and Show
    /// widens it when rows appear at the top while the reader is not following the end.
    /// </summary>
    private int visibleRows = 80;
    private readonly Button latest;
    private readonly PageServices services;
    private readonly QuoteOverlay quotes;               // the selection Quote, armed over this page's text
    private bool checkOpen;
    /// <summary>
    /// Kept so Redraw can replay Show with the same motion setting as the last external call.
    /// </summary>
    private bool lastReduceMotion;
    private bool verifyOpen;
    /// <summary>
    /// The path whose verify box state verifyOpen belongs to; opening a different output resets
    /// verifyOpen.
    /// </summary>
    private string verifyFor = "";
    private byte[]? pictureBytes;                       // decoded once per answer
    private ImageSource? pictureImage;
    /// <summary>
    /// The child thread shown on the last pass, compared with the current one so a switch resets
    /// the thread list.
    /// </summary>
    private ToolKey? shownChild;
    private bool detached;                              // cancels the pending picture decode
    /// <summary>
    /// The model's top-row count seen on the last pass, zero before any thread pass; it drives the
    /// widening of visibleRows.
    /// </summary>
    private int shownTopRows;

    public TaskPage(long id, PageServices services)
    {
        this.services = services;
        source = services.Source;
        band = new LineBand(services);
        bar = new PendingBarView(services);
        this.id = id;
        // The thread takes all remaining width and the rail sizes to its content in the auto
        // column.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        thread = new ThreadList(this, new Thickness(0, 14, 0, 12), endRoom: 0);
        // Matches the margin Lift gives when guidance shows at one line, so the first layout does
        // not jump.
        thread.Scroll.Margin = new Thickness(0, 0, 0, 104);

        pause = IconButton(Icons.Pause, "Pause", TaskControl.Pause);
        stop = IconButton(Icons.Stop, "Stop", TaskControl.Stop);
        resume = Buttons.Plain(new ControlsModel().ResumeWords, Icons.Play);
        // The control task is not awaited; the store reports the result through a later Show.
        resume.Click += (_, _) => source.ControlAsync(id, resumeAction);
        stateWord.VerticalAlignment = VerticalAlignment.Center;
        heldMark.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(stateWord, "TaskState");
        controls = new Grid
        {
            Height = 40,
            MaxWidth = 692,
            Margin = new Thickness(23.5, 0, 23.5, 64),
            VerticalAlignment = VerticalAlignment.Bottom,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { heldMark, stateWord } },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { resume, pause, stop }
                }
            }
        };
        guidance = new Field(40, 14, 16, canceled: null, maxLines: 5)
        {
            MaxWidth = 692,
            Margin = new Thickness(23.5, 0, 23.5, 12),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // Each keystroke stores the draft through BoxDraft, then re-evaluates whether sending is
        // allowed, using the current time because the permission can depend on time.
        guidance.Typed += text =>
        {
            Give(text);
            guidance.Show(guidance.Box.PlaceholderText, false, GuidanceModel.CanSend(state, DateTimeOffset.UtcNow, id, text));
        };
        // The field grows up to five lines, so its new height has to lift the controls, thread and
        // latest button above it.
        guidance.SizeChanged += (_, _) => Lift();
        guidance.Sent += () => GuideAsync();
        // Quotes taken from this page go to the same "task:" key that Show uses for the guidance
        // quote chips, and are offered only while the guidance field is visible.
        quotes = new QuoteOverlay(quote => source.AddQuote("task:" + id, quote),
            () => guidance.Box.Focus(FocusState.Programmatic),
            () => guidance.Visibility == Visibility.Visible);
        // Marking the draft gone while unloaded and clearing it on load is how BoxDraft learns
        // whether the box is on screen.
        Unloaded += (_, _) => { quotes.Hide(); boxDraft.Gone = true; };
        Loaded += (_, _) => boxDraft.Gone = false;
        var latestLabel = new ChatModel().LatestWords;
        var latestMark = Icons.Of(Icons.ArrowDown, Look.Muted, 12);
        latestMark.VerticalAlignment = VerticalAlignment.Center;
        var latestWords = Look.Words(latestLabel, 12, 16, Look.Muted);
        latestWords.VerticalAlignment = VerticalAlignment.Center;
        // The page's own accent: a small wash behind the words.
        latest = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            CornerRadius = new CornerRadius(16),
            Content = new Border
            {
                Background = Look.SurfaceBrush,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 9, 12, 9),
                Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { latestMark, latestWords } }
            }
        };
        AutomationProperties.SetName(latest, latestLabel);
        latest.HorizontalAlignment = HorizontalAlignment.Right;
        latest.VerticalAlignment = VerticalAlignment.Bottom;
        latest.Margin = new Thickness(0, 0, 12, 128);
        latest.Visibility = Visibility.Collapsed;
        latest.Click += (_, _) => thread.Latest();
        // The jump button appears only when the thread's end state asks for it and there is at
        // least one row to jump to.
        thread.EndChanged += () => latest.Visibility = thread.End.ShowsLatest && thread.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The thread, controls, guidance and latest button share one cell and are placed by their
        // bottom margins, so Lift alone keeps them from overlapping.
        Children.Add(Banded.Wrap(new Grid { Children = { thread.Scroll, controls, guidance, latest } }, band, bar));

        heading.Padding = new Thickness(16, 16, 16, 14);
        var rail = new Border
        {
            Background = Look.RailBrush,
            BorderBrush = Look.Line,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new StackPanel
            {
                Children =
                {
                    new Border { BorderBrush = Look.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = heading },
                    facts
                }
            }
        };
        // The rail's width is handed to Widths so it follows the shared panel width.
        Widths.FollowPanel(rail);
        Grid.SetColumn(rail, 1);
        Children.Add(rail);
    }

    public FrameworkElement View => this;

    private void Lift()
    {
        // Extra height is the guidance field's growth beyond one line. For example, an actual
        // height of 76 with a line height of 40 gives 36, so the controls sit at 100, the thread
        // ends at 140 and the latest button at 164. Without guidance the controls drop to 12 and
        // the thread ends at 52 with controls, or 0 without.
        var extra = guided ? Math.Max(0, guidance.ActualHeight - guidance.LineHeight) : 0;
        controls.Margin = new Thickness(23.5, 0, 23.5, (guided ? 64 : 12) + extra);
        thread.Scroll.Margin = new Thickness(0, 0, 0, guided ? 104 + extra : controlled ? 52 : 0);
        latest.Margin = new Thickness(0, 0, 12, thread.Scroll.Margin.Bottom + 24);
    }

    public LineBand Band => band;
    public PendingBarView Bar => bar;

    /// <summary>
    /// BoxDraft decides whether the text is new enough to write; the callback stores it in the
    /// source as this task's draft.
    /// </summary>
    private void Give(string text) => boxDraft.Give(text, words => source.SetGuidanceDraft(id, words));

    private async Task GuideAsync()
    {
        // The current text is flushed before sending so the source sends what is in the box; the
        // finally block resyncs even when sending throws, so the box reflects the store's draft
        // afterward.
        try { Give(guidance.Text); await source.GuideAsync(id); }
        finally { Sync(source.State); }
    }

    private void Sync(StoreState s)
    {
        // Take returns null when the box should be left alone, for example when the user's text is
        // newer than the store's version; an empty string clears the box and anything else
        // replaces its text.
        var text = boxDraft.Take(guidance.Text, s.GuidanceDrafts.GetValueOrDefault(id, ""), s.Version);
        if (text is null) return;
        if (text.Length == 0) guidance.Clear(); else guidance.Load(text);
    }

    public void Show(StoreState next, DateTimeOffset at, bool reduceMotion)
    {
        // After Detach no further state is taken, so nothing touches a page that has left the
        // screen.
        if (detached) return;
        state = next;
        now = at;
        // When no task model can be built, the snapshot is still kept, but the view is left as it
        // was.
        if (Screens.Task(next, id, at, ScreenContext.Local) is not { } model) return;
        heading.Text = model.Title;

        // Facts change nothing every few seconds — only a genuine change rebuilds the view,
        // so the text under the pointer is never torn down by a refresh it did not cause.
        if (shownFacts is null
            || !shownFacts.SequenceEqual(model.Facts)
            || !Equals(shownPanel, (model.ParentTask, model.Subtasks, model.ChildAgents, model.ChangedFiles)))
        {
            // A copy, so a later model list cannot change what the next comparison sees.
            shownFacts = [.. model.Facts];
            shownPanel = (model.ParentTask, model.Subtasks, model.ChildAgents, model.ChangedFiles);
            facts.Children.Clear();
            foreach (var fact in model.Facts)
                facts.Children.Add(fact.Warning ? WarningView(fact) : FactView(next, fact, at));
            if (model.ParentTask is { } parent) facts.Children.Add(ParentView(parent));
            // Subtasks and child agents appear only with at least one row, but changed files
            // appear whenever the model has them.
            if (model.Subtasks is { Rows.Count: > 0 } subs)
                foreach (var piece in SubtasksView(subs)) facts.Children.Add(piece);
            if (model.ChildAgents is { Rows.Count: > 0 } kids)
                foreach (var piece in ChildAgentsView(kids)) facts.Children.Add(piece);
            if (model.ChangedFiles is { } files)
                foreach (var piece in ChangedFiles(files)) facts.Children.Add(piece);
        }

        if (model.Controls is { } controlsModel)
        {
            controls.Visibility = Visibility.Visible;
            stateWord.Text = controlsModel.StateWord;
            stateWord.Foreground = controlsModel.Alert ? Look.Orange : Look.Muted;
            heldMark.Visibility = controlsModel.Held ? Visibility.Visible : Visibility.Collapsed;
            pause.Visibility = controlsModel.ShowsPause ? Visibility.Visible : Visibility.Collapsed;
            stop.Visibility = controlsModel.ShowsStop ? Visibility.Visible : Visibility.Collapsed;
            resume.Visibility = controlsModel.ShowsResume ? Visibility.Visible : Visibility.Collapsed;
            resumeAction = controlsModel.ResumeAction;
            ToolTipService.SetToolTip(pause, controlsModel.PauseWords);
            ToolTipService.SetToolTip(stop, controlsModel.StopWords);
            // All three buttons share one enabled flag, so a control call in progress disables
            // them together.
            stop.IsEnabled = resume.IsEnabled = pause.IsEnabled = controlsModel.Enabled;
        }
        else controls.Visibility = Visibility.Collapsed;
        // Visibility and the flags are set before Lift, which reads the flags to compute the
        // margins.
        guidance.Visibility = model.Guidance is null ? Visibility.Collapsed : Visibility.Visible;
        guided = model.Guidance is not null;
        controlled = model.Controls is not null;
        Lift();

        if (model.Guidance is { } g)
        {
            var composerKey = "task:" + id;
            // Chips are refreshed from the snapshot on every pass, and each chip edits or removes
            // its quote under the same composer key.
            guidance.ShowQuoteChips(composerKey, next.QuotesFor(composerKey),
                q => new QuoteChipView(q, (qid, reply) => source.UpdateQuote(composerKey, qid, reply),
                    qid => source.RemoveQuote(composerKey, qid)).View);
            guidance.Show(g.Placeholder, false, GuidanceModel.CanSend(next, at, id, guidance.Text));
        }
        // On the first pass the stored draft is loaded straight into the box and BoxDraft records
        // which text and version it showed; later passes go through Sync so typing in progress is
        // not overwritten.
        if (!loaded) { guidance.Load(next.GuidanceDrafts.GetValueOrDefault(id, "")); boxDraft.Showed(next.GuidanceDrafts.GetValueOrDefault(id, ""), next.Version); }
        else Sync(next);

        // previous and previousOpen carry the kind of the last row and whether it was an open
        // fold, so each new row's gap depends on what it follows.
        var rows = new List<ThreadItem>();
        RowKind? previous = null;
        var previousOpen = false;
        void Add(string key, RowKind kind, object row, double gap = 21)
        {
            // GapAfter chooses the gap from the previous row's kind and the requested gap; a plain
            // row never counts as an open fold.
            rows.Add(new ThreadItem(key, kind, ThreadList.GapAfter(previous, gap), row));
            previous = kind;
            previousOpen = false;
        }
        void AddFolds(IEnumerable<(string, RowKind, double, object)> some)
        {
            foreach (var (key, kind, gap, row) in some)
            {
                rows.Add(new ThreadItem(key, kind, ThreadList.GapAfter(previous, gap), row));
                previous = kind;
                // Only fold rows report open; every other row clears the flag for the next row.
                previousOpen = row is FoldRowModel { Open: true };
            }
        }

        // The request row always comes first, for the task's own thread and for a child thread
        // alike.
        Add("asks", RowKind.Own, model.Asks);
        ChildThreadModel? shownThread = null;
        // Walks up the child path until the deepest entry still has a thread in this snapshot, or
        // the path is empty and the task's own thread shows.
        while (children.Deepest is { } deep && (shownThread = Screens.ChildThread(next, id, deep, at, ScreenContext.Local)) is null)
            children = children.Up();
        // A change of shown child makes the thread list reset instead of keeping its scroll
        // position.
        var switched = shownChild != children.Deepest;
        shownChild = children.Deepest;
        if (shownThread is { } child) AddFolds(TaskThreadRows.Child(child, openFolds));
        else
        {
            // The first status line gets the usual 21 gap; an offline line after an activity error
            // gets 19, and rows after either line start at 19 too.
            if (model.ActivityError is { } activityError) Add("activity-error", RowKind.Line, new ThreadLine(activityError, LineLook.ActivityError), 21);
            if (model.OfflineWords is { } offline) Add("offline", RowKind.Line, new ThreadLine(offline, LineLook.Offline), model.ActivityError is null ? 21 : 19);
            var lineGap = model.ActivityError is null && model.OfflineWords is null ? (double?)null : 19;
            // While the reader is scrolled away from the end, rows added at the top widen the
            // window by the same amount, so the rows on screen are not pushed out. For example,
            // top rows going from 10 to 13 with a window of 80 make it 83.
            if (shownTopRows > 0 && model.ThreadTopRows > shownTopRows && !thread.End.FollowsLatest) visibleRows += model.ThreadTopRows - shownTopRows;
            shownTopRows = model.ThreadTopRows;
            // Only the newest visibleRows rows are kept; for example, 100 rows with a window of 80
            // skip the first 20.
            var shownRows = model.Thread.Count <= visibleRows ? model.Thread : ValueList.Of(model.Thread.Skip(model.Thread.Count - visibleRows));
            // The earlier-activity row takes the status-line gap itself, so the thread rows after
            // it fall back to their own gaps.
            if (model.Thread.Count > visibleRows) { Add("earlier-activity", RowKind.EarlierActivity, new EarlierActivity(model.EarlierWords), lineGap ?? 21); lineGap = null; }
            AddFolds(TaskThreadRows.Of(shownRows, openFolds, previous, lineGap));
            // The plan's gap depends on whether the row above is an open fold.
            if (model.LivePlan is { } plan) Add("live-plan", RowKind.Plan, new PlanRow(plan), TaskThreadRows.Under(previous, previousOpen));
        }

        // The waiting row shows the agent's mark only when the model names an agent.
        if (model.WaitingLabel is { } waitingLabel && model.WaitingValue is { } waitingValue)
            Add("waiting-for", RowKind.Detail, new DetailRow(waitingLabel, waitingValue, model.WaitingAgent is { } who ? MarkLook.Of(next.MarkOf(who), next.StatusOf(who, at).MarkState) : null));
        if (model.Result is { } answer)
        {
            Add("rule", RowKind.Rule, new RuleRow(), 21);
            Add("what", RowKind.Reply, answer.What);
            Add("check", RowKind.Check, new CheckRow(answer, checkOpen));
            if (answer.Outputs is { } outputs)
            {
                // Output rows are added with a fixed gap of 10, without going through Add, so
                // previous is not updated while they are listed.
                if (outputs.NoFilesWords is { } noFiles) rows.Add(new ThreadItem("outputs-none", RowKind.Who, 10, new MutedLine(noFiles)));
                foreach (var file in outputs.Files)
                    rows.Add(new ThreadItem("output-" + file.Path, RowKind.OutputFile, 10, file));
                if (outputs.Opened is { } opened)
                {
                    // While the picture is still decoding, the opened box is left out; the
                    // decode's Redraw brings it in.
                    var (answered, image) = Picture(opened);
                    if (answered)
                    {
                        // A different opened file starts with its verify part closed.
                        if (opened.Path != verifyFor) { verifyFor = opened.Path; verifyOpen = false; }
                        rows.Add(new ThreadItem("output-open", RowKind.OutputBox, 10, new OutputBoxRow(opened, image, verifyOpen)));
                    }
                }
                // Setting previous by hand lets the following row's gap treat the output rows as
                // the previous kind.
                previous = RowKind.OutputFile;
            }
        }
        Add("who", RowKind.Who, model.Who);
        // The three alerts keep this fixed order, and each appears only when its words are
        // present.
        foreach (var (key, words) in new[]
        {
            ("stalled", model.StalledReason),
            ("limit", model.LimitWords),
            ("missing", model.MissingWords)
        })
            if (words is not null) Add(key, RowKind.Who, new AlertLine(words));

        thread.ReduceMotion = reduceMotion;
        // The list resets on the first pass or when the shown child thread changed; otherwise it
        // updates in place.
        thread.Show(rows, switched || !loaded);
        loaded = true;
        lastReduceMotion = reduceMotion;
    }

    /// <summary>
    /// ToggleCheck, ToggleVerify, ToggleFold and the child methods all change local state and rely
    /// on Redraw to render it.
    /// </summary>
    public void ToggleCheck() { checkOpen = !checkOpen; Redraw(); }

    private void Redraw() => Show(state, DateTimeOffset.UtcNow, lastReduceMotion);

    public void ListOutputs() => source.ListOutputsAsync();

    public void ViewOutput(ArtifactFile file) => source.ViewOutputAsync(file);

    public void CloseOutput() => source.CloseOutputs();

    public void ToggleVerify() { verifyOpen = !verifyOpen; Redraw(); }

    /// <summary>Decodes the capped batch's bytes into a small bitmap, once per answer.
    /// Returns false while that work is still running.</summary>
    private (bool Answered, ImageSource? Image) Picture(OpenedOutputModel opened)
    {
        // Arrays are compared by reference: the same array means the decode has already been
        // started for this answer, and the answer is ready only once an image has been stored.
        var bytes = opened.Picture;
        if (bytes is null) return (true, null);
        if (bytes == pictureBytes) return (pictureImage is not null, pictureImage); // already decoded for this answer
        pictureBytes = bytes;
        pictureImage = null;
        // The decode runs without being awaited and reports back through Redraw, so this pass
        // returns "not answered".
        _ = Decode(bytes, opened);
        return (false, null);
    }

    private async Task Decode(byte[] bytes, OpenedOutputModel opened)
    {
        if (detached) return;
        // This local shadows the source field; it is the bitmap being decoded.
        var source = new BitmapImage();
        // Decoded small, so a desktop-sized picture costs no more than a small one.
        if (opened.Width >= opened.Height && opened.Width > opened.ThumbnailMost) source.DecodePixelWidth = opened.ThumbnailMost;
        else if (opened.Height > opened.Width && opened.Height > opened.ThumbnailMost) source.DecodePixelHeight = opened.ThumbnailMost;
        // An error is swallowed, so the wait still ends below and the box is shown.
        try { using var stream = new System.IO.MemoryStream(bytes); await source.SetSourceAsync(stream.AsRandomAccessStream()); }
        catch (Exception) { }
        // A detached page, or a newer answer's bytes, make this result stale, and it is dropped
        // without a redraw.
        if (detached || bytes != pictureBytes) return;                           // a newer answer arrived meanwhile
        pictureImage = source;
        Redraw();
    }

    public void OpenChild(ToolKey child)
    {
        // A child already on the path is not opened again, so the path keeps one entry per child.
        if (children.Holds(child)) return;
        children = children.Open(child);
        Redraw();
    }

    public void CloseChild()
    {
        children = children.Up();
        Redraw();
    }

    public void Detach()
    {
        // Repeated calls are harmless; only the first one detaches the thread list and hides the
        // quote overlay.
        if (detached) return;
        detached = true;
        pictureBytes = null;                                                       // the pending decode checks this and stops
        pictureImage = null;
        thread.Detach();
        quotes.Hide();
    }

    public void ShowEarlierActivity()
    {
        // Each request reveals 80 more earlier rows; Show then adds the earlier-activity row only
        // while rows remain hidden.
        visibleRows += 80;
        Redraw();
    }

    /// <summary>
    /// The icon sits in an auto column and the wrapping text in the remaining width, with both
    /// aligned to the top.
    /// </summary>
    private static UIElement WarningView(Fact fact)
    {
        var mark = Icons.Of(Icons.ErrorCircle, Look.Orange, 16);
        mark.VerticalAlignment = VerticalAlignment.Top;
        var words = Look.Words(fact.Value, 12, 16, Look.Orange, selectable: true);
        var stack = new Grid { ColumnSpacing = 6 };
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stack.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(words, 1);
        stack.Children.Add(mark);
        stack.Children.Add(words);
        return stack;
    }

    private UIElement ParentView(ParentTaskModel parent)
    {
        // A button that opens the parent task's page.
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = Look.Words(parent.Words, 12, 16, Look.Link, selectable: true)
        };
        AutomationProperties.SetName(button, parent.Words);
        // Navigation goes through the page services to the parent task's page.
        button.Click += (_, _) => services.Go(Valberix.Core.Page.OfTask(parent.Id));
        return button;
    }

    private IEnumerable<UIElement> SubtasksView(SubtasksModel subtasks)
    {
        yield return Look.Words(subtasks.Heading, 12, 16, null, semibold: true, selectable: true);
        foreach (var row in subtasks.Rows)
        {
            var title = Look.Words(row.Title, 12, 16, null, selectable: true);
            title.MaxLines = 2;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.Margin = new Thickness(0, 0, 0, 3);
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["QuietButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = new StackPanel { Children = { title, Look.Words(row.Status, 12, 16, Look.Muted, selectable: true) } }
            };
            AutomationProperties.SetName(button, row.Title);
            // Copied into a local so each button's handler opens its own row's task.
            var id = row.Id;
            button.Click += (_, _) => services.Go(Valberix.Core.Page.OfTask(id));
            yield return button;
        }
    }

    private IEnumerable<UIElement> ChildAgentsView(ChildAgentsModel children)
    {
        yield return new Rectangle { Height = 1, Fill = Look.Line };
        yield return Look.Words(children.Heading, 12, 16, null, semibold: true, selectable: true);
        foreach (var row in children.Rows)
        {
            // Done and failed children get distinct icons; any other state falls back to the hint
            // icon.
            FrameworkElement icon = row.State is ChildState.Done
                ? Icons.Of(Icons.CheckCircle20, Look.Muted, 16)
                : row.State is ChildState.Failed ? Icons.Of(Icons.ErrorCircle, Look.Orange, 16) : Icons.Of(Icons.Hint, Look.Muted, 16);
            icon.VerticalAlignment = VerticalAlignment.Top;
            var title = Look.Words(row.Name, 12, 16, null, selectable: true);
            title.MaxLines = 2;
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            var open = Icons.Of(Icons.OpenThread, Look.Text, 12);
            open.VerticalAlignment = VerticalAlignment.Top;
            open.Margin = new Thickness(0, 2, 0, 0);                                 // aligned to the title's first line
            var content = new Grid { ColumnSpacing = 8 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(title, 1);
            Grid.SetColumn(open, 2);
            content.Children.Add(icon);
            content.Children.Add(title);
            content.Children.Add(open);
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["QuietButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = content
            };
            AutomationProperties.SetName(button, row.Name);
            ToolTipService.SetToolTip(button, row.Hover);
            // Copied so each button opens its own child thread through OpenChild, which redraws in
            // place instead of navigating away.
            var key = row.Key;
            button.Click += (_, _) => OpenChild(key);
            yield return button;
        }
        // A muted line closes the list when the model reports more children than are listed.
        if (children.MoreWords is { } more) yield return Look.Words(more, 12, 16, Look.Muted, selectable: true);
    }

    public void ToggleFold(string key)
    {
        // Remove returns false when the key was absent, so a single call flips the fold either
        // way.
        if (!openFolds.Remove(key)) openFolds.Add(key);
        Redraw();
    }

    /// <summary>
    /// The label sits above the value, and when the fact names an agent, that agent's mark and
    /// current status glyph precede the value.
    /// </summary>
    private static StackPanel FactView(StoreState state, Fact fact, DateTimeOffset now)
    {
        var value = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (fact.Agent is { } name)
            value.Children.Add(new AgentGlyph
            {
                Side = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Mark = MarkLook.Of(state.MarkOf(name), state.StatusOf(name, now).MarkState)
            });
        var words = Look.Words(fact.Value, 12, 16, null, selectable: true);
        words.IsTextSelectionEnabled = true;
        words.VerticalAlignment = VerticalAlignment.Center;
        value.Children.Add(words);
        var label = Look.Words(fact.Label, 12, 16, Look.Muted);
        label.Margin = new Thickness(0, 0, 0, 4);
        return new StackPanel { Children = { label, value } };
    }

    /// <summary>
    /// Yields a divider, a heading, one block per changed path with its action and any added or
    /// removed figures, and a footer.
    /// </summary>
    private static IEnumerable<UIElement> ChangedFiles(ChangedFilesModel files)
    {
        yield return new Rectangle { Height = 1, Fill = Look.Line };
        yield return Look.Words(files.Heading, 12, 16, null, semibold: true, selectable: true);
        foreach (var row in files.Rows)
        {
            var path = Look.Words(row.Path, 12, 16, null, selectable: true);
            path.IsTextSelectionEnabled = true;
            path.Margin = new Thickness(0, 0, 0, 3);                               // the gap between a change and its figures
            var figures = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Look.Words(row.Action, 12, 16, Look.Muted, selectable: true) } };
            // Added and removed figures appear only when present, in green and orange.
            if (row.Added is { } added) figures.Children.Add(Look.Words(added, 12, 16, Look.Green, selectable: true));
            if (row.Removed is { } removed) figures.Children.Add(Look.Words(removed, 12, 16, Look.Orange, selectable: true));
            yield return new StackPanel { Children = { path, figures } };
        }
        yield return Look.Words(files.Footer, 12, 16, Look.Muted, selectable: true);
    }

    private Button IconButton(Icon icon, string words, TaskControl action)
    {
        var mark = Icons.Of(icon, 16);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        var button = new Button
        {
            Width = 32,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.Resources["QuietButtonStyle"],
            Content = new Grid { Children = { mark } }
        };
        // The icon dims to 0.45 opacity while the button is disabled, because the quiet style
        // alone does not show it.
        button.IsEnabledChanged += (_, _) => mark.Opacity = button.IsEnabled ? 1 : 0.45;
        ToolTipService.SetToolTip(button, words);
        AutomationProperties.SetName(button, words);
        // The click sends this button's own action for the task, not the shared resume action.
        button.Click += (_, _) => source.ControlAsync(id, action);
        return button;
    }

    // The task thread has no answer surface, so the seam stays inert here.
    public bool CanSendAnswer(RequestCard card) => false;
    /// <summary>
    /// The remaining answer members do nothing and report nothing open or sendable.
    /// </summary>
    public void Press(long need, int choice) { }
    public string? Reply(long need, string words) => null;
    public void Tick(long need, IReadOnlyCollection<int> choices) { }
    public void Type(long need, string text) { }
    public void Answer(long need) { }
    public bool CanSendTicks(long need, int ticked) => false;
    public bool IsOpen(long need, string part) => false;
    public void SetOpen(long need, string part, bool open) { }

    /// <summary>
    /// Registers a text block with the quote overlay, so text selected in it can become a quote for
    /// this task's guidance box.
    /// </summary>
    public void AttachQuotable(TextBlock block) => quotes.Attach(block);
}
