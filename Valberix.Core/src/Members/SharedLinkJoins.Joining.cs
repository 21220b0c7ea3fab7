/*
 * Keeps the shared-link codes this device has typed and moves each one through finding its
 * mailbox, sending hellos, taking an offer, and ending as linked or ended. Each code is stored as
 * its own encrypted item in the secret box, with an index item listing the lookups. All state sits
 * behind one lock: Load reads the box lazily on first use, and every mutation runs through Change,
 * which hands the loaded dictionary to a body, writes only what differs from the last written
 * bytes, and raises Changed after a flush. Tick must run once before TakeFinds, TakeHellos, Boxes
 * and Received return anything, because they check started; the planner then cycles TakeFinds,
 * Found, TakeHellos and Received, with Held and WaitBoxes pacing the server's mailbox holds. Host
 * calls such as Held, Adopt, AskWaiting and Remove are made outside the lock, and their results
 * are folded back in by a later Change.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valberix.Core.Members;

/// The open shared-link joins for this device, one per typed code: the code's
/// key pair, the hunt for its mailbox, the hellos sent there, and the link an
/// answer opened. Kept encrypted in the secret box, one item per lookup plus an
/// index of lookups.
public sealed class SharedLinkJoins
{
    /// <summary>
    /// Each try may send at most six hellos. TakeFinds and TakeHellos stop at this count, and once
    /// it is reached Tick ends a Finding code after the last gap has passed since the final hello.
    /// </summary>
    public const int HellosMost = 6;
    /// <summary>
    /// A code counts at most three answered links in Numbered. After that, Start gives it no new
    /// try and only shows NotNow, and the eviction in Start never picks it.
    /// </summary>
    public const int NumbersMost = 3;
    /// <summary>
    /// A server hold longer than 60 seconds marks a Finding code HeldLong, and State shows such a
    /// code as NotNow. The same number is also passed to SharedLinkNames.Ok in NameFits.
    /// </summary>
    public const int FindWaitMost = 60;

    /// <summary>
    /// This one number serves two roles. It caps how many codes are kept, and it is the byte length
    /// of every key: the default newKey draws 32 random bytes, Decode rejects stored pairs of any
    /// other length, and JoinOf requires the offer's HubKey and Value to be 32 bytes.
    /// </summary>
    internal const int CodesMost = 32;
    /// <summary>
    /// Only the last gap, 60 seconds, is read here. It is the wait after the final hello before
    /// Tick ends the code, and NextDue schedules that same moment.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> HelloGaps =
        [
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(40),
            TimeSpan.FromSeconds(60),
            TimeSpan.FromSeconds(60),
        ];
    /// <summary>
    /// A Finding code whose TryFind is 23 hours old ends with NotNow on the next Tick. NextDue adds
    /// TryFind + TryLife as a due time.
    /// </summary>
    public static readonly TimeSpan TryLife = TimeSpan.FromHours(23);
    public static readonly TimeSpan CountLife = TimeSpan.FromDays(8);
    /// <summary>
    /// Tick re-adopts a kept offer for a missing link at most once per 60 seconds per link id,
    /// tracked in adoptTried. NextDue wakes a Linked code with an offer that far ahead.
    /// </summary>
    internal static readonly TimeSpan AdoptEvery = TimeSpan.FromSeconds(60);
    /// <summary>
    /// This index item holds the sorted set of lookups, including unreadable ones. Each code itself
    /// is stored under ItemName(lookup).
    /// </summary>
    internal const string IndexName = "member-join/lookups";

    private readonly ISecretBox box;
    private readonly ISharedLinkJoinHost host;
    private readonly string kind;
    private readonly Func<byte[]> newKey;
    /// <summary>
    /// Stays null until Load succeeds. It is only ever replaced whole, by Load or by Change's
    /// rollback, so readers never see a half-built dictionary.
    /// </summary>
    private Dictionary<string, SharedLinkJoinCode>? codes;
    /// <summary>
    /// Set by the first Tick whose Change could load the codes. Until then, Boxes, TakeFinds,
    /// TakeHellos and Received return nothing.
    /// </summary>
    private bool started;
    /// <summary>
    /// Guards codes and every set and dictionary below. Host calls and the Changed event run
    /// outside it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Lookups listed in the index whose item failed to read or decode. They stay in the index
    /// Write writes, and Start refuses them, so their stored items are neither overwritten nor
    /// forgotten.
    /// </summary>
    private readonly HashSet<string> unreadable = new(StringComparer.Ordinal);
    /// <summary>
    /// The last bytes stored per lookup, compared against fresh encodings so Write stores only
    /// items that differ. These arrays are owned here and wiped when replaced or removed.
    /// </summary>
    private readonly Dictionary<string, byte[]> written = new(StringComparer.Ordinal);
    /// <summary>
    /// The lookup set last written to or read from the index. Write compares the current set
    /// against it to decide whether the index needs rewriting.
    /// </summary>
    private HashSet<string> writtenIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Lookups whose item write began but was not confirmed. Write rewrites them next time even if
    /// their bytes match written.
    /// </summary>
    private readonly HashSet<string> dirty = new(StringComparer.Ordinal);
    /// <summary>
    /// Lookups handed out by TakeFinds and not yet settled by Found or FindStopped, so the same
    /// find is never handed out twice at once.
    /// </summary>
    private readonly HashSet<string> finding = new(StringComparer.Ordinal);
    /// <summary>
    /// Lookups whose mailbox was found since the last TakeHellos. Each is due one hello.
    /// </summary>
    private readonly HashSet<string> found = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts non-held find failures per lookup and indexes the SharedLinkEngine.Waits backoff. A
    /// successful find clears the count.
    /// </summary>
    private readonly Dictionary<string, int> failures = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each mailbox to the time the server's hold on it ends. WaitBoxes leaves a mailbox out
    /// until that time.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> boxHeld = new(StringComparer.Ordinal);
    /// <summary>
    /// The last adoption attempt per link id, used to pace re-adoption by AdoptEvery.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> adoptTried = [];

    internal SharedLinkJoins(
        ISecretBox box,
        ISharedLinkJoinHost host,
        string kind,
        Func<byte[]>? newKey = null
    )
    {
        // kind is sent in every hello, so it must be one of SharedLinkJoinValues.Kinds.
        if (!SharedLinkJoinValues.Kinds.Contains(kind))
            throw new ArgumentException("a device's kind is one of the four words", nameof(kind));
        this.box = box;
        this.host = host;
        this.kind = kind;
        // With no factory supplied, each call returns 32 fresh random bytes. Every pair and every
        // restarted try draws from this.
        this.newKey = newKey ?? (() => RandomNumberGenerator.GetBytes(CodesMost));
    }

    /// Raised after a change was written to the box.
    public event Action? Changed;

    /// Starts looking for a typed code, or resumes the one already kept for it.
    /// An ended code that was not refused gets a new try with a fresh pair, unless
    /// it already used up its numbers.
    public SharedLinkCodeState? Start(string code, DateTimeOffset now)
    {
        // The code must already be in the exact form SharedLinkTyped.Code yields. Any other
        // spelling returns null without touching the store.
        var typed = SharedLinkTyped.Code(code);
        if (typed.Value != code)
            return null;
        var lookup = SharedLinkJoinValues.Lookup(code);
        // Both keys are drawn before the lock is taken. The paired flag records whether a code
        // took ownership of them; if none did, they are wiped below.
        var d = newKey();
        var rD = newKey();
        var paired = false;
        var result = Change(
            codes =>
            {
                // A lookup whose stored item could not be read is never replaced, so that item is
                // not overwritten by a fresh code.
                if (unreadable.Contains(lookup))
                    return false;
                // An existing code is kept while it is not Ended, or until its KeptUntil passes.
                // An Ended code past KeptUntil is dropped here and started fresh below.
                if (codes.TryGetValue(lookup, out var existing))
                    if (existing.Step != SharedLinkJoinStep.Ended || now < existing.KeptUntil)
                    {
                        // An ended code that was not refused gets a new try with the fresh pair,
                        // unless it already has three numbered links, in which case it only shows
                        // NotNow. A refused code is returned as it is.
                        if (existing.Step == SharedLinkJoinStep.Ended && !existing.Refused)
                            if (existing.Numbered.Count >= NumbersMost)
                                existing.Line = SharedLinkCodeLine.NotNow;
                            else
                            {
                                existing.NewTry(d, rD, now);
                                paired = true;
                            }
                        // Returns true here whether or not a new try began, so the caller still
                        // reports the kept code's state.
                        return true;
                    }
                    else
                    {
                        // The expired code's pair is dropped before its entry is removed.
                        existing.DropPair();
                        _ = codes.Remove(lookup);
                    }
                // At 32 codes, room is made only by evicting an Ended, unrefused code below
                // NumbersMost, the one with the oldest TryFind first. If no code qualifies, Start
                // fails and the new keys are wiped.
                if (codes.Count >= CodesMost)
                {
                    // make room by dropping the oldest ended code that may still be retried
                    var oldest = codes
                        .Values.Where(one =>
                            one.Step == SharedLinkJoinStep.Ended
                            && !one.Refused
                            && one.Numbered.Count < NumbersMost
                        )
                        .OrderBy(one => one.TryFind)
                        .FirstOrDefault();
                    if (oldest is null)
                        return false;
                    _ = codes.Remove(oldest.Lookup);
                }
                // The new code takes ownership of d and rD, and its 23-hour TryLife counts from
                // now.
                codes[lookup] = new SharedLinkJoinCode(lookup, code)
                {
                    D = d,
                    RD = rD,
                    TryFind = now,
                };
                paired = true;
                return true;
            },
            false
        );
        if (!paired)
        {
            // the new keys were not taken: wipe them
            CryptographicOperations.ZeroMemory(d);
            CryptographicOperations.ZeroMemory(rD);
        }
        // The result is null when the box could not be loaded, and Item1 is false when the body
        // declined. Whether the write published is not checked here.
        if (result is not { Item1: true })
            return null;
        host.WakeUp();
        return State(code);
    }

    public SharedLinkCodeState? State(string code)
    {
        var lookup = SharedLinkJoinValues.Lookup(code);
        // On first use, Load may read the box here. State itself never writes.
        lock (gate)
        {
            if (!Load() || !codes!.TryGetValue(lookup, out var one))
                return null;
            // A look held longer than FindWaitMost shows as NotNow. A linked code with no link id
            // still shows Finding, and an ended code without a line shows Ended.
            return one.Step switch
            {
                SharedLinkJoinStep.Finding => one.HeldLong
                    ? new SharedLinkCodeState(
                        SharedLinkCodeStage.Line,
                        null,
                        SharedLinkCodeLine.NotNow
                    )
                    : new SharedLinkCodeState(SharedLinkCodeStage.Finding, null, null),
                SharedLinkJoinStep.Linked => one.Link is { } link
                    ? new SharedLinkCodeState(SharedLinkCodeStage.Link, link, null)
                    : new SharedLinkCodeState(SharedLinkCodeStage.Finding, null, null),
                _ => one.Line is { } line
                    ? new SharedLinkCodeState(SharedLinkCodeStage.Line, null, line)
                    : new SharedLinkCodeState(SharedLinkCodeStage.Ended, null, null),
            };
        }
    }

    /// Sends the person's acceptance on a linked code, once. On a link that is
    /// not a device's and has no person yet, <paramref name="name"/> must be a
    /// name that fits, else nothing is sent; on any other link no name is sent.
    public string? Join(Guid link, string? name, DateTimeOffset now)
    {
        // D will hold the base64url form of the linked code's RD, which is the value sent as the
        // acceptance. It is read under the lock, and the host calls come after.
        string? D;
        lock (gate)
        {
            if (!Load())
                return null;
            var one = LinkedCode(codes!, link);
            // Only a code in the Linked step whose Link equals this id is found. Any other link
            // yields no value, so nothing is sent.
            var kept = one?.RD;
            D = kept is null ? null : SharedLinkWire.B64u(kept);
        }
        if (D is null)
            return null;
        // The host's current view of the link must be a Link with a target. Otherwise nothing is
        // sent.
        var held = host.Held(link);
        if (held.Kind != SharedLinkHeldKind.Link || held.Link is not { } target)
            return null;
        // A link whose purpose is not Device and which has no Person yet needs a fitting name. On
        // every other link the name is ignored and not sent.
        var named = target.Kind.GetValueOrDefault() != SharedLinkPurpose.Device && target.Person is null;
        if (named)
        {
            if (name is null || !NameFits(name))
                return null;
        }
        var namedHere = named ? name : null;
        // The press is written before anything is sent. A second Join on the same link finds
        // Pressed set and returns null, and a write that is not published (Item2 false) also sends
        // nothing.
        var result = Change(codes =>
        {
            var one = LinkedCode(codes, link);
            var record = one?.Tries.Find(item => item.Link == link);
            if (record is null || record.Pressed)
                return false;
            // kept as well as sent, so the tick can send it again until it is answered
            record.Pressed = true;
            record.Value = D;
            record.Name = namedHere;
            return true;
        });
        if (result is not { Item1: true, Item2: true })
            return null;
        // The host's answer to the waiting request is what Join returns.
        return host.AskWaiting(
            link,
            AcceptFields(D, namedHere),
            now
        );
    }

    /// The person leaves the link.
    public void Back(Guid link, DateTimeOffset now) => host.Leave(link, now);

    /// Confirms a typed check on a link; a right one drops the link's tries.
    public SharedLinkCheck? Check(Guid link, string typed, DateTimeOffset now)
    {
        // Only a Right check clears that link's tries, and it clears them across every code. Any
        // other result is just passed back.
        var check = host.Confirm(link, typed, now);
        if (check is { Kind: SharedLinkCheckKind.Right })
            _ = Change(codes =>
            {
                foreach (var one in codes.Values)
                    _ = one.Tries.RemoveAll(item => item.Link == link);
                return true;
            });
        return check;
    }

    /// The code of the next try whose ending is still waiting to be asked about.
    public string? TakeEndedCheck()
    {
        // Takes at most one try per call: the first waiting try found while walking the codes. A
        // try already gone is removed, and any other gives up its kept code. The result is null
        // when nothing waits or the box cannot load.
        var taken = Change(codes =>
        {
            foreach (var one in codes.Values)
            {
                var record = one.Tries.Find(item => item.Waits);
                if (record is null)
                    continue;
                if (record.Gone)
                    _ = one.Tries.Remove(record);
                else
                    record.CodeKept = false;
                return one.Code;
            }
            return null;
        });
        return taken?.Output;
    }

    /// What a joiner may call themselves: a name the shared rules accept, at most
    /// 40 code points, and no numerals of any kind.
    public static bool NameFits(string name) =>
        SharedLinkNames.Ok(name, FindWaitMost)
        && SharedLinkTyped.CodePoints(name).Length <= 40
        && !name
            .EnumerateRunes()
            .Any(rune =>
            {
                // Any rune in a Unicode number category rejects the name. That covers decimal
                // digits of any script, letter numbers such as Roman numerals, and other numbers
                // such as superscripts or fractions.
                var unicode = Rune.GetUnicodeCategory(rune);
                return unicode is UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber;
            });

    /// Records why a link's try ended. Does nothing when there is no such try,
    /// or its cause is already set.
    internal bool Ended(Guid link, SharedLinkCause cause)
    {
        // The body returns true even when it has nothing to do. So Ended reports whether the write
        // was published, not whether the cause was set.
        var result = Change(codes =>
        {
            var record = TryOf(codes, link);
            if (record is null || record.Cause is not null)
                return true;
            record.Cause = cause;
            // Unpressing stops Pressed from resending this try's acceptance.
            record.Unpress();
            // Only a wrong check gives up the kept code.
            if (cause == SharedLinkCause.Wrong)
                record.CodeKept = false;
            return true;
        });
        return result?.Published == true;
    }

    /// A link is gone: its code reads the link's last state, and its try is
    /// marked gone if it still waits, else dropped.
    internal void Gone(SharedLink link, DateTimeOffset now)
    {
        _ = Change(codes =>
        {
            foreach (var one in codes.Values)
            {
                // A Linked code on this link first reads the link's final phase through Linked,
                // with a throwaway removes list. Its step therefore follows how the link ended
                // before LinkGone runs below.
                if (one.Link == link.Id && one.Step == SharedLinkJoinStep.Linked)
                    Linked(one, link, [], now);
                var record = one.Tries.Find(item => item.Link == link.Id);
                if (record is not null)
                {
                    // A try that still waits is kept and marked Gone, so TakeEndedCheck can still
                    // report it once. Otherwise the try is dropped.
                    if (record.Waits)
                    {
                        record.Gone = true;
                        record.Unpress();
                    }
                    else
                        _ = one.Tries.Remove(record);
                }
                if (one.Link == link.Id)
                    one.LinkGone(now);
            }
            return true;
        });
    }

    /// The planner's tick: carries on after a restart, ends codes that ran out,
    /// follows linked codes' links, and resends pressed acceptances.
    internal void Tick(DateTimeOffset now)
    {
        _ = Change(codes =>
        {
            // This runs only on the first Tick. Each Finding code restarts with two fresh keys but
            // keeps its original TryFind, so its 23-hour life is not reset, and each ended,
            // unrefused code drops its pair. Later ticks return at once.
            if (started)
                return false;
            // after a restart, every code still looking starts a new try
            foreach (var one in codes.Values)
                if (one.Step == SharedLinkJoinStep.Finding)
                    one.NewTry(newKey(), newKey(), now, one.TryFind);
                else if (one.Step == SharedLinkJoinStep.Ended && !one.Refused)
                    one.DropPair();
            started = true;
            return true;
        });
        // the links' state, read before the change
        var reads = new Dictionary<Guid, SharedLinkHeld>();
        // The host is asked once per link id, from copies taken under the lock, so no host call
        // runs while the lock is held.
        foreach (var copy in Kept())
        {
            if (copy.Step != SharedLinkJoinStep.Linked || copy.Link is not { } id)
                continue;
            if (!reads.ContainsKey(id))
                reads[id] = host.Held(id);
        }
        // Adoptions and removals are collected inside the change and carried out after it, outside
        // the lock.
        var adopts = new List<(Guid Id, string Lookup)>();
        var removes = new List<Guid>();
        _ = Change(codes =>
        {
            foreach (var one in codes.Values.ToList())
            {
                switch (one.Step)
                {
                    case SharedLinkJoinStep.Finding:
                        // A Finding code ends with NotNow after 23 hours, or once six hellos were
                        // sent and 60 seconds have passed since the last. For example, a sixth
                        // hello at 12:00:00 ends the code on the first tick at or after 12:01:00.
                        if (now >= one.TryFind + TryLife)
                            one.End(SharedLinkCodeLine.NotNow, now, false);
                        else if (
                            one.Hellos >= HellosMost
                            && one.LastHello is { } last
                            && now >= last + HelloGaps[^1]
                        )
                            one.End(SharedLinkCodeLine.NotNow, now, false);
                        break;
                    case SharedLinkJoinStep.Linked:
                        // A Linked code without a link id ends with no line.
                        if (one.Link is not { } target)
                        {
                            one.End(null, now, false);
                            break;
                        }
                        var held = reads.GetValueOrDefault(target);
                        if (held.Kind == SharedLinkHeldKind.Missing)
                        {
                            // a kept offer is adopted again; without one the code ends
                            if (one.Offer is not null)
                                adopts.Add((target, one.Lookup));
                            else
                                one.End(null, now, false);
                        }
                        else if (held.Kind == SharedLinkHeldKind.Link && held.Link is { } reading)
                            Linked(one, reading, removes, now);
                        break;
                    case SharedLinkJoinStep.Ended:
                        // An Ended code is deleted once KeptUntil passes, with its pair dropped
                        // first.
                        if (now >= one.KeptUntil)
                        {
                            one.DropPair();
                            _ = codes.Remove(one.Lookup);
                        }
                        break;
                }
            }
            return true;
        });
        // Each id is tried at most once per AdoptEvery. For example, an attempt at 10:00:00 skips
        // a tick at 10:00:45 and tries again at 10:01:00. The check and the stamp happen together
        // under the lock, and AdoptKept calls the host outside it.
        foreach (var (id, key) in adopts)
        {
            // paced, and off the store's change
            bool paced;
            lock (gate)
            {
                paced = !adoptTried.TryGetValue(id, out var tried) || now - tried >= AdoptEvery;
                if (paced)
                    adoptTried[id] = now;
            }
            if (paced)
                AdoptKept(key, id, now);
        }
        // These are the links that reached Again or Failed in Linked.
        foreach (var id in removes)
            host.Remove(id);
        Pressed(now);
    }

    /// A linked code follows its link's phase.
    private static void Linked(
        SharedLinkJoinCode one,
        SharedLink link,
        List<Guid> removes,
        DateTimeOffset now
    )
    {
        // a link counts against the code's numbers once its acceptance was answered
        if (link.AcceptAnswered && !one.Numbered.Contains(link.Id))
            one.Numbered.Add(link.Id);
        // The phase decides the code's fate. Active only drops the pair. Leaving or Left end the
        // code, with NotNow only when it left for Time. Refused ends it with the sender's refusal
        // and refused set. Again and Failed end it and queue the link for removal. Ended ends it
        // with no line. Any other phase leaves the code as it is.
        switch (link.Phase)
        {
            case SharedLinkPhase.Active:
                one.DropPair();
                break;
            case SharedLinkPhase.Leaving or SharedLinkPhase.Left:
                one.End(
                    link.LeaveWhy == SharedLinkCause.Time ? SharedLinkCodeLine.NotNow : null,
                    now,
                    false
                );
                break;
            case SharedLinkPhase.Refused:
                one.End(
                    new SharedLinkCodeLine(SharedLinkCodeLineKind.Refused, link.From ?? ""),
                    now,
                    true
                );
                break;
            case SharedLinkPhase.Again:
                one.End(SharedLinkCodeLine.Again, now, false);
                removes.Add(link.Id);
                break;
            case SharedLinkPhase.Failed:
                one.End(SharedLinkCodeLine.NotNow, now, false);
                removes.Add(link.Id);
                break;
            case SharedLinkPhase.Ended:
                one.End(null, now, false);
                break;
        }
    }

    /// Resends every pressed acceptance whose link is still active and not yet
    /// answered; the others are settled and unpressed.
    private void Pressed(DateTimeOffset now)
    {
        // The pressed values are copied out inside a Change; the host is then read per link
        // outside the lock.
        var held = Change(codes =>
            codes
                .Values.SelectMany(one => one.Tries)
                .Where(item => item.Pressed && item.Value is not null)
                .Select(item => (item.Link, Value: item.Value!, item.Name))
                .ToList()
        );
        var pressed = held?.Output ?? [];
        var settled = new List<Guid>();
        foreach (var (id, value, name) in pressed)
        {
            // A link the host no longer holds as a Link is skipped and stays pressed.
            if (host.Held(id) is not { Kind: SharedLinkHeldKind.Link, Link: { } link })
                continue;
            // An acceptance is resent while the link is Active and not yet answered. Any other
            // phase settles it, and all settled tries are unpressed in one later change.
            if (link.Phase == SharedLinkPhase.Active && !link.AcceptAnswered)
                _ = host.AskWaiting(id, AcceptFields(value, name), now);
            else
                settled.Add(id);
        }
        if (settled.Count > 0)
            _ = Change(codes =>
            {
                foreach (var item in codes.Values.SelectMany(one => one.Tries))
                    if (settled.Contains(item.Link))
                        item.Unpress();
                return true;
            });
    }

    /// The mailboxes of the codes still looking.
    internal IReadOnlySet<string> Boxes()
    {
        // Boxes does not call Load, so it is empty until started and loaded. Only Finding codes
        // with a pair and a mailbox count, and codes sharing a mailbox appear in the set once.
        lock (gate)
            return started && codes is not null
                ? codes
                    .Values.Where(one =>
                        one.Step == SharedLinkJoinStep.Finding
                        && one.D is not null
                        && one.Box is not null
                    )
                    .Select(one => one.Box!)
                    .ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>();
    }

    /// The mailboxes to wait on now: those not held by the server.
    internal IReadOnlySet<string> WaitBoxes(DateTimeOffset now)
    {
        // Holds ending at or before now are removed, then the mailboxes still held are subtracted.
        // For example, a hold until 12:00:30 makes the mailbox waited on again from 12:00:30.
        var held = Boxes().ToHashSet(StringComparer.Ordinal);
        lock (gate)
        {
            foreach (var key in boxHeld.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToList())
                _ = boxHeld.Remove(key);
            held.ExceptWith(boxHeld.Keys);
        }
        return held;
    }

    /// The server holds these mailboxes for some seconds: the latest hold wins,
    /// and the codes looking there wait until then.
    internal void Held(IReadOnlySet<string> boxes, int seconds, DateTimeOffset now)
    {
        var until = now + TimeSpan.FromSeconds(seconds);
        lock (gate)
            foreach (var key in boxes)
                boxHeld[key] =
                    boxHeld.TryGetValue(key, out var earlier) && earlier > until ? earlier : until;
        _ = Change(codes =>
        {
            foreach (
                var one in codes.Values.Where(one =>
                    one.Step == SharedLinkJoinStep.Finding
                    && one.Box is { } box
                    && boxes.Contains(box)
                )
            )
                one.Hold(until, seconds > FindWaitMost);
            return true;
        });
    }

    /// The lookups whose find is due, each claimed in `finding` until its
    /// result comes back.
    internal IReadOnlyList<string> TakeFinds(DateTimeOffset now)
    {
        lock (gate)
        {
            if (!started || !Load())
                return [];
            // A find is due when the code is Finding, has a pair, has sent under six hellos, has
            // reached HelloAt and any FindAfter, and is neither in flight nor already found and
            // awaiting its hello.
            var due = codes!
                .Values.Where(one =>
                    one.Step == SharedLinkJoinStep.Finding
                    && one.D is not null
                    && one.Hellos < HellosMost
                    && one.HelloAt <= now
                    && (one.FindAfter is not { } at || at <= now)
                    && !finding.Contains(one.Lookup)
                    && !found.Contains(one.Lookup)
                )
                .Select(one => one.Lookup)
                .ToList();
            // Claiming under the same lock means concurrent callers never receive the same lookup.
            finding.UnionWith(due);
            return due;
        }
    }

    /// What a find settled: a mailbox found marks the lookup ready for hellos; a
    /// held one waits for the server; any other failure backs off.
    internal void Found(string lookup, SharedLinkFound result, DateTimeOffset now)
    {
        var faults = 0;
        lock (gate)
        {
            _ = finding.Remove(lookup);
            // Success clears the failure count and queues the lookup for a hello. A Held failure
            // leaves the count alone, and any other failure adds one.
            if (result.Failure is null && result.Box is not null)
            {
                _ = failures.Remove(lookup);
                _ = found.Add(lookup);
            }
            else if (result.Failure is { Kind: not MailboxFailureKind.Held })
                faults = failures[lookup] = failures.GetValueOrDefault(lookup) + 1;
        }
        _ = Change(codes =>
        {
            if (!codes.TryGetValue(lookup, out var one) || one.Step != SharedLinkJoinStep.Finding)
                return true;
            // A held mailbox waits for the server's seconds. Any other failure backs off by
            // Waits[min(faults, Count) - 1]; with five waits, the third failure uses Waits[2] and
            // the tenth stays on Waits[4]. A result with neither a failure nor a box ends the code
            // with NotNow.
            if (result.Failure is { Kind: MailboxFailureKind.Held } held)
                one.Hold(now + TimeSpan.FromSeconds(held.Seconds), held.Seconds > FindWaitMost);
            else if (result.Failure is not null)
                one.Hold(
                    now + SharedLinkEngine.Waits[Math.Min(faults, SharedLinkEngine.Waits.Count) - 1],
                    false
                );
            else if (result.Box is { } box)
            {
                one.Box = box;
                one.FindAfter = null;
                one.HeldLong = false;
                // FirstFind is set only by the first successful find over all of a code's tries.
                // JoinOf prefers it over TryFind.
                one.FirstFind ??= now;
            }
            else
                one.End(SharedLinkCodeLine.NotNow, now, false);
            return true;
        });
    }

    /// A find that stopped without a result is no longer claimed.
    internal void FindStopped(string lookup)
    {
        lock (gate)
            _ = finding.Remove(lookup);
    }

    /// The hellos due to the mailboxes found since the last call.
    internal IReadOnlyList<SharedLinkPut> TakeHellos(DateTimeOffset now)
    {
        HashSet<string> ready;
        lock (gate)
        {
            if (!started || found.Count == 0)
                return [];
            // The found set is copied and cleared in one step, so each successful find yields at
            // most one hello.
            ready = [.. found];
            found.Clear();
        }
        var hellos = Change(codes =>
        {
            var hellos = new List<SharedLinkPut>();
            foreach (var one in codes.Values.Where(one => ready.Contains(one.Lookup)))
            {
                // Codes that changed since their find, or that lack a pair or mailbox, are skipped
                // and get no hello.
                if (
                    one.Step != SharedLinkJoinStep.Finding
                    || one.Hellos >= HellosMost
                    || one.D is null
                    || one.RD is null
                    || one.Box is null
                )
                    continue;
                if (SharedLinkWire.PublicKey(one.D) is not { } pub)
                    continue;
                // The hello carries the code, the public key, a commitment over the public key and
                // RD, and this device's kind. It goes to the code's mailbox under the label
                // "hello".
                hellos.Add(
                    new SharedLinkPut(
                        one.Box,
                        SharedLinkJoinValues.Hello(
                            one.Code,
                            pub,
                            SharedLinkJoinValues.Commit(pub, one.RD),
                            kind
                        ),
                        "hello"
                    )
                );
                // Counting here bounds each try at six hellos, and LastHello starts Tick's final
                // wait.
                one.Hellos++;
                one.LastHello = now;
            }
            return hellos;
        });
        return hellos?.Output ?? [];
    }

    /// What the codes' mailboxes held. An offer is taken; a full answer that is
    /// not busy ends a code that is still looking with the same pair.
    internal void Received(IReadOnlyList<MailboxMessage> messages, DateTimeOffset now)
    {
        if (messages.Count == 0)
            return;
        lock (gate)
            if (!started)
                return;
        // Copies with their pairs are taken under the lock, and the matching runs outside it. The
        // finally block wipes every copied pair, even when reading throws.
        var copies = Kept(true);
        try
        {
            var pairs = copies
                .Where(one =>
                    one.Step == SharedLinkJoinStep.Finding
                    && one.Box is not null
                    && one.D is not null
                    && one.RD is not null
                )
                .ToList();
        foreach (var message in messages)
        {
            // Each message is read against every Finding code on its mailbox, using that code's
            // key, public key and commitment.
            foreach (var one in pairs.Where(one => one.Box == message.Box))
            {
                var D = one.D!;
                var RD = one.RD!;
                if (SharedLinkWire.PublicKey(D) is not { } pub)
                    continue;
                switch (
                    SharedLinkJoinValues.Read(
                        message.Data,
                        message.Own,
                        SharedLinkJoinValues.CodeKey(one.Code),
                        pub,
                        SharedLinkJoinValues.Commit(pub, RD)
                    )
                )
                {
                    case SharedLinkCodeRead.Offered o:
                        // Take checks again under the lock that the code still looks with this
                        // same pair.
                        Take(o.Offer, one.Lookup, one.Code, D, RD, now);
                        continue;
                    case SharedLinkCodeRead.Full { Busy: false }:
                        // only while still looking with the same pair
                        _ = Change(codes =>
                        {
                            if (
                                codes.TryGetValue(one.Lookup, out var current)
                                && current.Step == SharedLinkJoinStep.Finding
                                && current.D is not null
                                && current.D.AsSpan().SequenceEqual(D)
                            )
                                current.End(SharedLinkCodeLine.NotNow, now, false);
                            return true;
                        });
                        // A full answer that is busy, and any other read, change nothing.
                        break;
                    default:
                        break;
                }
            }
        }
        }
        finally
        {
            foreach (var copy in copies)
                copy.Wipe();
        }
    }

    /// When anything next is due here: a find, a hello running out, a held
    /// mailbox, a code's life, an adoption or a kept code's end.
    internal DateTimeOffset? NextDue(DateTimeOffset now)
    {
        lock (gate)
        {
            if (codes is null)
                return null;
            var dues = new List<DateTimeOffset>();
            foreach (var one in codes.Values)
                switch (one.Step)
                {
                    case SharedLinkJoinStep.Finding:
                        // A lookup that was found and awaits its hello is due at once.
                        if (found.Contains(one.Lookup))
                            dues.Add(now);
                        // The next find falls at the later of HelloAt and FindAfter. For example,
                        // HelloAt 12:00:10 with FindAfter 12:00:40 gives 12:00:40.
                        if (
                            one.Hellos < HellosMost
                            && !finding.Contains(one.Lookup)
                        )
                            dues.Add(
                                one.FindAfter is { } after && after > one.HelloAt
                                    ? after
                                    : one.HelloAt
                            );
                        if (
                            one.Hellos >= HellosMost
                            && one.LastHello is { } last
                        )
                            dues.Add(last + HelloGaps[^1]);
                        // An active server hold on the code's mailbox is due when it ends.
                        if (one.Box is { } held && boxHeld.TryGetValue(held, out var into) && into > now)
                            dues.Add(into);
                        dues.Add(one.TryFind + TryLife);
                        break;
                    case SharedLinkJoinStep.Linked:
                        // A Linked code with a kept offer wakes after AdoptEvery for a possible
                        // re-adoption, and every other step wakes at KeptUntil.
                        if (one.Offer is not null)
                            dues.Add(now + AdoptEvery);
                        break;
                    default:
                        dues.Add(one.KeptUntil);
                        break;
                }
            // The result is the earliest due time, or null when no code has one or the codes were
            // never loaded.
            return dues.Count > 0 ? dues.Min() : null;
        }
    }

    /// Takes an offer for a code still looking with the same pair: the code
    /// becomes linked under a new link id, and the host adopts the join.
    private void Take(
        SharedLinkOffer offer,
        string lookup,
        string code,
        byte[] d,
        byte[] rD,
        DateTimeOffset now
    )
    {
        // FirstFind is read under the lock, falling back to TryFind, or to now if the code has
        // gone.
        DateTimeOffset firstFind;
        lock (gate)
            firstFind = codes!.TryGetValue(lookup, out var current)
                ? current.FirstFind ?? current.TryFind
                : now;
        // The join is built outside the lock. An offer that yields no valid join is ignored.
        if (JoinOf(offer, code, lookup, d, rD, firstFind) is not { Valid: true } join)
            return;
        var id = Guid.NewGuid();
        // With undoUnkept set, a write that does not publish rolls the codes back, so no adoption
        // follows.
        var result = Change(
            codes =>
            {
                // The offer is taken only if the code still looks with the same D and holds no
                // offer yet. An offer for an older pair, or a second offer, is dropped.
                if (
                    !codes.TryGetValue(lookup, out var one)
                    || one.Step != SharedLinkJoinStep.Finding
                    || one.Offer is not null
                    || one.D is null
                    || !one.D.AsSpan().SequenceEqual(d)
                )
                    return false;
                // The offer bytes are kept so AdoptKept can rebuild the join later. The code moves
                // to a fresh link id with a fresh try for it.
                one.Offer = offer.Bytes;
                one.Link = id;
                one.Step = SharedLinkJoinStep.Linked;
                _ = one.Tries.RemoveAll(item => item.Link == id);
                one.Tries.Add(new SharedLinkJoinTry(id));
                return true;
            },
            true
        );
        if (result is not { Item1: true, Item2: true })
            return;
        // Stamping adoptTried here makes Tick wait AdoptEvery before any re-adoption of this link.
        lock (gate)
            adoptTried[id] = now;
        Adopted(host.Adopt(join, now, id), id);
    }

    /// Adopts a kept offer again from the code's stored state, if it still
    /// parses against the code's pair.
    private void AdoptKept(string lookup, Guid id, DateTimeOffset now)
    {
        SharedLinkJoin? join;
        // Parsing and JoinOf run under the lock against the stored pair, and only the host's Adopt
        // runs outside it.
        lock (gate)
        {
            if (codes is null || !codes.TryGetValue(lookup, out var one))
                return;
            if (one.D is not { } d || one.RD is not { } rD || one.Offer is not { } bytes)
                return;
            if (SharedLinkWire.PublicKey(d) is not { } pub)
                return;
            // An offer that no longer parses against the code's current pair is not adopted.
            if (SharedLinkOffer.Parse(bytes, pub, SharedLinkJoinValues.Commit(pub, rD)) is not { } offer)
                return;
            join = JoinOf(offer, one.Code, lookup, d, rD, one.FirstFind ?? one.TryFind);
        }
        if (join is not null)
            Adopted(host.Adopt(join, now, id), id);
    }

    /// When the host adopted the join under another link id, the codes and
    /// tries follow that id.
    private void Adopted(Guid? made, Guid id)
    {
        // When the host returns null or the same id, nothing changes. Otherwise every code and try
        // on the old id moves to the new one.
        if (made is not { } other || other == id)
            return;
        _ = Change(codes =>
        {
            foreach (var one in codes.Values)
            {
                if (one.Link == id)
                    one.Link = other;
                foreach (var item in one.Tries.Where(item => item.Link == id))
                    item.Link = other;
            }
            return true;
        });
    }

    private static SharedLinkJoin? JoinOf(
        SharedLinkOffer offer,
        string code,
        string lookup,
        byte[] d,
        byte[] rD,
        DateTimeOffset firstFind
    )
    {
        // The offer's hub key and value must be 32 bytes each, and d must yield a public key.
        // Otherwise no join is built.
        if (
            offer.HubKey.Length != CodesMost
            || offer.Value.Length != CodesMost
            || SharedLinkWire.PublicKey(d) is not { } pub
        )
            return null;
        var commit = SharedLinkJoinValues.Commit(pub, rD);
        // ts is derived from the code's Cs value, the public key, the commitment, both offer keys
        // and the offer's hash. It feeds the link key below.
        var ts = SharedLinkJoinValues.Ts(
            SharedLinkJoinValues.Cs(code),
            pub,
            commit,
            offer.HubKey,
            offer.Value,
            SharedLinkJoinValues.OfferHash(offer.Bytes)
        );
        if (SharedLinkJoinValues.LinkKey(ts, d, pub, offer.HubKey) is not { } key)
            return null;
        // [.. rD] copies rD, so the join owns its own array apart from the code's.
        return SharedLinkJoin.Of(offer, ts, key, pub, [.. rD], firstFind, lookup);
    }

    /// <summary>
    /// The acceptance always carries the value, and carries the name only when one was given.
    /// </summary>
    private static List<(string Name, SharedLinkJson Value)> AcceptFields(string value, string? name)
    {
        var fields = new List<(string Name, SharedLinkJson Value)> { ("value", SharedLinkJson.Text(value)) };
        if (name is not null)
            fields.Add(("name", SharedLinkJson.Text(name)));
        return fields;
    }

    /// <summary>
    /// Returns the first try on this link across all codes.
    /// </summary>
    private static SharedLinkJoinTry? TryOf(
        Dictionary<string, SharedLinkJoinCode> codes,
        Guid link
    ) => codes.Values.SelectMany(one => one.Tries).FirstOrDefault(item => item.Link == link);

    /// <summary>
    /// Only a code in the Linked step matches, even if an ended code still names the link.
    /// </summary>
    private static SharedLinkJoinCode? LinkedCode(
        Dictionary<string, SharedLinkJoinCode> codes,
        Guid link
    ) => codes.Values.FirstOrDefault(one => one.Link == link && one.Step == SharedLinkJoinStep.Linked);


    /// A memory-only copy of the kept codes, with their pairs when asked.
    private List<CodeCopy> Kept(bool pairs = false)
    {
        // The copies are taken under the lock. Pairs are copied with ToArray only when asked, and
        // the caller must wipe them. The result is empty when the box cannot load.
        lock (gate)
            return Load()
                ? codes!
                    .Values.Select(one => new CodeCopy(
                        one.Lookup,
                        one.Code,
                        one.Step,
                        one.Box,
                        one.Link,
                        pairs ? one.D?.ToArray() : null,
                        pairs ? one.RD?.ToArray() : null
                    ))
                    .ToList()
                : [];
    }

    /// <summary>
    /// Every mutation goes through here. It returns null when the box cannot load; otherwise it
    /// returns the body's output and whether the write published.
    /// </summary>
    private (T Output, bool Published)? Change<T>(
        Func<Dictionary<string, SharedLinkJoinCode>, T> body,
        bool undoUnkept = false
    )
    {
        T output;
        bool published;
        bool flushed;
        lock (gate)
        {
            if (!Load())
                return null;
            // each code's bytes before the change, to restore when the write fails
            var before = undoUnkept
                ? codes!.ToDictionary(pair => pair.Key, pair => Encode(pair.Value), StringComparer.Ordinal)
                : null;
            try
            {
            output = body(codes!);
            (published, flushed) = Write();
            // On a failed write with a snapshot, every current code drops its pair, and the
            // dictionary is replaced by fresh decodes of the snapshot. Clearing flushed means no
            // Changed is raised.
            if (!published && before is not null)
            {
                var again = new Dictionary<string, SharedLinkJoinCode>(StringComparer.Ordinal);
                foreach (var (key, bytes) in before)
                    if (Decode(bytes) is { } back)
                        again[key] = back;
                foreach (var one in codes!.Values)
                    one.DropPair();
                codes = again;
                flushed = false;
            }
            }
            finally
            {
                // The snapshot bytes are wiped whether or not the body or the write threw.
                if (before is not null)
                    foreach (var bytes in before.Values)
                        CryptographicOperations.ZeroMemory(bytes);
            }
        }
        // Changed is raised after the lock is released, so handlers can call back into this class.
        if (flushed)
            Changed?.Invoke();
        return (output, published);
    }

    /// Writes only the items that changed or went, and the index when the set
    /// of lookups changed.
    private (bool Published, bool Flushed) Write()
    {
        // Every code is encoded fresh. The finally block wipes each array that did not become the
        // new written baseline.
        var current = codes!.ToDictionary(pair => pair.Key, pair => Encode(pair.Value), StringComparer.Ordinal);
        try
        {
        // Dirty marks for lookups that are neither current nor written are forgotten.
        _ = dirty.RemoveWhere(lookup => !current.ContainsKey(lookup) && !written.ContainsKey(lookup));
        // An item is written when it is dirty, new, or its bytes differ from written.
        var changed = current
            .Where(pair =>
                dirty.Contains(pair.Key)
                || !written.TryGetValue(pair.Key, out var wrote)
                || !wrote.AsSpan().SequenceEqual(pair.Value)
            )
            .ToList();
        var gone = written.Keys.Where(lookup => !current.ContainsKey(lookup)).ToList();
        // The index is rewritten only when the current lookups plus the unreadable ones differ
        // from the last index.
        var namesChanged = !current.Keys.Concat(unreadable).ToHashSet(StringComparer.Ordinal)
            .SetEquals(writtenIndex);
        // With nothing to write, it reports published but not flushed, so Change raises no event.
        if (changed.Count == 0 && gone.Count == 0 && !namesChanged)
            return (true, false);
        try
        {
            foreach (var (lookup, bytes) in changed)
                {
                    // The item is marked dirty before its write, so a failure part way through
                    // leaves it to be retried.
                    _ = dirty.Add(lookup);
                    box.Write(ItemName(lookup), bytes);
                }
                // The order is items first, then the index, then removal of gone items. The index
                // therefore never lists a lookup whose item was not yet written.
                if (namesChanged)
                {
                    box.Write(
                    IndexName,
                    KeptJson.Strings(
                        current.Keys.Concat(unreadable).OrderBy(lookup => lookup, StringComparer.Ordinal)
                    )
                );
                    writtenIndex = current.Keys.Concat(unreadable).ToHashSet(StringComparer.Ordinal);
                }
                // written and dirty are updated only after every write above succeeded.
                foreach (var (lookup, bytes) in changed)
                {
                    if (written.Remove(lookup, out var old))
                        CryptographicOperations.ZeroMemory(old);
                    written[lookup] = bytes;
                    _ = dirty.Remove(lookup);
                }
                foreach (var lookup in gone)
                {
                    box.Remove(ItemName(lookup));
                    if (written.Remove(lookup, out var old))
                        CryptographicOperations.ZeroMemory(old);
                }
            return (true, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // A failed write reports not published but flushed.
            return (false, true);
        }
        }
        finally
        {
            // Arrays are compared by reference: those adopted into written are kept, and all
            // others are wiped. With three codes of which one changed, that one array is kept and
            // two are wiped.
            var reusable = new HashSet<byte[]>(written.Values, ReferenceEqualityComparer.Instance);
            foreach (var bytes in current.Values.Where(bytes => !reusable.Contains(bytes)))
                CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private bool Load()
    {
        // After a successful load the codes stay cached, and the box is not read again.
        if (codes is not null)
            return true;
        byte[]? index;
        try
        {
            // A read failure caches nothing, so the next call tries again.
            index = box.Read(IndexName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
        var loaded = new Dictionary<string, SharedLinkJoinCode>(StringComparer.Ordinal);
        IReadOnlyList<string> lookups = [];
        // With no index yet, the set of codes starts empty.
        if (index is not null)
        {
            if (KeptJson.ReadStrings(index) is not { } read)
                return false; // damage fails closed rather than erasing link keys
            lookups = read;
        }
        // Only lookups that pass IsBox are read, and duplicates in the index collapse.
        var paths = lookups.Where(SharedLinkWire.IsBox).ToHashSet(StringComparer.Ordinal);
        foreach (var lookup in paths)
        {
            byte[]? bytes;
            try
            {
                bytes = box.Read(ItemName(lookup));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // A read failure keeps the lookup as unreadable, so later writes keep it in the
                // index and never overwrite its item.
                _ = unreadable.Add(lookup);
                continue;
            }
            // A missing item is simply skipped. Because it is not marked unreadable, the next
            // change drops it from the index.
            if (bytes is null)
                continue;
            var one = Decode(bytes);
            // An item that does not decode, or whose stored lookup differs from its name, is wiped
            // and kept as unreadable.
            if (one is null || one.Lookup != lookup)
            {
                CryptographicOperations.ZeroMemory(bytes);
                _ = unreadable.Add(lookup);
                continue;
            }
            loaded[lookup] = one;
            // The read bytes become the written baseline, so codes that do not change are not
            // rewritten.
            written[lookup] = bytes;
        }
        writtenIndex = paths;
        // assigned last: a half-read book can never be taken for the whole one
        codes = loaded;
        return true;
    }

    private static string ItemName(string lookup) => "member-join/" + lookup;

    /// <summary>
    /// Optional fields are left out when null, link ids use the "D" Guid format, and times go
    /// through KeptJson.WriteTime.
    /// </summary>
    private static byte[] Encode(SharedLinkJoinCode one) =>
        KeptJson.Write(
            writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("lookup", one.Lookup);
                writer.WriteString("code", one.Code);
                writer.WriteString("step", KeptJson.Word(one.Step));
                if (one.D is { } D)
                    writer.WriteBase64String("d", D);
                if (one.RD is { } RD)
                    writer.WriteBase64String("rD", RD);
                if (one.Box is { } box)
                    writer.WriteString("box", box);
                if (one.Offer is { } offer)
                    writer.WriteBase64String("offer", offer);
                if (one.Link is { } link)
                    writer.WriteString("link", link.ToString("D"));
                KeptJson.WriteTime(writer, "firstFind", one.FirstFind);
                KeptJson.WriteTime(writer, "tryFind", one.TryFind);
                KeptJson.WriteTime(writer, "endedAt", one.EndedAt);
                writer.WriteStartArray("numbered");
                foreach (var number in one.Numbered)
                    writer.WriteStringValue(number.ToString("D"));
                writer.WriteEndArray();
                writer.WriteNumber("hellos", one.Hellos);
                KeptJson.WriteTime(writer, "lastHello", one.LastHello);
                KeptJson.WriteTime(writer, "findAfter", one.FindAfter);
                writer.WriteBoolean("heldLong", one.HeldLong);
                if (one.Line is { } line)
                {
                    writer.WriteStartObject("line");
                    writer.WriteString("kind", KeptJson.Word(line.Kind));
                    if (line.From is { } from)
                        writer.WriteString("from", from);
                    writer.WriteEndObject();
                }
                writer.WriteStartArray("tries");
                foreach (var item in one.Tries)
                {
                    writer.WriteStartObject();
                    writer.WriteString("link", item.Link.ToString("D"));
                    writer.WriteBoolean("pressed", item.Pressed);
                    if (item.Value is not null)
                        writer.WriteString("value", item.Value);
                    if (item.Name is not null)
                        writer.WriteString("name", item.Name);
                    if (item.Cause is { } cause)
                        writer.WriteString("cause", KeptJson.Word(cause));
                    writer.WriteBoolean("gone", item.Gone);
                    writer.WriteBoolean("codeKept", item.CodeKept);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            },
            wipe: true
        );

    private static SharedLinkJoinCode? Decode(byte[] bytes)
    {
        try
        {
            using var json = JsonDocument.Parse(bytes);
            var root = json.RootElement;
            // lookup, code, step and tryFind are required, and an item missing any of them is
            // rejected.
            if (
                KeptJson.Text(root, "lookup") is not { } lookup
                || KeptJson.Text(root, "code") is not { } code
                || KeptJson.Enum<SharedLinkJoinStep>(root, "step") is not { } step
                || KeptJson.Time(root, "tryFind") is not { } tried
            )
                return null;
        // The stored code must be in typed form and must map to the stored lookup.
        var typed = SharedLinkTyped.Code(code);
            if (typed.Value != code || SharedLinkJoinValues.Lookup(code) != lookup)
                return null;
            var D = KeptJson.Bytes(root, "d");
            var RD = KeptJson.Bytes(root, "rD");
            var hellos = KeptJson.Int(root, "hellos") ?? 0;
            // If either key is present with a length other than 32, both keys are wiped and the
            // item is rejected.
            foreach (var stored in new[] { D, RD })
                if (stored is not null && stored.Length != CodesMost)
                {
                    foreach (var wiped in new[] { D, RD })
                        if (wiped is not null)
                            CryptographicOperations.ZeroMemory(wiped);
                    return null;
                }
            var one = new SharedLinkJoinCode(lookup, code) { Step = step, D = D, RD = RD };
            // A negative hello count rejects the item and wipes its pair.
            if (hellos < 0)
            {
                foreach (var stored in new[] { D, RD })
                    if (stored is not null)
                        CryptographicOperations.ZeroMemory(stored);
                return null;
            }
            // A stored mailbox is kept only when it passes IsBox.
            one.Box = KeptJson.Text(root, "box") is { } box && SharedLinkWire.IsBox(box) ? box : null;
            one.Offer = KeptJson.Bytes(root, "offer");
            one.Link = KeptJson.Id(root, "link");
            one.FirstFind = KeptJson.Time(root, "firstFind");
            one.TryFind = tried;
            one.EndedAt = KeptJson.Time(root, "endedAt");
            // Numbered ids that fail to parse are dropped.
            one.Numbered =
            [
                .. KeptJson
                    .Items(root, "numbered")
                    .Select(KeptJson.TextOf)
                    .Select(text => Guid.TryParse(text, out var id) ? id : Guid.Empty)
                    .Where(id => id != Guid.Empty),
            ];
            one.Hellos = hellos;
            one.LastHello = KeptJson.Time(root, "lastHello");
            one.FindAfter = KeptJson.Time(root, "findAfter");
            one.HeldLong = KeptJson.Flag(root, "heldLong") ?? false;
            if (
                root.TryGetProperty("line", out var line)
                && line.ValueKind == JsonValueKind.Object
                && KeptJson.Enum<SharedLinkCodeLineKind>(line, "kind") is { } kind
            )
                one.Line = new SharedLinkCodeLine(kind, KeptJson.Text(line, "from"));
            // Tries without a link id are dropped. Missing flags default to false, except
            // codeKept, which defaults to true.
            foreach (var item in KeptJson.Items(root, "tries"))
                if (KeptJson.Id(item, "link") is { } link)
                    one.Tries.Add(
                        new SharedLinkJoinTry(link)
                        {
                            Pressed = KeptJson.Flag(item, "pressed") ?? false,
                            Value = KeptJson.Text(item, "value"),
                            Name = KeptJson.Text(item, "name"),
                            Cause = KeptJson.Enum<SharedLinkCause>(item, "cause"),
                            Gone = KeptJson.Flag(item, "gone") ?? false,
                            CodeKept = KeptJson.Flag(item, "codeKept") ?? true,
                        }
                    );
            return one;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A copy of one code's fields taken under the lock. When pairs were asked for, D and RD are
    /// its own arrays, which Wipe zeroes.
    /// </summary>
    private sealed record CodeCopy(
        string Lookup,
        string Code,
        SharedLinkJoinStep Step,
        string? Box,
        Guid? Link,
        byte[]? D,
        byte[]? RD
    )
    {
        public void Wipe()
        {
            if (D is not null)
                CryptographicOperations.ZeroMemory(D);
            if (RD is not null)
                CryptographicOperations.ZeroMemory(RD);
        }

        /// <summary>
        /// Shows only the step and link id, and leaves out the code, lookup, mailbox and pair that
        /// a record's generated ToString would print.
        /// </summary>
        public override string ToString() =>
            $"CodeCopy(step: {Step}, link: {Link?.ToString("D") ?? "none"})";
    }
}
