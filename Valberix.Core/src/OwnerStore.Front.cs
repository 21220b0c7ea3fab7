/*
 * Runs the store's foreground life and its reads from a hub. SetFront switches between front and
 * behind phases; the front phase starts a loop that refreshes on a timer, or searches the tailnet
 * for a hub while none is set. The read methods fetch chat pages, task pages and ended records
 * through the client, then drop the result if the hub, database, page epoch or ended-block set
 * changed during the await. Shared state is an immutable StoreState that callers change by passing
 * transforms to Update. lifeGate guards phase changes and background cancellation sources, and
 * stateGate guards the per-chat and per-task cursors.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{
    readonly object gate = new();
    readonly object raising = new();
    StoreState state = new();
    StoreState raised = new();
    readonly RunOnceMore passes = new();
    readonly object lifeGate = new();
    /// <summary>
    /// Written only under lifeGate in SetFront, but read without a lock by `behind` and inside
    /// Update transforms, so it is volatile.
    /// </summary>
    volatile FrontPhase front = FrontPhase.Never.Instance;
    volatile WatchPhase watch = WatchPhase.Idle.Instance;
    readonly WakeCap cap = new(2);
    readonly CancellationTokenSource lifetime = new();
    readonly Dictionary<string, double> chatsReadAt = new();
    readonly Dictionary<string, double> chatCursor = new();
    readonly Dictionary<long, long> taskCursor = new();
    readonly Dictionary<long, (ActivityTimeline Timeline, long Cursor)> timelines = new();
    readonly Dictionary<long, (long Number, CancellationTokenSource Source)> answerWaits = new();
    readonly Dictionary<OutboxScope, SortedSet<long>> waitingWrites = new();
    readonly Dictionary<long, OutboxScope> turns = new();
    readonly Dictionary<OutboxScope, long> claims = new();
    readonly List<(OutboxScope Scope, Guid Id)> readyLine = new();
    readonly Dictionary<Guid, (OutboxScope Scope, TaskCompletionSource<string?> Sent)> requestWaiters = new();
    readonly object eventsGate = new();
    OutputsRead outputsRead = new(0, null);
    readonly Dictionary<long, (CancellationTokenSource Source, Task Done)> pressWaits = new();
    readonly Dictionary<Guid, int> talkSends = new();
    readonly Dictionary<long, string> replyWaits = new();
    readonly Dictionary<Guid, CancellationTokenSource> uploadSends = new();
    readonly Dictionary<long, int> filesReading = new();
    volatile OwnerKeyHold keyHold = OwnerKeyHold.Empty;
    EndedBlocks endedBlocks = new();
    readonly HashSet<string> leftOutLogged = new();
    NotificationLedger ledger = new();
    readonly object leftGate = new();
    readonly object stateGate = new();
    readonly List<(Uri Hub, byte[] Frame)> streamFrames = new();
    double lastWholeRead = double.NegativeInfinity;
    readonly HashSet<string> indexedChats = new();
    readonly HashSet<string> chatsAgain = new();
    /// <summary>
    /// Goes back to Screens.EarlierStep whenever OpenChat switches to another agent.
    /// </summary>
    int windowSize = Screens.EarlierStep;

    internal OwnerStore(StoreSettings settings, HubClient client)
    {
        this.settings = settings;
        this.client = client;
        clock = settings.Clock;
        ending = lifetime.Token;
        // The folder must exist before the outbox file inside it is opened and before Load runs.
        Directory.CreateDirectory(settings.Folder);
        outbox = new Outbox(Path.Combine(settings.Folder, "outbox.json"));
        Load();
    }

    /// <summary>
    /// Each read takes the lock and sees the latest assigned snapshot, but two reads can return
    /// different snapshots. For that reason the methods below copy it into a local when they need
    /// several fields to agree.
    /// </summary>
    public StoreState State { get { lock (gate) { return state; } } }
    public event EventHandler<StoreChange>? Changed;
    public event EventHandler<IReadOnlyList<Notice>>? Notified;
    public string ClientLabel => settings.ClientLabel;

    public void SetFront(bool front)
    {
        FrontPhase.InFront? session = null;
        CancellationTokenSource? stop = null;
        CancellationToken cancel = default;
        lock (lifeGate)
        {
            // Because `is` binds tighter than `==`, this returns when the wanted phase is already
            // current. For example, SetFront(true) while InFront does nothing.
            if (disposed || front == this.front is FrontPhase.InFront) return;
            if (front)
            {
                var next = new CancellationTokenSource();
                cancel = next.Token;
                this.front = session = new FrontPhase.InFront(next);
            }
            else
            {
                // Only the source is taken under the lock; it is cancelled by End after the lock
                // is released.
                stop = (this.front as FrontPhase.InFront)?.Loop;
                this.front = FrontPhase.Behind.Instance;
            }
        }
        if (session is { } begun)
        {
            // If a fleet is already loaded without a read error, the screen is told to wait for
            // the first read. EndFirstWaitAsync clears that flag one second later.
            var holding = State is { Fleet: not null, ReadError: null };
            Update(x =>
            {
                // A later SetFront may replace this session before the transform runs. The
                // identity check then leaves the state untouched.
                if (this.front is not FrontPhase.InFront live || live != begun) return x;
                return x with
                {
                    Front = true,
                    FirstReadWaits = holding || x.FirstReadWaits
                };
            });
            if (holding) _ = EndFirstWaitAsync(begun);
            MarkRepliesSeen();
            // Fire and forget; the loop stops when a later SetFront(false) cancels this token.
            _ = FrontLoopAsync(cancel);
        }
        else
        {
            End(stop);
            CancelChats();
            StopEvents();
            // Checks the phase again so a quick SetFront(true) in between is not overwritten with
            // Front = false.
            Update(x => this.front is FrontPhase.Behind ? x with { Front = false } : x);
        }
    }

    /// <summary>
    /// Clears FirstReadWaits after one second unless a different front session is live by then. It
    /// returns without changes if the store's lifetime token is cancelled first.
    /// </summary>
    async Task EndFirstWaitAsync(FrontPhase.InFront session)
    {
        try { await clock.Delay(TimeSpan.FromSeconds(1), ending); }
        catch (OperationCanceledException) { return; }
        Update(x => front is not FrontPhase.InFront live || live == session
            ? x with { FirstReadWaits = false } : x);
    }

    bool behind => front is FrontPhase.Behind;

    /// <summary>
    /// Cancel can throw ObjectDisposedException on a source that is already disposed; that is
    /// swallowed, and a second Dispose is harmless.
    /// </summary>
    static void End(CancellationTokenSource? source)
    {
        if (source is null) return;
        try { source.Cancel(); } catch (ObjectDisposedException) { }
        source.Dispose();
    }

    /// <summary>
    /// Unlocks and refreshes once, then repeats until cancelled. While no hub is known and
    /// Tailscale is configured, it searches, and pauses for SearchEvery only when the search found
    /// nothing. Otherwise it sleeps until the next read is due. Cancellation ends the loop without
    /// an error.
    /// </summary>
    async Task FrontLoopAsync(CancellationToken cancel)
    {
        try
        {
            if (!State.HasNoHub) Unlock();
            await RefreshAsync();
            while (!cancel.IsCancellationRequested)
            {
                if (State.HasNoHub && settings.Tailscale is not null)
                {
                    if (await FindHubAsync(cancel) is null) await clock.Delay(SearchEvery, cancel);
                    continue;
                }
                var wait = UntilRead();
                // The 0.1 s floor keeps the loop from spinning when UntilRead returns zero or
                // less.
                await clock.Delay(TimeSpan.FromSeconds(Math.Max(wait, 0.1)), cancel);
                // Checked again because another refresh during the delay may have pushed the next
                // read back.
                if (UntilRead() == 0) await RefreshAsync();
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Returns null when Tailscale is not configured, a hub is already known, or the store is
    /// disposed. Otherwise it reads the Tailscale status, tries each tailnet candidate that is not
    /// a left hub and answers the health check, and connects to the first one found.
    /// </summary>
    public async Task<Uri?> FindHubAsync(CancellationToken cancel = default)
    {
        var tailscale = settings.Tailscale;
        if (tailscale is null || !State.HasNoHub || disposed) return null;
        Update(x => x.Search == HubSearch.None ? x with { Search = HubSearch.Looking } : x);
        string? status = null;
        try { status = await tailscale.ReadAsync(cancel); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException) { status = null; }
        if (status is null || !Runs(status))
        {
            Update(x => x.HasNoHub ? x with { Search = HubSearch.NoNetwork } : x);
            return null;
        }
        // A health check supplied in settings replaces the client's own check.
        var asks = settings.AnswersHealth ?? client.AnswersHealthAsync;
        var left = LeftHubs();
        async Task<bool> candidateAsync(Uri hub, CancellationToken token) => !left.Contains(LeftName(hub)) && await asks(hub, token);
        var found = await Tailnet.FindAsync(status, candidateAsync, cancel);
        // A hub may have been set while the search ran; the found one is then dropped.
        if (!State.HasNoHub) return null;
        if (found is null)
        {
            Update(x => x.HasNoHub ? x with { Search = HubSearch.NoHub } : x);
            return null;
        }
        Unlock();
        await ConnectAsync(found.ToString(), HubSearch.Found);
        return found;
    }

    /// <summary>
    /// True only for a JSON object whose BackendState is the string "Running". A status of
    /// {"BackendState":"Stopped"} or malformed JSON gives false.
    /// </summary>
    static bool Runs(string status)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(status);
            return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                document.RootElement.TryGetProperty("BackendState", out var state) &&
                state.ValueKind == System.Text.Json.JsonValueKind.String &&
                state.GetString() == "Running";
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>
    /// Uses a 30 s interval when no chat, task or pending item is open, and 10 s otherwise.
    /// </summary>
    double UntilRead()
    {
        var current = State;
        return LiveChanges.UntilRead(
            lastReadUptime,
            clock.Uptime,
            current.OpenChat is null && current.OpenTask is null && current.Pending is null ? 30 : 10);
    }

    public void OpenChat(string agent)
    {
        lock (stateGate)
        {
            // Reopening the same agent keeps the window size that was loaded; another agent starts
            // from EarlierStep again.
            if (agent != windowAgent) windowSize = Screens.EarlierStep;
            windowAgent = agent;
        }
        Update(x => x with { OpenChat = agent });
        MarkRepliesSeen();
    }

    public void OpenTask(long? task)
    {
        // Outputs are ended only when the task actually changes.
        if (State.OpenTask != task) EndOutputs(null);
        Update(x => x with { OpenTask = task });
        AgeChanged();
    }

    public Task RefreshAsync() => passes.Run(ReadOnceAsync);

    /// <summary>
    /// Computes what remains of CurrentFor since LastRead and schedules one timer for that moment,
    /// replacing and cancelling any earlier timer. With no LastRead, or an age already past
    /// CurrentFor, the old timer is still cancelled but none is scheduled.
    /// </summary>
    void WatchTheAge()
    {
        var frozenAt = State.LastRead;
        var due = frozenAt is { } at ? at + StoreState.CurrentFor - clock.Now : TimeSpan.Zero;
        CancellationToken token;
        CancellationTokenSource? replaced;
        var scheduled = false;
        lock (lifeGate)
        {
            replaced = ageWatch;
            ageWatch = null;
            if (!disposed && due > TimeSpan.Zero)
            {
                token = (ageWatch = new CancellationTokenSource()).Token;
                scheduled = true;
            }
            else token = default;
        }
        End(replaced);
        if (!scheduled) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Waiting 5 ms past the due time makes sure the age boundary has been crossed when
                // Raise and AgeChanged run.
                await clock.Delay(due + TimeSpan.FromMilliseconds(5), token);
                Raise(true);
                AgeChanged();
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// Starts a timer of twice lastRequestTook, at least 1 s, that marks ReadHeld if the request is
    /// still running and the hub is unchanged. For example, a last request of 0.3 s gives 1 s, and
    /// one of 4 s gives 8 s. The finally block cancels the timer, and slowestRequest is updated
    /// only when the request succeeds.
    /// </summary>
    async Task Holding(Uri requested, Func<Task> request)
    {
        var began = clock.Uptime;
        using var hold = new CancellationTokenSource();
        var token = hold.Token;
        var limit = Math.Max(1, lastRequestTook * 2);
        _ = Task.Run(async () =>
        {
            try
            {
                await clock.Delay(TimeSpan.FromSeconds(limit), token);
                if (State.Hub == requested) Update(x => x with { ReadHeld = true });
            }
            catch (OperationCanceledException) { }
        });
        try
        {
            await request();
            slowestRequest = Math.Max(slowestRequest, clock.Uptime - began);
        }
        finally { hold.Cancel(); }
    }

    /// <summary>
    /// A card stays if it is still an open need or the snapshot may have left it out.
    /// </summary>
    static bool Stays(MobileSnapshot reading, long card) =>
        reading.Needs.Any(n => n.Id == card && n.IsOpen) || reading.MayBeLeftOut(card);

    void LogLeftOut(MobileSnapshot snapshot)
    {
        var log = settings.LeftOut;
        if (log is null || snapshot.LeftOutLines.Count == 0) return;
        foreach (var line in snapshot.LeftOutLines)
        {
            bool fresh;
            // Only the Add is locked, so the log callback runs outside the lock. Each distinct
            // line is logged at most once, because leftOutLogged remembers every line it has been
            // given.
            lock (leftOutLogged) fresh = leftOutLogged.Add(line);
            if (fresh) log(line);
        }
    }

    /// <summary>
    /// Drops everything tied to the current hub database: watching, the state database, etag, chat
    /// reads, cursors, pages, ended blocks, events, timelines, outputs, uploads and the cached
    /// chats file. Only answer drafts that are not sendable in the current state are kept, and they
    /// are saved again if any remain.
    /// </summary>
    void ForgetGeneration(bool keepSnapshot)
    {
        StopWatching();
        CloseStateDB();
        etag = null;
        CancelChats();
        lock (stateGate)
        {
            chatsReadAt.Clear();
            chatCursor.Clear();
            taskCursor.Clear();
        }
        Update(x => x with
        {
            Brief = null,
            Chats = RuntimeValues.Context<string, ChatPageState>.Empty,
            Delivered = null,
            Ended = null
        });
        ForgetEndedBlocks();
        StopEvents();
        lock (timelines) timelines.Clear();
        EndOutputs(null);
        StopUploads();
        keptDatabase = null;
        Remove("chats.json");
        var hadAnswerDrafts = false;
        Update(current =>
        {
            // Computed inside the transform so it matches the exact state being replaced.
            hadAnswerDrafts = current.AnswerDrafts
                .Any(draft => !IsSendableDraft(current, draft));
            return current with
            {
                Questions = ValueList<QuestionCard>.Empty,
                Brief = null,
                Chats = RuntimeValues.Context<string, ChatPageState>.Empty,
                AnswerDrafts = current.AnswerDrafts.Where(draft =>
                    !IsSendableDraft(current, draft)).ToImmutableDictionary(),
                OpenTask = null,
                OnTaskPage = false,
                PhaseSteps = ValueList<PhaseStep>.Empty,
                TaskDoc = null,
                RelatedTasks = ValueList<RelatedTask>.Empty,
                BeforeTasks = ValueList<long>.Empty,
                AfterTasks = ValueList<long>.Empty,
                Assistant = ValueList<AssistantMessage>.Empty,
                Outputs = null,
                AssistantHasMore = false,
                OutputsHasMore = false,
                AssistantCursor = null,
                OutputsCursor = null,
                OnAnnouncementsPage = false,
                Announcements = ValueList<AnnouncementCard>.Empty,
                RejectedRequests = ValueList<RejectionCard>.Empty,
                MayBeStale = false,
                Delivered = null,
                Ended = null,
                EndedLoadingMore = false,
                Files = ValueList<FileMarker>.Empty,
                FilesAgent = null,
                FilesHasMore = false,
                Search = HubSearch.None,
                Reachable = 0,
                Unreachable = ValueList<string>.Empty,
                TalkWaitsReply = false,
                FilesLoadingMore = false
            };
        });
        if (hadAnswerDrafts) KeepDrafts();
    }

    /// <summary>
    /// Captures the epoch and this agent's cursor, fetches the page, and drops it if the epoch, hub
    /// or database changed meanwhile.
    /// </summary>
    async Task ReadChatAsync(string agent, Uri requested, string database)
    {
        double? since;
        int epoch;
        lock (stateGate)
        {
            epoch = pageEpoch;
            since = chatCursor.TryGetValue(agent, out var at) ? at : null;
        }
        var page = await client.ChatAsync(requested, key, database, agent, since);
        // The epoch is checked again under the lock below, because RememberChatWindow runs in
        // between.
        if (epoch != Volatile.Read(ref pageEpoch) || State.Hub != requested || State.Fleet?.Db != database) return;
        var window = RememberChatWindow(requested, database, agent, since, page, epoch);
        lock (stateGate)
        {
            if (epoch != pageEpoch) return;
            // The cursor only moves forward, so an older page that arrives late cannot rewind it.
            chatCursor[agent] = Math.Max(page.Cursor, chatCursor.GetValueOrDefault(agent));
        }
        bool changed = false;
        Update(x =>
        {
            var existing = x.Items(agent).ToList();
            // A full read (no cursor) whose first item is newer than the last known item means
            // history restarted, so the old items are discarded.
            var restart = since is null && page.Items.Count > 0 && existing.Count > 0 && page.Items[0].Ts > existing[^1].Ts;
            if (restart) existing = [];
            bool whole = x.Chats.TryGetValue(agent, out var old) && old.Whole
                && !restart;
            // On a full read the chat is whole when the page is shorter than ChatFirstPage. For
            // example, with a first page of 50, 20 items mark it whole; an incremental read keeps
            // the earlier flag.
            whole = since is null ? page.Items.Count < StoreState.ChatFirstPage || whole : whole;
            var latest = new Dictionary<string, MobileChatItem>();
            foreach (var item in page.Items) latest[item.Id] = item;
            // Known items are replaced by their newer copies with the same id; new ids are
            // appended. Everything is ordered by Ts, then by Id in ordinal order, unless
            // RememberChatWindow supplied a window.
            var merged = existing
                .Select(item => latest.TryGetValue(item.Id, out var next) ? next : item)
                .ToList();
            var known = merged.Select(item => item.Id).ToHashSet();
            merged.AddRange(page.Items.Where(item => !known.Contains(item.Id)));
            var ordered = window ?? merged.OrderBy(item => item.Ts)
                .ThenBy(item => item.Id, StringComparer.Ordinal).ToList();
            var messages = x.Delivered;
            // A delivered message without a recipient belongs to "manager". It is cleared once
            // this chat holds it.
            if (messages is not null && (messages.Recipient ?? "manager") == agent && Holds(messages, ordered))
                messages = null;
            var value = ValueList.Of(ordered);
            // Treated as changed only when Whole differs or the items differ both by list equality
            // and item by item, so KeepChats is not called for equal content.
            changed = !x.Chats.TryGetValue(agent, out var existingPage) || existingPage.Whole != whole
                || !existingPage.Items.Equals(value) && !SameItems(existingPage.Items, value);
            if (!changed) return x with { Delivered = messages };
            return x with
            {
                Chats = x.Chats.SetItem(agent, new ChatPageState
                {
                    Agent = agent,
                    Items = value,
                    Whole = whole
                }),
                Delivered = messages
            };
        });
        if (changed) KeepChats();
    }

    static bool SameItems(IReadOnlyList<MobileChatItem> a, IReadOnlyList<MobileChatItem> b) =>
        a.Count == b.Count && a.Zip(b).All(p => RecordValues.Equal(p.First, p.Second));

    async Task ReadTaskAsync(long id, Uri requested, string database)
    {
        // The epoch is read before the cursor and compared after the fetch, as in ReadChatAsync.
        var epoch = Volatile.Read(ref pageEpoch);
        long since;
        lock (stateGate) since = taskCursor.GetValueOrDefault(id);
        var page = await client.TaskAsync(requested, key, database, id, since);
        if (epoch != Volatile.Read(ref pageEpoch) || State.Hub != requested || State.Fleet?.Db != database) return;
        lock (stateGate) taskCursor[id] = Math.Max(page.Cursor, taskCursor.GetValueOrDefault(id));
        // The page is merged only if the task is still the open one; the cursor advances either
        // way.
        if (State.OpenTask == id) MergeTaskPage(id, page);
    }

    void ReadChangedChats(Uri requested, string database)
    {
        var s = State;
        Dictionary<string, double> readAt;
        lock (stateGate) readAt = new(chatsReadAt);
        // Selects agents whose last message is on the manager side and is newer than the recorded
        // read. At 100 with Ts 120, the agent is read; at 120 with Ts 120, it is not. A NaN Ts
        // counts as changed for an agent already in readAt, because `!(at >= NaN)` is true, but
        // not for an unknown agent.
        var changed = (s.Fleet?.Agents ?? []).Where(a => a.Last?.Side == StoreState.Manager)
            .Select(a => (a.Name, a.Last?.Ts ?? double.NaN))
            .Where(x => readAt.TryGetValue(x.Item1, out var at) ? !(at >= x.Item2) : !double.IsNaN(x.Item2))
            .ToList();
        if (changed.Count == 0) return;
        CancellationTokenSource? replaced;
        CancellationToken cancel;
        lock (lifeGate)
        {
            // Only one background chat read runs at a time; a new one starts only after the
            // previous loop has completed.
            if (disposed || chatsRead is { Loop.IsCompleted: false }) return;
            replaced = chatsRead?.Cancel;
            var loop = new CancellationTokenSource();
            cancel = loop.Token;
            chatsRead = (Task.Run(() => ReadChangedChatsAsync(changed, requested, database, cancel)), loop);
        }
        End(replaced);
    }

    void CancelChats()
    {
        CancellationTokenSource? old;
        lock (lifeGate) old = chatsRead?.Cancel;
        Stop(old);
    }

    async Task ReadEndedAsync(Uri requested, string database)
    {
        var s = State; var blocks = endedBlocks; var fleet = s.Fleet;
        var mark = fleet?.EndedMark;
        // Skips when the fleet has no ended mark, the hub does not offer mobile_ended, or the
        // cached Ended already matches this database and mark while blocks are not behind.
        if (mark is null || !fleet!.Offers("mobile_ended") || s.Ended is { } known && known.Db == database && known.Mark == mark &&
            !blocks.IsBehind) return;
        try
        {
            // Hubs without ended_blocks return the whole ended set in a single read.
            if (!fleet.Offers("ended_blocks"))
            {
                var reading = await client.EndedAsync(requested, key, database);
                if (!Reads(blocks, requested, database)) return;
                foreach (var from in blocks.See(reading)) Remove(EndedFile(from));
                Update(x => x with { Ended = reading });
                return;
            }
            var window = await client.EndedWindowAsync(requested, key, database);
            if (!Reads(blocks, requested, database)) return;
            foreach (var from in blocks.See(window)) Remove(EndedFile(from));
            if (blocks.IsBehind)
            {
                // A failed block read still lets the window be joined with what was already
                // gathered.
                try { await ReadEndedBlocksAsync(blocks, requested, database); }
                catch (Exception ex) when (ex is HubException or IOException) { }
                if (!Reads(blocks, requested, database)) return;
            }
            Update(x => x with { Ended = blocks.Join(window, x.Ended) });
        }
        catch (Exception ex) when (ex is HubException or IOException) { }
    }

    /// <summary>
    /// Lists the hub's blocks and fetches each block EndedBlocks still wants. A block whose error
    /// BlockFailed accepts is marked failed and skipped. Kept blocks are stored on disk, and files
    /// for blocks that Finish returns are removed.
    /// </summary>
    async Task ReadEndedBlocksAsync(EndedBlocks blocks, Uri requested, string database)
    {
        var list = await client.EndedBlocksAsync(requested, key, database);
        if (!Reads(blocks, requested, database)) return;
        foreach (var entry in blocks.Wanted(list))
        {
            EndedBlock reading;
            try { reading = await client.EndedBlockAsync(requested, key, database, entry.From, list.Block); }
            catch (HubException ex) when (EndedBlocks.BlockFailed(ex)) { blocks.Fail(entry); continue; }
            if (!Reads(blocks, requested, database)) return;
            if (blocks.Take(reading)) KeepEndedBlock(requested, reading);
        }
        foreach (var from in blocks.Finish(list)) Remove(EndedFile(from));
    }

    /// <summary>
    /// A read counts only if the hub, the database and the EndedBlocks instance are all still the
    /// ones it started with.
    /// </summary>
    bool Reads(EndedBlocks blocks, Uri requested, string database) =>
        State.Hub == requested && State.Fleet?.Db == database && ReferenceEquals(blocks, endedBlocks);
}
