/*
 * Keeps a per-hub SQLite-backed state cache (ClientStateDB) in step with the hub's mobile
 * snapshots and chat pages, and records which screen, board filter and need selection the user is
 * looking at. Snapshots are saved or restored through the cache, deltas are folded into an
 * immutable MobileSnapshot by MobilePatch, and chat windows are read back from the cache sized by
 * the last ShowChatItems call. The cache handle, the chat tracking sets, the cursors and pageEpoch
 * are shared under stateGate. Every reset bumps pageEpoch so that chat pages requested under an
 * older epoch are dropped in RememberChatWindow. DisposeAsync marks the store disposed under
 * lifeGate, then cancels and closes everything outside that lock.
 */
using System.Collections.Immutable;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{
    public static readonly TimeSpan AnswerWait = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan SearchEvery = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A single already-completed task whose result is null, shared by every caller that needs a
    /// finished write with no value.
    /// </summary>
    private static readonly Task<string?> NoWrite = Task.FromResult<string?>(null);
    public static readonly TimeSpan WaitsRetry = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Runs each shutdown step even if an earlier one throws, and starts EndingAsync last. Ending
    /// is set before any fault is reported, so the ending work can still be awaited when disposal
    /// faulted.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        List<Exception> faults = [];
        // Wraps one step so its exception is recorded and the remaining steps still run.
        void stage(Action action)
        {
            try { action(); }
            catch (Exception error) { faults.Add(error); }
        }
        stage(ReleaseHeld);
        var spent = new List<CancellationTokenSource>();
        Task ended;
        // Under lifeGate the store is marked disposed and the foreground loop, the age watcher and
        // the watch sources are detached. They are cancelled only after the lock is released.
        lock (lifeGate)
        {
            disposed = true;
            if (front is FrontPhase.InFront foreground) { spent.Add(foreground.Loop); }
            front = FrontPhase.Behind.Instance;
            var waiter = ageWatch;
            if (waiter != null) { spent.Add(waiter); }
            ageWatch = null;
            spent.AddRange(StopWatchingLocked());
        }
        foreach (var source in spent) { stage(() => End(source)); }
        stage(lifetime.Cancel);
        stage(StopEvents);
        stage(CloseStateDB);
        // EndingAsync returns a Task, so the started task is unwrapped; DenyChildAttach and the
        // default scheduler keep it off any caller's scheduler.
        ended = Task.Factory.StartNew(
            EndingAsync,
            CancellationToken.None,
            TaskCreationOptions.DenyChildAttach,
            TaskScheduler.Default).Unwrap();
        Ending = ended;
        // A single fault is rethrown as is and several are wrapped in an AggregateException;
        // without faults the caller awaits the ending work itself.
        if (faults.Count == 1) { return ValueTask.FromException(faults[0]); }
        if (faults.Count > 1) { return ValueTask.FromException(new AggregateException(faults)); }
        return new ValueTask(ended);
    }

    internal Task Ending { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The same hub URI always maps to the same folder: the first 32 uppercase hex characters (16
    /// bytes) of the SHA-256 of its absolute URI, prefixed with "state-".
    /// </summary>
    private string StateFolder(Uri hub) =>
        Path.Combine(
            settings.Folder,
            "state-" +
            Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(hub.AbsoluteUri)))[..32]);

    /// <summary>
    /// Switching to another page resets the selection and board filters to their defaults (lane
    /// limit 60, weekly period, no agent, ended lane closed); the same page returns the unchanged
    /// state object.
    /// </summary>
    public void ObservePage(PageKind page) => Update(x =>
        x.Screen == page
            ? x
            : x with
            {
                Screen = page,
                SelectedNeed = null,
                LaneLimit = 60,
                BoardPeriod = ActivityPeriod.Week,
                BoardAgent = null,
                EndedOpen = false
            });

    /// <summary>
    /// Builds a new state only when at least one of the four board values differs, so repeated
    /// identical calls hand back the same object.
    /// </summary>
    public void ObserveBoard(
        ActivityPeriod period,
        string? agent,
        int limit,
        bool endedOpen) => Update(x =>
        x.BoardPeriod != period ||
        x.BoardAgent != agent ||
        x.LaneLimit != limit ||
        x.EndedOpen != endedOpen
            ? x with
            {
                BoardPeriod = period,
                BoardAgent = agent,
                LaneLimit = limit,
                EndedOpen = endedOpen
            }
            : x);

    public void ObserveNeeds(long? chosen, int limit) => Update(x =>
        x.SelectedNeed != chosen || x.LaneLimit != limit
            ? x with { SelectedNeed = chosen, LaneLimit = limit }
            : x);

    /// <summary>
    /// Disposes the cache and clears its chat tracking in one step, so no chat stays marked as
    /// indexed without an open database. C# locks are reentrant, so this also works when called
    /// from inside stateGate.
    /// </summary>
    private void CloseStateDB()
    {
        lock (stateGate)
        {
            stateDB?.Dispose();
            stateDB = null;
            streamFrames.Clear();
            indexedChats.Clear();
            chatsAgain.Clear();
        }
    }

    private bool HoldsIndexedChat(string agent)
    {
        lock (stateGate) { return indexedChats.Contains(agent); }
    }

    private bool ReadsChatAgain(string agent)
    {
        // True only while a cache is open and the agent's chat has not yet been indexed in it.
        lock (stateGate) { return stateDB != null && !indexedChats.Contains(agent); }
    }

    private bool ChatAgain(string agent)
    {
        lock (stateGate) { return chatsAgain.Contains(agent); }
    }

    /// <summary>
    /// Cancels chat loads before clearing the cursors and bumping pageEpoch, so a page still in
    /// flight arrives with an old epoch and is discarded. Then it deletes chats.json and empties
    /// the chat and task pages in the state.
    /// </summary>
    private void ResetCursorPages()
    {
        CancelChats();
        lock (stateGate)
        {
            indexedChats.Clear(); chatsAgain.Clear();
            chatCursor.Clear(); chatsReadAt.Clear(); taskCursor.Clear();
            Interlocked.Increment(ref pageEpoch);
        }
        lock (timelines) { timelines.Clear(); }
        Remove("chats.json");
        Update(x => x with
        {
            Chats = ImmutableDictionary<string, ChatPageState>.Empty,
            TaskPages = ImmutableDictionary<long, TaskPageState>.Empty
        });
    }

    /// <summary>
    /// Unlike ResetCursorPages, this keeps chatsReadAt, taskCursor and the pages on screen. It only
    /// queues every loaded chat for a fresh read, and only when a cache is open.
    /// </summary>
    private void ReadPagesAgain()
    {
        var loaded = State.Chats.Keys;
        lock (stateGate)
        {
            indexedChats.Clear(); chatsAgain.Clear();
            if (stateDB != null) { chatsAgain.UnionWith(loaded); }
            chatCursor.Clear(); Interlocked.Increment(ref pageEpoch);
        }
    }

    /// <summary>
    /// Deletes the WAL, shared-memory and main SQLite files, then the folder itself, which is not
    /// deleted recursively. IO and permission errors are swallowed, so removal is best effort and a
    /// missing folder is not an error.
    /// </summary>
    private void RemoveStateFolder(Uri hub)
    {
        try
        {
            var folder = StateFolder(hub);
            foreach (var name in new[] { "state.sqlite-wal", "state.sqlite-shm", "state.sqlite" })
            { File.Delete(Path.Combine(folder, name)); }
            Directory.Delete(folder);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The cache is used only for snapshots that carry a seq, offer the state stream and do not
    /// leave needs out. It must also hold the same database at a seq at least as new: with previous
    /// seq 120 a cache at 118 is closed and previous is returned, while a cache at 125 replaces it
    /// and stays open.
    /// </summary>
    private MobileSnapshot RestoreState(Uri hub, MobileSnapshot previous)
    {
        if (previous.Seq is not { } seq || !previous.Offers(StateStreamFeature) ||
            previous.LeavesNeedsOut)
        { return previous; }
        lock (stateGate)
        {
            try
            {
                stateDB = new ClientStateDB(StateFolder(hub));
                var cached = stateDB.Cursor;
                if (cached is { } cache && cache.Database == previous.Db && cache.Seq >= seq)
                {
                    lastWholeRead = clock.Uptime;
                    return stateDB.RestoreMobile().Snapshot;
                }
            }
            catch (Exception error) when (CacheFailure(error)) { }
            CloseStateDB();
            return previous;
        }
    }

    /// <summary>
    /// Exceptions listed here count as a broken or unusable cache, which callers recover from by
    /// closing it; any other exception propagates.
    /// </summary>
    internal static bool CacheFailure(Exception error) => error switch
    {
        IOException or UnauthorizedAccessException or DllNotFoundException or
        EntryPointNotFoundException or JsonException or InvalidOperationException or
        KeyNotFoundException or HubException or InvalidDataException => true,
        _ => false
    };

    /// <summary>
    /// Returns how far cached rows survived and whether the cache was opened by this call. Logins
    /// runs before the stream checks so readingMask follows every reading.
    /// </summary>
    private (KeptRows Kept, bool Fresh) SaveStateSnapshot(Uri hub, SnapshotReading reading)
    {
        // Fallback verdict when the cache cannot take this reading: a cursor reset makes earlier
        // rows Unknown, otherwise they stay Kept.
        KeptRows beforeReset = reading.ResetsCursor ? KeptRows.Unknown : KeptRows.Kept;
        lock (stateGate)
        {
            lastWholeRead = clock.Uptime;
            // A snapshot arriving after disposal or for a hub that is no longer current closes the
            // cache instead of writing into it.
            if (disposed || State.Hub != hub) { CloseStateDB(); return (KeptRows.Kept, false); }
            var login = Logins(reading);
            if (reading.Snapshot.Seq is null || !reading.Snapshot.Offers(StateStreamFeature) ||
                reading.Snapshot.LeavesNeedsOut)
            {
                CloseStateDB();
                return (Worse(beforeReset, login), false);
            }
            var wasFresh = stateDB == null;
            try
            {
                stateDB ??= new ClientStateDB(StateFolder(hub));
                var bridge = wasFresh && stateDB.Cursor?.Database == reading.Snapshot.Db;
                var kept = stateDB.ApplySnapshot(reading.Body,
                    reading.ResetsCursor || bridge,
                    wasFresh);
                // Any reset, newly opened cache or loss of rows bumps pageEpoch, which invalidates
                // chat pages still being fetched.
                if (reading.ResetsCursor || wasFresh || kept != KeptRows.Kept)
                { Interlocked.Increment(ref pageEpoch); }
                return (Worse(kept, login), wasFresh);
            }
            catch (Exception error) when (CacheFailure(error))
            {
                CloseStateDB();
                return (Worse(beforeReset, login), false);
            }
        }
    }

    /// <summary>
    /// Remembers the snapshot head's (db, login) pair and judges the new login against the previous
    /// one for the same database. For example, ("a","x") followed by ("a","y") gives Masked, ("a",
    /// null) gives Unknown, and any change of db gives Kept. A reading without seq leaves
    /// readingMask untouched.
    /// </summary>
    private KeptRows Logins(SnapshotReading reading)
    {
        if (reading.Snapshot.Seq == null) { return KeptRows.Kept; }
        var head = ClientStateDB.SnapshotHead(reading.Body);
        var db = head.Db;
        var login = head.Login;
        var previous = readingMask;
        readingMask = db == null ? null : (db, login);
        if (previous is not { Login: not null } old || old.Db != db) { return KeptRows.Kept; }
        if (login == null) { return KeptRows.Unknown; }
        return login == old.Login ? KeptRows.Kept : KeptRows.Masked;
    }

    /// <summary>
    /// The first verdict that is not Kept wins: Worse(Kept, Masked) is Masked, Worse(Unknown,
    /// Masked) is Unknown.
    /// </summary>
    private static KeptRows Worse(KeptRows kept, KeptRows logins) =>
        kept == KeptRows.Kept ? logins : kept;

    /// <summary>
    /// A JSON null becomes a JsonException, which CacheFailure treats as a recoverable cache
    /// failure.
    /// </summary>
    private static T Decode<T>(JsonElement value, JsonTypeInfo<T> type)
        where T : class => JsonSerializer.Deserialize(value, type) ?? throw new JsonException();

    /// <summary>
    /// Lower-bound binary search on id; an ImmutableList input is taken as already sorted, any
    /// other list is sorted first. With ids [2,5,9]: key 5 and null removes 5, key 7 with a row
    /// inserts it at index 2, and key 7 with null returns the list unchanged.
    /// </summary>
    private static IReadOnlyList<T> ReplaceHead<T>(
        IReadOnlyList<T> rows, long key, T? value, Func<T, long> id)
        where T : class
    {
        var list = rows as ImmutableList<T> ??
                   rows.OrderBy(id).ToImmutableList();
        int low = 0, high = list.Count;
        while (low < high)
        {
            int mid = low + (high - low) / 2;
            if (id(list[mid]) < key) { low = mid + 1; } else { high = mid; }
        }
        if (low < list.Count && id(list[low]) == key)
        { return value == null ? list.RemoveAt(low) : list.SetItem(low, value); }
        return value == null ? list : list.Insert(low, value);
    }

    private static MobileSnapshot? MobilePatch(MobileSnapshot previous, JsonElement delta)
    {
        // The delta must continue from this snapshot. With previous seq 100, since 95 and seq 104
        // is accepted, but since 101 (a gap), seq 100 (nothing new) or a reset is rejected as
        // stale.
        if (delta.GetProperty("db").GetString() != previous.Db ||
            delta.GetProperty("since").GetInt64() > previous.Seq ||
            delta.GetProperty("seq").GetInt64() <= previous.Seq ||
            delta.GetProperty("reset").GetBoolean()) { throw new InvalidDataException("Stale mobile cursor."); }
        var next = previous with
        {
            Seq = delta.GetProperty("seq").GetInt64(),
            Time = delta.GetProperty("time").GetDouble(),
            Token = delta.GetProperty("token").GetString()
        };
        bool header = false;
        var changed = new HashSet<long>();
        foreach (var name in new[] { "changes", "tombstones" })
        {
            foreach (var item in delta.GetProperty(name).EnumerateArray())
            {
                var kind = item.GetProperty("kind").GetString();
                // A header change cannot be patched, so the method finishes the loop and returns
                // null; messages and reports are left to ChangedChatWindows.
                if (kind == "header") { header = true; continue; }
                if (kind is not ("tasks" or "needs" or "holds" or "outcomes")) { continue; }
                long key = long.Parse(
                    item.GetProperty("key").GetString()!, CultureInfo.InvariantCulture);
                // Tombstones carry no value, so the default element stands in and the decoded row
                // stays null, which removes the key.
                var value = name == "changes" ? item.GetProperty("value") : default;
                if (kind == "tasks")
                {
                    changed.Add(key);
                    var row = name == "changes"
                        ? Decode(value, CoreJson.Default.MobileTaskHead) : null;
                    next = next with
                    {
                        Tasks = ReplaceHead(next.Tasks, key, row?.IsTerminal == true ? null : row, x => x.Id)
                    };
                }
                else if (kind == "holds")
                {
                    var row = name == "changes" ? Decode(value, CoreJson.Default.TaskHold) : null;
                    next = next with { Holds = ReplaceHead(next.Holds, key, row, x => x.Id) };
                }
                else if (kind == "outcomes")
                {
                    var row = name == "changes" ? Decode(value, CoreJson.Default.TaskOutcome) : null;
                    next = next with { Outcomes = ReplaceHead(next.Outcomes, key, row, x => x.Id) };
                }
                else
                {
                    var row = name == "changes" ? Decode(value, CoreJson.Default.OwnerNeed) : null;
                    // A need whose secret is not a JSON object rejects the whole delta.
                    if (row != null && !HubDecode.SecretIsObject(row)) { throw new JsonException(); }
                    next = next with
                    { Needs = ReplaceHead(next.Needs, key, row?.IsOpen == false ? null : row, x => x.Id) };
                }
            }
        }
        if (delta.TryGetProperty("recent", out var recent))
        {
            next = next with
            { Recent = recent.EnumerateArray().Select(x => Decode(x, CoreJson.Default.MobileTaskHead)).ToList() };
        }
        // A full recent list is applied before recent_patch, so the patch always works on the
        // newest list.
        if (delta.TryGetProperty("recent_patch", out var recentPatch))
        {
            next = next with
            {
                Recent = ClientStateDB.OrderedPatch(
                    next.Recent, recentPatch, t => t.Id, CoreJson.Default.MobileTaskHead)
            };
        }
        if (delta.TryGetProperty("ended_mark", out var ended))
        { next = next with { EndedMark = ended.GetString() }; }
        if (delta.TryGetProperty("mobile_counts", out var counts))
        { next = next with { Counts = Decode(counts, CoreJson.Default.MobileCounts) }; }
        if (delta.TryGetProperty("answered_needs", out var needs))
        {
            var decoded = needs.EnumerateArray()
                .Select(x => Decode(x, CoreJson.Default.OwnerNeed))
                .ToList();
            if (decoded.Any(n => !HubDecode.SecretIsObject(n))) { throw new JsonException(); }
            next = next with { AnsweredNeeds = decoded };
        }
        if (delta.TryGetProperty("answered_patch", out var answeredPatch))
        {
            var merged = ClientStateDB.OrderedPatch(
                next.AnsweredNeeds ?? [], answeredPatch, n => n.Id,
                CoreJson.Default.OwnerNeed);
            if (merged.Any(n => !HubDecode.SecretIsObject(n))) { throw new JsonException(); }
            next = next with { AnsweredNeeds = merged };
        }
        if (delta.TryGetProperty("mobile_agents", out var changedAgents))
        {
            // Duplicate agent names throw from ToDictionary.
            var replacements = changedAgents.EnumerateArray()
                .Select(x => Decode(x, CoreJson.Default.MobileAgent))
                .ToDictionary(a => a.Name);
            if (replacements.Count > 0)
            {
                // Known agents are replaced in place, keeping their order. Because Values is a
                // live view and Concat reads it only after the Select has run, just the new names
                // are appended.
                next = next with
                {
                    Agents = next.Agents
                        .Select(a => replacements.Remove(a.Name, out var x) ? x : a)
                        .Concat(replacements.Values).ToList()
                };
            }
        }
        // Recent is diffed only when it was replaced, and its changed ids join the changed task
        // keys.
        if (!ReferenceEquals(next.Recent, previous.Recent))
        {
            HashSet<long> recentIds = [];
            StoreChange.Differ(previous.Recent, next.Recent, t => t.Id, recentIds);
            changed.UnionWith(recentIds);
        }
        // The previous snapshot is held weakly so this record does not keep it alive.
        return header ? null :
            next with { TaskChanges = (new WeakReference<MobileSnapshot>(previous), changed) };
    }

    /// <summary>
    /// Asks for one more item than is shown: 40 shown gives 41. int.MaxValue stays as is to avoid
    /// overflow. Agents other than the windowed one use Screens.EarlierStep.
    /// </summary>
    private int WindowLimit(string agent)
    {
        int shown = agent == windowAgent ? windowSize : Screens.EarlierStep;
        return shown >= int.MaxValue ? shown : shown + 1;
    }

    /// <summary>
    /// The window agent and size (at least 1, so 0 becomes 1) are recorded even when no cache is
    /// open. The cache is read under stateGate and the state is updated after the lock is released.
    /// </summary>
    public void ShowChatItems(string agent, int shown)
    {
        StateCursor cursor;
        ValueList<MobileChatItem> items;
        lock (stateGate)
        {
            windowAgent = agent;
            windowSize = Math.Max(1, shown);
            if (stateDB?.Cursor is not { } current) { return; }
            cursor = current;
            items = ValueList.Of(stateDB.ReadChatWindow(agent, WindowLimit(agent)));
        }
        // Applies only while the fleet is still on the cursor's database and the chat page exists,
        // and only when the items differ or the page is not yet marked historic.
        Update(x => x.Fleet?.Db == cursor.Database && x.Chats.TryGetValue(agent, out var page) &&
                (!page.Items.SequenceEqual(items) || !page.Historic)
            ? x with { Chats = x.Chats.SetItem(agent, page with { Items = items, Historic = true }) }
            : x);
    }

    /// <summary>
    /// Collects the message and report ids touched by the delta, prefixed as the chat items name
    /// them, together with the agents of changed rows (the recipient for messages, the agent for
    /// reports, "manager" when absent). Returns null when no chat rows changed.
    /// </summary>
    private IReadOnlyDictionary<string, ValueList<MobileChatItem>>? ChangedChatWindows(
        StoreState state, ClientStateDB cache, JsonElement delta)
    {
        HashSet<string> agents = [], removed = [];
        foreach (string name in new[] { "changes", "tombstones" })
        {
            foreach (var entry in delta.GetProperty(name).EnumerateArray())
            {
                var kind = entry.GetProperty("kind").GetString();
                if (kind is not ("messages" or "reports")) { continue; }
                bool message = kind == "messages";
                removed.Add((message ? "message-" : "report-") + entry.GetProperty(
                    "key").GetString());
                if (name == "changes")
                {
                    agents.Add(entry.GetProperty("value").GetProperty(
                        message ? "recipient" : "agent").GetString() ?? "manager");
                }
            }
        }
        if (removed.Count == 0) { return null; }
        return state.Chats.Where(p => agents.Contains(p.Key) ||
                p.Value.Items.Any(i => removed.Contains(i.Id)))
            .ToDictionary(p => p.Key, p =>
            {
                // A chat the cache has not taken is first seeded from the items on screen minus
                // the removed ones, so the window read next reflects the delta.
                if (!cache.TookChat(p.Key))
                {
                    cache.RememberChat(p.Key, p.Value.Items.Where(i => !removed.Contains(i.Id)).ToList(),
                        [], false);
                }
                return ValueList.Of(cache.ReadChatWindow(p.Key, WindowLimit(p.Key)));
            });
    }

    /// <summary>
    /// Only chats already in the state are updated; windows for other agents are ignored.
    /// </summary>
    private static ImmutableDictionary<string, ChatPageState> ApplyChatWindows(
        StoreState state,
        IReadOnlyDictionary<string, ValueList<MobileChatItem>>? updates)
    {
        var chats = state.Chats;
        if (updates == null) { return chats; }
        foreach (var (agent, items) in updates)
        {
            if (chats.TryGetValue(agent, out var current))
            {
                chats = chats.SetItem(agent, current with { Items = items });
            }
        }
        return chats;
    }

    /// <summary>
    /// The epoch is captured by the caller before the fetch. A reset since then, or a change of hub
    /// or database, discards the page and returns null, so a stale page never reaches the cache.
    /// </summary>
    private List<MobileChatItem>? RememberChatWindow(
        Uri requested, string database, string agent, double? since,
        MobileChatPage page, int epoch)
    {
        var current = State;
        lock (stateGate)
        {
            if (epoch != Volatile.Read(ref pageEpoch) || current.Hub != requested ||
                current.Fleet?.Db != database || stateDB?.Cursor?.Database != database) { return null; }
            // Merges the shown items with the fetched page, passing whether the page was fetched
            // without a since. The agent is then marked indexed and removed from the reread queue.
            stateDB.RememberChat(agent, current.Items(agent), page.Items, since == null);
            indexedChats.Add(agent);
            chatsAgain.Remove(agent);
            return stateDB.ReadChatWindow(agent, WindowLimit(agent));
        }
    }

    /// <summary>A claim waiting its turn, with what it finished as or why it failed.</summary>
    private readonly partial record struct Queued(long Claim, Task<string?> Done, string? Failure);
}
