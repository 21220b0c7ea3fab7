using System.Collections.Immutable;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{
    /// <summary>Whether the reading no longer keeps this task.</summary>
    private static bool Gone(SnapshotReading reading, long id) => !Stays(reading.Snapshot, id);

    /// <summary>Whether the talk taken for a need is already all in the reading, or the need is no longer open.</summary>
    private static bool TalkCaughtUp(SnapshotReading reading, KeyValuePair<long, ValueList<NeedMessage>> taken)
    {
        OwnerNeed? need = reading.Snapshot.Needs.FirstOrDefault(n => n.Id == taken.Key && n.IsOpen);
        // A null talk counts as empty. For example, 3 messages taken and 2 in the reading is not
        // caught up yet.
        if (need != null) return (need.Talk ?? Array.Empty<NeedMessage>()).Count >= taken.Value.Count;
        return true;
    }

    /// <summary>Whether a "later" taken for a need has run out by the reading's time, or the need is no longer open.</summary>
    private static bool LaterCaughtUp(SnapshotReading reading, KeyValuePair<long, double> taken)
    {
        OwnerNeed? need = reading.Snapshot.Needs.FirstOrDefault(n => n.Id == taken.Key && n.IsOpen);
        // While the reading still shows a "later" on the need, it is caught up. Otherwise the
        // taken time must not pass the snapshot time: taken 120 with snapshot 100 waits.
        if (need != null && !need.LaterUntil.HasValue) return taken.Value <= reading.Snapshot.Time;
        return true;
    }

    /// <summary>Forgets everything read from the workstation, keeping the snapshot itself only when asked;
    /// tells whether there were answer drafts to lose.</summary>
    private bool ForgetReading(bool keepSnapshot)
    {
        bool hadAnswerDrafts = false;
        Update(x =>
        {
            // Read from the state this update actually changed.
            hadAnswerDrafts = !x.AnswerDrafts.IsEmpty;
            return x with
            {
                Fleet = keepSnapshot ? x.Fleet : null,
                ScreenDB = null,
                SnapshotAt = keepSnapshot ? x.SnapshotAt : null,
                Chats = ImmutableDictionary<string, ChatPageState>.Empty,
                TaskPages = ImmutableDictionary<long, TaskPageState>.Empty,
                Delivered = null,
                AnswersTaken = ImmutableDictionary<long, PendingRequest>.Empty,
                ClarifyDrafts = ImmutableDictionary<long, string>.Empty,
                ClarifyGiven = ImmutableDictionary<long, int>.Empty,
                GuidanceDrafts = ImmutableDictionary<long, string>.Empty,
                Quotes = x.Quotes.RemoveRange(x.Quotes.Keys.Where(box => box.StartsWith("task:", StringComparison.Ordinal))),
                TalkTaken = ImmutableDictionary<long, ValueList<NeedMessage>>.Empty,
                LaterTaken = ImmutableDictionary<long, double>.Empty,
                Undone = ImmutableDictionary<long, UndoneAnswer>.Empty,
                Presses = ImmutableDictionary<long, QuestionPresses>.Empty,
                AnswerDrafts = ImmutableDictionary<long, string>.Empty,
            };
        });
        return hadAnswerDrafts;
    }

    /// <summary>Lays a freshly read task page over the one shown, keeping notes already shown and adding new ones in order.</summary>
    private void MergeTaskPage(long id, MobileTaskPage page) => Update(x =>
    {
        // Notes already shown are kept even when the fresh page no longer lists them. New ones are
        // added by id, and all are sorted by id.
        List<ProgressNote> notes = x.TaskPages.TryGetValue(id, out TaskPageState? shown)
            ? shown.Notes.ToList()
            : new List<ProgressNote>();
        HashSet<long> known = notes.Select(n => n.Id).ToHashSet();
        notes.AddRange(page.Notes.Where(n => !known.Contains(n.Id)));
        return x with
        {
            TaskPages = x.TaskPages.SetItem(id, new TaskPageState
            {
                Task = page.Task,
                Notes = ValueList.Of<ProgressNote>(notes.OrderBy(n => n.Id)),
                Holds = ValueList.Of<TaskHold>(page.Holds),
                Outcomes = ValueList.Of<TaskOutcome>(page.Outcomes),
                Permissions = ValueList.Of<TaskPermission>(page.Permissions ?? Array.Empty<TaskPermission>()),
                Steers = ValueList.Of<TaskSteer>(page.Steers ?? Array.Empty<TaskSteer>()),
                Subtasks = page.Subtasks is { } subtasks ? ValueList.Of<MobileTaskHead>(subtasks) : null,
                ParentTask = page.ParentTask,
                Activity = shown?.Activity ?? KeptActivity(id),
                ActivityError = shown?.ActivityError,
            }),
        };
    });

    /// <summary>Whether an agent's chat, other than the open one, has moved on since it was last read.</summary>
    private bool ChatMoved(MobileAgent agent, StoreState state, IReadOnlyDictionary<string, double> readAt)
    {
        bool Newer(MobileAgent a)
        {
            // NaN never equals a timestamp, so an agent never read always counts as changed. With
            // no items held, any timestamp above 0 is newer.
            if (a.Last != null && readAt.GetValueOrDefault(a.Name, double.NaN) != a.Last.Ts)
                return a.Last.Ts > (state.Items(a.Name).LastOrDefault()?.Ts ?? 0d);
            return false;
        }

        // The open chat is never counted, however far it has moved.
        return agent.Name != state.OpenChat && (Newer(agent) || ChatAgain(agent.Name));
    }

    /// <summary>Reads each changed chat in turn while the same workstation and database stay open, noting when each was read.</summary>
    private async Task ReadChangedChatsAsync(List<(string Agent, double At)> changed, Uri requested, string database,
        CancellationToken token)
    {
        foreach ((string agent, double at) in changed)
        {
            // Stop at once if the workstation or database changed. A failed read also stops the
            // loop, and the remaining chats keep their old read time, so they still count as
            // moved.
            if (token.IsCancellationRequested || State.Hub != requested || State.Fleet?.Db != database) return;
            try { await ReadChatAsync(agent, requested, database); }
            catch (Exception fault) when (fault is HubException || fault is IOException) { return; }
            lock (stateGate)
            {
                // The read time is noted only when not cancelled, so a cancelled pass leaves the
                // chat to be read again.
                if (!token.IsCancellationRequested) chatsReadAt[agent] = at;
            }
        }
    }

    /// <summary>The texts of the picked choices that the need actually offers.</summary>
    private static IEnumerable<string> ChoiceTexts(OwnerNeed item, IEnumerable<int> picked) =>
        picked.Where(c => c >= 0 && c < item.Choices.Count).Select(c => item.Choices[c]);

    /// <summary>Whether an event came after the last one kept.</summary>
    private static bool After((ActivityTimeline Timeline, long Last) kept, TaskEvent e) => e.Id > kept.Last;

    /// <summary>Shows why a task's activity could not be read.</summary>
    private void ShowActivityError(long task, string? words) => Update(x =>
        x.TaskPages.TryGetValue(task, out TaskPageState? page) && page.ActivityError != words
            ? x with { TaskPages = x.TaskPages.SetItem(task, page with { ActivityError = words }) }
            : x);

    /// <summary>Shows a task's activity once it has been read.</summary>
    private void ShowActivity(long task, TaskActivity? activity) => Update(x =>
        activity != null && x.TaskPages.TryGetValue(task, out TaskPageState? page)
            ? x with { TaskPages = x.TaskPages.SetItem(task, page with { Activity = activity }) }
            : x);

    /// <summary>Fetches one of a task's files from the workstation.</summary>
    private Func<CancellationToken, Task<ArtifactContent>> FetchArtifact(Uri hub, string database, long task,
        ArtifactFile file) =>
        cancel => client.TaskArtifactAsync(hub, key, database, task, file, cancel);

    /// <summary>
    /// Binds the answer now, so the state change can be applied later through Update.
    /// </summary>
    private static Func<OutputsState, OutputsState> Took<T>(Func<OutputsState, T, OutputsState> took, T answer) =>
        o => took(o, answer);

    private static Func<OutputsState, OutputsState> Failed(Func<OutputsState, Exception, OutputsState> failed,
        Exception fault) =>
        o => failed(o, fault);

    /// <summary>Opens an empty clarification for a need that asks for one, unless one is already being written.</summary>
    private void StartClarifying(long need) => Update(x =>
        !x.ClarifyDrafts.ContainsKey(need) && x.Fleet != null &&
        x.Fleet.Needs.FirstOrDefault(n => n.Id == need)?.Clarifies(x.Fleet) == true
            ? x with { ClarifyDrafts = x.ClarifyDrafts.SetItem(need, "") }
            : x);

    /// <summary>
    /// The old detail is cleared, so it never sits under a different error.
    /// </summary>
    private static StoreState RefuseFile(StoreState x, string? refused) =>
        x with { FileError = refused, FileErrorDetail = null };

    /// <summary>
    /// Appends to the composer's list, starting one when the composer has none.
    /// </summary>
    private static StoreState StageFile(StoreState x, string composer, StagedFile file) =>
        x with
        {
            FileError = null,
            FileErrorDetail = null,
            Staged = x.Staged.SetItem(composer, ValueList.Of<StagedFile>(
                (x.Staged.GetValueOrDefault(composer) ?? ValueList<StagedFile>.Empty).Append(file))),
        };

    private static StoreState FileNotKept(StoreState x, Exception fault) =>
        x with { FileError = "Cannot keep this file on this PC. Nothing was sent.", FileErrorDetail = fault.Message };

    /// <summary>Turns a picked file into what is sent, away from the caller's thread.</summary>
    private static Task<(string, string, byte[], bool)> PrepareAttachmentAsync(string name, byte[] bytes, bool office,
        bool zipFiles) =>
        Task.Run(() => MessageAttachment.ToSend(name, bytes, office, zipFiles));

    /// <summary>Records how a staged file's upload ended: where it now lives, or why it did not get there.</summary>
    private static StoreState FinishUpload(StoreState x, string composer, Guid file, MessageAttachment? sent,
        string? failure, string? auth, Uri hub, string database) =>
        Change(x with { Uploading = x.Uploading.Remove(file), AuthProblem = auth ?? x.AuthProblem }, composer, file,
            f => f with
            {
                File = sent ?? f.File,
                Name = sent?.Name ?? f.Name,
                Mime = sent?.Mime ?? f.Mime,
                Place = sent == null ? f.Place : StoreState.FilePlace(hub, database),
                Failure = sent != null ? null : failure ?? f.Failure,
            });

    /// <summary>Lets go of a held answer; one that can still be taken back while its need stays open is kept for undoing.</summary>
    private StoreState LetGoOfHeld(StoreState x, HeldAnswer held, long number)
    {
        // Only the hold with this number is let go. A newer hold on the same need stays.
        if (!x.HeldAnswers.TryGetValue(held.Need, out HeldAnswer? current) || current.Number != held.Number) return x;
        x = x with { HeldAnswers = x.HeldAnswers.Remove(held.Need) };
        CardAnswerKind kind = held.Answer.Kind;
        // Later answers are never kept for undoing, and nothing is kept once disposed.
        bool undoable = !disposed &&
            !(kind is CardAnswerKind.Later);
        // Keep the answer only while it still applies to the same workstation, database and open
        // need, and no other answer is pending or taken.
        bool keep = undoable && x.Hub == held.Hub &&
            x.Fleet is { } fleet && fleet.Db == held.Database &&
            fleet.Needs.Any(n => n.Id == held.Need && n.IsOpen) &&
            !x.HasPendingAnswer(held.Need) &&
            !x.AnswersTaken.ContainsKey(held.Need);
        if (!keep) return x;
        return x with { Undone = x.Undone.SetItem(held.Need, new UndoneAnswer(number, held.Answer.Ticks)) };
    }

    /// <summary>The text a chat send would carry, or null while the same text is already held for that chat.</summary>
    private static string? ChatText(StoreState s, string composer, string agent, string? text)
    {
        ValueList<ChatQuote> quotes = s.QuotesFor(composer);
        string typed = text ?? s.Drafts.GetValueOrDefault(agent, "");
        // For a draft, the hold check uses only what the owner typed, without the quotes. Given
        // text is checked as it stands.
        if (s.HoldsKey(KeyHold.Chat(agent), text == null ? ChatQuote.OwnerTypedText(quotes, typed) : typed))
            return null;
        // Text passed in is sent as is. Only the draft gets the composer's quotes.
        if (text != null) return typed;
        return ChatQuote.Compose(quotes, typed);
    }

    /// <summary>Whether any of the picked files is no longer staged in the composer.</summary>
    private bool PickedGone(List<Guid> picked, string composer) =>
        picked.Except((State.Staged.GetValueOrDefault(composer) ?? ValueList<StagedFile>.Empty)
            .Select(f => f.RequestId)).Any();

    /// <summary>Whether a staged file belongs to another place and is not one of the files still there.</summary>
    private static bool StaleStaged(StagedFile f, StoreState after, HashSet<long> still)
    {
        // A file from another place survives only if it has an id that is still there. One without
        // an id is always stale.
        if (f.Place != after.FilesPlace)
            return f.Id is not { } id || !still.Contains(id);
        return false;
    }

    /// <summary>Whether a staged file can be cleared: it is not uploading and is still staged as it was.</summary>
    private static bool CanClearStaged(StoreState x, string composer, StagedFile file) =>
        !x.Uploading.Contains(file.RequestId) &&
        x.Staged.GetValueOrDefault(composer)?.FirstOrDefault(f => f.RequestId == file.RequestId) == file;

    /// <summary>Holds a pressed choice until it can be sent.</summary>
    private void HoldPress(long need, int choice) =>
        Update(x => x with { WaitingPresses = x.WaitingPresses.SetItem(need, choice) });

    /// <summary>Starts the one wait that sends a held press, unless one already runs for that need.</summary>
    private void SendHeldPress(long need)
    {
        if (State is not { Hub: { } hub, Fleet: { } fleet }) return;
        var cancel = new CancellationTokenSource();
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            if (pressWaits.ContainsKey(need)) { cancel.Dispose(); return; }
            pressWaits[need] = (cancel, done.Task);
        }
        _ = WaitToSendPressAsync(need, cancel, hub, fleet.Db, cancel.Token, done);
    }

    /// <summary>Waits until a held press may be written, then sends it; gives up when the workstation, the database or
    /// the need changes, and lets go of the press either way.</summary>
    private async Task WaitToSendPressAsync(long need, CancellationTokenSource cancel, Uri hub, string database,
        CancellationToken token, TaskCompletionSource done)
    {
        // Only the wait that owns this cancel source may remove its entry. A newer wait registered
        // for the same need is left untouched.
        bool TakeWait()
        {
            lock (gate)
            {
                if (!pressWaits.TryGetValue(need, out (CancellationTokenSource, Task) waiting) ||
                    !ReferenceEquals(waiting.Item1, cancel))
                    return false;
                pressWaits.Remove(need);
                return true;
            }
        }

        try
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    StoreState s = State;
                    // A different workstation or database, or a storage error, ends the wait for
                    // good.
                    if (s.Hub != hub || s.Fleet?.Db != database || s.StorageError != null) break;
                    // Also stop when the need has closed, still has something unsent, or its press
                    // was taken away.
                    if (s.Fleet?.Needs.Any(n => n.Id == need && n.IsOpen) != true || s.WaitsUnsent(need) ||
                        !s.WaitingPresses.TryGetValue(need, out int choice))
                        break;
                    // Polls every 250 ms until the need's outbox scope may be written at the
                    // clock's current time.
                    if (s.CanWrite(OutboxScope.Need(need), clock.Now))
                    {
                        // If a newer wait has replaced this one for the same need, leave without
                        // sending, so the press is sent at most once.
                        if (!TakeWait()) return;
                        Update(x => x with { WaitingPresses = x.WaitingPresses.Remove(need) });
                        await SendChoiceAsync(need, choice);
                        return;
                    }
                    await clock.Delay(TimeSpan.FromMilliseconds(250), token);
                }
            }
            catch (OperationCanceledException) { }
            // Reached without sending, by a break or a cancel. The held press is dropped only
            // while this wait is still the registered one.
            if (TakeWait()) Update(x => x with { WaitingPresses = x.WaitingPresses.Remove(need) });
        }
        finally
        {
            // The source is disposed here, and done is always completed, even when the send
            // throws.
            cancel.Dispose();
            done.TrySetResult();
        }
    }
}
