/*
 * Handles the owner's outgoing actions: reading attachments, keeping staged upload files on disk,
 * and building writes for chat messages, need answers, presses, ticks, task controls, guidance and
 * clarify talk. Most public entry points read a `State` snapshot, check preconditions, and either
 * return `NoWrite` or hand a target-specific argument set to `WriteAsync`. `Press` and `Reply`
 * start work without awaiting it, and both track pending work per need in dictionaries guarded by
 * `gate`. Attachment reads keep a per-id counter in `filesReading` next to the `FilesReading` set,
 * so overlapping reads of one file clear the flag only when the last read ends.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;

namespace Valberix.Core;

public sealed partial class OwnerStore : IAsyncDisposable
{
    /// <summary>
    /// Marks the file as being read before loading it. On success the id leaves `FilesUnloaded`; on
    /// failure it is added there and the exception is rethrown. The counter changes inside the
    /// `Update` lambda so it moves together with the state change.
    /// </summary>
    public async Task<byte[]> FileAsync(MessageAttachment file)
    {
        Update(x => { filesReading[file.Id] = filesReading.GetValueOrDefault(file.Id) + 1; return x with { FilesReading = x.FilesReading.Add(file.Id) }; });
        try
        {
            var bytes = await ReadFileAsync(file);
            Update(x => FileRead(x, file.Id) with { FilesUnloaded = x.FilesUnloaded.Remove(file.Id) });
            return bytes;
        }
        catch
        {
            Update(x => FileRead(x, file.Id) with { FilesUnloaded = x.FilesUnloaded.Add(file.Id) });
            throw;
        }
    }

    /// <summary>
    /// Undoes one read started by `FileAsync`. With two overlapping reads the counter goes 2 to 1
    /// and the state is returned unchanged; the second finish reaches 0, drops the counter entry
    /// and removes the id from `FilesReading`.
    /// </summary>
    private StoreState FileRead(StoreState x, long id)
    {
        var reading = filesReading.GetValueOrDefault(id) - 1;
        if (reading > 0) { filesReading[id] = reading; return x; }
        filesReading.Remove(id);
        return x with { FilesReading = x.FilesReading.Remove(id) };
    }

    /// <summary>
    /// Tries local staged copies with a matching `Id` first and accepts one only when
    /// `file.Matches` the bytes. I/O and access errors on a staged copy are ignored, and the hub is
    /// used instead.
    /// </summary>
    private async Task<byte[]> ReadFileAsync(MessageAttachment file)
    {
        var read = State;
        foreach (var staged in read.Staged.Values.SelectMany(static v => v))
            if (staged.Id == file.Id)
            {
                try
                {
                    var bytes = File.ReadAllBytes(StagedPath(staged.RequestId));
                    if (file.Matches(bytes)) return bytes;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        // Without both a hub and a fleet database there is nowhere to fetch from, so this throws
        // instead of returning empty bytes.
        if (read.Hub is not { } hub || read.Fleet?.Db is not { } db) throw HubException.NoAnswer();
        return await client.AttachmentAsync(hub, key, db, file, read.Offers("text_files"));
    }

    /// <summary>
    /// Edits only the entry with the matching `RequestId`. When the composer or file is absent it
    /// returns `s` itself, which lets callers detect a no-op by reference comparison.
    /// </summary>
    private static StoreState Change(StoreState s, string composer, Guid file, Func<StagedFile, StagedFile> edit) =>
        s.Staged.TryGetValue(composer, out var list) && list.Any(f => f.RequestId == file)
            ? s with { Staged = s.Staged.SetItem(composer, ValueList.Of(list.Select(f => f.RequestId == file ? edit(f) : f))) }
            : s;

    /// <summary>
    /// Removes the composer key when no files are left, so empty lists are not kept in `Staged`.
    /// </summary>
    private static ImmutableDictionary<string, ValueList<StagedFile>> Without(
        ImmutableDictionary<string, ValueList<StagedFile>> staged, string composer, IEnumerable<StagedFile> left)
    {
        var rest = ValueList.Of(left);
        return rest.Count == 0 ? staged.Remove(composer) : staged.SetItem(composer, rest);
    }

    /// <summary>
    /// Each staged file is named by its request Guid in "D" format inside the "staged" folder.
    /// </summary>
    private string StagedPath(Guid file) => Path.Combine(settings.Folder, "staged", file.ToString("D", CultureInfo.InvariantCulture));

    private void WriteStaged(StagedFile file, byte[] bytes)
    {
        Directory.CreateDirectory(Path.Combine(settings.Folder, "staged"));
        // `CreateNew` makes the write throw if a file for this request already exists, rather than
        // overwriting it.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        // On non-Windows systems the file is created readable and writable by its owner only.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var stream = new FileStream(StagedPath(file.RequestId), options);
        stream.Write(bytes);
    }

    /// <summary>
    /// Serializes every composer's staged list into "staged.json". The snapshot and the `Keep` call
    /// both run under `gate`.
    /// </summary>
    private void KeepStaged()
    {
        lock (gate)
        {
            var write = state;
            Keep("staged.json", JsonSerializer.SerializeToUtf8Bytes(
                new KeptStaged(write.Staged.ToDictionary(p => p.Key, p => p.Value.Select(f => new KeptFile(f.RequestId, f.Name, f.Mime, f.Size,
                    f.File, f.Failure, f.AppZip, f.Place)).ToList())), CoreJson.Default.KeptStaged));
        }
    }

    /// <summary>
    /// `words` is a function so `WriteAsync` can recompute the text against later state. A null
    /// result from `ChatText` means there is nothing to send.
    /// </summary>
    public async Task<string?> SendMessageAsync(string agent, string? text = null)
    {
        var composer = "agent:" + agent;
        Func<StoreState, string?> words = s => ChatText(s, composer, agent, text);
        if (words(State) is null) return null;
        // A non-null result from the upload pass, either an error message or "" when cancelled,
        // stops the send before anything is written.
        if (await FreshFilesAsync(composer) is { } send) return send;
        var (files, places) = FilesWithPlaces(State, composer);
        return await WriteAsync("", null, agent, null, null, files, null, null, null, places, null, null, words);
    }

    /// <summary>
    /// Returns true only when the text was sent or queued exactly as given. Blank text or an agent
    /// that cannot chat returns false without writing.
    /// </summary>
    public async Task<bool> SayAsync(string agent, string text)
    {
        if (State.Fleet?.CanChat(agent) != true || text.Trim().Length == 0) return false;
        var sent = await WriteAsync(text, null, agent, null, null, null, null, null, null, null, null, null, null);
        var now = State;
        if (now.StorageError is not null) return false;
        // A null result from `WriteAsync` counts as success only when nothing is pending and no
        // send error is recorded.
        if (sent is null) return now.Pending is null && now.SendError is null;
        // Otherwise the message must be the pending request: a plain chat with no refusal, need or
        // command, addressed to this agent and carrying the trimmed text.
        return now.Pending is { Refusal: null, NeedId: null, Command: null, Recipient: var recipient, Text: var pendingText } && recipient == agent && pendingText == text.Trim();
    }

    public Task<string?> AnswerAsync(long need, string? text = null)
    {
        // With no explicit text, the saved answer draft for the need is used, falling back to an
        // empty string.
        var answer = text ?? ImmutableDictionary.GetValueOrDefault(State.AnswerDrafts, need, "");
        return State.HoldsKey(KeyHold.Answer(need), answer)
            ? NoWrite : AnswerNeedAsync(need, answer, null, State.PressedOn(need), null);
    }

    /// <summary>
    /// Re-uploads this composer's staged files that need it before a send. `picked` records the
    /// request ids at the start, and `Cancelled` reports when the staged list has changed across an
    /// await, which ends the pass with "".
    /// </summary>
    private async Task<string?> FreshFilesAsync(string composer)
    {
        var read = State;
        var here = read.FilesPlace;
        if (here is null || read.Fleet is not { } fleet) return null;
        var picked = (read.Staged.GetValueOrDefault(composer) ?? ValueList<StagedFile>.Empty).Select(f => f.RequestId).ToList();
        bool Cancelled() => !(State.Staged.GetValueOrDefault(composer) ?? ValueList<StagedFile>.Empty).Select(f => f.RequestId).SequenceEqual(picked);
        var away = FilesOnTheirWay(read, composer);
        foreach (var listed in read.Staged.GetValueOrDefault(composer) ?? ValueList<StagedFile>.Empty)
        {
            var now = State;
            var fresh = now.Staged.GetValueOrDefault(composer)?.FirstOrDefault(f => f.RequestId == listed.RequestId);
            if (fresh is null) return "";
            // Skips files that are uploading now or already attached to a queued outbox request.
            if (now.Uploading.Contains(fresh.RequestId) || fresh.Id is { } id && away.Contains(id)) continue;
            // Skips a file with no hub copy unless its failure is the connection-changed message,
            // and skips a hub copy held at the current place and no older than `UploadStaysFor`.
            // Stale copies, or copies at another place, go on to upload.
            if ((fresh.File is not null || fresh.Failure != "Not sent. The hub connection changed.") &&
                (fresh.File is not { } kept || fresh.Place == here && fleet.Time - kept.Created <= StoreState.UploadStaysFor)) continue;
            // Stops when the files place has moved since the pass began.
            if (State.FilesPlace != here) return "Not sent. The hub connection changed.";
            var cleared = false;
            // Clears the failure and retry time. `cleared` stays false when the file has vanished,
            // and that file is skipped.
            Update(x =>
            {
                var s = Change(x, composer, fresh.RequestId, f => f with { Failure = null, RetryBy = null });
                cleared = s != x;
                return s;
            });
            if (!cleared) continue;
            KeepStaged();
            // An upload error message is returned as the send's result.
            if (await UploadAsync(composer, fresh.RequestId) is { } d) return d;
            if (Cancelled()) return "";
        }
        if (Cancelled()) return "";
        var after = State;
        // When files are still in progress, their wait words are returned so the send waits.
        if (after.FilesWait(composer)) return after.FileWaitWords(composer)?.Words;
        var still = FilesOnTheirWay(after, composer);
        // Reports a connection change when any file still carries that failure and is not already
        // on a queued request.
        return after.Staged.GetValueOrDefault(composer) is { } list && list.Any(f =>
            f.Failure == "Not sent. The hub connection changed." && !(f.Id is { } id && still.Contains(id)))
            ? "Not sent. The hub connection changed." : null;
    }

    /// <summary>
    /// Returns two parallel lists in the same order: the hub ids of files not already queued, and
    /// the place of each.
    /// </summary>
    private static (IReadOnlyList<long> Ids, IReadOnlyList<string> Places) FilesWithPlaces(StoreState s, string composer)
    {
        var away = FilesOnTheirWay(s, composer);
        var listed = (s.Staged.GetValueOrDefault(composer) ?? ValueList<StagedFile>.Empty)
            .Where(f => f.IsOnHub && !away.Contains(f.Id!.Value)).ToList();
        return (listed.Select(f => f.Id!.Value).ToList(), listed.Select(f => f.Place).ToList());
    }

    /// <summary>
    /// Collects attachment ids from queued outbox requests without a command whose composer key
    /// matches; a null recipient counts as "manager".
    /// </summary>
    private static HashSet<long> FilesOnTheirWay(StoreState s, string composer) =>
        s.OutboxRequests.Where(p => p.Command == null && (p.NeedId is { } n ? "need:" + n : "agent:" + (p.Recipient ?? "manager")) == composer)
            .SelectMany(p => p.Attachments).ToHashSet();

    public void Press(long need, int choice) => _ = PressAsync(need, choice);

    private Task PressAsync(long need, int choice)
    {
        // A choice that takes no action returns at once without writing.
        var republish = State.Fleet?.Needs.FirstOrDefault(n => n.Id == need)?.NoAction(choice) == true;
        if (republish) return Task.CompletedTask;
        if (State.CanWrite(OutboxScope.Need(need), clock.Now))
        {
            Update(x => WaitBrowseDropped(x, need));
            return SendChoiceAsync(need, choice);
        }
        // When an unsent wait exists for the need, the press is held rather than polled.
        if (State.WaitsUnsent(need))
        {
            HoldPress(need, choice);
            return Task.CompletedTask;
        }
        // Otherwise the owner is told the press was not delivered or was refused, and a background
        // poll starts.
        Update(x => x.PressBrowseDropped ? x.WithMessage(PressWords.ChoiceNotDelivered) : x with { Failure = PressWords.PressRefused });
        var cancel = new CancellationTokenSource();
        var token = cancel.Token;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            // Only one poll runs per need; a second press returns the first one's task and its own
            // choice is not used.
            if (pressWaits.TryGetValue(need, out var existing))
            {
                cancel.Dispose();
                return existing.Done;
            }
            pressWaits[need] = (cancel, done.Task);
        }
        // Hub and database are captured so the poll stops if either changes.
        var hub = State.Hub;
        var database = State.Fleet?.Db;
        _ = Task.Run(async () =>
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The poll checks every `IdentityWait` and ends after `SettlementRecheck`. The
                // finally block frees the slot and completes `done` even when cancelled.
                timeout.CancelAfter(settings.AttemptTiming.SettlementRecheck);
                while (!timeout.Token.IsCancellationRequested)
                {
                    await Task.Delay(settings.IdentityWait, timeout.Token);
                    var now = State;
                    if (now.Hub != hub || now.Fleet?.Db != database) break;
                    if (now.CanWrite(OutboxScope.Need(need), clock.Now))
                    {
                        await SendChoiceAsync(need, choice);
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally { lock (gate) { pressWaits.Remove(need); } done.TrySetResult(); }
        });
        return done.Task;
    }

    public void Reply(long need, string words) => _ = ReplyGoes(need, words);
    /// <summary>
    /// Later replies overwrite the words in `replyWaits`. Only the first starts
    /// `AnswerWhenWritableAsync`, which presumably reads the latest stored words.
    /// </summary>
    private Task ReplyGoes(long need, string words)
    {
        words = words.Trim();
        WriteDraft(need, words);
        bool first;
        lock (gate)
        {
            first = !replyWaits.ContainsKey(need);
            replyWaits[need] = words;
        }
        return first ? AnswerWhenWritableAsync(need, State.Hub, State.Fleet?.Db) : Task.CompletedTask;
    }

    private Task<string?> SendChoiceAsync(long need, int choice)
    {
        var n = State.Fleet?.Needs.FirstOrDefault(x => x.Id == need);
        // Rejects unknown needs, out-of-range choices and no-action choices.
        if (n is null || choice < 0 || choice >= n.Choices.Count || n.NoAction(choice)) return NoWrite;
        var cards = CardQuestions.Drawn(State, n);
        // With drawn card questions, a write happens only if this choice ends the cards and
        // nothing has been pressed on the need yet.
        if (cards is { Count: > 0 })
        {
            return CardQuestions.Ends(cards, choice) && State.PressedOn(need).Count == 0
                ? WriteAsync(CardQuestions.Lines(cards, new[] { choice }, null), need, n.By, choice, null, null, null, null, null, null, null, null, null)
                : NoWrite;
        }
        return WriteAsync(n.Choices[choice], need, n.By, choice, null, null, null, null, null, null, null, null, null);
    }

    public Task<string?> TickAsync(long need, IReadOnlyCollection<int> choices)
    {
        var item = State.Fleet?.Needs.FirstOrDefault(n => n.Id == need);
        // Only combinable needs accept ticks, and every index must be in range and take an action.
        if (item is not { Combines: true } || choices.Count == 0 || choices.Any(choice => choice < 0 || choice >= item.Choices.Count)
            || choices.Any(c => item.NoAction(c))) return NoWrite;
        // Text follows ascending index order, so ticks {2, 0} give Choices[0] + "; " + Choices[2];
        // the id list keeps the given order.
        var text = string.Join("; ", choices.Order().Select(choice => item.Choices[choice]));
        return WriteAsync(text, need, item.By, null, choices.Select(c => (long)c).ToList(), null, null, null, null, null, null, null, null);
    }

    public Task<string?> ControlAsync(long task, TaskControl action) =>
        WriteAsync("", null, null, null, null, null, OwnerCommand.Control(task, action), "task_controls", null, null, null, null, null);

    public Task<string?> GuideAsync(long task, string? text = null)
    {
        var composer = "task:" + task;
        var read = State;
        string Words(StoreState s) => (text ?? ChatQuote.Compose(s.QuotesFor(composer), ImmutableDictionary.GetValueOrDefault(s.GuidanceDrafts, task, ""))).Trim();
        // The attempt comes from a cached task page, then from the fleet's task list, otherwise 0,
        // which blocks the write.
        var attempt = read.TaskPages.TryGetValue(task, out var cached) ? cached.Task.Attempt
            : read.Fleet?.Tasks.FirstOrDefault(x => x.Id == task)?.Attempt ?? 0;
        if (attempt <= 0 || Words(read).Length == 0) return NoWrite;
        return WriteAsync("", null, null, null, null, null, OwnerCommand.Steer(task, attempt), "task_steering",
            null, null, null, null, Words);
    }

    public Task<string?> TalkAsync(long need)
    {
        var words = ImmutableDictionary.GetValueOrDefault(State.ClarifyDrafts, need, "");
        // The predicate passed to `WriteAsync` compares the current clarify draft with the
        // captured words after trimming.
        return State.HoldsKey(KeyHold.Talk(need), words) ? NoWrite : WriteAsync(words, null, null, null, null, null,
            OwnerCommand.Talk(need), "need_clarify",
            s => ImmutableDictionary.GetValueOrDefault(s.ClarifyDrafts, need, "").Trim() == words.Trim(),
            null, null, null, null);
    }

    public Task RetryAsync() => Retry(s => s.Pending);

    public Task RetryAsync(Guid requestId) => Retry(s => FindRequest(s, requestId));

    /// <summary>
    /// Under `gate`, a retry goes ahead only when the picked request is still the pending one in
    /// its scope, can be retried now, and `ClaimLocked` returns a nonzero claim. The version bump,
    /// then `Raise` and the drain, happen only in that case.
    /// </summary>
    private Task Retry(Func<StoreState, PendingRequest?> pick)
    {
        long replaced = 0;
        OutboxScope scope = default;
        lock (gate)
        {
            var p = pick(state);
            if (p is { } found &&
                state.PendingIn(p.Scope)?.RequestId == p.RequestId && state.CanRetry(p, clock.Now) &&
                (replaced = ClaimLocked(scope = p.Scope)) != 0)
            {
                state = WithClaims(state) with { Version = state.Version + 1 };
            }
        }
        if (replaced == 0) return Task.CompletedTask;
        Raise();
        return DrainScopeAsync(scope, replaced);
    }

    public void DiscardRefused() => Discard(s => s.Pending);

    public void DiscardRefused(Guid requestId) => Discard(s => FindRequest(s, requestId));

    /// <summary>
    /// A command's own scope wins, then the need's scope, then the chat scope for the recipient,
    /// defaulting to "manager".
    /// </summary>
    private static OutboxScope TargetScope(StoreState s, long? needId, string? recipient, OwnerCommand? command) =>
        command is not null ? command.OutboxScope
            : needId is { } need ? OutboxScope.Need(need) : s.ChatScope(recipient ?? "manager");
}
