using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valberix.Core;

/// <summary>
/// The read pass and the helpers the other parts of the store lean on: taking the key in hand,
/// reading the hub once, watching its state stream, sending an outbox head, and enrolling this PC.
/// </summary>
public sealed partial class OwnerStore : IAsyncDisposable
{
    /// <summary>The words a press is settled with when it could not go.</summary>
    static class PressWords
    {
        public const string ChoiceNotDelivered = "The earlier choice was not sent. Press it again.";
        public const string PressRefused = "The hub cannot take this choice now. It goes as soon as the hub answers.";
    }

    /// <summary>Where staged files are spooled until they go up.</summary>
    private string FileFolder => Path.Combine(settings.Folder, "staged");

    /// <summary>
    /// Takes this PC's key in hand for the hub it uses: an owner's key (kept or waiting) from the
    /// secret box, a device's key from its key store. A key that cannot be read leaves the key failed.
    /// </summary>
    private void Unlock()
    {
        var s = State;
        if (s.Hub is not { } hub) return;
        string? kept = null, waiting = null, failed = null;
        try
        {
            if (s.Role == HubRole.Owner)
            {
                if (settings.Box is { } box)
                {
                    kept = OwnerPcKey.Read(box, hub);
                    waiting = OwnerPcKey.Waiting(box, hub);
                }
            }
            else if (settings.Keys.Has)
                kept = settings.Keys.Read();
        }
        catch (Exception e) when (e is not OutOfMemoryException) { failed = e.Message; }
        Update(x =>
        {
            // The hub or role may have moved on while the key was read.
            if (x.Hub != hub || x.Role != s.Role) return x;
            keyHold = keyHold with { Hand = failed is null ? KeyHand.Of(kept, waiting) : KeyHand.None.Instance };
            var key = failed is not null ? KeyState.Failed
                : keyHold.Hand is KeyHand.None && !(x.Role == HubRole.Owner && settings.Box is null) ? KeyState.None
                : KeyState.InHand;
            return x with { Key = key, KeyDetail = failed };
        });
    }

    /// <summary>
    /// One read of the hub: the snapshot (or a delta over the state database), then what hangs on
    /// it — the key's promotion, the watch, the outbox, the open chat and task, the ended list.
    /// </summary>
    private async Task ReadOnceAsync()
    {
        var before = State;
        if (disposed || before.Hub is not { } requested || before.KeyIsHeldBack) return;
        Update(x => x.Hub == requested && !x.Refreshing ? x with { Refreshing = true } : x);
        var began = clock.Uptime;
        try
        {
            await Holding(requested, () => ReadSnapshotAsync(requested));
            lastRequestTook = clock.Uptime - began;
            lastReadUptime = clock.Uptime;
            KeyTaken(requested);
        }
        catch (HubException e)
        {
            lastReadUptime = clock.Uptime;
            // A refused owner key with another key waiting in the box tries that key at once.
            if (OtherOwnerKey(e, requested))
            {
                Update(x => x with { Refreshing = false });
                await ReadOnceAsync();
                return;
            }
            // Another generation of the hub's database: the snapshot is read again without naming
            // the database it was read from, as a first read is.
            if (e.IsGenerationChanged && before.LastRead is not null)
            {
                Update(x => x.Hub == requested ? x with { LastRead = null, Refreshing = false } : x);
                await ReadOnceAsync();
                return;
            }
            Update(x => x.Hub != requested ? x : x with
            {
                ReadError = e,
                ReadWasRefused = e.Kind == HubErrorKind.Refusal,
                AuthProblem = e.Auth,
                ReadHeld = false,
                Refreshing = false,
            });
            WatchTheAge();
            AgeChanged();
            return;
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException)
        {
            lastReadUptime = clock.Uptime;
            Update(x => x.Hub != requested ? x : x with
            {
                ReadError = HubException.InvalidResponse("GET /ui/mobile", e.Message, e),
                ReadWasRefused = false,
                ReadHeld = false,
                Refreshing = false,
            });
            return;
        }
        Update(x => x.Refreshing || x.ReadHeld ? x with { Refreshing = false, ReadHeld = false } : x);
        var s = State;
        if (disposed || s.Hub != requested || s.Fleet?.Db is not { } database) return;
        WatchTheAge();
        AgeChanged();
        Follow();
        DropOtherConnections(requested, database);
        ReplayTakenTalk();
        try
        {
            if (s.OpenChat is { } agent && s.Fleet.CanChat(agent)) await ReadChatAsync(agent, requested, database);
            if (s.OpenTask is { } task) await ReadTaskAsync(task, requested, database);
        }
        catch (Exception e) when (e is HubException or IOException) { }
        ReadChangedChats(requested, database);
        await ReadEndedAsync(requested, database);
        await SayComputerIfDueAsync(requested, database);
    }

