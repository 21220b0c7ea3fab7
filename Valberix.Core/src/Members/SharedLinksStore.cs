using System.Text.Json;
using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace Valberix.Core.Members;

/// <summary>The team-link rooms on disk: one folder per link, with its keys in the same
/// <c>ISecretBox</c> every other secret uses. One engine per link does the protocol; this class
/// reads and keeps what the engines turn into and runs the mailbox calls, on one gate that never
/// crosses an await.</summary>
public sealed partial class SharedLinksStore : ISharedLinkJoinHost, IDisposable
{
    /// <summary>
    /// The largest file ReadFile reads when no smaller limit is given: 64 MiB.
    /// </summary>
    internal const int FileMost = 64 * 1024 * 1024;
    /// <summary>
    /// At most this many waits of each kind, link and join code, are in the air at once.
    /// </summary>
    internal const int CallsMost = 2;

    private readonly object gate = new();
    private readonly string folder;
    private readonly ISecretBox box;
    private readonly SharedLinksMailboxClient mailbox;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<string>? newId;
    private readonly Dictionary<Guid, SharedLinkEngine> engines = [];
    private readonly Dictionary<Guid, SharedLink> unread = [];
    private readonly SharedLinkBoxes boxes = new();
    private readonly Dictionary<Guid, Call> calls = [];
    private readonly Dictionary<Guid, byte[]> writtenLinks = [];
    private readonly Dictionary<Guid, Dictionary<Guid, ConversationMark>> writtenConversations = [];
    private readonly Dictionary<Guid, SharedLinkSecrets> writtenSecrets = [];
    private readonly Dictionary<Guid, (bool Silent, SharedLinkDevices Devices, int Answers, int Given, (string App, string Ask)? Connect)> shown = [];
    private readonly Dictionary<Guid, (string App, string Ask)> connects = [];
    private readonly HashSet<Guid> told = [];
    private readonly HashSet<Guid> causeKept = [];
    private readonly List<Notice> notices = [];
    private byte[]? writtenNotices;
    private DateTimeOffset? unreadTried;
    private DateTimeOffset? hold;
    private DateTimeOffset? waitHold;
    private DateTimeOffset? codeHold;
    private DateTimeOffset? lastGoodWait;
    private bool failedSinceGood;
    private bool loaded;
    private int failures;
    private int codeFailures;
    private readonly List<Task> inFlight = [];
    private readonly SemaphoreSlim wake = new(0);
    private readonly object wakeGate = new();
    private readonly CancellationTokenSource stopping = new();
    private bool disposed;

    public SharedLinksStore(string folder, ISecretBox box, SharedLinksMailboxClient mailbox,
        Func<DateTimeOffset>? clock = null, Func<byte[]>? newKey = null, Func<string>? newId = null)
    {
        // A full path keeps every folder built from it absolute, whatever the working directory
        // becomes.
        this.folder = Path.GetFullPath(folder);
        this.box = box;
        this.mailbox = mailbox;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.newId = newId;
        Joins = new SharedLinkJoins(box, this, "pc", newKey);
        Joins.Changed += () => Changed?.Invoke(Snapshot());
    }

    public SharedLinkJoins Joins { get; }

    public event Action<SharedLinksSnapshot>? Changed;

    public SharedLinksSnapshot Snapshot()
    {
        lock (gate)
        {
            Load();
            // Unread links are shown with no engine behind them, and one leaving or left is
            // hidden. All are ordered by when they were made.
            var links = engines.Values.Where(engine => engine.Shown).Select(View)
                .Concat(unread.Values.Where(link => link.Phase is not (SharedLinkPhase.Leaving or SharedLinkPhase.Left))
                    .Select(link => new MemberLinkView(link.Clone(), true, null, 0, new(), null, false, false)))
                .OrderBy(view => view.Link.Made).ToList();
            var left = new List<SharedLinkLeftAlone>();
            left.AddRange(notices.Where(notice => !notice.Taken).Select(notice => notice.Left));
            return new(links, left);
        }
    }

    /// <summary>Whether the window has any member link to show.</summary>
    public bool HasMemberLinks => Snapshot().HasMemberLinks;

    // A folder counts only when its name is exactly this app's own form of its key and it is not a
    // link to somewhere else.
    private static bool IsLinkFolder(string path, out Guid id)
    {
        var name = Path.GetFileName(path);
        try
        {
            return Guid.TryParse(name, out id) && name == id.ToString("D")
                && new DirectoryInfo(path).LinkTarget is null;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            id = Guid.Empty;
            return false;
        }
    }

    /// <summary>The company's logo to draw, from this machine's own copy. Unreadable, too big, or not
    /// a logo the engine accepts reads as none.</summary>
    public byte[]? Logo(Guid id, bool large = false)
    {
        lock (gate)
        {
            Load();
            // The engine must name a logo of that size before any file is read.
            if (!engines.TryGetValue(id, out var engine) || (large ? engine.Link.Logo128 : engine.Link.Logo) is null)
                return null;
        }
        // The disk is read outside the gate. The same limit, 14 KiB large or 12 KiB small, bounds
        // both the read and the check.
        var bytes = ReadFile(Path.Combine(LinkFolder(id), large ? "logo128.png" : "logo.png"), large ? SharedLinkEngine.Logo128Bytes : SharedLinkEngine.LogoBytes);
        return bytes is not null && SharedLinkEngine.LogoPng(Convert.ToBase64String(bytes), large ? SharedLinkEngine.Logo128Bytes : SharedLinkEngine.LogoBytes) is not null ? bytes : null;
    }

