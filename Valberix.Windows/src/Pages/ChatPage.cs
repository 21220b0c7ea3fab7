using Valberix.Core;
using Valberix.Windows.Fleet;
using Valberix.Windows.Marks;
using Valberix.Windows.Pages.Cards;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace Valberix.Windows.Pages;

// The chat with one agent: its thread, its composer, the overlays
// between them, and the panel beside them.
//
// The bottom carries several overlays at once: the PendingBarView, the
// composer, the note under it and the LATEST button, shown when
// scrolled away from the end.
//
// The thread is bottom-anchored: a remount lands at the end rather than
// at zero.
internal sealed class ChatPage : Grid, IPageView, IThreadContext, IAnswers
{
    private readonly string agent;

    // Where a send goes.
    private readonly IFleetSource source;
    private readonly PageServices services;

    // Reads the pictures this page shows.
    private readonly PictureReads reads;

    // Thumbnails of pictures picked here, decoded once, keyed by name
    // and size, so a chip shows its picture right away.
    private readonly Dictionary<(string, long), ImageSource> thumbs = new();

    private readonly LineBand band;
    private readonly PendingBarView bar;

    private readonly ShimmerText loadLine = new();
    private readonly TextBlock note = Look.Words("", 12, 16, Look.Muted, false, true);
    private readonly AgentGlyph pillMark = new() { Side = 22, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock pillWords = Look.Words("", 14, 20);
    private readonly ThreadList thread;
    private readonly Button latest;
    private readonly FrameworkElement voidMark;
    private readonly AgentPanelView panel = new();
    private readonly DispatcherQueueTimer loadTimer;

    private StoreState state = new();
    private DateTimeOffset now;
    private readonly BoxDraft boxDraft = new();
    /// <summary>
    /// The number of chat items asked of the store. It starts at 60 and grows by 60 with each
    /// ShowEarlier. When VALBERIX_READING is "long-chat", it is int.MaxValue, so every item is
    /// asked for.
    /// </summary>
    private int shown = Proofs.Variable("VALBERIX_READING") == "long-chat" ? int.MaxValue : 60;
    private bool loading;
    private bool detached;
    private bool loaded;
    private readonly Border pill;
    private readonly Field composer;
    private readonly QuoteOverlay quotes;

    private readonly HashSet<(long TaskId, string Part)> openParts = new();

    public ChatPage(string agent, PageServices services)
    {
        this.agent = agent;
        this.services = services;
        source = services.Source;
        // When a picture read lands, the page redraws from the last state it showed, so the
        // picture appears. Nothing is redrawn after Detach.
        reads = new PictureReads(source, () => { if (!detached) Show(state, DateTimeOffset.UtcNow, false); });
        band = new LineBand(services);

        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        thread = new ThreadList(this, new Thickness(0, 70, 0, 12), 88);
        // The composer and PendingBar float over the bottom, so the end
        // of the thread is held above them.
        thread.Scroll.Margin = new Thickness(0, 0, 0, 64);

        // A scrim over the top edge: the screen's own bg behind words
        // that scrolled past, so they are not read through the title.
        var scrim = new Rectangle
        {
            Height = 72,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop { Color = Look.Canvas, Offset = 0 },
                    // stop 0.28 = 20/72 of the height.
                    new GradientStop { Color = Look.Canvas, Offset = 20.0 / 72 },
                    new GradientStop { Color = Color.FromArgb(0, 0x19, 0x19, 0x19), Offset = 1 },
                },
            },
        };
        // Top-centered, padding 4 left / 13 right, the chat's dot leading.
        pill = new Border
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
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { pillMark, pillWords },
            },
        };
        pillWords.VerticalAlignment = VerticalAlignment.Center;
        var pillShadow = Shadows.Under(pill, Look.Surface, 15, 10, 3, 0.35f);

        composer = new Field(40, 14, 42, buttonSize: 10)
        {
            MaxWidth = 692,
            Margin = new Thickness(23.5, 0, 23.5, 12),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // This box is this agent's chat.
        composer.Typed += Give;
        // The key check covers the box's text together with the owner-typed text of this chat's
        // quotes, so a key split across a quote and the box is still caught.
        composer.HoldsKey = text =>
            source.State.HoldsKey(KeyHold.Chat(agent),
                ChatQuote.OwnerTypedText(source.State.QuotesFor("agent:" + agent), text));
        // Quotes go to this chat's box, and only while the composer shows.
        quotes = new QuoteOverlay(q => source.AddQuote("agent:" + agent, q),
                                  () => composer.Box.Focus(FocusState.Programmatic),
                                  () => composer.Visibility == Visibility.Visible);
        // While unloaded, the draft is marked gone and open quote overlays are hidden. Loaded
        // clears the mark again.
        Unloaded += (_, _) => { quotes.Hide(); boxDraft.Gone = true; };
        Loaded += (_, _) => boxDraft.Gone = false;
        composer.KeepPressed += () => source.KeepKey(KeyHold.Chat(agent));
        // Its own actions: a paste and a save are for this agent.
        composer.PasteHold = () => KeyHold.Pasted(source.State, agent);
        composer.SaveKey = key => SecretSheet.Save(this, source, agent, key);
        composer.SizeChanged += (_, _) => Lift();
        composer.PlusPressed += AddFiles;
        composer.Sent += () => SendAsync();

        // The thread's bottom margin includes the bar's height, so a change to the bar's size or
        // visibility must lift everything again.
        bar = new PendingBarView(services) { VerticalAlignment = VerticalAlignment.Bottom, Margin = new (0, 0, 0, 64) };
        bar.SizeChanged += (_, _) => Lift();
        bar.RegisterPropertyChangedCallback(VisibilityProperty, (_, _) => Lift());
        // LATEST: jumps to the end of the thread.
        latest = Buttons.Plain("");
        latest.HorizontalAlignment = HorizontalAlignment.Center;
        latest.VerticalAlignment = VerticalAlignment.Bottom;
        latest.Margin = new Thickness(0, 0, 0, 76);
        latest.Visibility = Visibility.Collapsed;
        latest.Click += (_, _) => thread.Latest();
        // Shown only when scrolled away from the end of a thread that
        // has rows.
        thread.EndChanged += () => latest.Visibility = thread.End.ShowsLatest && thread.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        note.MaxWidth = 692;
        note.Margin = new Thickness(25.5, 0, 23.5, 58);
        note.VerticalAlignment = VerticalAlignment.Bottom;
        note.Visibility = Visibility.Collapsed;

        // "nothing sent yet", muted product mark.
        voidMark = ProductMark.Muted(96);
        voidMark.HorizontalAlignment = HorizontalAlignment.Center;
        voidMark.VerticalAlignment = VerticalAlignment.Center;
        voidMark.Margin = new Thickness(0, 80, 0, 64);
        voidMark.Visibility = Visibility.Collapsed;

        // LEFT in a row at 692.
        loadLine.HorizontalAlignment = HorizontalAlignment.Left;
        var loadRow = new Grid
        {
            MaxWidth = 692,
            Margin = new Thickness(23.5, 70, 23.5, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Children = { loadLine },
        };
        loadLine.Visibility = Visibility.Collapsed;
        loadTimer = DispatcherQueue.CreateTimer();
        loadTimer.Interval = TimeSpan.FromSeconds(1);
        loadTimer.IsRepeating = false;
        // The line shows only if loading is still on and the page is still attached when the
        // second has passed.
        UiQueue.OnTick(loadTimer, () =>
            loadLine.Visibility = loading && !detached ? Visibility.Visible : Visibility.Collapsed);

        // Order gives z-order: the thread at the bottom, then the void
        // mark, the load line, the scrim, the pill, LATEST, PendingBar,
        // the note, and the composer on top.
        var overlay = new Grid
        {
            Children =
            {
                thread.Scroll,
                voidMark,
                loadRow, scrim, pillShadow, pill, latest, bar, note,
                composer,
            },
        };
        Children.Add(Banded.Wrap(overlay, band));

        Grid.SetColumn(panel, 1);
        Children.Add(panel);
    }

    public FrameworkElement View => this;
    public LineBand Band => band;
    public PendingBarView Bar => bar;
    public string Agent => agent;
    public ScrollViewer Scroll => thread.Scroll;

    public void Show(StoreState next, DateTimeOffset at, bool reduceMotion)
    {
        // After Detach, a late snapshot touches nothing, not even the stored state.
        if (detached) return;
        state = next;
        now = at;
        // Reads are kept in step with the new state before the rows below ask them for pictures.
        reads.Keep(next);

        var model = Screens.Chat(next, agent, at, ScreenContext.Local, reduceMotion, shown);
        bar.Show(Screens.PendingBar(next, at));
        voidMark.Visibility = model.Empty ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(voidMark, model.Empty ? model.EmptyWords : "");
        loadLine.Text = model.LoadingWords;
        loadLine.Shimmer = !reduceMotion;
        // The load line shows after a second of loading; the timer only
        // restarts when loading changes.
        if (model.Loading != loading)
        {
            loading = model.Loading;
            // Stopping also hides the line at once, rather than waiting for a tick that will never
            // come.
            if (loading) loadTimer.Start(); else { loadTimer.Stop(); loadLine.Visibility = Visibility.Collapsed; }
        }
        pillMark.Mark = model.PillMark;
        // Label + muted trail, as two Run objects reused between shows,
        // so each show only rewrites their text.
        if (pillWords.Inlines.Count != 2)
        {
            pillWords.Inlines.Clear();
            pillWords.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run());
            pillWords.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Foreground = Look.Muted });
        }
        ((Microsoft.UI.Xaml.Documents.Run)pillWords.Inlines[0]).Text = model.Label;
        ((Microsoft.UI.Xaml.Documents.Run)pillWords.Inlines[1]).Text = model.PillTrail;
        AutomationProperties.SetName(pillWords, model.PillWords);
        panel.Show(model.Panel);

        composer.Visibility = model.Composer.ShowsField ? Visibility.Visible : Visibility.Collapsed;
        composer.Show(model.Composer.Placeholder, model.Composer.ShowsPlus, model.Composer.CanSend);
        composer.Hovers(model.Composer.PlusHover, model.Composer.SendHover);
        composer.ShowHold(model.Composer.KeyHold);
        ((TextBlock)((Border)latest.Content).Child).Text = model.LatestWords;
        AutomationProperties.SetName(latest, model.LatestWords);
        note.Text = model.Composer.Note ?? "";
        note.Foreground = model.Composer.NoteIsWarning ? Look.Orange : Look.Muted;
        note.Visibility = model.Composer.Note == null ? Visibility.Collapsed : Visibility.Visible;
        // Quotes, files and uploads for this box all use this key. Answer boxes use "need:" plus
        // the need's id.
        var composerKey = "agent:" + agent;
        composer.ShowQuoteChips(composerKey, model.Composer.Quotes, q =>
        {
            var chip = new QuoteChipView(q,
                (qid, reply) => source.UpdateQuote(composerKey, qid, reply),
                qid => source.RemoveQuote(composerKey, qid));
            return chip.View;
        });
        // The chips are rebuilt on every show. A picked picture finds its thumbnail through Thumb.
        composer.ShowChips(model.Composer.Chips.Select(chip => (UIElement)new FileChipView(
            chip, Chip, Thumb(chip))).ToList());
        var (cTop, cSink) = Look.Tint(MarkLook.Of(next.MarkOf(agent), next.StatusOf(agent, at).MarkState));
        composer.Tint(cTop, cSink);
        // A remount seeds the box and records what it drew, so Sync does
        // not read its own first paint back as an edit made elsewhere.
        if (!loaded) { composer.Load(model.Composer.Draft); boxDraft.Showed(model.Composer.Draft, next.Version); }
        else Sync(next);

        thread.ReduceMotion = reduceMotion;
        // Rows are anchored to the end only on the first show. Later shows keep the reader's
        // scroll position.
        thread.Show(Rows(model, next, at), opening: !loaded);
        // This is set only after thread.Show, so the first show still counts as a remount.
        loaded = true;
    }

    private void Give(string text) => boxDraft.Give(text, words => source.SetDraft(agent, words));

    private async System.Threading.Tasks.Task SendAsync()
    {
        // Whether the send succeeds or throws, the box is brought back in line with the store's
        // draft afterwards. A draft the send cleared clears the box too.
        try
        {
            Give(composer.Text);   // typing never reaches submit() otherwise
            await source.SendMessageAsync(agent);
        }
        finally { Sync(source.State); }
    }

    private void Sync(StoreState s)
    {
        var text = boxDraft.Take(composer.Text,
            s.Drafts.GetValueOrDefault(agent, ""), s.Version);
        // Null means the box already matches, so nothing is rewritten. An empty string clears the
        // box. Any other text replaces it.
        if (text == null) return;
        if (text.Length == 0) composer.Clear();
        else composer.Load(text);
    }

    private List<ThreadItem> Rows(ChatModel model, StoreState s, DateTimeOffset at)
    {
        var rows = new List<ThreadItem>();
        RowKind? previous = null;
        // Each row's gap depends on the kind of the row before it, so rows must be added in
        // display order.
        void Add(string key, RowKind kind, object row)
        {
            rows.Add(new ThreadItem(key, kind, ThreadList.GapAfter(previous, 28), row));
            previous = kind;
        }

        if (model.Earlier is { } earlier) Add("earlier", RowKind.Earlier, earlier);
        foreach (var row in model.Rows)
        {
            switch (row.Kind)
            {
                case ChatRowKind.Stamp:
                    Add(row.Key, RowKind.Stamp, row);
                    break;
                case ChatRowKind.Message:
                    // the owner's own files, resolved to tiles
                    Add(row.Key, RowKind.Own, new OwnRow(row,
                        ValueList.Of(row.Files.Select(f => reads.Mark(Screens.Tile(s, f, at))))));
                    break;
                case ChatRowKind.Reply:
                    Add(row.Key, RowKind.Reply, row);
                    break;
                case ChatRowKind.Request:
                    // A request row with no request is not shown.
                    if (row.Request is { } request)
                        Add(row.Key, RowKind.Request,
                            row with { Request = request with { Options = reads.Mark(request.Options) } });
                    break;
            }
        }

        // The waiting row, when shown, is always the last row.
        if (model.Waiting is { Shows: true } waiting)
            Add("waiting", RowKind.Waiting, new WaitingRow(waiting.Line, model.WaitingMark));
        return rows;
    }

    // A picture chip's thumbnail: the one decoded when it was picked
    // here, else the attachment as read.
    private ImageSource? Thumb(FileChip chip)
    {
        if (!chip.IsPicture) return null;
        // The thumbnail is found by name and byte length, so the key must match the one set in
        // AddFiles.
        if (thumbs.TryGetValue((chip.File.Name, chip.File.Size), out var held)) return held;
        var file = chip.File.File;
        return file == null ? null : reads.Of(file);
    }

    // A tile's picture, through the same reads the thread uses; null
    // while the bytes are out.
    public Microsoft.UI.Xaml.Media.ImageSource? Picture(FileTile tile) => reads.Of(tile.File);

    public void OpenFile(FileTile tile) => reads.Open(tile);
    // Reads the picture again.
    public void ReadAgain(FileTile tile) => reads.Again(tile);

    private async void AddFiles()
    {
        List<(string Name, byte[] Bytes, string Mime)> files;
        // A pick that fails with an IO, access or COM error is noted, and no files are added.
        try { files = await Files.Pick(services.Window()); }
        catch (Exception caught) when (caught is System.IO.IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        { Readings.Note("pick: " + caught.Message); return; }

        foreach (var (name, bytes, mime) in files)
        {
            // Pictures get a thumbnail for their chip.
            if (mime?.StartsWith("image/", StringComparison.Ordinal) == true)
                thumbs[(name, bytes.Length)] = await Files.Picture(bytes);
            // A non-null result is a trouble message. It is noted, and the loop goes on to the
            // next file.
            if (await source.AddFileAsync("agent:" + agent, name, bytes, mime) is { } trouble)
                Readings.Note("add file: " + trouble);
        }
    }

    // Again retries the upload; otherwise the file is removed.
    private void Chip(FileChip chip, bool again)
    {
        if (again) source.UploadAsync("agent:" + agent, chip.File.RequestId);
        else source.RemoveFile("agent:" + agent, chip.File.RequestId);
    }

    // Everything over the bottom is lifted by how much taller the
    // composer is than one line.
    private void Lift()
    {
        // For example, a composer 104 high with a LineHeight of 40 gives 64. The bar then sits at
        // 128, the note at 122 and LATEST at 140. Max keeps this at 0 before layout, while
        // ActualHeight is still 0.
        double contentHeight = Math.Max(0, composer.ActualHeight - composer.LineHeight);
        bar.Margin = new Thickness(0, 0, 0, 64 + contentHeight);
        note.Margin = new Thickness(25.5, 0, 23.5, 58 + contentHeight);
        latest.Margin = new Thickness(0, 0, 0, 76 + contentHeight);
        // The thread also clears the bar's height while the bar is visible, so its last row is not
        // hidden behind the bar.
        thread.Scroll.Margin = new Thickness(0, 0, 0,
            64 + contentHeight + (bar.Visibility == Visibility.Visible ? bar.ActualHeight : 0));
    }

    // 60 -> 120 -> 180, the store's shown count following, so the next
    // snapshot delivers the wider read.
    public void ShowEarlier()
    {
        shown += 60;
        source.ShowChatItems(agent, shown);
        // The redraw uses the raised count at once, with the store's current state.
        Show(source.State, DateTimeOffset.UtcNow, false);
    }

    // CanSend takes `now` from this page's own model.
    public bool CanSendAnswer(RequestCard card) =>
        AnswerBoxModel.CanSend(state, now, card.Id,
            card.Answer.Draft, card.Answer.Files.Count, false,
            card.Answer.KeyHold != null, card.Answer.WordsOnly);

    public bool HoldsKey(string box, string text) => source.State.HoldsKey(box, text);
    public void KeepKey(string box) => source.KeepKey(box);

    // The key forms are the source's, when it has them, with the state
    // this page shows.
    public (IKeyForms keys, StoreState state)? KeyForms =>
        source is IKeyForms forms ? (forms, state) : null;

    // The need's own agent holds the key.
    public KeyHoldModel? PasteHold(long need)
    {
        // This is null when the fleet is missing or no need has this id.
        var n = source.State.Fleet?.Needs.FirstOrDefault(n => n.Id == need);
        return n == null ? null : KeyHold.Pasted(source.State, n.By);
    }

    public bool SaveKey(long need, string key)
    {
        var n = source.State.Fleet?.Needs.FirstOrDefault(n => n.Id == need);
        // This is false without saving when no need has this id.
        return n != null && SecretSheet.Save(this, source, n.By, key);
    }

    /// <summary>
    /// Answers given here are tagged with this chat's page.
    /// </summary>
    private Valberix.Core.Page Here => Valberix.Core.Page.Chat(agent);

    // Low priority, so the rows are laid out first.
    public void Reveal(long need) => UiQueue.Enqueue(DispatcherQueue,
        DispatcherQueuePriority.Low, () => { if (!detached) thread.Reveal("request-" + need); });
    /// <summary>
    /// Detach can be called more than once. Clearing loading means a tick already queued hides the
    /// load line.
    /// </summary>
    public void Detach() { if (detached) return; detached = true; loading = false; loadTimer.Stop(); thread.Detach(); quotes.Hide(); }
    public void Press(long need, int choice) => source.Hold(need, CardAnswer.Option(choice), Here);
    public string Reply(long need, string words) => source.Hold(need, CardAnswer.Reply(words), Here);
    public void TicksShown(long need, long number) => source.TicksShown(need, number);
    public void Type(long need, string text) => source.SetAnswerDraft(need, text);
    public void Answer(long need) => source.Hold(need, CardAnswer.Typed, Here);
    public void Undo(long need) => source.Undo(need);
    public void PressQuestion(long need, int question, int choice) => source.PressQuestion(need, question, choice, Here);
    public void BackTo(long need, int question) => source.BackTo(need, question);
    public void OpenTask(long task) => services.Go(Valberix.Core.Page.OfTask(task));
    public void Pause(long task) => source.ControlAsync(task, TaskControl.Pause);
    public bool OpenClarify(long need) => source.OpenClarify(need);
    public void TypeClarify(long need, string text) => source.SetClarifyDraft(need, text);
    public void SendClarify(long need) => source.TalkAsync(need);

    public void Tick(long need, IReadOnlyCollection<int> choices)
        => source.Hold(need, CardAnswer.Ticked(choices), Here);

    /// <summary>
    /// Unlike CanSendAnswer, this reads the clock now, not the time of the last show.
    /// </summary>
    public bool CanSendTicks(long need, int ticked) =>
        OptionsModel.CanSendTicks(state, DateTimeOffset.UtcNow, need, ticked);

    public void AttachQuotable(Microsoft.UI.Xaml.Controls.TextBlock block) => quotes.Attach(block);
    public async void AddFiles(long need)
    {
        try
        {
            // Files for an answer box go under the need's key, not the chat's key, and get no
            // thumbnail.
            foreach (var (name, bytes, mime) in await Files.Pick(services.Window()))
                if (await source.AddFileAsync("need:" + need, name, bytes, mime) is { } trouble)
                    Readings.Note("add file: " + trouble);
        }
        catch (Exception caught) when (caught is System.IO.IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        { Readings.Note("pick: " + caught.Message); }
    }
    public void Chip(long need, FileChip chip, bool again)
    {
        // Again retries the upload; otherwise the file is removed.
        if (again) source.UploadAsync("need:" + need, chip.File.RequestId);
        else source.RemoveFile("need:" + need, chip.File.RequestId);
    }
    /// <summary>
    /// Open parts are kept only by this page, keyed by need and part. Nothing about them is sent to
    /// the source.
    /// </summary>
    public bool IsOpen(long need, string part) => openParts.Contains((need, part));
    public void SetOpen(long need, string part, bool open)
    {
        if (open) openParts.Add((need, part)); else openParts.Remove((need, part));
    }
}