    /// <summary>
    /// The reading asked for: a delta after the state database's cursor when the hub streams state
    /// for this database, else the snapshot (null when it is unchanged since its ETag). A delta that
    /// does not join reads the whole snapshot again.
    /// </summary>
    private async Task<SnapshotReading?> StateReadingAsync(Uri requested, MobileSnapshot? fleet, string? database, string? etag)
    {
        ClientStateDB? cache;
        StateCursor? cursor;
        lock (stateGate) { cache = stateDB; cursor = cache?.Cursor; }
        if (cache is null || cursor is null || fleet is null || database is null || cursor.Database != database
            || fleet.Seq is null || !fleet.Offers(StateStreamFeature))
            return await client.SnapshotAsync(requested, key, database, etag, ending);
        try
        {
            var body = await client.StateDeltaAsync(requested, key, cursor, ending);
            using var document = JsonDocument.Parse(body);
            var delta = document.RootElement;
            // A header change gives no patch; the whole snapshot is read instead.
            if (MobilePatch(fleet, delta) is not { } next) return await FullSnapshotAsync(requested);
            IReadOnlyDictionary<string, ValueList<MobileChatItem>>? windows;
            lock (stateGate)
            {
                if (!ReferenceEquals(stateDB, cache)) windows = null;
                else
                {
                    cache.ApplyDelta(delta);
                    windows = ChangedChatWindows(State, cache, delta);
                }
            }
            // An empty body is never saved: the rows went into the state database above.
            return new SnapshotReading(next, etag, []) { ChatWindows = windows };
        }
        catch (Exception e) when (CacheFailure(e) && e is not HubException)
        {
            return await FullSnapshotAsync(requested);
        }
    }

    /// <summary>The state after a reading: its fleet, read now, with what the hub has since caught up on let go.</summary>
    private StoreState WithSnapshot(StoreState x, SnapshotReading reading, DateTimeOffset now) => x with
    {
        Fleet = reading.Snapshot,
        ScreenDB = stateDB,
        SnapshotAt = now,
        LastRead = now,
        Clock = now,
        ReadError = null,
        ReadWasRefused = false,
        AuthProblem = null,
        Search = HubSearch.None,
        Chats = ApplyChatWindows(x, reading.ChatWindows),
        AnswersTaken = x.AnswersTaken.RemoveRange(x.AnswersTaken.Keys.Where(id => Gone(reading, id))),
        TalkTaken = x.TalkTaken.RemoveRange(x.TalkTaken.Where(t => TalkCaughtUp(reading, t)).Select(t => t.Key)),
        LaterTaken = x.LaterTaken.RemoveRange(x.LaterTaken.Where(t => LaterCaughtUp(reading, t)).Select(t => t.Key)),
    };

    /// <summary>The hub answered that nothing changed: the fleet held counts as read now.</summary>
    private StoreState NoSnapshot(StoreState x)
    {
        var now = clock.Now;
        return x.Fleet is null ? x with { ReadError = null, ReadWasRefused = false, AuthProblem = null } : x with
        {
            LastRead = now,
            Clock = now,
            ReadError = null,
            ReadWasRefused = false,
            AuthProblem = null,
        };
    }

