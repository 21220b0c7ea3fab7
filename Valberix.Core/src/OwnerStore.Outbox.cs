using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{
    async Task<string> WriteAsync(string value, long? needId = null, string? recipient = null,
        int? choice = null, IReadOnlyList<long>? choices = null, IReadOnlyList<long>? files = null, OwnerCommand? command = null,
        string? feature = null,
        Func<StoreState, bool>? still = null,
        IReadOnlyList<string>? places = null,
        IReadOnlyList<long>? steps = null,
        long? scrub = null,
        Func<StoreState, string>? words = null)
    {
        long ticket = Interlocked.Increment(ref writeTickets);
        long epoch;
        // The scrub count is taken when the call starts, unless the caller passes one. Enqueue
        // compares it with draftScrubs, so a scrub that lands while this request waits refuses
        // typed text.
        lock (gate) { epoch = scrub ?? draftScrubs; }
        try
        {
            (Uri, string)? first = null;
            bool askedRead = false;
            while (!disposed)
            {
                StoreState snap = State;
                DateTimeOffset now = clock.Now;
                // The hub and the open workbench this request was typed
                // against must still be the live ones at send time.
                if (snap.Hub is Uri h && snap.Fleet is MobileSnapshot f)
                {
                    var target = (h, f.Db);
                    // The first pass that sees both a hub and a fleet pins the target. Any later
                    // change ends the call.
                    first ??= target;
                    if (first != target)
                        return "Not sent. The hub connection changed.";
                    if (places is not null && places.Any(p => p != StoreState.FilePlace(h, f.Db)))
                        return "Not sent. The hub connection changed.";
                }
                // A settled retry notice must not be dragged behind an
                // ordinary write, a later task request, or a divergent
                // waiter that entered after this request was enqueued.
                if (still is not null && !still(snap))
                    return null;
                OutboxScope scope = TargetScope(snap, needId, recipient, command);
                // Put the task turn in a separate arrival queue. The fast
                // divergent request probe can otherwise send a task
                // request state before the older plain ask reaches the
                // durable outbox.
                TakeTurn(ticket, scope);
                WriteHold? hold = snap.HoldsWrites(scope, now);
                // A hold that does not wait refuses with its own words. A waiting hold lets the
                // loop retry.
                if (hold is { Waits: false } held) return held.Words;
                if (hold is null)
                {
                    // Freshly typed text is read at this turn, not when
                    // the caller started. A concurrent deleted-file notice
                    // can have just sealed the editor; a plain edit must
                    // not be preserved into that hub.
                    string freshWords = words is null ? value : words(snap);
                    if (freshWords is null) return null;
                    PendingRequest typed = Request(snap, freshWords, needId, recipient, choice, choices, files ?? Array.Empty<long>(), command, feature, steps);
                    if (typed is null) return null;
                    // Only a plain chat names a draft key, defaulting to "manager". Answers and
                    // commands clear no chat draft.
                    string? talkDraft = needId is null && command is null
                        ? (recipient ?? "manager") : null;
                    var next = Enqueue(ticket, now, typed, talkDraft, epoch, words);
                    if (next is not null)
                    {
                        if (next.Value.Failure is not null) return next.Value.Failure;
                        return await GoAsync(scope, talkDraft, next.Value.Claim, next.Value.Done);
                    }
                }
                // Do not read roster and tasks while a workbench recheck
                // owns this hub; ask for one read only.
                else if (snap.ActiveScopeCount == 0 && !snap.Refreshing && !askedRead)
                {
                    // One refresh is asked for per call, however long the loop waits.
                    askedRead = true;
                    RefreshAsync();
                }
                // Polls every 100 ms. Cancelling through ending ends the call with null.
                try { await clock.Delay(TimeSpan.FromMilliseconds(100), ending); }
                catch (OperationCanceledException) { return null; }
            }
            return null;
        }
        finally
        {
            // Releases the ticket's place on every exit: early returns, refusals and cancellation.
            // Otherwise the ticket would stay the minimum of its scope queue and block every later
            // writer there.
            LeaveTurn(ticket);
        }
    }

    PendingRequest? Request(StoreState s, string value, long? needId, string? recipient,
        int? choice, IReadOnlyList<long>? choices, IReadOnlyList<long> files, OwnerCommand? command, string? feature,
        IReadOnlyList<long>? steps = null)
    {
        if (s.Fleet is not MobileSnapshot f || s.Hub is not Uri hub) return null;
        if (feature is not null && !s.Offers(feature)) return null;
        if (command is null && needId is null && !f.CanChat(recipient ?? "manager")) return null;
        if (command is null && files.Count > 0 && !s.Offers("attachments")) return null;
        string clean = value.Trim();
        // A control toggle carries no words. The hub ignores any text
        // sent with one, so emptiness is not a refusal there.
        if (command?.Kind == "control") clean = "";
        else if (clean.Length == 0 && files.Count == 0 ||
                 new StringInfo(clean).LengthInTextElements > 16000)
            return null;
        // An answer needs an open card with no answer already waiting, so one card has at most one
        // answer in flight.
        if (needId is { } n && !f.Needs.Any(x => x.Id == n && x.IsOpen)) return null;
        if (needId is { } refused && s.HasPendingAnswer(refused)) return null;
        // Typed login text is decided by re-reading the card at send time:
        // a card that asks for a secret takes no answer from here.
        if (needId is { } nm && f.Needs.FirstOrDefault(x => x.Id == nm)?.AsksForSecret == true)
            return null;
        // An empty answer to a card that draws questions is refused.
        if (needId is { } worded && clean.Length == 0 && command is null &&
            f.Needs.FirstOrDefault(x => x.Id == worded) is { } gone &&
            CardQuestions.Drawn(s, gone).Count > 0)
            return null;
        // A temporary-pass grant re-reads its card at send. The row's
        // options after a number-changing re-write are not the options
        // this choice was made from, and must refuse rather than name a
        // different employee.
        if (needId is { } item && f.Needs.FirstOrDefault(x => x.Id == item) is { } need)
        {
            if ((choice is { } one && need.NoAction(one)) ||
                (choices is not null && choices.Any(need.NoAction)))
                return null;
        }
        // A clarify command must still point at a card that takes
        // questions and whose answer is not already taken.
        if (command?.Kind == "need_clarify" &&
            (f.Needs.FirstOrDefault(x => x.Id == command.Target)?.Clarifies(f) != true ||
             s.AnswersTaken.ContainsKey(command.Target)))
                return null;
        // The clarify limit is measured by NeedClarify.Length, not by string length.
        if (command?.Kind == "need_clarify" && NeedClarify.Length(clean) > NeedClarify.Most)
            return null;
        // Leaving a card on later is one request per open card, and only
        // while no answer for it waits or is taken.
        if (command?.Kind == "need_later" &&
            (!f.Needs.Any(x => x.Id == command.Target && x.IsOpen) ||
             s.HasPendingAnswer(command.Target) ||
             s.AnswersTaken.ContainsKey(command.Target)))
            return null;
        bool past = false;
        if (steps is { Count: > 0 })
        {
            if (needId is not { } stepped ||
                f.Needs.FirstOrDefault(x => x.Id == stepped) is not { } stepCard)
                return null;
            var questions = CardQuestions.Drawn(s, stepCard);
            // Steps must not outnumber the questions, and each step must index inside its
            // question's options. Steps rule out a choice or choices.
            if (questions is not { Count: > 0 } ||
                choice is not null || choices is not null || steps.Count > questions.Count ||
                CardQuestions.Ends(questions, (int)steps[0]) ||
                steps.Select((index, k) => index < 0 || index >= questions[k].Options.Count).Any(bad => bad))
                return null;
            // Fewer steps than questions is a partial answer and needs text. A complete one
            // carries no files. With 3 questions and 2 steps, empty text is refused.
            past = steps.Count < questions.Count;
            if (past ? clean.Length == 0 : files.Count > 0) return null;
        }
        var request = PendingRequest.New(hub, f.Db, settings.ClientLabel, clean, needId,
            choice is null ? null : (long)choice,
            choices,
            // A direct chat names its author like any other answer. The
            // author chosen at send is the one the hub files as us, so
            // the ordering hint must be that same author.
            needId is null && command is null && s.Offers("direct_chat") ? recipient : null,
            command: command,
            attachments: files,
            steps: steps,
            stepsWithWords: past);
        return request;
    }

    static StoreState WithOutbox(StoreState s, ValueList<OutboxScope> order,
        ImmutableDictionary<OutboxScope, ValueList<PendingRequest>> lanes,
        ImmutableHashSet<OutboxScope> sendingScopes)
    {
        // Pending is the head of the first non-sending lane in order. Failing that it is the head
        // of the first non-empty lane, and null when all lanes are empty.
        PendingRequest? head = null;
        foreach (var scope in order)
            if (!sendingScopes.Contains(scope) && lanes.TryGetValue(scope, out var lane) && lane.Count > 0)
            { head = lane[0]; break; }
        head ??= order.Select(scope => lanes.TryGetValue(scope, out var l) && l.Count > 0 ? l[0] : null)
            .FirstOrDefault(x => x is not null);
        return s with
        {
            OutboxOrder = order,
            OutboxLanes = lanes,
            SendingScopes = sendingScopes,
            Pending = head,
            Sending = !sendingScopes.IsEmpty,
        };
    }

    /// <summary>
    /// Sending scopes are those holding a slot, plus ready-line scopes that are still ready.
    /// </summary>
    StoreState WithClaims(StoreState s) =>
        WithOutbox(s, s.OutboxOrder, s.OutboxLanes,
            ImmutableHashSet.ToImmutableHashSet(claims.Keys
                .Concat(readyLine.Where(r => Ready(s, r)).Select(r => r.Scope))));

    static StoreState ApplyLoadedOutbox(StoreState s, IReadOnlyList<PendingRequest> loaded)
    {
        var order = new List<OutboxScope>();
        var byScope = new Dictionary<OutboxScope, List<PendingRequest>>();
        foreach (var request in loaded)
        {
            // Scopes are ordered by their first appearance in the loaded list. Each lane keeps its
            // loaded order.
            if (!byScope.TryGetValue(request.Scope, out var lane)) { lane = new(); byScope[request.Scope] = lane; order.Add(request.Scope); }
            lane.Add(request);
        }
        var lanes = ImmutableDictionary.CreateBuilder<OutboxScope, ValueList<PendingRequest>>();
        foreach (var scope in order) lanes[scope] = ValueList.Of(byScope[scope]);
        return WithOutbox(s, ValueList.Of(order), lanes.ToImmutable(), s.SendingScopes);
    }

    static StoreState AppendToOutbox(StoreState s, PendingRequest request)
    {
        var scope = request.Scope;
        var lane = s.OutboxLanes.GetValueOrDefault(scope) ?? ValueList<PendingRequest>.Empty;
        // A request with a known RequestId is replaced in place and keeps its position. It is
        // never added twice.
        var newLane = lane.Any(x => x.RequestId == request.RequestId)
            ? ValueList.Of(lane.Select(x => x.RequestId == request.RequestId ? request : x))
            : ValueList.Of(lane.Append(request));
        // A new scope joins the end of the order.
        var order = s.OutboxOrder.Contains(scope) ? s.OutboxOrder : ValueList.Of(s.OutboxOrder.Append(scope));
        return WithOutbox(s, order, s.OutboxLanes.SetItem(scope, newLane), s.SendingScopes);
    }

    static StoreState UpdateInOutbox(StoreState s, PendingRequest request)
    {
        var scope = request.Scope;
        // An unknown request returns the same state.
        if (!s.OutboxLanes.TryGetValue(scope, out var lane) || !lane.Any(x => x.RequestId == request.RequestId)) return s;
        var newLane = ValueList.Of(lane.Select(x => x.RequestId == request.RequestId ? request : x));
        return WithOutbox(s, s.OutboxOrder, s.OutboxLanes.SetItem(scope, newLane), s.SendingScopes);
    }

    // Remove one request from the outbox lanes and rebuild their order.
    static StoreState RemoveFromOutbox(StoreState s, Guid requestId) =>
        ApplyLoadedOutbox(s, s.OutboxRequests.Where(r => r.RequestId != requestId).ToList());

    void DropPastLaters()
    {
        StoreState start = State;
        if (start.Fleet is null) return;
        // The list is copied because DropLater replaces State while this loop runs.
        foreach (var waiting in start.OutboxRequests.ToList())
            if (waiting is not null && waiting.Refusal is null
                && waiting.Command is { Kind: "need_later" } cmd
                && cmd.Until <= start.Fleet.Time)
                DropLater(waiting, false);
    }

    // A "later" request whose time has already passed has nothing to
    // ask for. A queued one is cut from its lane; the one already on
    // the wire is settled here.
    bool DropLater(PendingRequest request, bool sending)
    {
        bool dropped = false;
        try
        {
        Update(s =>
        {
            // Without self-service, a queued later stays in its lane. Only a sending one is marked
            // stopped and then settled below.
            if (!s.SelfServiceOffered()) { dropped = sending; return sending ? s with { Repair = RepairNotice.Stopped } : s; }
            dropped = true;
            if (sending) return s with { Repair = RepairNotice.Stopped };
            return RemoveFromOutbox(s, request.RequestId) with { Repair = RepairNotice.Stopped };
        });
        }
        catch (Exception e) when (e is IOException or OutboxException or UnauthorizedAccessException)
        {
            return false;
        }
        if (dropped) Settle(request.RequestId, null);
        return true;
    }

    static PendingRequest? FindRequest(StoreState s, Guid requestId)
    {
        foreach (var lane in s.OutboxLanes.Values)
            foreach (var r in lane) if (r.RequestId == requestId) return r;
        return null;
    }

    static bool HasStalledRequests(StoreState s)
    {
        foreach (var o in s.OutboxOrder)
            if (!s.SendingScopes.Contains(o) && s.OutboxLanes.TryGetValue(o, out var l) && l.Count > 0)
                return true;
        return false;
    }

    // Queue this ticket behind the others waiting on the same scope.
    void TakeTurn(long ticket, OutboxScope scope)
    {
        lock (gate)
        {
            // If the ticket is already queued on this scope, it keeps its original place. If the
            // target scope changed between passes, it leaves the old queue first, so one ticket
            // never sits in two queues.
            if (turns.TryGetValue(ticket, out var heldScope))
            {
                if (heldScope == scope) return;
                Leave(ticket, heldScope);
            }
            if (!waitingWrites.TryGetValue(scope, out var queue))
                waitingWrites[scope] = queue = new SortedSet<long>();
            queue.Add(ticket);
            turns[ticket] = scope;
        }
    }

    void LeaveTurn(long ticket)
    {
        lock (gate)
        {
            if (turns.TryGetValue(ticket, out var scope)) Leave(ticket, scope);
        }
    }

    void Leave(long ticket, OutboxScope scope)
    {
        turns.Remove(ticket);
        // Empty scope queues are dropped. Removing a ticket that is absent changes nothing.
        if (waitingWrites.TryGetValue(scope, out var queue) && queue.Remove(ticket) && queue.Count == 0)
            waitingWrites.Remove(scope);
    }

    // A typed request is refused only for a scrub that arrived while the
    // text waited; a scrub that preceded it displaced nothing.
    internal static bool RefusedForScrub(PendingRequest request, long scrub, long scrubs) =>
        request.LaterNeed is null && request.Text.Length > 0 && scrub != scrubs;

    // The state change happens under the gate; Raise and the next send
    // run outside it. A null value leaves the waiter as it is.
    Queued? Enqueue(long ticket, DateTimeOffset now, PendingRequest request, string draft, long scrub,
        Func<StoreState, string> reads = null)
    {
        OutboxScope scope = request.Scope;
        Queued result;
        bool wake = false;
        lock (gate)
        {
            // Re-validate the turn under the gate, not just at send
            // start: a concurrent divergent request for the same scope
            // can mutate the shared outbox state between a moment's
            // "it is my turn" observation and the mutation. A caller
            // that lost the race must not have its text silently spliced
            // into the other caller's request.
            if (!state.CanWrite(scope, now))
                return null;
            // Only the lowest ticket waiting on this scope may enqueue. Tickets grow with arrival,
            // so a later caller whose loop happens to wake first still returns null and retries
            // after the earlier one.
            if (!waitingWrites.TryGetValue(scope, out var queue) || queue.Min != ticket)
                return null;
            // The editor may have moved on while this send waited its
            // slot: the submit button is pressable, so a tap during a
            // slow lane wait is a real race. What is enqueued never
            // leaves what was typed.
            if (reads is not null && reads(state)?.Trim() != request.Text)
                return null;
            // A settled apology arriving while this text waited.
            // Nothing typed after it may go out silently, whatever
            // lane the retry is waiting on.
            if (RefusedForScrub(request, scrub, draftScrubs))
                return new Queued(0, null, SecretRefused);
            if (request.Hub != state.Hub || request.Database != state.Fleet?.Db)
                return new Queued(0, null, "Not sent. The hub connection changed.");
            if (request.Attachments.Count > 0)
            {
                // The deciding instant is send-start, not request
                // creation. A file deleted by a concurrent scan seal can
                // arrive after the request was typed; it is off the wire.
                string place = request.NeedId is { } itemId ? "need:" + itemId : "agent:" + draft;
                // Attachments are checked against the files live at the answer's card, or at the
                // chat's draft place.
                var (available, _) = FilesWithPlaces(state, place);
                var live = request.Attachments.Where(id => available.Contains(id)).ToArray();
                // If every attachment is gone and there is no text, nothing is queued. Otherwise
                // the request goes out with only the surviving files.
                if (live.Length == 0 && request.Text.Length == 0) return new Queued(0, NoWrite, null);
                request = request with { Attachments = live };
            }
            // A lane that holds a slot, or waits ready, will drain whatever is appended. A lane
            // that is neither, but already has a pending head, is not joined; the caller retries.
            bool hot = claims.ContainsKey(scope) || readyLine.Any(r => r.Scope == scope && Ready(state, r));
            if (!hot && state.PendingIn(scope) is not null)
                return null;
            // The turn is given up before the save, so the next ticket can proceed even if the
            // save below fails.
            Leave(ticket, scope);
            try
            {
                outbox.Enqueue(request);
                // No claim when the lane is hot, because its running drain takes this request. A
                // zero from ClaimOrWaitLocked means the budget is full or another ready lane goes
                // first.
                long claim = hot ? 0 : ClaimOrWaitLocked(scope, request.RequestId);
                // Nothing will drain this lane, so another ready lane is woken instead, outside
                // the gate.
                wake = !hot && claim == 0;
                result = new Queued(claim, Queue(request, draft), null);
            }
            catch (OutboxException e) when (e.Kind == OutboxException.Problem.QueueFull)
            {
                result = new Queued(0, null, e.Message);
            }
            catch (Exception e) when (e is IOException or OutboxException or UnauthorizedAccessException)
            {
                // UI state only: the durable outbox has not been changed
                // by this failed save.
                state = state with { StorageError = "Cannot save this request. Nothing was sent.",
                    StorageErrorDetail = e.Message,
                    Version = state.Version + 1 };
                result = new Queued(0, null, "Cannot save this request. Nothing was sent.");
            }
        }
        Raise(false);
        if (wake) SendNextReady();
        return result;
    }

    Task<string> Queue(PendingRequest request, string draft)
    {
        // Completions run asynchronously, so settling a request never runs the awaiting caller
        // inline while the gate is held.
        var result = new TaskCompletionSource<string>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        requestWaiters[request.RequestId] = (request.Scope, result);
        if (request.TalkNeed is { } card)
        {
            var talked = state.Fleet?.Needs.FirstOrDefault(n => n.Id == card);
            var thread = talked is null ? Array.Empty<NeedMessage>() : state.TalkOf(talked);
            // Records how many owner messages with this exact text the thread already holds. Two
            // earlier identical messages record 2.
            talkSends[request.RequestId] = thread.Count(m => m.FromOwner && m.Text == request.Text);
        }
        StoreState newState = WithClaims(AppendToOutbox(state, request));
        string chatPlace = draft is not null ? "agent:" + draft : null;
        // The chat draft and its quotes are cleared only when they compose exactly the queued
        // text. An edited draft stays.
        bool committedChat = draft is not null
            && ChatQuote.Compose(newState.QuotesFor(chatPlace),
                newState.Drafts.GetValueOrDefault(draft, "")) == request.Text;
        long? worker = request.Command is { Kind: "steer" } c ? c.Target : null;
        bool committedGuidance = worker.HasValue && ChatQuote.Compose(
                newState.QuotesFor("task:" + worker.Value),
                newState.GuidanceDrafts.GetValueOrDefault(worker.Value, "")) == request.Text;
        if (committedGuidance)
            newState = newState with
            {
                GuidanceDrafts = newState.GuidanceDrafts.Remove(worker.Value),
                Quotes = newState.Quotes.Remove("task:" + worker.Value),
            };
        newState = newState with
        {
            AnswersTaken = request.NeedId is { } taken ? newState.AnswersTaken.Remove(taken) : newState.AnswersTaken,
            Drafts = committedChat ? newState.Drafts.Remove(draft) : newState.Drafts,
            Quotes = committedChat ? newState.Quotes.Remove(chatPlace) : newState.Quotes,
            // The clarify draft leaves its card only once exactly this text
            // is queued; a different thought lives there already.
            ClarifyDrafts = request.TalkNeed is { } asked &&
                            newState.ClarifyDrafts.GetValueOrDefault(asked, "").Trim() == request.Text
                ? newState.ClarifyDrafts.Remove(asked) : newState.ClarifyDrafts,
        };
        state = KeyHold.Tidy(newState) with { Version = state.Version + 1 };
        return result.Task;
    }

    // Drain or wait outside the state lock, then resolve this send's own
    // outcome (not the last request in its batch).
    async Task<string> GoAsync(OutboxScope scope, string? draft, long claim, Task<string> done)
    {
        // Remember the drafts too before waiting on the send.
        if (draft is not null) KeepDrafts();
        // With no claim, another drain or the ready line sends this request, so only its own
        // outcome is awaited.
        if (claim != 0) await DrainScopeAsync(scope, claim);
        return await done;
    }

    // Claim a serializer slot only for genuinely-ready work my lane is
    // about to drain (two queued scopes can race dequeue vs follow-up).
    long ClaimLocked(OutboxScope scope)
    {
        // At most four lanes hold a slot at once, and a lane holds at most one.
        if (claims.ContainsKey(scope) || claims.Count >= 4)
            return 0; // lane already flowing / budget full — not a ready-line failure
        long n = ++claimNumbers;
        // A scope that gets a slot stops waiting in the ready line.
        readyLine.RemoveAll(r => r.Scope == scope);
        claims[scope] = n;
        return n;
    }

    // A ready scope of another lane that holds no slot goes first; else
    // claim a slot now if within budget. A scope that gets no slot waits
    // once in the ready line.
    long ClaimOrWaitLocked(OutboxScope scope, Guid head)
    {
        // Another lane's ready request that holds no slot goes before this one. This scope then
        // claims nothing and waits.
        long claim = readyLine.Any(r => r.Scope != scope && !claims.ContainsKey(r.Scope) && Ready(state, r))
            ? 0
            : ClaimLocked(scope);
        readyLine.RemoveAll(r => r.Scope == scope && !Ready(state, r));
        // Each scope has at most one ready-line entry, headed by this request.
        if (claim == 0 && !claims.ContainsKey(scope) &&
            readyLine.All(r => r.Scope != scope))
            readyLine.Add((scope, head));
        return claim;
    }
}
