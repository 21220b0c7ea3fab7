using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valberix.Core;

/// <summary>
/// The render-independent owner application state. A view recomputes whenever <see cref="StateChanged"/>
/// reports a new value. It reads the local database and the foreground hub — nothing else (§4.1) — and owns
/// the owner's interaction state: the selected task and view, loaded pages, drafts, and selections.
/// </summary>
public sealed partial class OwnerStore : IAsyncDisposable
{
    /// <summary>The relative path of the kept file for the ended block that starts at
    /// <paramref name="from"/>.</summary>
    private static string EndedFile(long from) =>
        Path.Combine(EndedFolder, from.ToString(CultureInfo.InvariantCulture) + ".json");

    /// <summary>Retains one verified ended block (§4.10): the file holds exactly the bytes verified — an
    /// unusable folder keeps nothing.</summary>
    private void KeepEndedBlock(Uri hub, EndedBlock block)
    {
        // If the folder cannot be made, nothing is kept; the block stays in memory only.
        try { Directory.CreateDirectory(Path.Combine(settings.Folder, EndedFolder)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        // The file name comes from block.From; for example, From 120 becomes 120.json. Reading
        // requires this match.
        Keep(EndedFile(block.From),
            JsonSerializer.SerializeToUtf8Bytes(new KeptEndedBlock(hub.ToString(), block),
                CoreJson.Default.KeptEndedBlock));
    }

    /// <summary>This hub's kept blocks that still describe this database: anything else is dropped from
    /// disk, never invented (§4.12).</summary>
    private List<EndedBlock> KeptEndedBlocks(Uri hub, string database)
    {
        var blocks = new List<EndedBlock>();
        string[] files;
        try
        {
            var folder = Path.Combine(settings.Folder, EndedFolder);
            files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json") : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return blocks; }
        foreach (var path in files)
        {
            // Rebuilt as a relative path, the same form EndedFile gives, so the name check and
            // Remove use it.
            var file = Path.Combine(EndedFolder, Path.GetFileName(path));
            var kept = Read<KeptEndedBlock>(file, CoreJson.Default.KeptEndedBlock);
            var block = kept?.Block;
            // A block is kept only if the hub, the database and the file name all match, From is
            // not negative, Mark is non-empty, the heads are ended and every task id is at least
            // From. Any other file is deleted.
            if (kept is not null && block is not null
                && kept.Hub == hub.ToString()
                && block.Db == database
                && file == EndedFile(block.From)
                && block.From >= 0 && block.Mark.Length > 0
                && HubClient.AreEndedHeads(block.Tasks)
                && block.Tasks.All(t => t.Id >= block.From))
                blocks.Add(block);
            else Remove(file);
        }
        return blocks;
    }

    /// <summary>Drops every kept block (§7.2): forgetting the database forgets the local database too.</summary>
    private void ForgetEndedBlocks()
    {
        // Memory is cleared first, so a failed delete still leaves no kept blocks in use.
        endedBlocks = new EndedBlocks();
        try { Directory.Delete(Path.Combine(settings.Folder, EndedFolder), true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void AgeChanged()
    {
        FollowEvents();
        StoreState snapshot = State;
        bool fresh = snapshot.IsFresh(clock.Now);
        bool wasFresh;
        lock (gate)
        {
            // True only on a fresh-to-stale transition: fresh then fresh, or stale then stale,
            // gives false, so each transition discards at most once.
            wasFresh = outputsWereFresh && !fresh;
            outputsWereFresh = fresh;
        }
        // The output is discarded only on the step from fresh to stale, and only for the open task
        // whose page shows Accepted == 1; later stale calls find wasFresh false and leave the
        // outputs alone.
        if (wasFresh && snapshot.OpenTask is { } task && snapshot.TaskPages.TryGetValue(task, out TaskPageState? page)
            && page.Task.Accepted == 1)
            EndOutputs(new OutputsState
            {
                Task = task,
                Error = "Output discarded because the hub state is stale.",
            });
    }

    private void FollowEvents()
    {
        // No reader is wanted while disposed or behind, without an open task, hub or database,
        // when thread_events is not offered, or when the state is stale.
        StoreState snapshot = State;
        (Uri Hub, string Db, long Task, bool Over)? wanted =
            (disposed || behind || snapshot.OpenTask is not { } task || snapshot.Hub is not { } hub
                || snapshot.Fleet?.Db is not { } database || !snapshot.Offers("thread_events")
                || !snapshot.IsFresh(clock.Now))
                ? null
                : (hub, database, task, TaskIsOver(snapshot, task));
        CancellationTokenSource? stale;
        lock (eventsGate)
        {
            // The key is a value tuple, so an identical hub, database, task and Over keeps the
            // running reader; a task turning terminal changes Over and restarts the read.
            if (wanted == eventsKey) return;
            stale = eventsCancel;
            eventsCancel = null;
            eventsKey = wanted;
            if (wanted is { } at)
            {
                // The token is taken before Task.Run, so the reader keeps its own token after
                // eventsCancel is replaced by a later call.
                var source = eventsCancel = new CancellationTokenSource();
                var cancel = source.Token;
                Task.Run(() => ReadEventsAsync(at, cancel));
            }
        }
        // The superseded reader is cancelled outside eventsGate, after the new key is already in
        // place.
        End(stale);
    }

    private void StopEvents()
    {
        CancellationTokenSource? stale;
        lock (eventsGate)
        {
            stale = eventsCancel;
            eventsCancel = null;
            eventsKey = null;
        }
        End(stale);
    }

    private static bool TaskIsOver(StoreState s, long task) =>
        s.TaskPages.TryGetValue(task, out TaskPageState? page) ? page.Task.IsTerminal
        : s.AllTasks().FirstOrDefault(t => t.Id == task)?.IsTerminal ?? false;

    /// <summary>One bounded anchored history (§4.10), never the unbounded archive (§5.6): the store
    /// appends its merged answer from the cursor it already holds.</summary>
    private async Task ReadEventsAsync(
        (Uri Hub, string Db, long Task, bool Over) at, CancellationToken cancel)
    {
        ActivityTimeline? merged = null;
        long cursor = 0;
        try
        {
            string? anchor = null;
            // State is read again on each pass, so a task whose Over no longer matches stops
            // further pages. An OlderThanLoaded anchor also ends the loop.
            while (!cancel.IsCancellationRequested && TaskIsOver(State, at.Task) == at.Over
                && anchor is null or not ActivityHistory.OlderThanLoaded)
            {
                // Pages hold at most 50 events each.
                ThreadEvents page =
                    await client.ThreadEventsAsync(at.Hub, key, at.Db, at.Task, anchor, 50, cancel);
                merged = ActivityHistory.With(merged, page.Events, page.Cursor, at.Db, at.Task);
                cursor = page.Cursor;
                // Each merged page is published at once, so a partial history shows before the
                // loop ends.
                KeepActivity(at.Task, merged, cursor);
                anchor = page.Previous;
                // Stops when there is no earlier page, or the anchor is Invalid, while the merged
                // cursor equals this page's cursor; otherwise the loop goes on with the previous
                // anchor.
                if (anchor is null or ActivityHistory.Invalid && merged.Cursor == cursor)
                    break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is HubException or IOException)
        {
            // Only hub and IO failures reach the page; cancellation ends silently.
            ActivityFailed(at.Task, e.Message);
        }
    }

    private void ActivityFailed(long task, string words) => Update(x => x with
    {
        LoadingActivity = x.LoadingActivity is { Id: var id } && id == task ? null : x.LoadingActivity,
        TaskPages = x.TaskPages.TryGetValue(task, out TaskPageState? page)
            ? x.TaskPages.SetItem(task, page with { ActivityError = words })
            : x.TaskPages,
    });

    /// <summary>Retains and publishes a timeline (§4.10).</summary>
    private void KeepActivity(long task, ActivityTimeline timeline, long cursor)
    {
        // Published outside the timelines lock.
        lock (timelines) timelines[task] = (timeline, cursor);
        PublishActivity(task);
    }

    /// <summary>The kept timeline, or null when none is kept.</summary>
    private TaskActivity? KeptActivity(long task)
    {
        lock (timelines)
            return timelines.TryGetValue(task, out (ActivityTimeline Timeline, long Cursor) kept)
                ? TaskActivity.Of(kept.Timeline, kept.Cursor) : null;
    }

    /// <summary>Re-establishes one task's page from what this store holds (§4.10, §5.6): nothing else.</summary>
    private void PublishActivity(long task)
    {
        // Reads the latest kept timeline, so a later call publishes whatever is kept now. A task
        // without a page is left unchanged.
        TaskActivity? activity = KeptActivity(task);
        Update(x =>
            x.TaskPages.TryGetValue(task, out var page)
                ? x.With(task, page with { Activity = activity })
                : x);
    }

    /// <summary>One read of the selected task's retained outputs (§5.1), held under the one render gate
    /// (§4.14).</summary>
    public Task ListOutputsAsync()
    {
        StoreState snapshot = State;
        // With no open task, hub or database, nothing is read.
        if (snapshot.OpenTask is not { } task || snapshot.Hub is not { } hub
            || snapshot.Fleet?.Db is not { } database) return Task.CompletedTask;
        return ReadOutputsAsync(new OutputsState
        {
            Task = task,
            Loading = "Loading checked outputs…",
        }, cancel => client.TaskArtifactsAsync(hub, key, database, task, cancel),
            (o, list) => o with { Files = ValueList.Of(list.Artifacts), Listed = true, Loading = null },
            (o, e) => o with { Error = e.Message, Loading = null });
    }

    /// <summary>One checked output (§5.1), waited and verified off the screen: the checksum and the
    /// byte count are the file's own, and the task's freshness is rechecked before the open is trusted.</summary>
    public Task ViewOutputAsync(ArtifactFile file)
    {
        StoreState snapshot = State;
        if (snapshot.OpenTask is not { } task || snapshot.Hub is not { } hub
            || snapshot.Fleet?.Db is not { } database) return Task.CompletedTask;
        // Reusing the outputs of the same task keeps its listed files visible while one file
        // opens.
        OutputsState begin = snapshot.Outputs is { Task: var shown } && shown == task
            ? snapshot.Outputs
            : new OutputsState { Task = task };
        return ReadOutputsAsync(begin with
        {
            Opened = null,
            Error = null,
            Loading = "Loading and verifying output…",
        }, cancel => client.TaskArtifactAsync(hub, key, database, task, file, cancel),
            (o, content) => o with { Opened = content, Loading = null },
            (o, e) => e is OutputException { Kind: OutputException.Problem.Absent or OutputException.Problem.Stale }
                ? o with { Error = e.Message, Loading = null, Files = ValueList<ArtifactFile>.Empty, Listed = false }
                : o with { Error = e.Message, Loading = null });
    }

    /// <summary>Selecting another task or view leaves the outputs (§5.1).</summary>
    public void CloseOutputs() => EndOutputs(null);

    /// <summary>One output read (§4.10, §4.14, §5.6): begin, wait in the one render gate, then the
    /// outputs' own settlement — and only for the operation still current.</summary>
    private async Task ReadOutputsAsync<T>(
        OutputsState begin, Func<CancellationToken, Task<T>> read,
        Func<OutputsState, T, OutputsState> took,
        Func<OutputsState, Exception, OutputsState> failed)
    {
        (long operation, CancellationToken cancel) = BeginOutputs(begin);
        StoreState result;
        try { result = Apply(await read(cancel)); }
        catch (OperationCanceledException) { return; }
        catch (Exception e) when (e is HubException or IOException)
            { result = Apply(default, e); }
        finally { OutputsEnded(operation); }
        Act(result);
        KeepFresh();

        // WithOutputs takes the operation, so a superseded read does not overwrite newer outputs.
        // Null outputs stay null, and the page is used only when no fault is given.
        StoreState Apply(T? page, Exception? fault = null) =>
            State.WithOutputs(operation, outputs => outputs is null ? null
                : fault is null ? took(outputs, page!) : failed(outputs, fault));
    }

    /// <summary>Opens the outputs' slot (§5.6): a page asked already, now in its flight or its answer,
    /// keeps its cancellation and settles as itself; selecting another task or view — or the settings
    /// closing the page — cancels.</summary>
    private (long Operation, CancellationToken Cancel) BeginOutputs(OutputsState begin)
    {
        // The token is taken before Update so it is returned even if the source is later disposed.
        var cancel = new CancellationTokenSource();
        CancellationToken token = cancel.Token;
        CancellationTokenSource? old = null;
        long operation = 0;
        Update(x =>
        {
            old = outputsRead.Cancel;
            // The counter moves inside the same Update that replaces the outputs. For example, a
            // reader still holding operation 4 is ignored once this sets 5.
            operation = outputsRead.Operation + 1;
            outputsRead = new OutputsRead(operation, cancel);
            return x with { Outputs = begin };
        });
        // The previous read is cancelled outside Update.
        End(old);
        return (operation, token);
    }

    /// <summary>Closes the slot (§5.6): the operation is gone and its cancellation with it — a preview's
    /// reader that settles afterwards applies nothing and drops the file it read. Even when the page had
    /// already gone: the hub settling the task closes the outputs before the cleanup here runs, and the
    /// read behind it must still end (§5.6).</summary>
    private void EndOutputs(OutputsState? outputs)
    {
        CancellationTokenSource? old = null;
        Update(x =>
        {
            old = outputsRead.Cancel;
            // The operation advances with no cancellation attached, so every reader in flight
            // becomes stale. Equal outputs hand back the same state, so nothing changes.
            outputsRead = new OutputsRead(outputsRead.Operation + 1, null);
            return x.Outputs == outputs ? x : x with { Outputs = outputs };
        });
        End(old);
    }

    /// <summary>A read means ended even after cancellation races, so the absent page keeps its cleanup (§5.6).</summary>
    private void OutputsEnded(long operation)
    {
        CancellationTokenSource? owned = null;
        lock (gate)
            if (outputsRead.Operation == operation)
            {
                owned = outputsRead.Cancel;
                outputsRead = outputsRead with { Cancel = null };
            }
        owned?.Dispose();
    }

    /// <summary>Changes the open page only while the operation is current — a settings transition that
    /// cancelled it must have the last word (§5.6).</summary>
    private void Outputs(long operation, Func<OutputsState, OutputsState> change) =>
        Update(x => outputsRead.Operation == operation
            && x.Outputs is { } page ? x with { Outputs = change(page) } : x);

    private void Follow()
    {
        StoreState snapshot = State;
        bool enrolled = snapshot.Offers("live_changes");
        LiveToken? token = enrolled ? LiveToken.Parse(snapshot.Fleet?.Token) : null;

        StateCursor? cursor;
        lock (stateGate) cursor = stateDB?.Cursor;
        // Streaming needs both the offered feature and a cursor from the state database; otherwise
        // the bounded wait is used.
        bool stream = snapshot.Offers(StateStreamFeature) && cursor is not null;

        List<CancellationTokenSource>? stale = null;
        WatchPhase.Watching? watching = null;
        CancellationToken cancel = default;
        lock (lifeGate)
        {
            if (disposed) return;
            // The same hub, database, mode and a valid token leave the running pass in place.
            if (watch is WatchPhase.Watching current && current.Hub == snapshot.Hub
                && current.Database == snapshot.Fleet?.Db && token is not null && current.Stream == stream)
                return;
            // There is nothing to stop and nothing to start.
            if (watch is WatchPhase.Idle && token is null) return;

            stale = StopWatchingLocked();
            if (token is not null && snapshot.Fleet?.Db is { } database && snapshot.Hub is { } hub)
            {
                var source = new CancellationTokenSource();
                cancel = source.Token;
                // The counter gives each pass its own number; IsWatching compares by reference,
                // not by this number.
                var started = new WatchPhase.Watching(++watches, hub, database, stream, source);
                watching = started;
                watch = started;
            }
        }
        // Cancellations are ended outside lifeGate. The list is always set once the early returns
        // are passed.
        foreach (CancellationTokenSource source in stale!) End(source);
        if (watching is null) return;
        // The pass is started without being awaited; it ends itself through cancellation or
        // EndWatch.
        if (!stream) WatchAsync(watching, token!, cancel);
        else WatchStateAsync(watching, cursor!, cancel);
    }

    private void StopWatching()
    {
        List<CancellationTokenSource> stale;
        lock (lifeGate) stale = StopWatchingLocked();
        foreach (CancellationTokenSource source in stale) End(source);
    }

    /// <summary>Changes the coordinator under the life gate and hands back its cancellations — held and
    /// in-flight (§4.14); the caller ends them outside the gate.</summary>
    private List<CancellationTokenSource> StopWatchingLocked()
    {
        // At most two: the pass's cancellation and a held wake.
        var stale = new List<CancellationTokenSource>(2);
        if (watch is WatchPhase.Watching current) stale.Add(current.Cancel);
        if (heldWake is { } held) stale.Add(held);
        watch = WatchPhase.Idle.Instance;
        heldWake = null;
        // Resetting the cap means the next pass starts without earlier wake charges.
        cap.Reset();
        return stale;
    }

    /// <summary>A task still eligible to wake: the pass that is stale cannot (§4.7).</summary>
    private bool IsWatching(WatchPhase.Watching watching) => ReferenceEquals(watch, watching);

    /// <summary>Called only by the pass itself: finishing supersedes the coordinator's cancellation handle,
    /// and the gate decides which the task still holds (§4.14).</summary>
    private void EndWatch(WatchPhase.Watching watching)
    {
        lock (lifeGate)
        {
            // A pass that has already been replaced leaves watch alone; StopWatchingLocked has
            // already handed out its cancellation.
            if (!ReferenceEquals(watch, watching)) return;
            watch = WatchPhase.Idle.Instance;
        }
        End(watching.Cancel);
    }

    /// <summary>The bounded wait (§4.9): each pause between re-establishments is the wait timeout plus the
    /// random jitter, and a failure backs off — none of which strains the hub (§7.5).</summary>
    private async Task WatchAsync(WatchPhase.Watching watching, LiveToken from, CancellationToken cancel)
    {
        var live = new LiveWatch(from);
        while (!cancel.IsCancellationRequested && IsWatching(watching))
        {
            try
            {
                // Uptime is taken before the 20-second wait, so Answered receives the seconds the
                // wait really took.
                double started = clock.Uptime;
                LiveAnswer answer = await client.WaitAsync(
                    watching.Hub, key, watching.Database, live.Since,
                    20, cancel);
                // Checked again after the wait, because the pass may have been replaced or
                // cancelled while it waited.
                if (cancel.IsCancellationRequested || !IsWatching(watching)) return;
                // A generation change ends this pass and asks for a refresh instead of waiting
                // again.
                if (answer.IsGenerationChanged)
                {
                    EndWatch(watching);
                    Woke();
                    return;
                }
                WatchStep step = live.Answered(
                    answer.Token, clock.Uptime - started, Random.Shared.NextDouble());
                if (step.Kind == WatchStep.Kinds.Wake) Woke();
                else if (step.Kind == WatchStep.Kinds.Pause)
                    await clock.Delay(TimeSpan.FromSeconds(step.Pause), cancel);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e) when (e is HubException or IOException)
            {
                if (cancel.IsCancellationRequested || !IsWatching(watching)) return;
                try
                {
                    // A failure pauses for the backoff that live.Failed returns from a jitter
                    // value.
                    await clock.Delay(
                        TimeSpan.FromSeconds(live.Failed(Random.Shared.NextDouble())), cancel);
                }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>Refresh on first observation, on state changes, and <em>at most</em> once per minute while
    /// observing: changes during refresh collapse into one pass now and one pass at the
    /// minute's end, charged when that pass starts.</summary>
    private void Woke()
    {
        WakeAnswer answer;
        CancellationToken token = default;
        CancellationTokenSource? held = null;
        lock (lifeGate)
        {
            if (disposed) return;
            answer = cap.Wake(clock.Uptime);
            // Only an At answer creates a held source; it is stored so StopWatchingLocked can
            // cancel it.
            if (answer.Kind == WakeAnswer.Kinds.At) held = heldWake = new CancellationTokenSource();
            if (held is not null) token = held.Token;
        }
        if (answer.Kind == WakeAnswer.Kinds.Now) { RefreshAsync(); return; }
        // Neither Now nor At means the wake is absorbed into a pass already counted.
        if (held is null) return;
        _ = Task.Run(async () =>
        {
            // Math.Max clamps a time already passed to a zero wait.
            try { await clock.Delay(TimeSpan.FromSeconds(Math.Max(0, answer.At - clock.Uptime)), token); }
            catch (OperationCanceledException) { return; }
            lock (lifeGate)
            {
                // A stop or a newer wake that replaced heldWake cancels this one; only the holder
                // still stored may fire and charge the cap.
                if (!ReferenceEquals(heldWake, held)) return;
                heldWake = null;
                cap.Fired(clock.Uptime);
            }
            held.Dispose();
            await RefreshAsync();
        });
    }

    /// <summary>Fires only for what the hub reports <em>now</em> (§4.15), and keeps the ledger before
    /// notifying (§4.17) so an answer cannot vanish.</summary>
    private void Notify(Uri hub, MobileSnapshot fleet)
    {
        IReadOnlyList<Notice> notices;
        byte[] kept;
        lock (ledger)
        {
            // Due notices and the serialized ledger come from the same locked ledger, so the kept
            // bytes match what is notified.
            notices = Notifications.Due(ledger, hub, fleet, AgentBook.Of(fleet));
            kept = JsonSerializer.SerializeToUtf8Bytes(
                new KeptLedger(ledger.Seen, ledger.Warnings), CoreJson.Default.KeptLedger);
        }
        // The ledger is written before any handler runs.
        Keep("notifications.json", kept);
        if (notices.Count == 0) return;
        try { Notified?.Invoke(this, notices); }
        catch (Exception) when (!disposed) { }
    }

    /// <summary>Marks agent messages read in the open view (§4.16): the thread reads through its newest
    /// message. The store keeps for each thread the newest timestamp already read (§4.15). Runs under the
    /// one write path.</summary>
    private void MarkRepliesSeen()
    {
        StoreState? after = null;
        Update(x =>
        {
            MobileSnapshot? fleet = x.Fleet;
            if (fleet is null || x.Hub is null) return x;
            // Seen marks belong to one hub and database pair, joined by a newline; a different
            // pair starts a new map.
            string context = $"{x.Hub}\n{fleet.Db}";
            ImmutableDictionary<string, double> seen = x.SeenContext == context ? x.Seen
                : ImmutableDictionary<string, double>.Empty;
            // Every thread carries its last message into the sidebar preview, so a new context
            // starts with each thread read through its last agent message.
            if (x.SeenContext != context)
                foreach (MobileAgent agent in fleet.Agents)
                    if (agent.Last is { Side: "agent" } last) seen = seen.SetItem(agent.Name, last.Ts);
            // The open view, and only the surface that can show it: behind, the pages answer
            // for the database that is — the thread has not been read (§5.6).
            if (!behind)
                if (x.OpenChat is { } name)
                    if (x.Agent(name)?.Last is { Side: "agent" } last)
                        seen = seen.SetItem(name, last.Ts);
            // Unchanged answers hand the same object back: observable state the store keeps silent.
            if (x.SeenContext == context && seen.Count == x.Seen.Count
                && seen.All(p => x.Seen.GetValueOrDefault(p.Key, -1) == p.Value))
                return x;
            StoreState marked = x with { Seen = seen, SeenContext = context };
            // after is set only when the marks changed, so the file is written outside Update and
            // only on change.
            StoreState answered = marked; after = marked; return answered;
        });
        if (after is not null)
            Keep("seen.json", JsonSerializer.SerializeToUtf8Bytes(
                new KeptSeen(after.SeenContext, new Dictionary<string, double>(after.Seen)),
                CoreJson.Default.KeptSeen));
    }

    // ------------------------------------------------------------------------
    // Interaction state the store owns (drafts, guidance drafts, staged files—(spec/SPEC.md §4.14)
    // ------------------------------------------------------------------------

    /// <summary>Sets the draft for one composer and returns the number of bytes now held.</summary>
    public long SetDraft(string agent, string text)
    {
        // Checked outside Update against the current quotes. A key hold is only ever added here,
        // never removed.
        bool key = KeyInText.Contains(ChatQuote.OwnerTypedText(State.QuotesFor("agent:" + agent), text));
        long size = Update(x => x with
        {
            Drafts = text.Length == 0 ? x.Drafts.Remove(agent) : x.Drafts.SetItem(agent, text),
            KeyDrafts = key ? x.KeyDrafts.Add(KeyHold.Chat(agent)) : x.KeyDrafts,
        });
        KeepDrafts();
        return size;
    }

    /// <summary>Adds a quotation to a composer. A chat composer also seeds a key hold when the quote is the source of the keyword warning (§5.4).</summary>
    public void AddQuote(string composer, ChatQuote quote) => Update(x =>
    {
        ValueList<ChatQuote> quotes = ValueList.Of(x.QuotesFor(composer).Append(quote));
        var set = x.Quotes.SetItem(composer, quotes);
        ImmutableHashSet<string> newHolds = x.KeyDrafts;
        // Only "agent:" composers hold keyword warnings; the text after the prefix is the draft
        // key.
        if (composer.StartsWith("agent:", StringComparison.Ordinal)
            && KeyInText.Contains(ChatQuote.OwnerTypedText(quotes, x.Drafts.GetValueOrDefault(composer["agent:".Length..], ""))))
            newHolds = newHolds.Add(KeyHold.Chat(composer["agent:".Length..]));
        return x with { Quotes = set, KeyDrafts = newHolds };
    });

    /// <summary>Sets the reply of one quotation, its body untouched (§5.4). Re-checks the keyword warning
    /// over the draft and the replies held.</summary>
    public void UpdateQuote(string composer, Guid id, string reply) => Update(x =>
    {
        ValueList<ChatQuote> all = x.QuotesFor(composer);
        // A composer with no quotes is left untouched. An unknown id leaves the list as it is.
        if (all.Count == 0) return x;
        // The reply is normalized by BoxDraft.Lines and trimmed before it is stored.
        string trimmed = BoxDraft.Lines(reply).Trim();
        ValueList<ChatQuote> list = ValueList.Of(all.Select(q => q.Id == id ? q with { Reply = trimmed } : q));
        var set = x.Quotes.SetItem(composer, list);
        ImmutableHashSet<string> newHolds = x.KeyDrafts;
        if (composer.StartsWith("agent:", StringComparison.Ordinal)
            && KeyInText.Contains(ChatQuote.OwnerTypedText(list,
                x.Drafts.GetValueOrDefault(composer["agent:".Length..], ""))))
            newHolds = newHolds.Add(KeyHold.Chat(composer["agent:".Length..]));
        return x with { Quotes = set, KeyDrafts = newHolds };
    });

    /// <summary>Removes one quotation (§4.14); a composer whose list empties loses its key entry.</summary>
    public void RemoveQuote(string composer, Guid id) => Update(x =>
    {
        ValueList<ChatQuote> all = x.QuotesFor(composer);
        if (all.Count == 0) return x;
        var list = all.Where(q => q.Id != id).ToList();
        // An emptied list removes the composer's key instead of storing an empty list.
        return x with { Quotes = list.Count == 0 ? x.Quotes.Remove(composer) : x.Quotes.SetItem(composer, ValueList.Of(list)) };
    });

    /// <summary>Sets the guidance draft for one task and returns the number of bytes now held.</summary>
    public long SetGuidanceDraft(long task, string text) => Update(x =>
        text.Length == 0
            ? x.GuidanceDrafts.ContainsKey(task) ? x with { GuidanceDrafts = x.GuidanceDrafts.Remove(task) } : x
            : x with { GuidanceDrafts = x.GuidanceDrafts.SetItem(task, text) });

    /// <summary>Clears one composer's quotations after a send definitely succeeded (§4.14).</summary>
    public void ClearQuotes(string composer) => Update(x =>
        x.Quotes.ContainsKey(composer) ? x with { Quotes = x.Quotes.Remove(composer) } : x);

    /// <summary>
    /// Owner typing holds its path's refreshing until the draft is cleared (§5.7) — a hold only, never a
    /// reason to reload. Input accepted while its field was not its own is discarded, never bound to it (§4.14).
    /// </summary>
    public void SetAnswerDraft(long need, string text)
    {
        // Input arriving while the field is held is dropped, not queued.
        if (State.AnswerHeldOn(need) is not null) return;
        WriteDraft(need, BoxDraft.Lines(text));
    }

    private void WriteDraft(long need, string text)
    {
        // As with chat drafts, a key hold is only added here.
        bool key = KeyInText.Contains(text);
        Update(x => x with
        {
            AnswerDrafts = text.Length == 0 ? x.AnswerDrafts.Remove(need) : x.AnswerDrafts.SetItem(need, text),
            KeyDrafts = key ? x.KeyDrafts.Add(KeyHold.Answer(need)) : x.KeyDrafts,
        });
        KeepDrafts();
    }

    /// <summary>Opens the heuristic clarifier dialog for a need and seeds the guidance box on first open (§5.4). Returns whether the dialog is open.</summary>
    public bool OpenClarify(long need)
    {
        // Seeds an empty box only on first open; text already typed stays.
        Update(x => x.ClarifyDrafts.ContainsKey(need) ? x : x with { ClarifyDrafts = x.ClarifyDrafts.SetItem(need, "") });
        return State.ClarifyDrafts.ContainsKey(need);
    }

    /// <summary>The guidance box of an open clarifier; input for a closed one is discarded (§4.14).</summary>
    public void SetClarifyDraft(long need, string text)
    {
        text = BoxDraft.Lines(text);
        // A closed clarifier ignores input, and identical text leaves the state unchanged.
        Update(x => x.ClarifyDrafts.ContainsKey(need) && x.ClarifyDrafts[need] != text
            ? x with { ClarifyDrafts = x.ClarifyDrafts.SetItem(need, text) }
            : x);
    }

    /// <summary>Keeps the keyword warning's Send action (§5.4): the warning stays, the draft still sends.</summary>
    public void KeepKey(string box) => Update(x =>
        x.KeysKept.Contains(box) ? x
            : KeyHold.TextOf(x, box) is { } text && KeyInText.Contains(text)
                ? x with { KeysKept = x.KeysKept.Add(box) }
                : x);

    /// <summary>
    /// Intake of one dropped or imported file (§5.4): the copy passes through the content gate before the
    /// composer sees it. A real name arrives with its spoken kind; the pasted-image placeholder divides
    /// nothing.
    /// </summary>
    public async Task<string> AddFileAsync(string composer, string name, byte[] bytes,
        string? mime = null)
    {
        try
        {
            // The file passes PrepareAttachmentAsync before any copy is written, so a rejected file
            // never reaches the spool or the composer.
            var file = await PrepareAttachmentAsync(name, bytes, State.Offers("text_files"), State.Offers(MessageAttachment.ZipFilesFeature));
            Directory.CreateDirectory(FileFolder);
            var id = Guid.NewGuid();
            string path = StagedPath(id);
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write))
                await output.WriteAsync(file.Item3);
            var staged = new StagedFile { RequestId = id, Name = file.Item1, Mime = file.Item2,
                Size = file.Item3.LongLength, AppZip = file.Item4 };
            Update(x => x with { Staged = WithFile(x.Staged, composer, staged) });
            KeepStaged();
            // The file goes up at once. The empty string means success; any other result is the error message.
            return await UploadAsync(composer, id);
        }
        catch (Exception e) when (e is HubException or IOException or UnauthorizedAccessException or AttachmentException)
            { return e.Message; }
    }

    /// <summary>Uploads one staged file and attaches its token (§5.4): awaited and ended under the render
    /// gate (§4.14), cancellable between requests (§7.5). The send is owned by its file: removing the file
    /// or discarding the composer cancels it (§5.6).</summary>
    public async Task<string> UploadAsync(string composer, Guid file)
    {
        try
        {
            StoreState before = State;
            if (before.Fleet is null || before.Hub is not { } hub ||
                !before.Staged.TryGetValue(composer, out ValueList<StagedFile> files) ||
                files.FirstOrDefault(f => f.RequestId == file) is not { } one) return OpenOrIgnored(before);
            byte[] bytes = await File.ReadAllBytesAsync(StagedPath(one.RequestId));

            CancellationToken cancellation;
            CancellationTokenSource owned;
            lock (gate)
            {
                StoreState current = State;
                // Checks again under the gate that the database, hub and staged entry have not
                // changed since the bytes were read.
                if (!ReferenceEquals(current.StateDB, stateDB) || current.Hub != hub ||
                    !current.Staged.TryGetValue(composer, out ValueList<StagedFile> still) ||
                    still.FirstOrDefault(f => f.RequestId == file) is not { } present)
                    return OpenOrIgnored(current);
                // Same request id but a replaced record: the bytes read may not match, so the send
                // is refused.
                if (!ReferenceEquals(present, one))
                    return "The staged file changed while sending — try again";
                owned = new CancellationTokenSource();
                // Registered so that RemoveFile and StopUploads can cancel this send.
                uploadSends[file] = owned;
                cancellation = owned.Token;
            }
            Update(x => x with { Uploading = x.Uploading.Add(file) });
            UploadedFile result;
            try { result = new UploadedFile(true, await client.UploadAsync(hub, key, before.Fleet.Db, bytes,
                one.Name ?? "file", one.Mime, one.RequestId, ClientLabel, before.Offers("text_files"), cancellation), null); }
            catch (AttachmentException e) { result = new UploadedFile(false, null, e.Message); }
            finally
            {
                // Removes the upload entry only if it still belongs to this send's source.
                Update(x => uploadSends.TryGetValue(file, out CancellationTokenSource? owner) &&
                            ReferenceEquals(owner, owned) && uploadSends.Remove(file)
                    ? x.WithoutUpload(file) : x);
            }
            Update(x => FinishUpload(x, composer, file, result.File, result.Failure, null, hub, before.Fleet.Db));
            string outcome = State.ResolveUpload(composer, file, result);
            KeepDrafts();
            KeepStaged();
            // The spool copy is deleted only after a successful upload; a failed one keeps it for
            // another try.
            if (result.Uploaded) try { System.IO.File.Delete(StagedPath(file)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return outcome;
        }
        catch (OperationCanceledException) { return string.Empty; }
        catch (Exception e) when (e is HubException or IOException or UnauthorizedAccessException)
            { return e.Message; }
    }

    /// <summary>Removing a file also removes its spool copy (§5.4), and its send stops (§5.6).</summary>
    public void RemoveFile(string composer, Guid file)
    {
        CancellationTokenSource? send = null;
        Update(x =>
        {
            // The send is looked up in the same write path that removes the file, so both see one
            // state.
            uploadSends.TryGetValue(file, out send);
            return x.Staged.TryGetValue(composer, out ValueList<StagedFile> list)
                ? x with { Staged = Without(x.Staged, composer, list.Where(f => f.RequestId != file)) }
                : x;
        });
        KeepStaged();
        // Cancelled after the state update; a disposed source is ignored in Stop.
        Stop(send);
        try { System.IO.File.Delete(StagedPath(file)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The discarding paths stop every owned send (§5.6), whichever composer holds it.</summary>
    private void StopUploads()
    {
        CancellationTokenSource[] sends;
        // Copied under the gate and cancelled outside it.
        lock (gate) sends = [.. uploadSends.Values];
        foreach (CancellationTokenSource source in sends) Stop(source);
    }

    private static void Stop(CancellationTokenSource? send)
    {
        // A source already disposed by its own finish is ignored.
        try { send?.Cancel(); }
        catch (ObjectDisposedException) { }
    }
}