    /// <summary>A member's answer to a request of theirs, if it came back (§8.5).</summary>
    public SharedLinkMessage? Answer(Guid id, string request)
    {
        lock (gate)
        {
            Load();
            return engines.TryGetValue(id, out var engine) && engine.Answers.TryGetValue(request, out var message) ? message : null;
        }
    }

    /// <summary>Whether a member's request this machine waited on lost the team's patience (§8.9).</summary>
    public bool GaveUp(Guid id, string request)
    {
        lock (gate)
        {
            Load();
            return engines.TryGetValue(id, out var engine) && engine.GivenUp.Contains(request);
        }
    }

    /// <summary>Adopts a joining Mac's hello, or says which link already holds the mailbox (§8.1).</summary>
    public Guid? Adopt(SharedLinkJoin join, DateTimeOffset now, Guid id)
    {
        Guid? taken = null;
        var adopted = Change(() =>
        {
            var engine = SharedLinkEngine.Adopt(join, now, id, newId);
            if (engine is null) return false;
            var down = engine.Secrets.Keys.BoxDown;
            // Only a link that is not over blocks. A second link on the same BoxDown gets that
            // link's id back instead of being adopted.
            var clash = engines.FirstOrDefault(pair => !pair.Value.Over && pair.Value.Secrets.Keys.BoxDown == down);
            if (clash.Value is not null) { taken = clash.Key; return false; }
            // If the keys cannot be kept nothing is adopted, and with no clash the caller gets
            // null.
            if (!WriteSecrets(id, engine.Secrets)) return false;
            // Recording what was written keeps KeepSecrets from writing the same keys again on
            // this change.
            writtenSecrets[id] = engine.Secrets.Clone();
            engine.Start(now);
            engines[id] = engine;
            return true;
        });
        // The loop is woken so a new link's first put and wait need not sit out the current sleep.
        WakeUp();
        return adopted ? id : taken;
    }

    /// <summary>Sends a member's message to the team through the link.</summary>
    public SharedSendStart Send(Guid id, string agent, string text)
        => Change(() => engines.TryGetValue(id, out var engine)
            ? engine.Send(agent, text, clock()) : new SharedSendStart(null, "unknown"), true);

    public void Drew(Guid id, string agent) => Change(() => Engine(id)?.Drew(agent));

    public void Drop(Guid id, string agent, string message) => Change(() => Engine(id)?.Drop(agent, message));

    public void Leave(Guid id) => Leave(id, clock());

    public string? LeaveCompany(Guid id) => Change(() => Engine(id)?.LeaveCompany(clock()), true);

    SharedLinkHeld ISharedLinkJoinHost.Held(Guid id)
    {
        lock (gate)
        {
            Load();
            return engines.TryGetValue(id, out var link)
                ? new(SharedLinkHeldKind.Link, link.Link.Clone())
                : new(unread.ContainsKey(id) ? SharedLinkHeldKind.Unread : SharedLinkHeldKind.Missing, null);
        }
    }

    public void Remove(Guid id)
    {
        SharedLink? link;
        lock (gate)
        {
            Load();
            // Remove does its own locking rather than going through Change, so Keep does not run.
            // The joins and window are told here, outside the gate.
            if (engines.Remove(id, out var engine)) link = engine.Link.Clone();
            else if (unread.Remove(id, out var one)) link = one.Clone();
            else return;
            Forget(id);
        }
        Joins.Gone(link, clock());
        Changed?.Invoke(Snapshot());
    }

    public void TakeLeftAlone(Guid id) => Change(() =>
    {
        var notice = notices.Find(one => one.Left.Link == id);
        if (notice is null || notice.Taken) return;
        // A notice whose link is still held is only marked taken, so Noticed does not raise it
        // again for that link. With the link gone the notice is dropped.
        if (engines.ContainsKey(id) || unread.ContainsKey(id)) notice.Taken = true;
        else notices.Remove(notice);
    });

    /// <summary>Builds a request from its fields, in their order, for the one that should send it
    /// (§8.5). Null when nobody holds the link or the operation has no fields.</summary>
    public string? Ask(Guid id, string op, IReadOnlyList<(string Key, SharedLinkJson Value)> fields)
        => Change(() => Engine(id)?.Ask(op, fields, clock()), true);

    /// <summary>Asks for a short-lived key to join with one of this Mac's apps (T19). Null when nobody
    /// holds the link.</summary>
    public string? Connect(Guid id, string app, string agent, string language)
        => Change(() =>
        {
            var request = Engine(id)?.Connect(app, agent, language, clock());
            if (request is null) return null;
            // The request is kept so View can pair the app with the answer when it arrives.
            connects[id] = (app, request);
            return request;
        }, true);

    /// <summary>Asks for the apps joined through the link; null when nobody holds the link.</summary>
    public string? Handles(Guid id) => Change(() => Engine(id)?.Handles(clock()), true);

    /// <summary>Asks the team to remove one app's join; null when nobody holds the link.</summary>
    public string? RemoveHandle(Guid id, string app) => Change(() => Engine(id)?.RemoveHandle(app, clock()), true);

    /// <summary>Asks for the joined devices (§9.A); the reply comes back through the same sweep.</summary>
    public string? ListDevices(Guid id) => Change(() => Engine(id)?.ListDevices(clock()), true);

    /// <summary>Asks for a code to join a webpage with (§9.A); null when nobody holds the link.</summary>
    public string? DeviceCode(Guid id) => Change(() => Engine(id)?.DeviceCode(clock()), true);

    /// <summary>The team's answer about the live code — still going, codes, or the end of the time
    /// (§9.A).</summary>
    public string? DeviceState(Guid id) => Change(() => Engine(id)?.DeviceState(clock()), true);

