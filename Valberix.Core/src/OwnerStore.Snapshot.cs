/*
 * BoxDraft records the text last given to or shown in an editable box, with its version, so that a
 * newer draft replaces the box only while the box still holds that text. OwnerStore's snapshot
 * reading fetches a hub snapshot and checks whether the database changed. It then decides whether
 * kept rows, ended blocks and cursor pages survive, updates state, and writes a non-empty body to
 * snapshot.json. Two loops poll every 250 ms until a need's outbox scope can be written. They give
 * up when the hub, database, need or draft changes, or when the delay is cancelled.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Valberix.Core;

public sealed class BoxDraft
{
    private string given = "";
    private long givenAt;
    public bool Gone { get; set; }
    /// <summary>
    /// Line endings are normalized before comparing, so "a\r\nb" equals "a\nb". The give callback
    /// runs only for changed text, and the version it returns becomes givenAt.
    /// </summary>
    public void Give(string text, Func<string, long> give)
    {
        text = Lines(text);
        if (Gone || text == given) return;
        var version = give(text);
        given = text;
        givenAt = version;
    }
    public void Showed(string text, long version) { given = Lines(text); givenAt = version; }
    public string Take(string box, string draft, long version)
    {
        string show;
        // The assignment inside the condition runs only when not Gone. A non-null result is
        // recorded as the new given text at the draft's version.
        if (Gone || (show = Shows(Lines(box), given, givenAt, Lines(draft), version)) is null)
        {
            return null;
        }
        Showed(show, version);
        return show;
    }
    /// <summary>
    /// A draft shows only if it is newer than the last given version, differs from that text, and
    /// the box still holds it unedited. With givenAt 3 and version 5, box "x", given "x" and draft
    /// "y" give "y"; box "xz" gives null.
    /// </summary>
    public static string Shows(string box, string given, long givenAt, string draft, long version) =>
        version > givenAt && draft != given && box == given ? draft : null;
    public static string Lines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');
}

public sealed partial class OwnerStore : IAsyncDisposable
{
    private enum PeerReading
    {
        Peer,
        Other,
        NoNetwork,
    }

    private async Task<SnapshotReading> FullSnapshotAsync(Uri hub)
    {
        var reading = await client.SnapshotAsync(hub, key, null, null, default);
        // ResetsCursor makes ReadSnapshotAsync reread pages when the snapshot was taken without a
        // database.
        return reading is null ? null : reading with { ResetsCursor = true };
    }

    private async Task ReadSnapshotAsync(Uri requested)
    {
        var current = State;
        // No database is sent until a previous read exists.
        var database = current.LastRead is null ? null : current.Fleet?.Db;
        var reading = await StateReadingAsync(requested, current.Fleet, database, etag);
        if (reading is null)
        {
            Update(items => NoSnapshot(items));
            return;
        }
        // State can change during the await. A disposed store or a different hub discards this
        // reading.
        if (disposed || State.Hub != requested)
        {
            return;
        }
        // When no fleet is loaded, the database kept from the last reading is the comparison.
        var otherDatabase = (State.Fleet?.Db ?? keptDatabase) != reading.Snapshot.Db;
        if (otherDatabase)
        {
            ForgetGeneration(true);
        }
        KeptRows kept;
        bool stale;
        // An empty body counts as kept and not stale. Nothing is saved, settled or written to disk
        // for it.
        if (reading.Body.Length == 0)
        {
            kept = KeptRows.Kept;
            stale = false;
        }
        else
        {
            (kept, stale) = SaveStateSnapshot(requested, reading);
        }
        if (kept != KeptRows.Kept)
        {
            Update(items => items.Ended is null ? items : items with { Ended = null });
            ForgetEndedBlocks();
        }
        // Within the same database, lost rows reset the cursor pages, while a reset request or
        // stale rows reread them. After a database change, neither branch runs.
        if (!otherDatabase && kept != KeptRows.Kept)
        {
            ResetCursorPages();
        }
        else if (!otherDatabase && (reading.ResetsCursor | stale))
        {
            ReadPagesAgain();
        }
        keptDatabase = reading.Snapshot.Db;
        etag = reading.ETag;
        var now = clock.Now;
        Update(items => WithSnapshot(items, reading, now));
        DropPastLaters();
        if (reading.ChatWindows?.Count > 0)
        {
            KeepChats();
        }
        if (reading.Body.Length != 0)
        {
            lock (stateGate)
            {
                stateDB?.Settle();
            }
        }
        Notify(requested, reading.Snapshot);
        LogLeftOut(reading.Snapshot);
        if (reading.Body.Length != 0)
        {
            // The time is stored as fractional Unix seconds, so 1500 ms becomes 1.5.
            Keep("snapshot.json", JsonSerializer.SerializeToUtf8Bytes(
                new KeptSnapshot(requested.ToString(), reading.ETag, now.ToUnixTimeMilliseconds() / 1000d, Convert.ToBase64String(reading.Body)),
                CoreJson.Default.KeptSnapshot));
        }
        MarkRepliesSeen();
    }

    private async Task AnswerWhenWritableAsync(long need, Uri hub, string database)
    {
        while (true)
        {
            string words;
            bool ready;
            lock (gate)
            {
                var current = state;
                if (disposed
                    || !replyWaits.TryGetValue(need, out words)
                    || current.Hub != hub
                    || current.Fleet?.Db != database
                    || current.StorageError is not null
                    || current.Fleet is null
                    || !current.Fleet.Needs.Any(item => item.Id == need)
                    || current.WaitsUnsent(need)
                    || current.AnswerDrafts.GetValueOrDefault(need, "").Trim() != words
                    || current.FilesWait("need:" + need.ToString()))
                {
                    replyWaits.Remove(need);
                    return;
                }
                // The wait is removed under the same lock that checked it, so only one pass sends
                // the answer.
                ready = current.CanWrite(OutboxScope.Need(need), clock.Now);
                if (ready)
                {
                    replyWaits.Remove(need);
                }
            }
            if (ready)
            {
                var composer = "need:" + need.ToString();
                // The predicate checks again at send time that the trimmed draft still matches and
                // that no files are waiting.
                await AnswerNeedAsync(need, words, still => still.AnswerDrafts.GetValueOrDefault(need, "").Trim() == words && !still.FilesWait(composer), null, null);
                return;
            }
            try
            {
                await clock.Delay(TimeSpan.FromMilliseconds(250), ending);
            }
            catch (OperationCanceledException)
            {
                lock (gate)
                {
                    replyWaits.Remove(need);
                }
                return;
            }
        }
    }

    private async Task WriteWhenWritableAsync(long need, long? scrub, Uri hub, string database, Func<Task<string>> write)
    {
        var scope = OutboxScope.Need(need);
        while (!disposed)
        {
            if (scrub is { } expected)
            {
                lock (gate)
                {
                    // If draftScrubs has moved past the expected value, a newer scrub has
                    // superseded this wait.
                    if (draftScrubs != expected)
                    {
                        return;
                    }
                }
            }
            var current = State;
            if (current.Hub != hub
                || current.Fleet?.Db != database
                || current.StorageError is not null
                || current.WaitsUnsent(need)
                || current.Fleet is null
                || !current.Fleet.Needs.Any(item => item.Id == need))
            {
                return;
            }
            if (current.CanWrite(scope, clock.Now))
            {
                // The loop continues only when write returned text but the scope is still not
                // writable afterward.
                if (await write() is null || State.CanWrite(scope, clock.Now))
                {
                    return;
                }
            }
            try
            {
                await clock.Delay(TimeSpan.FromMilliseconds(250), ending);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
