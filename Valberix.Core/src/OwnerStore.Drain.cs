/*
 * Sends queued outbox requests one scope at a time and settles whoever waits on them. A scope is
 * sent only while its numbered claim is held. DrainScopeAsync sends the head of the scope's lane
 * until the lane empties, a send fails, or the scope yields to another ready scope through
 * readyLine. SendNextReady then claims queued scopes and starts their drains. Finish, Retire,
 * DropOtherConnections and RejectSecret take requests out of the outbox file and the state, and
 * complete the matching waiters. Waiter completions are gathered while gate is held and completed
 * only after it is released.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{
    /// <summary>
    /// Returns the waiters to complete once gate is released. It returns an empty list if the claim
    /// has been replaced or dropped, so a late drain cannot release a newer claim. Otherwise it
    /// removes the claim, bumps Version, and hands every waiter of the scope the text from
    /// Remaining.
    /// </summary>
    List<(TaskCompletionSource<string?> Sent, string? Words)> ReleaseLocked(OutboxScope scope, long claim, string? words = null)
    {
        var woken = new List<(TaskCompletionSource<string?> Sent, string? Words)>();
        if (!claims.TryGetValue(scope, out var held) || held != claim) return woken;
        claims.Remove(scope);
        state = WithClaims(state) with { Version = state.Version + 1 };
        // ToArray takes a copy so that entries can be removed from requestWaiters during the loop.
        foreach (var (id, (owner, sent)) in requestWaiters.ToArray()) if (owner == scope)
        {
            requestWaiters.Remove(id);
            woken.Add((sent, Remaining(state, id, words)));
        }
        return woken;
    }

    /// <summary>
    /// Null means the request has left the outbox (for example it was sent). A request that is
    /// still queued reports its own refusal first, then the caller's words, then a generic hint.
    /// </summary>
    private static string? Remaining(StoreState s, Guid id, string? words)
    {
        var item = FindRequest(s, id);
        return item == null ? null : item.Refusal ?? words ?? "A saved request waits. Check it in Settings.";
    }

    /// <summary>
    /// Called after a successful send. The scope gives up its claim only if its next request could
    /// be sent and some other scope in readyLine is unclaimed and ready. The scope then queues
    /// itself behind the others, so one busy scope cannot hold back the rest.
    /// </summary>
    private bool YieldLocked(OutboxScope scope, long claim)
    {
        if (!claims.TryGetValue(scope, out var held) || held != claim) return false;
        var request = state.PendingIn(scope);
        if (request is null || request.Refusal != null || !Current(state, request)) return false;
        if (!readyLine.Any(r => r.Scope != scope && !claims.ContainsKey(r.Scope) && Ready(state, r))) return false;
        claims.Remove(scope);
        readyLine.Add((scope, request.RequestId));
        state = WithClaims(state) with { Version = state.Version + 1 };
        return true;
    }

    /// <summary>
    /// A readyLine entry is stale once its scope's head changes, is refused, or belongs to another
    /// hub or database.
    /// </summary>
    private static bool Ready(StoreState s, (OutboxScope Scope, Guid Request) r)
    {
        var first = s.PendingIn(r.Scope);
        return first is not null && first.Refusal is null && first.RequestId == r.Request && Current(s, first);
    }

    private static bool Current(StoreState s, PendingRequest request) =>
        request.Hub == s.Hub && request.Database == s.Fleet?.Db;

    /// <summary>
    /// Takes gate only to remove the waiter. The task is completed outside the lock, so
    /// continuations do not run while gate is held.
    /// </summary>
    private void Settle(Guid id, string? words)
    {
        TaskCompletionSource<string?>? sent = null;
        lock (gate) if (requestWaiters.Remove(id, out var waiting)) sent = waiting.Sent;
        sent?.TrySetResult(words);
    }

    /// <summary>
    /// Does not lock. It is used from inside Update callbacks and completes the task on the spot.
    /// </summary>
    private void SettleLocked(Guid id, string? words)
    {
        if (requestWaiters.Remove(id, out var waiting)) waiting.Sent.TrySetResult(words);
    }

    private static void Wake(List<(TaskCompletionSource<string?> Sent, string? Words)>? woken)
    {
        if (woken is null) return;
        foreach (var (sent, words) in woken) sent.TrySetResult(words);
    }

    /// <summary>
    /// Each break sets woken before leaving. woken is still null in finally only when an exception
    /// escaped, and then the claim is released there.
    /// </summary>
    private async Task DrainScopeAsync(OutboxScope scope, long claim)
    {
        List<(TaskCompletionSource<string?> Sent, string? Words)>? woken = null;
        try
        {
            while (true)
            {
                PendingRequest request;
                string key;
                lock (gate)
                {
                    // Another drain took over or the claim was released, so this drain leaves
                    // without waking anyone.
                    if (!claims.TryGetValue(scope, out var held) || held != claim) { woken = new(); break; }
                    // The drain stops on a storage error or when the head cannot be sent as it
                    // stands (refused, or made for another hub or database). Waiters get the
                    // storage error text when there is one.
                    if (disposed || state.StorageError != null || !state.OutboxLanes.TryGetValue(scope, out var lane) || lane.Count == 0
                        || lane[0].Refusal != null || lane[0].Hub != state.Hub || lane[0].Database != state.Fleet?.Db)
                    { woken = ReleaseLocked(scope, claim, state.StorageError); break; }
                    request = lane[0];
                    // The key is read under the same lock as the head, so the send uses a
                    // consistent pair.
                    key = this.key;
                }
                // A need_later whose time has already passed is not sent. If DropLater succeeds,
                // the loop moves to the next head; otherwise the scope is released.
                if (request.Command is { Kind: "need_later" } later && later.Until <= State.HubNow(clock.Now))
                {
                    if (DropLater(request, true)) continue;
                    lock (gate) { woken = ReleaseLocked(scope, claim); break; }
                }
                var (ok, refused) = await TransmitHeadAsync(request, key);
                if (!ok) { lock (gate) { woken = ReleaseLocked(scope, claim, refused); break; } }
                // After a successful send without yielding, the loop goes round again and takes
                // whatever is now the head.
                lock (gate) if (YieldLocked(scope, claim)) { woken = new(); break; }
            }
        }
        finally
        {
            // If the claim was already released, ReleaseLocked returns an empty list.
            lock (gate) woken ??= ReleaseLocked(scope, claim);
            Raise();
            Wake(woken);
            // Another scope may now be claimable, whether this drain yielded or stopped.
            SendNextReady();
        }
        await RefreshAsync();
    }

    /// <summary>
    /// Removes the refused request and the requests Outbox.WithoutSecret drops with it. It also
    /// clears every draft, quote and held Words answer, settles the dropped waiters with
    /// SecretRefused, and cancels their pending answer waits.
    /// </summary>
    private void RejectSecret(PendingRequest request)
    {
        var dropped = new List<PendingRequest>();
        var heldWords = new List<HeldAnswer>();
        Update(x =>
        {
            var existing = x.OutboxRequests.ToList();
            // The state is returned unchanged if the request is already gone, so a repeat call
            // does no work.
            if (existing.All(r => r.RequestId != request.RequestId)) return x;
            draftScrubs++;
            var kept = Outbox.WithoutSecret(existing, request.RequestId, out var found);
            dropped = existing.Where(r => kept.All(k => k.RequestId != r.RequestId)).ToList();
            string? failure = null;
            try
            {
                // The callback deletes the drafts files, and its error text becomes failure. If
                // the rows written back no longer hold the request, it is also taken out of kept.
                outbox.RejectSecret(request.RequestId, () => failure = DropDrafts(), out var rows);
                if (rows.All(w => w.RequestId != request.RequestId)) kept = kept.Where(k => k.RequestId != request.RequestId).ToList();
            }
            catch (Exception error) when (error is IOException or OutboxException or UnauthorizedAccessException) { failure ??= error.Message; }
            foreach (var later in dropped) SettleLocked(later.RequestId, SecretRefused);
            heldWords = x.HeldAnswers.Values.Where(h => h.Answer.Kind == CardAnswerKind.Words).ToList();
            var removed = ApplyLoadedOutbox(x, kept) with
            {
                Drafts = ImmutableDictionary<string, string>.Empty, GuidanceDrafts = ImmutableDictionary<long, string>.Empty,
                Quotes = ImmutableDictionary<string, ValueList<ChatQuote>>.Empty, AnswerDrafts = ImmutableDictionary<long, string>.Empty,
                ClarifyDrafts = ImmutableDictionary<long, string>.Empty, HeldAnswers = x.HeldAnswers.RemoveRange(heldWords.Select(h => h.Need)),
                SendError = SecretRefused
            };
            // If the file or the drafts could not be cleaned, StorageError is set, which stops
            // further sending.
            return failure != null
                ? removed with { StorageError = "Cannot remove the refused text from this PC. Sending is blocked.", StorageErrorDetail = failure }
                : removed;
        });
        KeepDrafts();
        var cancel = new List<CancellationTokenSource>();
        lock (gate)
        {
            foreach (var later in dropped) talkSends.Remove(later.RequestId);
            // A wait is cancelled only when its Number still matches the held answer, so a newer
            // wait for the same need survives.
            foreach (var held in heldWords)
                if (answerWaits.TryGetValue(held.Need, out var wait) && wait.Number == held.Number)
                {
                    answerWaits.Remove(held.Need);
                    cancel.Add(wait.Source);
                }
        }
        foreach (var wait in cancel) Stop(wait);
    }

    /// <summary>
    /// Deletes the drafts file and its .new companion. It returns the error message, or null on
    /// success or when neither file exists.
    /// </summary>
    private string? DropDrafts()
    {
        try
        {
            foreach (var name in new[] { "drafts.json", "drafts.json.new" })
            {
                var path = Path.Combine(settings.Folder, name);
                if (File.Exists(path)) File.Delete(path);
            }
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return error.Message; }
    }

    /// <summary>
    /// Removes a queued request made for a hub or database other than the current one. It returns
    /// true when the request was retired or no longer matches the current connection. A storage
    /// error also returns true and leaves the state unchanged.
    /// </summary>
    private bool Retire(PendingRequest request)
    {
        var retired = false;
        try
        {
            Update(x =>
            {
                if ((request.Hub == x.Hub && request.Database == x.Fleet?.Db) || FindRequest(x, request.RequestId) is null) return x;
                outbox.Clear(request.RequestId);
                retired = true;
                SettleLocked(request.RequestId, "Not sent. The hub connection changed.");
                return RemoveFromOutbox(x, request.RequestId);
            });
        }
        catch (Exception error) when (error is IOException or OutboxException or UnauthorizedAccessException) { return true; }
        if (retired) lock (gate) talkSends.Remove(request.RequestId);
        // State is read again here, so a connection change made during Update still counts.
        return retired || request.Hub != State.Hub || request.Database != State.Fleet?.Db;
    }

    /// <summary>
    /// Drops every queued request made for a connection other than hub and database. The head
    /// request of each claimed scope is spared, because a drain may be sending it.
    /// </summary>
    private void DropOtherConnections(Uri hub, string database)
    {
        var gone = new List<PendingRequest>();
        try
        {
            Update(x =>
            {
                var going = claims.Keys.Select(x.PendingIn).Where(r => r is not null).Select(r => r!.RequestId).ToHashSet();
                gone = x.OutboxRequests.Where(r => (r.Hub != hub || r.Database != database) && !going.Contains(r.RequestId)).ToList();
                if (gone.Count == 0) return x;
                var ids = gone.Select(r => r.RequestId).ToHashSet();
                outbox.Clear(ids);
                foreach (var id in ids) SettleLocked(id, "Not sent. The hub connection changed.");
                var next = ApplyLoadedOutbox(x, x.OutboxRequests.Where(r => !ids.Contains(r.RequestId)).ToList());
                // SendError is cleared unless HasStalledRequests still finds stalled requests
                // after the removal.
                return next with { SendError = HasStalledRequests(next) ? next.SendError : null };
            });
        }
        catch (Exception error) when (error is IOException or OutboxException or UnauthorizedAccessException) { return; }
        foreach (var request in gone) lock (gate) talkSends.Remove(request.RequestId);
    }

    /// <summary>
    /// Records a request the hub accepted. It returns false when the request no longer matches the
    /// current connection. With fromRead set, that case also leaves the waiter unsettled.
    /// </summary>
    private bool Finish(PendingRequest request, string? editedInPlace, IReadOnlyList<NeedMessage>? talk = null, bool fromRead = false)
    {
        lock (gate) talkSends.Remove(request.RequestId);
        var before = State;
        var here = true;
        Update(x =>
        {
            // here is set to false so that the caller can tell the request was for another
            // connection.
            if (request.Hub != x.Hub || request.Database != x.Fleet?.Db) { here = false; return x; }
            // The sent request leaves the outbox file too, so a restart never sends it again.
            try { outbox.Clear(new HashSet<Guid> { request.RequestId }); }
            catch (Exception error) when (error is IOException or OutboxException or UnauthorizedAccessException)
            {
                // The request stays in the state; only the storage error is added.
                return x with { StorageError = "Cannot remove the sent request from this PC. Sending is blocked.", StorageErrorDetail = error.Message };
            }
            var kept = RemoveFromOutbox(x, request.RequestId);
            // What the hub took stays marked until a reading shows it: an answered need stays
            // hidden, a clarify's talk and a later's time show at once, a chat message shows as
            // delivered, and the files that went leave their composer.
            var composer = request.NeedId is { } answered ? "need:" + answered
                : request.Command is null ? "agent:" + (request.Recipient ?? "manager") : null;
            // Example: NeedId 7 gives "need:7". A chat message with no Recipient gives
            // "agent:manager". Other commands have no composer and unstage nothing.
            if (composer is not null) kept = kept with { Staged = Unstage(kept.Staged, composer, request) };
            if (request.NeedId is { } need) return kept with { AnswersTaken = kept.AnswersTaken.SetItem(need, request) };
            if (request.Command is { Kind: "need_clarify" } clarify)
                return kept with
                {
                    TalkTaken = talk is { Count: > 0 } ? kept.TalkTaken.SetItem(clarify.Target, ValueList.Of(talk)) : kept.TalkTaken,
                    ClarifyGiven = kept.ClarifyGiven.SetItem(clarify.Target, kept.ClarifyGiven.GetValueOrDefault(clarify.Target) + 1),
                };
            if (request.Command is { Kind: "need_later" } later)
                return kept with { LaterTaken = kept.LaterTaken.SetItem(later.Target, later.Until) };
            if (request.Command is not null) return kept;
            return kept with
            {
                Delivered = request,
                Chats = editedInPlace is not null && request.ReplacesRequestId is { } replaced
                    && kept.Chats.TryGetValue(request.Recipient ?? "manager", out var chat)
                    ? kept.Chats.SetItem(chat.Agent, chat with { Items = ValueList.Of(Edit(chat.Items, replaced, editedInPlace)) })
                    : kept.Chats,
            };
        });
        if (!here && fromRead) return false;
        Settle(request.RequestId, null);
        if (!here) return false;
        KeepDrafts();
        // Compares against the snapshot taken before Update to find staged files that this send
        // released.
        DropUnstaged(before);
        KeepStaged();
        return true;
    }

    /// <summary>
    /// Removes files that this request carried. A file stays if it has no Id, if it was not
    /// attached, or if it has a Place and that Place differs from the request's.
    /// </summary>
    private static ImmutableDictionary<string, ValueList<StagedFile>> Unstage(
        ImmutableDictionary<string, ValueList<StagedFile>> staged, string? composer, PendingRequest request)
    {
        var place = StoreState.FilePlace(request.Hub, request.Database);
        if (!staged.TryGetValue(composer!, out var files)) return staged;
        var kept = files.Where(f => f.Id is not { } id || !request.Attachments.Contains(id) || (f.Place != null && f.Place != place));
        return Without(staged, composer!, kept);
    }

    /// <summary>
    /// Deletes the staged copy of every file that was staged in before but is no longer staged.
    /// Errors are ignored, so a file that is still locked stays on disk.
    /// </summary>
    private void DropUnstaged(StoreState before)
    {
        var kept = State.Staged.Values.SelectMany(v => v).Select(f => f.RequestId).ToHashSet();
        foreach (var file in before.Staged.Values.SelectMany(v => v))
            if (!kept.Contains(file.RequestId))
                try { File.Delete(StagedPath(file.RequestId)); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Key matching ignores case, as in Holds.
    /// </summary>
    private static IEnumerable<MobileChatItem> Edit(IEnumerable<MobileChatItem> items, string message, string text) =>
        items.Select(i => i.Kind == "message" && string.Equals(i.Key, message, StringComparison.OrdinalIgnoreCase) ? i with { Text = text } : i);

    internal static bool Holds(PendingRequest request, IEnumerable<MobileChatItem> items) =>
        items.Any(i => i.Kind == "message" && string.Equals(i.Key, request.RequestIdText, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// While sending is blocked (disposed, storage error, or key held back), every waiter whose
    /// scope holds no claim is woken with the reason. Otherwise each readyLine entry that is still
    /// Ready is claimed, and its drain starts on the thread pool.
    /// </summary>
    private void SendNextReady()
    {
        List<(OutboxScope, long)> starts = new();
        List<(TaskCompletionSource<string?> Sent, string? Words)> woken = new();
        lock (gate)
        {
            if (disposed || state.StorageError != null || state.KeyIsHeldBack)
            {
                foreach (var (id, (scope, sent)) in requestWaiters.ToArray())
                    if (!claims.ContainsKey(scope))
                    {
                        requestWaiters.Remove(id);
                        woken.Add((sent, Remaining(state, id, state.StorageError)));
                    }
            }
            else foreach (var ready in readyLine.ToArray())
            {
                // Stale entries are removed here so that readyLine does not fill with dead scopes.
                if (!Ready(state, ready)) { readyLine.Remove(ready); continue; }
                var claim = ClaimLocked(ready.Scope);
                // Zero means ClaimLocked gave no claim, so no drain starts for that scope.
                if (claim != 0) starts.Add((ready.Scope, claim));
            }
            var next = WithClaims(state);
            // Version changes only when the set of sending scopes changes, so a run that claims
            // nothing raises no new version.
            if (!next.SendingScopes.SetEquals(state.SendingScopes)) state = next with { Version = state.Version + 1 };
        }
        Raise();
        Wake(woken);
        foreach (var (scope, claim) in starts) _ = Task.Run(() => DrainScopeAsync(scope, claim));
    }

    /// <summary>
    /// Resends the first queued talk request whose text the hub already shows more often than
    /// talkSends counts. Example: talkSends holds 1 for the request and the need shows the owner's
    /// text twice; 2 &gt; 1, so it is replayed. With one copy shown, it is skipped.
    /// </summary>
    private void ReplayTakenTalk()
    {
        var s = State;
        if (s.Fleet is not { } fleet || s.Hub is not { } hub) return;
        PendingRequest? request = null;
        foreach (var scope in s.OutboxOrder)
        {
            if (s.SendingScopes.Contains(scope)) continue;
            var candidate = s.PendingIn(scope);
            if (candidate?.Refusal != null || candidate?.TalkNeed is not { } card
                || candidate.Hub != hub || candidate.Database != fleet.Db)
                continue;
            var current = fleet.Needs.Concat(fleet.AnsweredNeeds ?? System.Array.Empty<OwnerNeed>()).FirstOrDefault(n => n.Id == card);
            if (current == null) continue;
            lock (gate)
            {
                // talkReplayed ensures the same request is not picked a second time.
                if (talkReplayed == candidate.RequestId
                    || !talkSends.TryGetValue(candidate.RequestId, out var sent)
                    || current.ShownTalk(fleet).Count(m => m.FromOwner && m.Text == candidate.Text) <= sent)
                    continue;
                talkReplayed = candidate.RequestId;
                request = candidate;
            }
            break;
        }
        if (request == null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Polls every 50 ms until no drain is sending in the scope. Cancelling ending
                // stops the wait.
                while (State.IsSendingIn(request.Scope) && !disposed)
                    await clock.Delay(TimeSpan.FromMilliseconds(50), ending);
            }
            catch (OperationCanceledException) { return; }
            if (disposed || State.PendingIn(request.Scope)?.RequestId != request.RequestId) return;
            // talkReplayed is cleared so that a later call can try this request again once the key
            // is usable.
            if (State.KeyIsHeldBack) { lock (gate) talkReplayed = null; return; }
            long claim = 0;
            var claimed = false;
            lock (gate)
            {
                if (state.PendingIn(request.Scope)?.RequestId == request.RequestId && !claims.ContainsKey(request.Scope))
                {
                    claim = ClaimOrWaitLocked(request.Scope, request.RequestId);
                    claimed = true;
                    state = WithClaims(state) with { Version = state.Version + 1 };
                }
            }
            if (!claimed) return;
            Raise();
            // A zero claim means the scope waits its turn, so SendNextReady handles the queue
            // instead.
            if (claim == 0) { SendNextReady(); return; }
            await DrainScopeAsync(request.Scope, claim);
        });
    }

    /// <summary>
    /// Reports NoNetwork when there is no Tailscale setting, when the read fails, or when the
    /// status does not pass Runs. Otherwise it reports Peer if a listed device has the hub's host
    /// as its address, and Other if none does.
    /// </summary>
    private async Task<PeerReading> PeerOfAsync(Uri address)
    {
        if (settings.Tailscale is not { } tailscale) return PeerReading.NoNetwork;
        string? json;
        try { json = await tailscale.ReadAsync(CancellationToken.None); } catch (Exception error) when (error is not OutOfMemoryException) { return PeerReading.NoNetwork; }
        return json != null && Runs(json) ? Tailnet.Devices(json).Any(d => d.Address == address.Host) ? PeerReading.Peer : PeerReading.Other : PeerReading.NoNetwork;
    }

    public Task<string?> ConnectAsync(string address) => ConnectAsync(address, HubSearch.None);

    /// <summary>
    /// An address that HubClient.Address rejects is stored as AddressError and returned. Success
    /// returns null after the refresh.
    /// </summary>
    private async Task<string?> ConnectAsync(string address, HubSearch search)
    {
        Uri next;
        try { next = HubClient.Address(address); }
        catch (HubException error) { Update(x => x with { AddressError = error.Message }); return error.Message; }
        TakeHub(next, search);
        await RefreshAsync();
        return null;
    }

    private void TakeHub(Uri next, HubSearch search)
    {
        Update(x => x with { AddressError = null, Search = search });
        ForgetLeftHub(next);
        // The same hub keeps its current role. A new hub becomes Owner only when an owner key can
        // be found for it.
        var role = next == State.Hub ? State.Role : OwnsKeyFor(next) ? HubRole.Owner : HubRole.Device;
        // hub.json is rewritten only when the hub or the role changes.
        if (next != State.Hub || State.Role != role)
        {
            Keep("hub.json", JsonSerializer.SerializeToUtf8Bytes(KeptHub.Of(next, role), CoreJson.Default.KeptHub));
            Use(next, role);
            if (role == HubRole.Owner) Unlock();
        }
        // The same hub again takes up a key that is locked or did not open (Settings' unlock).
        else if (State.KeyIsHeldBack) Unlock();
    }

    /// <summary>
    /// A key read that throws counts as owning the key, so the hub still takes the Owner role.
    /// </summary>
    private bool OwnsKeyFor(Uri hub)
    {
        if (settings.Box is not { } box || OwnerPcKey.Name(hub) is null) return false;
        try { return OwnerPcKey.Read(box, hub) is not null; } catch (Exception error) when (error is not OutOfMemoryException) { return true; }
    }
}