    /// <summary>Asks the team to give this machine's token in return for the code it was given (§9.B).</summary>
    public string? DeviceJoin(Guid id, string ask, string typed)
        => Change(() => Engine(id)?.DeviceJoin(ask, typed, clock()), true);

    /// <summary>Asks the team to end the live joining about itself (§9.C).</summary>
    public string? DeviceCodeEnd(Guid id) => Change(() => Engine(id)?.DeviceCodeEnd(clock()), true);

    /// <summary>Asks the team to remove one of its devices by the reference it was given (§9.C).</summary>
    public string? DeviceRemove(Guid id, string reference)
        => Change(() => Engine(id)?.DeviceRemove(reference, clock()), true);

    string? ISharedLinkJoinHost.AskWaiting(Guid id, IReadOnlyList<(string Name, SharedLinkJson Value)> fields, DateTimeOffset now)
        => Change(() => Engine(id)?.AskWaiting("accept", fields, now), true);

    SharedLinkCheck? ISharedLinkJoinHost.Confirm(Guid id, string typed, DateTimeOffset now)
        => Change(() => Engine(id)?.Confirm(typed, now), true);

    void ISharedLinkJoinHost.Remove(Guid id) => Remove(id);

    void ISharedLinkJoinHost.Leave(Guid id, DateTimeOffset now) => Leave(id, now);

    private void Leave(Guid id, DateTimeOffset now) => Change(() => Engine(id)?.Leave(now), true);

    /// <summary>Wakes a sweep that is waiting: a send, a drawn answer or a removal must not
    /// wait out a pass that slept until a retry was due.</summary>
    public void WakeUp()
    {
        // The semaphore never counts past one, so any number of wake-ups before the loop waits
        // again collapse into one early pass. Checking disposed under wakeGate keeps a late
        // wake-up from releasing a semaphore that Dispose has thrown away.
        lock (wakeGate)
            if (!disposed && wake.CurrentCount == 0) wake.Release();
    }

    /// <summary>Stops the loop. Everything that waited is woken, then nothing may move.</summary>
    public void Dispose()
    {
        lock (wakeGate)
        {
            if (disposed) return;
            // Once this is set under the gate WakeUp checks, no Release can start. The loop's wait
            // is cancelled first, and the semaphore is disposed under the same gate so no Release
            // runs into it.
            disposed = true;
        }
        stopping.Cancel();
        lock (wakeGate) wake.Dispose();
    }