    /// <summary>
    /// The state stream (§4.9): every delta the hub pushes wakes one read, which takes the delta over
    /// the state database. A broken stream backs off and opens again.
    /// </summary>
    private async Task WatchStateAsync(WatchPhase.Watching watching, StateCursor from, CancellationToken cancel)
    {
        var failures = 0;
        while (!cancel.IsCancellationRequested && IsWatching(watching))
        {
            StateCursor cursor;
            lock (stateGate) cursor = stateDB?.Cursor ?? from;
            try
            {
                await foreach (var _ in client.StateStreamAsync(watching.Hub, key, cursor, cancel))
                {
                    if (cancel.IsCancellationRequested || !IsWatching(watching)) return;
                    failures = 0;
                    Woke();
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return; }
            catch (Exception e) when (e is HubException or IOException or InvalidDataException
                or HttpRequestException or OperationCanceledException)
            {
                if (e is HubException { IsGenerationChanged: true })
                {
                    EndWatch(watching);
                    Woke();
                    return;
                }
                failures++;
            }
            if (cancel.IsCancellationRequested || !IsWatching(watching)) return;
            try { await clock.Delay(TimeSpan.FromSeconds(WakeBackoff.Delay(Math.Max(failures, 1), Random.Shared.NextDouble())), cancel); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Applies an outputs read only while it is still the current one.</summary>
    private void Act(StoreState result) =>
        Update(x => outputsRead.Operation == result.OutputsOperation && !ReferenceEquals(x.Outputs, result.Outputs)
            ? x with { Outputs = result.Outputs, OutputsOperation = result.OutputsOperation }
            : x);

    /// <summary>The task's freshness is checked again once an output has come: stale outputs are discarded.</summary>
    private void KeepFresh() => AgeChanged();

    private static ImmutableDictionary<string, ValueList<StagedFile>> WithFile(
        ImmutableDictionary<string, ValueList<StagedFile>> staged, string composer, StagedFile file) =>
        staged.SetItem(composer, ValueList.Of((staged.GetValueOrDefault(composer) ?? ValueList<StagedFile>.Empty)
            .Where(f => f.RequestId != file.RequestId).Append(file)));

    /// <summary>
    /// What a file that can no longer go up says: nothing when it was taken out, the connection words
    /// when the hub is gone.
    /// </summary>
    private static string OpenOrIgnored(StoreState s) =>
        s.Hub is null || s.Fleet is null ? StoreState.ConnectionChanged : string.Empty;

    /// <summary>An answer draft that could go as it is: some words and no key in them.</summary>
    private static bool IsSendableDraft(StoreState s, KeyValuePair<long, string> draft) =>
        draft.Value.Trim().Length > 0 && !s.HoldsKey(KeyHold.Answer(draft.Key), draft.Value);

    /// <summary>A press that goes now ends the press that waited for the same need.</summary>
    private static StoreState WaitBrowseDropped(StoreState x, long need) =>
        x.WaitingPresses.ContainsKey(need)
            ? x with { WaitingPresses = x.WaitingPresses.Remove(need), PressBrowseDropped = true }
            : x;

    /// <summary>
    /// Drops a refused request from the outbox, on disk and in memory. Its waiter is settled with
    /// the refusal, and the next lane may go.
    /// </summary>
    private void Discard(Func<StoreState, PendingRequest?> pick)
    {
        PendingRequest? gone = null;
        try
        {
            Update(x =>
            {
                if (pick(x) is not { Refusal: { } refusal } request || x.IsSendingIn(request.Scope)) return x;
                outbox.Clear(request.RequestId);
                gone = request;
                SettleLocked(request.RequestId, refusal);
                var next = RemoveFromOutbox(x, request.RequestId);
                return next with { SendError = HasStalledRequests(next) ? next.SendError : null };
            });
        }
        catch (Exception e) when (e is IOException or OutboxException or UnauthorizedAccessException)
        {
            Update(x => x with { StorageError = "Cannot remove the saved request. Sending is blocked.", StorageErrorDetail = e.Message });
            return;
        }
        if (gone is null) return;
        lock (gate) talkSends.Remove(gone.RequestId);
        // A press held behind the discarded request goes now that nothing unsent waits before it.
        if ((gone.NeedId ?? gone.TalkNeed ?? gone.LaterNeed) is { } need && State.WaitingPresses.ContainsKey(need)) SendHeldPress(need);
        SendNextReady();
    }

    /// <summary>
    /// Sends one outbox head (§4.13) with its own request id, so the hub takes it once however often it
    /// goes. A confirmed send leaves the outbox. A refusal of the request itself keeps it, refused,
    /// until the owner discards it; registered login text scrubs it and the drafts; anything else
    /// leaves it saved until the owner sends it again.
    /// </summary>
    private async Task<(bool Ok, string? Refused)> TransmitHeadAsync(PendingRequest request, string key)
    {
        try
        {
            if (request.Command is null)
            {
                var receipt = await client.SendAsync(request, key, ending);
                if (!request.IsConfirmedBy(receipt)) return Refuse(request, "The hub's answer does not match this request.");
                Finish(request, null);
            }
            else
            {
                var receipt = await client.CommandAsync(request, key, ending);
                if (!request.IsConfirmedBy(receipt)) return Refuse(request, "The hub's answer does not match this request.");
                Finish(request, null, receipt.Talk);
            }
            Update(x => x.SendError is null ? x : x with { SendError = HasStalledRequests(x) ? x.SendError : null });
            return (true, null);
        }
        catch (OperationCanceledException) { return (false, null); }
        catch (HubException e) when (e.Kind == HubErrorKind.Refusal && e.Status == 422 && e.Auth is null)
        {
            // 422 is the hub's refusal of text that holds a registered login.
            RejectSecret(request);
            return (false, SecretRefused);
        }
        catch (HubException e) when (e.IsDefinitive && !e.IsGenerationChanged && e.Auth is null)
        {
            return Refuse(request, StoreState.PcWords(e.NotSentWords));
        }
        catch (HubException e)
        {
            var words = StoreState.PcWords(e.NotSentWords);
            Update(x => x with { SendError = words });
            if (e.IsGenerationChanged) _ = RefreshAsync();
            return (false, words);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException)
        {
            Update(x => x with { SendError = StoreState.NoAnswer });
            return (false, StoreState.NoAnswer);
        }
    }

    /// <summary>Marks the request refused, in the outbox file and in memory.</summary>
    private (bool Ok, string? Refused) Refuse(PendingRequest request, string words)
    {
        var refused = request with { Refusal = words };
        try
        {
            Update(x =>
            {
                if (FindRequest(x, request.RequestId) is null) return x;
                outbox.Save(refused);
                return UpdateInOutbox(x, refused) with { SendError = words };
            });
        }
        catch (Exception e) when (e is IOException or OutboxException or UnauthorizedAccessException)
        {
            Update(x => x with { StorageError = "Cannot save the refused request. Sending is blocked.", StorageErrorDetail = e.Message });
        }
        return (false, words);
    }

    /// <summary>What runs once the store is disposed: running drains and reads are let finish.</summary>
    private async Task EndingAsync()
    {
        Task? chats;
        lock (lifeGate) chats = chatsRead?.Loop;
        if (chats is not null)
            try { await chats; }
            catch (Exception e) when (e is OperationCanceledException or HubException or IOException) { }
        StopUploads();
    }

    /// <summary>
    /// Adds this PC to its hub with a one-time code (§11.14): the hub gives the device key, which is
    /// kept and taken in hand. A thirteen-letter code names the hub too, which is taken while none is
    /// known. Null once the PC took its key, else the reason it did not.
    /// </summary>
    public async Task<string?> EnrollAsync(string code)
    {
        if (PairingCode.Read(code) is not { } reading) return PairingCode.CodeWords;
        var (filed, named, error) = PairingCode.Target(reading, State.Hub);
        if (error is not null) return error;
        if (named) TakeHub(HubClient.Address(filed.ToString()), HubSearch.None);
        code = reading.Code;
        if (State.Hub is not { } hub) return StoreState.ConnectionChanged;
        MobileEnrollment enrollment;
        try { enrollment = await client.EnrollAsync(hub, code, null, null, ending); }
        catch (HubException e) { return StoreState.PcWords(HubException.EnrollWords(e)); }
        catch (OperationCanceledException) { return StoreState.ConnectionChanged; }
        if (State.Hub != hub) return StoreState.ConnectionChanged;
        try { settings.Keys.Write(enrollment.Key); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return "This PC could not keep its key: " + e.Message;
        }
        Unlock();
        Update(x => x with { AuthProblem = null, ReadError = null, ReadWasRefused = false });
        await RefreshAsync();
        return null;
    }

    /// <summary>
    /// Forgets a hub this PC owned when its setup starts again: the store leaves it, and the search
    /// passes over it from now on. A hub whose server was deleted is not passed over, since a new
    /// server may come up at its address.
    /// </summary>
    public void ForgetOwnedHub(Uri hub, bool hubServerDeleted)
    {
        if (State.Hub is { } current && LeftName(current) == LeftName(hub))
        {
            Remove("hub.json");
            Use(null, HubRole.Device);
        }
        if (hubServerDeleted) ForgetLeftHub(hub);
        else NoteLeftHub(hub);
    }

    /// <summary>
    /// Forgets this PC's device key, on disk and in hand. Null once it is gone, else the reason.
    /// </summary>
    public string? ForgetKey()
    {
        try { settings.Keys.Remove(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return e.Message;
        }
        Update(x =>
        {
            if (x.Role == HubRole.Owner) return x with { Device = null };
            keyHold = OwnerKeyHold.Empty;
            return x with { Key = KeyState.None, KeyDetail = null, Device = null };
        });
        return null;
    }
}
