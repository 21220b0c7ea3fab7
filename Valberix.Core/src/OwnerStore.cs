/*
 * Holds an owner's answer to an open need for a waiting window before sending it to the hub, so
 * the page can still take it back. Hold and HoldLater check the current state and build the line
 * to show, and Keep then records a HeldAnswer and starts a timed wait. When the wait runs out, or
 * another answer is kept, Release marks the answer Leaving and Go sends it by kind. LeftAsync then
 * clears the entry once the send settles. Undo removes a held answer before that happens and puts
 * typed text back into the draft. Held answers live in the immutable state changed through Update,
 * while the matching wait sources live in answerWaits under gate, and the two are paired by the
 * hold number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{
    /// <summary>
    /// Compared with a snapshot taken when an answer is held; Keep and Undo refuse a Words answer
    /// once the count has moved, so a scrubbed draft is not held or restored.
    /// </summary>
    long draftScrubs;
    /// <summary>
    /// Each held answer takes a fresh number from here, so later steps can tell whether the entry
    /// they see is still the one they started with.
    /// </summary>
    long holdNumbers;
    /// <summary>
    /// Numbers both the Undone records and the ReleaseFailure entries that LeftAsync adds.
    /// </summary>
    long undoNumbers;
    const string EndedFolder = "ended";
    const string SecretRefused =
        "The hub refused registered login text. The text and the drafts are gone from this PC.";
    const string LeftHubsFile = "left-hubs.json";
    public const string ComputerFeature = "owner_computer";
    ClientStateDB? stateDB;

    readonly StoreSettings settings;
    readonly HubClient client;
    readonly IStoreClock clock;
    readonly Outbox outbox;
    long writeTickets;
    long claimNumbers;
    StoreView raisedView;
    int watches;
    CancellationTokenSource? heldWake;
    CancellationTokenSource? ageWatch;
    (Task Loop, CancellationTokenSource Cancel)? chatsRead;
    const int FramesHeld = 64;
    const double WholeEvery = 600;
    readonly CancellationToken ending;
    CancellationTokenSource? eventsCancel;
    (Uri Hub, string Key, long Client, bool Computer)? eventsKey;
    bool outputsWereFresh;
    Guid? talkReplayed;
    string? etag;
    string? keptDatabase;
    double? lastReadUptime;
    double lastRequestTook, slowestRequest;
    string? windowAgent;
    int pageEpoch;
    const string StateStreamFeature = "ui_state_stream";
    (string Db, string Login)? readingMask;

    /// <summary>
    /// Builds its own HubClient from the client part of the settings.
    /// </summary>
    public OwnerStore(StoreSettings settings) : this(settings, new HubClient(settings.Client)) { }

    volatile bool disposed;

    /// <summary>
    /// Waits AnswerWait on the store clock and then releases the answer with this hold number; a
    /// cancelled delay returns without releasing.
    /// </summary>
    private async Task WaitAsync(long need, long number, CancellationTokenSource source,
        CancellationToken cancel)
    {
        try
        {
            try { await clock.Delay(AnswerWait, cancel); }
            catch (OperationCanceledException) { return; }
            // Passing the number means an answer held again in the meantime, which has a newer
            // number, is left alone.
            Release(need, number);
        }
        finally
        {
            // The entry is removed only if it still holds this source, because Keep may already
            // have put a newer wait under the same need.
            lock (gate) if (answerWaits.TryGetValue(need, out var w) && ReferenceEquals(w.Source, source))
                    answerWaits.Remove(need);
            source.Dispose();
        }
    }
    /// <summary>
    /// With a null number, any held answer on the need is released; otherwise only the one with
    /// that number is. Marking it Leaving inside Update means a second call for the same answer
    /// finds Leaving and does nothing.
    /// </summary>
    void Release(long need, long? number)
    {
        HeldAnswer? taken = null;
        Update(s =>
        {
            if (!s.HeldAnswers.TryGetValue(need, out var h) || h.Leaving ||
                number != null && h.Number != number) return s;
            taken = h;
            return s with { HeldAnswers = s.HeldAnswers.SetItem(need, h with { Leaving = true }) };
        });
        if (taken == null) return;
        CancellationTokenSource? source = null;
        lock (gate)
            if (answerWaits.TryGetValue(need, out var w) && w.Number == taken.Number)
            {
                answerWaits.Remove(need);
                source = w.Source;
            }
        // Cancels the timed wait, if still pending, so it will not release the same answer a
        // second time.
        Stop(source);
        var s = State;
        // The answer is sent only if the store still points at the hub and database it was held
        // for; otherwise nothing goes out, but LeftAsync still clears the entry.
        var going = s.Hub == taken.Hub && s.Fleet?.Db == taken.Database
            ? Go(need, taken.Answer, taken.Hub, taken.Database, taken.DraftScrub)
            : Task.CompletedTask;
        _ = LeftAsync(taken, going);
    }

    /// <summary>
    /// Returns the reply text when a Reply is sent at once, and null in every other case, including
    /// when the answer is refused or held.
    /// </summary>
    public string? Hold(long need, CardAnswer answer, Page? place = null)
    {
        long scrub; StoreState s;
        lock (gate) { scrub = draftScrubs; s = state; }
        // Refuses unless a hub and fleet are loaded and the need is present and open.
        if (s.Hub is not { } hub || s.Fleet is not { } fleet ||
            fleet.Needs.FirstOrDefault(n => n.Id == need && n.IsOpen) is not { } item) return null;
        var hidden = s.AnswerHeldOn(need);
        if (hidden is { Leaving: true }) return null;
        if (item.AsksForSecret) return null;
        // A choice the need marks as NoAction cannot be held, whether picked alone or among ticks.
        if (answer.Kind == CardAnswerKind.Option && item.NoAction(answer.Choice) ||
            answer.Kind == CardAnswerKind.Ticks && answer.Ticks.Any(c => item.NoAction(c)))
            return null;
        // Once a question on a drawn card has been pressed, a plain checkbox answer no longer
        // applies.
        if (answer.Kind == CardAnswerKind.Option && CardQuestions.Drawn(s, item).Count > 0 &&
            s.PressedOn(need).Count > 0)
            return null;
        if (answer.Kind == CardAnswerKind.Words)
            answer = answer with { Words = s.AnswerDrafts.GetValueOrDefault(need, "").Trim() };
        // Text that matches a held key for this answer is refused here.
        if (answer.Kind == CardAnswerKind.Words && s.HoldsKey(KeyHold.Answer(need), answer.Words))
            return null;
        if (answer.Kind == CardAnswerKind.Words)
        {
            var drawn = CardQuestions.Drawn(s, item);
            if (drawn is { Count: > 0 })
            {
                var pressed = s.PressedOn(need).Count;
                // When the typed text picks an option of the current question, it counts as that
                // press: the draft is cleared and the press goes through PressQuestion.
                if (CardQuestions.Typed(drawn, pressed, answer.Words) is { } skip)
                {
                    WriteDraft(need, "");
                    PressQuestion(need, pressed, skip, place);
                    return null;
                }
                answer = answer with { Pressed = s.PressedOn(need) };
            }
        }
        // While the need still waits on unsent items, or a Reply still waits on its files, the
        // answer skips the window and goes through Go at once.
        if (s.WaitsUnsent(need) || answer.Kind == CardAnswerKind.Reply && s.FilesWait("need:" + need)) {
            if (!s.WaitsUnsent(need) &&
                !(answer.Kind == CardAnswerKind.Reply && s.FilesWait("need:" + need)))
                SendOthers(need);
            Go(need, answer, hub, fleet.Db, scrub);
            return answer.Kind == CardAnswerKind.Reply ? answer.Words : null;
        }
        // A null from Shown means the answer is not valid for this card, so nothing is held.
        var shown = Shown(s, hub, fleet.Db, item, answer);
        if (shown == null) return null;
        Keep(need, answer, hub, fleet.Db, shown, place, scrub);
        return null;
    }

    /// <summary>
    /// Holds a request to put the need off until the given hub time. Example: with the hub clock at
    /// 1000, an until of 1000 or less is refused and 1600 passes.
    /// </summary>
    public bool HoldLater(long need, double until, Page? place = null, ScreenContext? context = null)
    {
        long scrub; StoreState s;
        lock (gate) { scrub = draftScrubs; s = state; }
        var hubNow = s.HubNow(clock.Now);
        // Needs the hub to offer need_later and the need to be open.
        if (s.Hub is not { } hub || s.Fleet is not { } fleet || !s.Offers("need_later") || until <= hubNow ||
            !fleet.Needs.Any(n => n.Id == need && n.IsOpen)) return false;
        // Hidden on the page until the hub's move settles, so a second note cannot go out
        // while the first is in flight.
        if (s.AnswerHeldOn(need) is { Leaving: false } ||
            s.AnswersOnTheirWay().Contains(need) || s.WaitsUnsent(need)) return false;
        // The label is built from the target time against the hub's now, with the local screen
        // context when none is given.
        var words = NeedLater.BackLabel(until, hubNow, context ?? ScreenContext.Local);
        var shown = PendingRequest.New(hub, fleet.Db, settings.ClientLabel, words, need);
        Keep(need, CardAnswer.Later(until) with { Words = words }, hub, fleet.Db, shown, place, scrub);
        return true;
    }

    // Holds the answer until its window runs out. At window's end it goes unless the owner took
    // it back; a second answer while it waits replaces the first.
    void Keep(long need, CardAnswer answer, Uri hub, string database, PendingRequest shown,
        Page? place, long scrub)
    {
        // One question is answered at a time.
        SendOthers(need);
        // The number ties this hold to its answerWaits entry and to the WaitAsync that will
        // release it.
        var number = Interlocked.Increment(ref holdNumbers);
        var held = new HeldAnswer(need, hub, database, answer, shown, number) { Place = place, DraftScrub = scrub };
        var wait = new CancellationTokenSource();
        var takeWait = wait.Token;
        bool inserted = false;
        CancellationTokenSource? stopPress = null, stopBefore = null;
        Update(s =>
        {
            // A new answer cancels any pending press wait and drops a pending reply wait for the
            // same need.
            if (pressWaits.Remove(need, out var w)) stopPress = w.Source;
            replyWaits.Remove(need);
            // If the drafts were scrubbed after Hold read the count, a Words answer is dropped and
            // its unused wait source is disposed below.
            if (answer.Kind == CardAnswerKind.Words && draftScrubs != scrub) return s;
            // A previous held answer on this need is replaced, and its timer is stopped so it
            // cannot fire for an entry that has gone.
            if (answerWaits.Remove(need, out var before)) stopBefore = before.Source;
            answerWaits[need] = (number, wait);
            inserted = true;
            return s with
            {
                HeldAnswers = s.HeldAnswers.SetItem(need, held),
                WaitingPresses = s.WaitingPresses.Remove(need)
            };
        });
        // The sources are stopped after Update returns, not inside it.
        Stop(stopPress);
        Stop(stopBefore);
        if (inserted) _ = WaitAsync(need, number, wait, takeWait);
        else wait.Dispose();
    }

    // Releases every other held answer.
    void SendOthers(long need)
    {
        // Releases pass the hold number, so an answer re-held in the meantime is left alone.
        foreach (var (n, h) in State.HeldAnswers)
            if (n != need && !h.Leaving) Release(n, h.Number);
    }

    // Takes the hidden answer back, as whichever control it holds the place of.
    public HeldAnswer? UndoOnAPage()
    {
        // Returns the held answer only when Undo actually took it back.
        if (State.HeldOnAPage() is not { } held) return null;
        return Undo(held.Need) ? held : null;
    }

    // Once the page has shown the undo line the ticks are not needed to restore the
    // controls, so they are released.
    public void TicksShown(long need, long number)
    {
        // Only the Undone record with the same undo number is cleared, so a newer undo on the need
        // keeps its ticks.
        Update(s => s.Undone.TryGetValue(need, out var u) && u.Number == number && u.Ticks.Count > 0
            ? s with
            {
                Undone = s.Undone.SetItem(need, u with { Ticks = ValueList<int>.Empty })
            }
            : s);
    }

    // The text goes back into that question's input.
    public bool Undo(long need)
    {
        HeldAnswer? taken = null;
        var number = Interlocked.Increment(ref undoNumbers);
        Update(s =>
        {
            // Refused when nothing is held, when the answer is already leaving, or when a Words
            // answer's draft was scrubbed after it was held.
            if (s.HeldOn(need) is not { Leaving: false } held ||
                held.Answer.Kind == CardAnswerKind.Words && held.DraftScrub != draftScrubs)
                return s;
            taken = held;
            var text = held.Answer.Kind == CardAnswerKind.Words ? held.Answer.Words : "";
            // A draft retyped since is kept.
            var draft = text.Length > 0 && s.AnswerDrafts.GetValueOrDefault(need, "").Length == 0;
            return s with
            {
                HeldAnswers = s.HeldAnswers.Remove(need),
                AnswerDrafts = draft ? s.AnswerDrafts.SetItem(need, text) : s.AnswerDrafts,
                KeyDrafts = draft && KeyInText.Contains(text) ? s.KeyDrafts.Add(KeyHold.Answer(need)) : s.KeyDrafts,
                // A Later kept no question line, so the controls need no handback for it.
                Undone = held.Answer.Kind == CardAnswerKind.Later ? s.Undone
                    : s.Undone.SetItem(need, new UndoneAnswer(number, held.Answer.Ticks))
            };
        });
        if (taken == null) return false;
        CancellationTokenSource? source = null;
        lock (gate)
            if (answerWaits.TryGetValue(need, out var w) && w.Number == taken.Number)
            { answerWaits.Remove(need); source = w.Source; }
        Stop(source);
        // Only Words answers change drafts here, so only they trigger KeepDrafts.
        if (taken.Answer.Kind == CardAnswerKind.Words) KeepDrafts();
        return true;
    }

    /// <summary>
    /// Builds the line the page shows for a held answer, or null when the answer does not fit the
    /// card.
    /// </summary>
    PendingRequest? Shown(StoreState s, Uri hub, string database, OwnerNeed item, CardAnswer answer)
    {
        var drawn = CardQuestions.Drawn(s, item);
        switch (answer.Kind) {
        case CardAnswerKind.Option:
            if (answer.Choice < 0 || answer.Choice >= item.Choices.Count) return null;
            // A checkbox that completes several steps names each one in the saved line, so
            // what was done stays knowable when reached another way.
            if (drawn.Count > 0 && !CardQuestions.Ends(drawn, answer.Choice)) return null;
            return PendingRequest.New(hub, database, settings.ClientLabel,
                drawn.Count > 0 ? CardQuestions.Lines(drawn, new[] { answer.Choice }) : item.Choices[answer.Choice], item.Id, answer.Choice);
        case CardAnswerKind.Questions:
            if (Whole(drawn, answer.Pressed))
                return PendingRequest.New(hub, database, settings.ClientLabel,
                    CardQuestions.Lines(drawn, answer.Pressed), item.Id,
                    null, null, null, null, null, null, null, null,
                    answer.Pressed.Select(k => (long)k));
            return null;
        case CardAnswerKind.Words:
            if (answer.Pressed.Count > 0)
            {
                // Typed text for a middle question needs a drawn card, fewer presses than
                // questions, and non-empty text within StoreState.TextLimit text elements.
                if (drawn.Count == 0 || answer.Pressed.Count >= drawn.Count ||
                    answer.Words.Length == 0 || new StringInfo(answer.Words).LengthInTextElements > StoreState.TextLimit)
                    return null;
                return PendingRequest.New(hub, database, settings.ClientLabel, answer.Words, item.Id,
                    null, null, null, null, null, null, null, null,
                    answer.Pressed.Select(k => (long)k), true);
            }
            // Empty text is allowed only on a card with no drawn questions and at least one ready
            // file for the need.
            if (answer.Words.Length <= 0 && (drawn.Count != 0 || s.ReadyFiles("need:" + item.Id).Count <= 0))
                return null;
            // Length is counted in text elements, so a character built from several code units
            // counts once.
            return new StringInfo(answer.Words).LengthInTextElements > 16000 ? null
                : PendingRequest.New(hub, database, settings.ClientLabel, answer.Words, item.Id);
        case CardAnswerKind.Ticks:
            // Every tick must be combinable on a need that allows combining; the line joins the
            // choice names with "; ".
            if (!item.Combines || answer.Ticks.Count <= 0 || !answer.Ticks.All(item.CanCombine)) return null;
            return PendingRequest.New(hub, database, settings.ClientLabel, string.Join("; ", answer.Ticks.Select(c => item.Choices[c])), item.Id,
                null, answer.Ticks.Select(c => (long)c));
        case CardAnswerKind.Reply:
            return answer.Words.Length > 0 && drawn.Count == 0 ? PendingRequest.New(hub, database, settings.ClientLabel, answer.Words, item.Id) : null;
        default:
            return null;
        }
    }

    /// <summary>
    /// Example: three questions with 2, 3 and 2 options take presses [1, 0, 1] when choice 1 does
    /// not end the card; [1, 3, 0] fails because 3 is out of range for the second question.
    /// </summary>
    static bool Whole(IReadOnlyList<CardQuestion> questions, IReadOnlyList<int> pressed) =>
        questions.Count > 0 && pressed.Count == questions.Count && !CardQuestions.Ends(questions, pressed[0]) &&
        pressed.Select((k, i) => k >= 0 && k < questions[i].Options.Count).All(ok => ok);

    /// <summary>
    /// Runs after a release whether the send finished or threw, and clears the held entry only if
    /// it still carries this hold number.
    /// </summary>
    private async Task LeftAsync(HeldAnswer held, Task going)
    {
        try { await going; }
        finally
        {
            var number = Interlocked.Increment(ref undoNumbers);
            Update(s => s.HeldAnswers.TryGetValue(held.Need, out var h) && h.Number == held.Number
                ? s with
                {
                    HeldAnswers = s.HeldAnswers.Remove(held.Need),
                    ReleaseFailures = s.ReleaseFailures.SetItem(number,
                        new ReleaseFailure(number, held.Need, held.Answer, false, held.Number))
                }
                : s);
        }
    }

    /// <summary>
    /// Works on a copy of the keys, since each Release changes the state; ReleaseFault, when set,
    /// can throw for a given need in place of releasing it.
    /// </summary>
    void ReleaseHeld() { ReleaseEach(State.HeldAnswers.Keys.ToList(), need =>
        { if (ReleaseFault is { } fault) { if (fault(need) is { } fail) throw fail; } Release(need, null); }); }

    internal Func<long, Exception?>? ReleaseFault { get; set; }

    /// <summary>
    /// Tries every need even when one fails. A single failure is rethrown with its own stack; two
    /// or more are thrown together as an AggregateException.
    /// </summary>
    internal static void ReleaseEach(IReadOnlyList<long> needs, Action<long> release)
    {
        List<Exception>? failures = null;
        foreach (var need in needs)
            try { release(need); } catch (Exception e) { (failures ??= new()).Add(e); }
        if (failures == null) return;
        if (failures.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        throw new AggregateException(failures);
    }

    /// <summary>
    /// Option presses and Reply go straight out; the other kinds wait until the need is writable on
    /// the same hub and database. Only a Words answer passes the draft count on.
    /// </summary>
    Task Go(long need, CardAnswer answer, Uri hub, string database, long scrub) =>
        answer.Kind switch
        {
            CardAnswerKind.Option => PressAsync(need, answer.Choice),
            CardAnswerKind.Ticks =>
                WriteWhenWritableAsync(need, null, hub, database, () => TickAsync(need, answer.Ticks)),
            CardAnswerKind.Reply =>
                ReplyGoes(need, answer.Words),
            CardAnswerKind.Questions =>
                WriteWhenWritableAsync(need, null, hub, database, () => SendQuestionsAsync(need, answer.Pressed)),
            CardAnswerKind.Later =>
                WriteWhenWritableAsync(need, null, hub, database, () => LaterAsync(need, answer.Until, answer.Words)),
            _ => WriteWhenWritableAsync(need, scrub, hub, database, () => AnswerNeedAsync(need, answer.Words, null, answer.Pressed, scrub))
        };

    private async Task<string?> LaterAsync(long need, double until, string words)
    {
        var command = OwnerCommand.Later(need, until);
        var failed = await WriteAsync(words, null, null, null, null, null, command, "need_later");
        // A failed write still counts as done when the outbox holds a later request for this need.
        return failed != null && State.OutboxRequests.Any(r => r.LaterNeed == need) ? null : failed;
    }

    /// <summary>
    /// Presses one question on a drawn card; a card with no drawn questions takes the choice as a
    /// plain checkbox.
    /// </summary>
    public void PressQuestion(long need, int question, int choice, Page? place = null)
    {
        var s = State;
        if (s.Hub is not { } hub || s.Fleet is not { } fleet ||
            fleet.Needs.FirstOrDefault(n => n.Id == need && n.IsOpen) is not { } item) return;
        var drawn = CardQuestions.Drawn(s, item);
        if (drawn.Count == 0) { Hold(need, CardAnswer.Option(choice), place); return; }
        // Presses are refused while an answer is held, taken, or on its way for the need.
        if (s.AnswerHeldOn(need) != null || s.AnswersTaken.ContainsKey(need) ||
            s.AnswerOnItsWay(need) != null) return;
        var pressed = s.PressedOn(need);
        // Only the next unanswered question can be pressed. Example: with two presses stored, only
        // question 2 is taken.
        if (question != pressed.Count || question >= drawn.Count || choice < 0 ||
            choice >= drawn[question].Options.Count) return;
        // A first press that ends the card behaves as its checkbox.
        if (question == 0 && CardQuestions.Ends(drawn, choice)) {
            Hold(need, CardAnswer.Option(choice), place);
            return;
        }
        // The last question's press holds the whole card.
        if (question == drawn.Count - 1) {
            Hold(need, CardAnswer.Questions(pressed.Append(choice)), place);
            return;
        }
        // The press is stored only if the count is unchanged, so a press recorded in the meantime
        // is not overwritten; the draft for the next question starts empty.
        Update(x => x.PressedOn(need).Count == question
            ? x with { Presses = x.Presses.SetItem(need, new QuestionPresses(hub, fleet.Db, ValueList.Of(pressed.Append(choice)))), AnswerDrafts = x.AnswerDrafts.Remove(need) }
            : x);
        KeepDrafts();
    }

    // Takes the presses back to the given question.
    public void BackTo(long need, int question)
    {
        // Example: presses [2, 0, 1] and question 1 keep [2], so question 1 is asked again.
        bool went = false;
        Update(s =>
        {
            var pressed = s.PressedOn(need);
            // Nothing moves while an answer is held or taken for the need.
            if (question < 0 || question >= pressed.Count || s.AnswerHeldOn(need) != null ||
                s.AnswersTaken.ContainsKey(need)) return s;
            went = true;
            return s with
            {
                Presses = s.Presses.SetItem(need,
                    s.Presses[need] with { Pressed = ValueList.Of(pressed.Take(question)) }),
                // What this question's box held went with its press.
                AnswerDrafts = s.AnswerDrafts.Remove(need)
            };
        });
        if (went) KeepDrafts();
    }

    /// <summary>
    /// Checks the presses again against the card as it stands now and writes no answer if they no
    /// longer match.
    /// </summary>
    Task<string?> SendQuestionsAsync(long need, IReadOnlyList<int> pressed)
    {
        var item = State.Fleet?.Needs.FirstOrDefault(n => n.Id == need);
        var questions = item != null ? CardQuestions.Drawn(State, item) : Array.Empty<CardQuestion>();
        if (item == null || questions.Count != pressed.Count || CardQuestions.Ends(questions, pressed[0])
            || pressed.Select((k, i) => k >= 0 && k < questions[i].Options.Count).Any(ok => !ok))
            return NoWrite;
        return WriteAsync(CardQuestions.Lines(questions, pressed), need, item.By,
            null, null, null, null, null, null, null,
            pressed.Select(k => (long)k).ToList());
    }

    private string key => keyHold.Hand.Key;
}