    /// <summary>Serves the links until <paramref name="cancel"/> or <see cref="Dispose"/> stops it: one
    /// pass, then a wait until the next is due or something wakes it.</summary>
    public async Task RunAsync(CancellationToken cancel)
    {
        // A restart is when a sweep was likeliest to die, so one is run as soon as the loop starts
        // rather than after its first wait (T16).
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel, stopping.Token);
        while (!stop.IsCancellationRequested)
        {
            var now = clock();
            Step(now, stop.Token);
            // Sleeps until NextPass's time, or less when WakeUp releases. A stop or Dispose ends
            // the loop.
            try { await wake.WaitAsync(NextPass(now), stop.Token); }
            catch (Exception failure) when (failure is OperationCanceledException or ObjectDisposedException) { return; }
        }
    }

    /// <summary>Waits until every task a pass started has finished, including any started while
    /// waiting for the first ones.</summary>
    internal async Task SettleAsync()
    {
        while (true)
        {
            Task[] started;
            lock (gate) started = [.. inFlight];
            if (started.Length == 0) return;
            // Tasks started while these ran are caught by the next round.
            await Task.WhenAll(started);
        }
    }

    /// <summary>When the next pass is due: the soonest of the joins' own time, a link's retry, the
    /// mailbox's hold and the unread links' retry. A link with nothing to read is asked at most once
    /// an hour, a busy one at least every five seconds. A moment in the past is "now", never a sleep
    /// that spins.</summary>
    internal TimeSpan NextPass(DateTimeOffset now)
    {
        var due = Joins.NextDue(now);
        var joinTries = Joins.WaitBoxes(now);
        lock (gate)
        {
            // A time already past counts as none.
            DateTimeOffset? soonest(DateTimeOffset? time) => time > now ? time : null;
            var mailboxHold = soonest(hold);
            // Join codes count only when the joins have boxes to wait on and no code wait is in
            // the air. A wait in the air wakes the loop itself when it ends.
            DateTimeOffset? codesAt = joinTries.Count > 0 && !calls.Values.Any(call => call.Codes)
                ? new[] { soonest(codeHold), soonest(boxes.NextTry(joinTries)) }.Where(time => time.HasValue).Min()
                : null;
            // A join or code time earlier than the hold's end is pushed to it.
            var times = new[] { due, codesAt }.OfType<DateTimeOffset>()
                .Select(time => mailboxHold is { } later && later > time ? later : time).ToList();
            var active = engines.Values.Where(engine => engine.Boxes.Count > 0).ToList();
            // With no link reading a box and nothing unread, the sleep may stretch to an hour.
            // Otherwise it is capped at five seconds.
            if (active.Count == 0 && unread.Count == 0)
                return times.Count == 0 ? TimeSpan.FromHours(1) : Clamp(times.Min() - now, TimeSpan.FromHours(1));
            var joins = active.SelectMany(engine => engine.Boxes).ToHashSet(StringComparer.Ordinal);
            var all = active.Select(engine => engine.NextDue).OfType<DateTimeOffset>()
                .Select(time => time <= now && mailboxHold is { } later ? later : time)
                .Concat(times).ToList();
            all.AddRange(new[] { mailboxHold, soonest(waitHold), soonest(boxes.NextTry(joins)) }.OfType<DateTimeOffset>());
            // Unread links are tried UnreadRetry after the last try. Links never tried count from
            // now.
            if (unread.Count > 0) all.Add((unreadTried ?? now) + UnreadRetry);
            return all.Count == 0 ? TimeSpan.FromSeconds(5) : Clamp(all.Min() - now, TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// A time 10 ms past gives 0.25 s, never zero. One two hours away with links busy gives 5 s.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan wait, TimeSpan most) =>
        wait < TimeSpan.FromSeconds(0.25) ? TimeSpan.FromSeconds(0.25) : (wait > most ? most : wait);

    // One round: holds that ran out are cleared, the links and joins tick, what is due goes out,
    // and a wait is started for links and for join codes when none of its kind is held back.
    internal void Step(DateTimeOffset now, CancellationToken cancel = default)
    {
        // Holds that ran out are cleared before anything looks at them. A null hold stays null,
        // since comparing null is false.
        lock (gate) { if (hold <= now) hold = null; if (waitHold <= now) waitHold = null; if (codeHold <= now) codeHold = null; }
        TickLinks(now);
        Joins.Tick(now);
        ForgetBoxes();
        foreach (var (id, put) in DuePuts(now)) Begin(PutAsync(id, put, cancel));
        bool mayGet;
        lock (gate) mayGet = hold is not { } held || held <= now;
        if (mayGet)
        {
            // Hellos and lookups for joins go out only while the mailbox does not hold this machine back.
            foreach (var put in Joins.TakeHellos(now)) Begin(HelloAsync(put, cancel));
            foreach (var lookup in Joins.TakeFinds(now)) Begin(FindAsync(lookup, cancel));
        }
        // One wait of each kind may start per pass. More start on later passes, up to CallsMost.
        if (StartWait(now, false) is var (call, named)) Begin(WaitAsync(call, named, cancel));
        if (StartWait(now, true) is var (codeCall, codeNamed)) Begin(WaitAsync(codeCall, codeNamed, cancel));
    }

    private void Begin(Task task)
    {
        lock (gate) inFlight.Add(task);
        // Reading Exception marks a faulted task as observed, so its failure is not reported as
        // unobserved. Every finish removes the task and wakes the loop, so SettleAsync sees the
        // list shrink and the next pass is planned with what the task brought back.
        task.ContinueWith(done => { _ = done.Exception; lock (gate) inFlight.Remove(done); WakeUp(); },
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    // A box nobody reads any longer is forgotten, so the books never keep asking for it.
    private void ForgetBoxes()
    {
        var joins = Joins.Boxes();
        lock (gate)
        {
            var read = engines.Values.SelectMany(engine => engine.Boxes).Concat(joins)
                .Concat(calls.Values.SelectMany(call => call.Boxes)).ToHashSet(StringComparer.Ordinal);
            foreach (var box in boxes.Known.Where(box => !read.Contains(box)).ToList()) boxes.Forget(box);
        }
    }

    /// <summary>Puts a join's hello in its mailbox; a held mailbox tells the joins how long to wait.</summary>
    private async Task HelloAsync(SharedLinkPut put, CancellationToken cancel)
    {
        try { await mailbox.PutAsync(put.Box, put.Data, cancel); }
        catch (SharedLinksMailboxFailure failure) when (failure.Kind is MailboxFailureKind.Held)
        { Joins.Held(new HashSet<string>(StringComparer.Ordinal) { put.Box }, failure.Seconds, clock()); }
        catch (Exception failure) when (failure is SharedLinksMailboxFailure or OperationCanceledException) { }
    }

    /// <summary>Puts one of a link's writes in its mailbox. A held mailbox holds every call for the
    /// seconds it names; any other failure is left to the link, which sends again on its own steps.</summary>
    private async Task PutAsync(Guid link, SharedLinkPut put, CancellationToken cancel)
    {
        try { await mailbox.PutAsync(put.Box, put.Data, cancel); }
        catch (SharedLinksMailboxFailure failure) when (failure.Kind is MailboxFailureKind.Held)
        { lock (gate) hold = Later(hold, clock() + TimeSpan.FromSeconds(failure.Seconds)); }
        catch (Exception failure) when (failure is SharedLinksMailboxFailure or OperationCanceledException) { }
    }

    /// <summary>Asks the team for what is on its glass — one name at a time, as links do
    /// (§7.3).</summary>
    private async Task FindAsync(string lookup, CancellationToken cancel)
    {
        SharedLinkFound answer;
        try { answer = new(await mailbox.FindAsync(lookup, cancel), null); }
        catch (SharedLinksMailboxFailure failure) { answer = new(null, failure); }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { Joins.FindStopped(lookup); return; }
        catch (Exception) { answer = new(null, new(MailboxFailureKind.NoAnswer, 0, 0, null)); }
        Joins.Found(lookup, answer, clock());
    }

    private async Task WaitAsync(Guid call, Dictionary<string, long> named, CancellationToken cancel)
    {
        MailboxWait answer;
        try { answer = await mailbox.WaitAsync(named, 25, cancel); }
        catch (SharedLinksMailboxFailure failed) { WaitFailed(failed, call, clock()); return; }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { lock (gate) calls.Remove(call); return; }
        catch (Exception) { WaitFailed(new(MailboxFailureKind.NoAnswer, 0, 0, null), call, clock()); return; }
        // Took removes the call itself and skips an answer whose call is already gone. The finally
        // also drops it when Took throws, so a broken answer never keeps its boxes out of later
        // waits.
        try { Took(answer, call, clock()); }
        finally { lock (gate) calls.Remove(call); }
    }

    // A later instruction is never earlier (T16): a wait that found nothing must not ask again sooner
    // than an instruction already in force.
    private static DateTimeOffset Later(DateTimeOffset? was, DateTimeOffset until) => was is { } at && at > until ? at : until;

    private void TickLinks(DateTimeOffset now) => Change(() =>
    {
        ReadUnread(now);
        foreach (var engine in engines.Values)
        {
            var box = engine.Boxes.FirstOrDefault();
            engine.Closed(box is null ? null : boxes.ClosedSince(box), now);
            engine.Tick(now);
        }
    });

    private void ReadUnread(DateTimeOffset now)
    {
        // Unread links are tried at most once per UnreadRetry.
        if (unread.Count == 0 || unreadTried is { } at && now - at < UnreadRetry) return;
        unreadTried = now;
        foreach (var (id, link) in unread.ToList())
        {
            var engine = EngineFor(link, now);
            if (engine is null) continue;
            unread.Remove(id);
            engines[id] = engine;
        }
    }

    private List<(Guid Link, SharedLinkPut Put)> DuePuts(DateTimeOffset now) => Change(() =>
    {
        var touches = new List<(Guid, SharedLinkPut)>();
        if (hold is { } held && held > now) return touches;
        // Ordered by id so links are served in the same order every pass.
        foreach (var (id, engine) in engines.OrderBy(pair => pair.Key))
        {
            // A link leaving for a cause sends nothing until that cause has been handed on.
            if (engine.Link is { Phase: SharedLinkPhase.Leaving, LeaveWhy: not null } && !told.Contains(id)) continue;
            if (engine.TakePut(now) is { } touch) touches.Add((id, touch));
        }
        return touches;
    });

    /// <summary>
    /// An empty answer that comes back within FastEnd holds that kind of wait for FastPause. A wait
    /// begun at t that returns empty at t+0.4 s lets no new wait of its kind start before t+5.4 s.
    /// </summary>
    internal static readonly TimeSpan FastEnd = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan FastPause = TimeSpan.FromSeconds(5);

    private (Guid Call, Dictionary<string, long> Named)? StartWait(DateTimeOffset now, bool codes)
    {
        var joins = codes ? Joins.WaitBoxes(now) : null;
        int kind;
        DateTimeOffset? at;
        lock (gate)
        {
            kind = calls.Values.Count(call => call.Codes == codes);
            at = codes ? codeHold : waitHold;
            if ((hold is { } held && held > now) || (at is { } held2 && held2 > now) || kind >= CallsMost)
                return null;
            // A join box that a link already reads is asked for by the link's own wait.
            var links = engines.Values.SelectMany(engine => engine.Boxes).ToHashSet(StringComparer.Ordinal);
            // Link waits ask for every box a link reads. Code waits ask only for join boxes that
            // no link reads.
            IEnumerable<string> asking = joins is null ? links : joins.Where(box => !links.Contains(box));
            // Boxes already named by a wait in the air are left out, so no box is asked for by two
            // waits at once.
            var named = boxes.ToWait(asking.Except(calls.Values.SelectMany(call => call.Boxes)), now);
            // At most 256 boxes go in one wait, the first in ordinal order. With 300 boxes the
            // last 44 are left for the next call of this kind, up to CallsMost in the air.
            foreach (var box in named.Keys.OrderBy(name => name, StringComparer.Ordinal).Skip(256).ToList())
                named.Remove(box);
            if (named.Count == 0) return null;
            var id = Guid.NewGuid();
            calls[id] = new(named.Keys.ToHashSet(StringComparer.Ordinal), now, codes);
            return (id, named);
        }
    }

    private void Took(MailboxWait answer, Guid call, DateTimeOffset now)
    {
        var heard = Change(() =>
        {
            if (!calls.Remove(call, out var made)) return null;
            // boxes.Start is null until a first answer is taken, so the first answer after
            // start-up never counts as the mailbox starting over.
            var moved = boxes.Start is not null && boxes.Start != answer.Start;
            var fast = answer.Messages.Count == 0 && now - made.At < FastEnd;
            if (made.Codes)
            {
                // A restart seen by a code wait is remembered for the link waits, so the next good
                // link wait starts its links over too.
                if (moved) failedSinceGood = true;
                boxes.Took(answer, made.Boxes, now);
                codeFailures = 0;
                if (fast) codeHold = now + FastPause;
                return answer.Messages.Where(message => made.Boxes.Contains(message.Box)).ToList();
            }
            // A wait after a failure, after the mailbox started over, or after a long gap may have
            // missed messages, so every link it read starts over.
            var missed = failedSinceGood || moved || lastGoodWait is { } steady && now - steady > ConnectedGap;
            boxes.Took(answer, made.Boxes, now);
            lastGoodWait = now;
            failedSinceGood = false;
            failures = 0;
            if (fast) waitHold = now + FastPause;
            if (missed)
                foreach (var engine in engines.Values.Where(engine => engine.Boxes.Overlaps(made.Boxes)))
                    engine.Start(now);
            foreach (var message in answer.Messages.Where(message => made.Boxes.Contains(message.Box)))
                engines.Values.FirstOrDefault(engine => engine.Boxes.Contains(message.Box))?.Received(message.Data, now);
            return null;
        });
        if (heard is not null) Joins.Received(heard, now);
    }

    private void WaitFailed(SharedLinksMailboxFailure failure, Guid call, DateTimeOffset now)
    {
        IReadOnlySet<string>? heldCodes = null;
        Change(() =>
        {
        if (!calls.Remove(call, out var made)) return;
        if (failure.Kind is MailboxFailureKind.Closed)
        {
            boxes.AllClosed(made.Boxes, now);
            if (!made.Codes) failedSinceGood = true;
            return;
        }
        if (made.Codes)
        {
            // A held code wait is handed to the joins, which keep their own pause; any other failure
            // backs off in the engines' steps.
            if (failure.Kind is MailboxFailureKind.Held) heldCodes = made.Boxes;
            else
            {
                // The index stops at the last step: the first failure waits Waits[0], the second
                // Waits[1], and every failure after that the last one. A good code wait resets the
                // count to 0.
                var step = SharedLinkEngine.Waits[Math.Min(codeFailures++, SharedLinkEngine.Waits.Count - 1)];
                // A hold that already reaches further is kept, never shortened.
                codeHold = codeHold is { } at && at > now + step ? at : now + step;
            }
            return;
        }
        failedSinceGood = true;
        // A held reply takes its length from the mailbox's own seconds. Any other failure walks
        // the same steps as code waits, counted by failures, which a good link wait resets.
        if (failure.Kind is MailboxFailureKind.Held)
            hold = Later(hold, now + TimeSpan.FromSeconds(failure.Seconds));
        else
        {
            var step = SharedLinkEngine.Waits[Math.Min(failures++, SharedLinkEngine.Waits.Count - 1)];
            hold = hold is { } held && held > now + step ? held : now + step;
        }
        });
        if (heldCodes is not null) Joins.Held(heldCodes, failure.Seconds, now);
    }

    /// <summary>A good wait this long after the last one may have missed messages, so the links it
    /// reads start over.</summary>
    internal static readonly TimeSpan ConnectedGap = TimeSpan.FromSeconds(60);

    /// <summary>How long a link whose keys could not be read waits before it is tried again.</summary>
    internal static readonly TimeSpan UnreadRetry = TimeSpan.FromSeconds(60);

    /// <summary>One wait in the air: the boxes it asks for, when it began, and whether it is for join
    /// codes.</summary>
    private sealed record Call(IReadOnlySet<string> Boxes, DateTimeOffset At, bool Codes);

    private sealed class Notice
    {
        public Notice(SharedLinkLeftAlone left) => Left = left;

        public SharedLinkLeftAlone Left { get; }

        public bool Taken { get; set; }
    }

    private SharedLinkEngine? Engine(Guid id) => engines.GetValueOrDefault(id);

    private MemberLinkView View(SharedLinkEngine engine)
    {
        SharedLinkConnect? connect = null;
        if (connects.TryGetValue(engine.Link.Id, out var pending))
            connect = new(pending.App, pending.Ask, engine.Answers.GetValueOrDefault(pending.Ask));
        // While checking, the view carries three less the wrong tries, so one wrong try gives 2.
        // Any other phase gives 0.
        return new(engine.Link.Clone(), engine.Silent, engine.Number,
            engine.Link.Phase == SharedLinkPhase.Checking ? 3 - engine.Secrets.Wrong : 0,
            engine.Devices, connect, engine.Link.Logo is not null, engine.Link.Logo128 is not null);
    }

    // The folder is named for the link's key rather than the company's id: two links can hold the same
    // company, and each is kept on its own.
    private string LinkFolder(Guid id) => Path.Combine(folder, id.ToString("D"));

    private static string SecretName(Guid id) => "member-links/" + id.ToString("D");

    private SharedLinkEngine? EngineFor(SharedLink link, DateTimeOffset now)
    {
        byte[]? bytes;
        try { bytes = box.Read(SecretName(link.Id)); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
        if (bytes is not null)
        {
            var keys = SharedLinkFiles.DecodeSecrets(bytes);
            // The raw bytes are wiped whether or not they decode. Keys that do not decode also
            // leave the link unread.
            CryptographicOperations.ZeroMemory(bytes);
            if (keys is null) return null;
            // Recorded as written so KeepSecrets does not write back keys it just read.
            writtenSecrets[link.Id] = keys.Clone();
            var built = SharedLinkEngine.Kept(link, keys, newId);
            built.Start(now);
            return built;
        }
        // A closed link's keys do not come back (§6.2) — without them there is nothing it can open.
        if (link.Phase is not (SharedLinkPhase.Left or SharedLinkPhase.Refused or SharedLinkPhase.Again or SharedLinkPhase.Ended or SharedLinkPhase.Failed or SharedLinkPhase.Waiting))
            link.Phase = link.Phase is SharedLinkPhase.Leaving ? SharedLinkPhase.Left : SharedLinkPhase.Waiting;
        return SharedLinkEngine.Kept(link, new([], [], [], null, 0, false), newId);
    }

    private void Load()
    {
        // loaded is set before the folder is read, so Load runs once even if it fails partway.
        if (loaded) return;
        loaded = true;
        if (!Directory.Exists(folder)) return;
        // Every engine built here starts from the same moment.
        var restarted = clock();
        foreach (var path in Directory.EnumerateDirectories(folder))
        {
            if (!IsLinkFolder(path, out var id)) continue;
            var bytes = ReadFile(Path.Combine(path, "link.json"));
            if (bytes is null) continue;
            SharedLink link;
            try { link = SharedLinkFiles.DecodeLink(bytes); }
            catch (Exception failure) when (failure is SharedLinkPhaseUnknownException or JsonException or FormatException)
            { continue; }   // from a newer version this one cannot honour — none of it is ours to answer (§6.3)
            // A link file whose id differs from its folder's name is skipped.
            if (link.Id != id) continue;
            var everything = new Dictionary<Guid, ConversationMark>();
            foreach (var file in Directory.EnumerateFiles(path, "c-*.json"))
            {
                var owned = ReadFile(file);
                // A conversation file must carry its own conversation's id in its name. Any other
                // file is skipped.
                if (owned is null || SharedLinkFiles.DecodeConversation(owned) is not var (agent, one)
                    || Path.GetFileName(file) != ConversationFile(one.Id)) continue;
                link.Conversations[agent] = one;
                everything[one.Id] = ConversationMark.Of(agent, one);
            }
            // The link as this version encodes it is recorded as written, so a link that did not
            // change is not written back.
            writtenLinks[id] = SharedLinkFiles.EncodeLink(link);
            writtenConversations[id] = everything;
            var engine = EngineFor(link, restarted);
            if (engine is not null) engines[id] = engine;
            else unread[id] = link;
        }
        // Links whose keys could not be read are tried again only a retry after the restart.
        if (unread.Count > 0) unreadTried = restarted;
        // Notices the member has not taken yet are kept across restarts.
        var kept = ReadFile(Path.Combine(folder, NoticesFile));
        if (kept is not null)
        {
            writtenNotices = kept;
            foreach (var (left, taken) in SharedLinkFiles.DecodeNotices(kept))
                if (notices.All(one => one.Left.Link != left.Link) && (!taken || engines.ContainsKey(left.Link) || unread.ContainsKey(left.Link)))
                    notices.Add(new(left) { Taken = taken });
        }
        // A link flagged LeftAlone with no notice yet gets one.
        foreach (var link in engines.Values.Select(engine => engine.Link).Concat(unread.Values)) Noticed(link);
    }

    private void Noticed(SharedLink link)
    {
        if (link.LeftAlone && notices.All(notice => notice.Left.Link != link.Id))
            notices.Add(new(new(link.Id, link.Company?.Name, link.From)));
    }

    /// <summary>Runs a change under the gate and keeps what it changed, then hands causes and links
    /// that left to the joins and tells the window outside the gate.</summary>
    private T Change<T>(Func<T> body, bool wakes = false)
    {
        T result;
        var causes = new List<(Guid, SharedLinkCause)>();
        var gone = new List<SharedLink>();
        bool shown;
        DateTimeOffset at;
        lock (gate)
        {
            Load();
            // An engine added or removed by the body counts as a change even when Keep finds none.
            var before = engines.Count;
            result = body();
            shown = Keep(causes, gone) || engines.Count != before;
            // The time the links that left are handed on with.
            at = clock();
        }
        // A leaving link's cause is handed to the joins; whether they kept it is remembered so it is
        // not handed again.
        foreach (var failed in causes)
        {
            // told is set once the cause was handed over, which lets DuePuts send for that link.
            // causeKept is set only when the joins kept it, and until then the cause is handed
            // again on every change.
            var kept = Joins.Ended(failed.Item1, failed.Item2);
            lock (gate) { told.Add(failed.Item1); if (kept) causeKept.Add(failed.Item1); }
        }
        foreach (var last in gone) Joins.Gone(last, at);
        if (wakes) WakeUp();
        // Snapshot takes the gate again, so the window is told only after this change has let it
        // go.
        if (shown) Changed?.Invoke(Snapshot());
        return result;
    }

    private void Change(Action body, bool wakes = false) => Change(() => { body(); return true; }, wakes);

    private bool Keep(List<(Guid Link, SharedLinkCause Cause)> causes, List<SharedLink> gone)
    {
        var changed = false;
        // Copied, since links that left are removed inside the loop.
        foreach (var (id, engine) in engines.ToList())
        {
            var link = engine.Link;
            Noticed(link);
            // A leaving link's cause is handed on until the joins have kept it.
            if (link.Phase == SharedLinkPhase.Leaving && link.LeaveWhy is { } cause && !causeKept.Contains(id)) causes.Add((id, cause));
            if (link.Phase == SharedLinkPhase.Left)
            {
                // A link that has left is forgotten here and handed to the joins.
                engines.Remove(id);
                Forget(id);
                gone.Add(link.Clone());
                changed = true;
                continue;
            }
            KeepSecrets(id, engine);
            changed |= KeepLogos(id, engine);
            changed |= KeepFiles(id, link);
            // The window is told when what it shows of a link changed.
            var view = (engine.Silent, engine.Devices, engine.Answers.Count, engine.GivenUp.Count,
                connects.TryGetValue(id, out var pending) ? (pending.App, pending.Ask) : ((string, string)?)null);
            if (!shown.TryGetValue(id, out var seen) || !seen.Equals(view))
            {
                shown[id] = view;
                changed = true;
            }
        }
        // KeepNotices is called before changed is looked at, so the notices file is kept on every
        // pass. Put the other way round, a pass that already changed something would skip it.
        return KeepNotices() || changed;
    }

    private bool KeepNotices()
    {
        // With no notices and no file written by this store, no file is made.
        if (notices.Count == 0 && writtenNotices is null) return false;
        var bytes = SharedLinkFiles.EncodeNotices(notices.Select(notice => (notice.Left, notice.Taken)));
        // Nothing is written when the bytes are what was written last.
        if (writtenNotices is not null && writtenNotices.AsSpan().SequenceEqual(bytes)) return false;
        // A failed write still reports a change but leaves writtenNotices as it was, so the write
        // is tried again next time.
        if (WriteFile(Path.Combine(folder, NoticesFile), bytes)) writtenNotices = bytes;
        return true;
    }

    /// <summary>Keeps a link's keys when they changed, and removes them once the link is over.</summary>
    private void KeepSecrets(Guid id, SharedLinkEngine engine)
    {
        try
        {
            if (engine.Over)
            {
                // Keys are removed only if this store wrote or read them, and only once.
                if (writtenSecrets.Remove(id)) box.Remove(SecretName(id));
                return;
            }
            if (writtenSecrets.TryGetValue(id, out var kept) && kept.SameAs(engine.Secrets)) return;
            if (WriteSecrets(id, engine.Secrets)) writtenSecrets[id] = engine.Secrets.Clone();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    /// <summary>Keeps a link's keys on this machine; the encoded bytes are wiped afterwards.</summary>
    private bool WriteSecrets(Guid id, SharedLinkSecrets secrets)
    {
        var bytes = SharedLinkFiles.EncodeSecrets(secrets);
        try { box.Write(SecretName(id), bytes); return true; }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or CryptographicException) { return false; }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>A logo is kept beside the link's own file, under its own name, and its link is pointed at that file.</summary>
    private bool KeepLogos(Guid id, SharedLinkEngine engine)
    {
        var changed = false;
        foreach (var logo in engine.LogosToKeep.ToList())
        {
            // The engine is told of a logo only after its file is written.
            if (WriteFile(Path.Combine(LinkFolder(id), logo.Large ? "logo128.png" : "logo.png"), logo.Png)) engine.KeptLogo(logo.Value, logo.Large);
            changed = true;
        }
        // A link whose company no longer names a logo keeps none behind.
        foreach (var large in new[] { false, true })
            if ((large ? engine.Link.Company?.Logo128 : engine.Link.Company?.Logo) is null && (large ? engine.Link.Logo128 : engine.Link.Logo) is not null)
            {
                DeleteFile(Path.Combine(LinkFolder(id), large ? "logo128.png" : "logo.png"));
                engine.KeptLogo(null, large);
                changed = true;
            }
        return changed;
    }

    private bool KeepFiles(Guid id, SharedLink link)
    {
        var changed = false;
        var bytes = SharedLinkFiles.EncodeLink(link);
        if (!writtenLinks.TryGetValue(id, out var kept) || !kept.AsSpan().SequenceEqual(bytes))
        {
            // A failed write still counts as a change and leaves the old bytes recorded, so the
            // next change tries again.
            if (WriteFile(Path.Combine(LinkFolder(id), "link.json"), bytes)) writtenLinks[id] = bytes;
            changed = true;
        }
        // A link with no record yet gets an empty one here.
        var everything = writtenConversations.TryGetValue(id, out var known) ? known : writtenConversations[id] = [];
        foreach (var (agent, conversation) in link.Conversations)
        {
            var mark = ConversationMark.Of(agent, conversation);
            if (everything.TryGetValue(conversation.Id, out var held) && held == mark) continue;
            if (WriteFile(Path.Combine(LinkFolder(id), ConversationFile(conversation.Id)), SharedLinkFiles.EncodeConversation(agent, conversation))) everything[conversation.Id] = mark;
            changed = true;
        }
        // A conversation the link no longer carries loses its file.
        var carried = link.Conversations.Values.Select(conversation => conversation.Id).ToHashSet();
        foreach (var dropped in everything.Keys.Where(conversation => !carried.Contains(conversation)).ToList())
        {
            DeleteFile(Path.Combine(LinkFolder(id), ConversationFile(dropped)));
            everything.Remove(dropped);
            changed = true;
        }
        return changed;
    }

    /// <summary>What was last written of a conversation, so one that has not changed is not written
    /// again.</summary>
    private sealed record ConversationMark(
        string Agent, int Count, long First, long Newest, long Seen, bool Replying, long Served, string Outbox)
    {
        /// <summary>
        /// The outbox folds into one string, "id:state:code" per entry joined by "|". A change in
        /// any entry's state or code therefore makes a new mark.
        /// </summary>
        public static ConversationMark Of(string agent, SharedConversation conversation)
            => new(agent, conversation.Messages.Count,
                conversation.Messages.Count > 0 ? conversation.Messages[0].N : 0,
                conversation.Newest, conversation.Seen, conversation.Replying, conversation.Served,
                string.Join("|", conversation.Outbox.Select(sent => $"{sent.Id}:{sent.State}:{sent.Code}")));
    }

    /// <summary>Removes everything a link holds on this machine and forgets it: its keys, its files,
    /// and what this store remembered of it.</summary>
    private void Forget(Guid id)
    {
        try { box.Remove(SecretName(id)); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or CryptographicException) { }
        writtenSecrets.Remove(id);
        writtenLinks.Remove(id);
        writtenConversations.Remove(id);
        shown.Remove(id);
        connects.Remove(id);
        told.Remove(id);
        causeKept.Remove(id);
        // Notices not yet taken outlive the link, so the member still sees them.
        notices.RemoveAll(notice => notice.Left.Link == id && notice.Taken);
        try { Directory.Delete(LinkFolder(id), true); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The file that keeps the notices about links the member was left alone in, so they
    /// survive a restart.</summary>
    internal const string NoticesFile = "left-alone.json";

    private static string ConversationFile(Guid conversation) => "c-" + conversation.ToString("D") + ".json";

    /// <summary>Writes one of the link's own files for the owner only: Windows gives a folder no POSIX
    /// mode, and a file that cannot be written says so to the caller, which keeps what it had.</summary>
    private static bool WriteFile(string path, byte[] bytes)
    {
        // The bytes go to a side file, are flushed to disk, then moved over the old file. A reader
        // finds either the old file or the whole new one.
        var fresh = path + ".new";
        try
        {
            var parent = Path.GetDirectoryName(path)!;
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(parent);
            else Directory.CreateDirectory(parent, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(fresh, options))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(fresh, path, true);
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void DeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }

    private static byte[]? ReadFile(string path, int most = FileMost)
    {
        // A file bigger than the limit, or a link to somewhere else, is not read.
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.LinkTarget is not null || info.Length > most) return null;
            return File.ReadAllBytes(path);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return null; }
    }
}
