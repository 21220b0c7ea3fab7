/*
 * Answers the sending questions the screens ask: whether the snapshot is fresh enough to take
 * writes, what the outbox holds for a scope, and which answers and later-dates are already on
 * their way. The outbox comes in two shapes: per-scope lanes with a set of scopes being sent, or
 * one Pending request with a Sending flag. Most methods check the lanes first and use Pending only
 * when OutboxLanes is empty. Queued, held and taken items count only while they match the current
 * Hub and snapshot database.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Valberix.Core;

public sealed partial record StoreState
{
    public bool Offers(string feature) => Fleet?.Offers(feature) ?? false;

    /// <summary>
    /// Writes stay open for 45 seconds (CurrentFor) after the last good read, measured from the
    /// later of Clock and now. Example: a read at 12:00:00 gives true at 12:00:30 (30s) and false
    /// at 12:00:50 (50s).
    /// </summary>
    public bool AnswersWrites(DateTimeOffset now) =>
        Fleet is not null && ReadError is null && LastRead is { } read && Max(Clock, now) - read < CurrentFor;

    public bool IsFresh(DateTimeOffset now) => AnswersWrites(now) && !ReadHeld;

    public bool ShowsCurrent(DateTimeOffset now) => IsFresh(now) || FirstReadWaits && Fleet is not null && ReadError is null;

    public bool ReadsAgain => Refreshing && Fleet is not null && ReadError is null;

    /// <summary>
    /// Without per-scope tracking, a bare Sending flag counts as 4. That is the cap every write
    /// check compares against, so the flag alone blocks any new scope.
    /// </summary>
    public int ActiveScopeCount => SendingScopes.IsEmpty ? (Sending ? 4 : 0) : SendingScopes.Count;

    public PendingRequest? PendingIn(OutboxScope scope)
    {
        if (OutboxLanes.TryGetValue(scope, out var lane) && lane.Count > 0) return lane[0];
        // An existing but empty lane returns null here, because Pending is read only when there
        // are no lanes at all.
        return OutboxLanes.IsEmpty && Pending is { } pending && pending.Scope == scope ? pending : null;
    }

    public bool IsSendingIn(OutboxScope scope) =>
        SendingScopes.Contains(scope) || SendingScopes.IsEmpty && Sending && (Pending is null || Pending.Scope == scope);

    public bool HasPendingAnswer(long needId)
    {
        // If lanes exist but none is keyed to this need, the result is false.
        if (OutboxLanes.TryGetValue(OutboxScope.Need(needId), out var lane)) return lane.Any(r => r.NeedId == needId);
        return OutboxLanes.IsEmpty && Pending?.NeedId == needId;
    }

    public PendingRequest? AnswerOnItsWay(long need)
    {
        if (OutboxLanes.TryGetValue(OutboxScope.Need(need), out var lane)) return lane.FirstOrDefault(r => r.NeedId == need && r.Refusal is null);
        return OutboxLanes.IsEmpty && Pending is { Refusal: null } pending && pending.NeedId == need ? pending : null;
    }

    public IEnumerable<PendingRequest> OutboxRequests
    {
        get
        {
            // Lanes are flattened in OutboxOrder. A lane whose scope is missing from OutboxOrder
            // is not listed.
            if (!OutboxLanes.IsEmpty)
                return OutboxOrder.SelectMany(scope => OutboxLanes.GetValueOrDefault(scope) ?? ValueList<PendingRequest>.Empty);
            return Pending is { } pending ? [pending] : [];
        }
    }

    public OutboxScope ChatScope(string agent) =>
        OutboxScope.Chat(Offers("direct_chat") && !string.IsNullOrEmpty(agent) ? agent : "manager");

    /// <summary>
    /// A queued scope can take a write only if it is being sent, its head is not refused, it has no
    /// queued answer to the same need, and its depth is under Outbox.MaxPerScopeDepth. An idle
    /// scope may open while fewer than 4 scopes are active.
    /// </summary>
    public bool CanWrite(OutboxScope scope, DateTimeOffset now)
    {
        if (!AnswersWrites(now) || StorageError is not null) return false;
        if (OutboxLanes.TryGetValue(scope, out var lane) && lane.Count > 0)
        {
            if (!SendingScopes.Contains(scope) || lane[0].Refusal is not null) return false;
            if (scope.Kind == "need" && lane.Any(r => r.NeedId == scope.Id)) return false;
            return lane.Count < Outbox.MaxPerScopeDepth;
        }
        if (SendingScopes.Contains(scope)) return true;
        if (OutboxLanes.IsEmpty && Pending is { } pending && pending.Scope == scope)
            return Sending && pending.Refusal is null && pending.NeedId != scope.Id;
        return ActiveScopeCount < 4;
    }

    /// <summary>
    /// Null when CanWrite allows the scope. Otherwise the first reason in this order: storage
    /// error; a request in the scope (true while it is sending, else the saved-request notice); the
    /// 4-scope cap; a hub set with the app in front and no connection problem; and last the outage
    /// words, which fall back to NoAnswer so the hold always has text.
    /// </summary>
    public WriteHold? HoldsWrites(OutboxScope scope, DateTimeOffset now)
    {
        if (CanWrite(scope, now)) return null;
        if (StorageError is { } storage) return new WriteHold(false, storage);
        if (PendingIn(scope) is not null) return IsSendingIn(scope) ? new WriteHold(true, null) : new WriteHold(false, SavedRequestWaits);
        if (ActiveScopeCount >= 4) return new WriteHold(true, null);
        if (!HasNoHub && Front && ReadCanCome) return new WriteHold(true, null);
        return new WriteHold(false, UnavailableWords(now) ?? KeyWords ?? NoAnswer);
    }

    /// <summary>
    /// In this scope-free chain the cap is checked before the lone Pending.
    /// </summary>
    public WriteHold? HoldsWrites(DateTimeOffset now)
    {
        if (CanWrite(now)) return null;
        if (StorageError is { } storage) return new WriteHold(false, storage);
        if (ActiveScopeCount >= 4) return new WriteHold(true, null);
        if (Pending is not null) return new WriteHold(false, SavedRequestWaits);
        if (!HasNoHub && Front && ReadCanCome) return new WriteHold(true, null);
        return new WriteHold(false, UnavailableWords(now) ?? KeyWords ?? NoAnswer);
    }

    public bool WaitsUnsent(long need)
    {
        var scope = OutboxScope.Need(need);
        return PendingIn(scope) is { } pending && !IsSendingIn(scope)
            && (pending.NeedId == need || pending.TalkNeed == need || pending.LaterNeed == need)
            && pending.Hub == Hub && pending.Database == Fleet?.Db;
    }

    /// <summary>
    /// The entry stays in HeldAnswers but is hidden once the hub or database differs or the need is
    /// no longer open.
    /// </summary>
    public HeldAnswer? HeldOn(long need) =>
        HeldAnswers.TryGetValue(need, out var held) && held.Hub == Hub && Fleet is { } fleet
            && held.Database == fleet.Db && fleet.Needs.Any(n => n.Id == need && n.IsOpen)
            ? held
            : null;

    public HeldAnswer? AnswerHeldOn(long need) =>
        HeldOn(need) is { Answer: { } answer } held && answer.Kind != CardAnswerKind.Later ? held : null;

    /// <summary>
    /// Merges three sources in order: LaterTaken, unrefused need_later commands in the outbox, then
    /// held Later answers. A later source overwrites an earlier one for the same need, and only
    /// times past the snapshot time on open needs count. Example: LaterTaken 7→100 plus a command
    /// for 7 until 200, at snapshot time 50, gives 7→200.
    /// </summary>
    public IReadOnlyDictionary<long, double> LaterOnTheirWay()
    {
        var later = new Dictionary<long, double>();
        if (Fleet is not { } fleet) return later;
        foreach (var (card, until) in LaterTaken)
        {
            if (until > fleet.Time && fleet.Needs.Any(n => n.Id == card && n.IsOpen)) later[card] = until;
        }
        foreach (var request in OutboxRequests)
        {
            if (request is { Refusal: null, Command: { Kind: "need_later" } command } && request.Hub == Hub && request.Database == fleet.Db
                && command.Until > fleet.Time && fleet.Needs.Any(n => n.Id == command.Target && n.IsOpen))
                later[command.Target] = command.Until;
        }
        foreach (var need in HeldAnswers.Keys)
        {
            if (HeldOn(need) is { Answer: { Kind: CardAnswerKind.Later } answer } && answer.Until > fleet.Time) later[need] = answer.Until;
        }
        return later;
    }

    internal string? CardTitle(PendingRequest p, long card) =>
        p.Hub == Hub && Fleet is { } fleet && fleet.Db == p.Database
            ? fleet.Needs.Concat(fleet.AnsweredNeeds ?? []).FirstOrDefault(n => n.Id == card)?.Title
            : null;

    public HeldAnswer? HeldOnAPage()
    {
        foreach (var need in HeldAnswers.Keys.Order())
        {
            if (HeldOn(need) is { Leaving: false, Place: not null } held) return held;
        }
        return null;
    }

    /// <summary>
    /// Union of unrefused lane answers (or the lone Pending), every taken answer without further
    /// checks, and held answers that are not Later.
    /// </summary>
    public IReadOnlySet<long> AnswersOnTheirWay()
    {
        var needs = new HashSet<long>();
        foreach (var lane in OutboxLanes.Values)
        {
            foreach (var request in lane)
            {
                if (request is { NeedId: { } laneNeed, Refusal: null }) needs.Add(laneNeed);
            }
        }
        if (OutboxLanes.IsEmpty && Pending is { NeedId: { } pendingNeed, Refusal: null }) needs.Add(pendingNeed);
        foreach (var taken in AnswersTaken.Keys) needs.Add(taken);
        foreach (var held in HeldAnswers.Keys)
        {
            if (AnswerHeldOn(held) is not null) needs.Add(held);
        }
        return needs;
    }

    public IReadOnlyList<NeedMessage> TalkOf(OwnerNeed need)
    {
        var shown = need.ShownTalk(Fleet);
        // Taken talk is shown only when need_clarify is offered and it holds more messages than
        // the snapshot shows.
        return Offers("need_clarify") && TalkTaken.TryGetValue(need.Id, out var taken) && taken.Count > shown.Count ? taken : shown;
    }

    public bool CanRetry(DateTimeOffset now) => Pending is { } pending && CanRetry(pending, now);

    public bool CanRetry(PendingRequest p, DateTimeOffset now) =>
        AnswersWrites(now) && !IsSendingIn(p.Scope) && ActiveScopeCount < 4 && StorageError is null
        && p.Refusal is null && p.Hub == Hub && p.Database == Fleet?.Db;
}
