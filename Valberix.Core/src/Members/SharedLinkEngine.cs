/*
 * Runs one joined connection through the waiting, checking, active and leaving phases, with no I/O
 * of its own: every outgoing command becomes a Pending entry whose sealed bytes go into a write
 * line that the caller drains through TakePut, at most one write per PutGap. Adopt or Kept builds
 * the engine and Start issues the first asks. Tick then resends due requests with backoff,
 * enforces the wait, check, leave and company-leave deadlines, and gives up on requests past their
 * Until. Received opens files from the down box, which carry answers and events and are matched to
 * pending by id or routed by "ev", or from the end box, which carries terminal states. Link and
 * Secrets are mutated in place for the caller to persist, while pending, line, news and the
 * latches live only in the engine. NextDue tells the caller when the next Tick or TakePut is worth
 * making.
 */
using System.Security.Cryptography;

namespace Valberix.Core.Members;

/// <summary>
/// A joiner's leg of a connection, decided apart from the screen and the files,
/// so a test can drive it with a list and a clock. No one writes the file for it:
/// whatever it returns by value is what gets written.
/// </summary>
public sealed class SharedLinkEngine
{
    /// <summary>
    /// Silence threshold: Tick adds one to unansweredLists for each repeat of a pending list, and
    /// any matched answer resets the count to zero.
    /// </summary>
    public const int SilentLists = 6;
    public const int AgentsMost = 16;
    /// <summary>
    /// Cap on decoded logo bytes. LogoPng also caps the base64 text first: (12288 + 2) / 3 * 4 =
    /// 16384 characters.
    /// </summary>
    public const int LogoBytes = 12288;
    /// <summary>
    /// Cap for the 128-pixel logo; its text cap works out to (14336 + 2) / 3 * 4 = 19116
    /// characters.
    /// </summary>
    public const int Logo128Bytes = 14336;
    public const int LogoSide = 128;
    /// <summary>
    /// Seconds in seven days; the longest check window StartCheck will accept from the office's
    /// check_left.
    /// </summary>
    public const int CheckLife = 604800;
    /// <summary>
    /// Wrong tries allowed before the check ends the link; counted in Secrets.Wrong, so the count
    /// survives a reload.
    /// </summary>
    public const int CheckTries = 3;

    /// <summary>
    /// Makes every command id; tests can pass a deterministic generator.
    /// </summary>
    private readonly Func<string> newId;
    /// <summary>
    /// Moment the last write was handed out by TakePut; paces the line.
    /// </summary>
    private DateTimeOffset? lastPut;
    /// <summary>
    /// While waiting, when the next list is due after an answer said the offer is still open; Tick
    /// only acts on it when no list is pending.
    /// </summary>
    private DateTimeOffset? listNext;
    /// <summary>
    /// Set while the window is closed; SettleSilence compares it with SilentClosed.
    /// </summary>
    private DateTimeOffset? closedSince;
    /// <summary>
    /// Last time news from an unlisted agent triggered a list, throttled by UnknownNewsEvery.
    /// </summary>
    private DateTimeOffset? unknownNewsList;
    /// <summary>
    /// Repeated lists with no answer since the last matched answer; compared with SilentLists.
    /// </summary>
    private int unansweredLists;
    /// <summary>
    /// Sequence number handed to each device_code or device_state ask, in ask order.
    /// </summary>
    private int deviceAsked;
    /// <summary>
    /// Highest sequence number whose answer was applied to Devices; older answers arriving later
    /// are not applied.
    /// </summary>
    private int deviceFollowed;
    /// <summary>
    /// Set when news arrives while a work request is in flight, so WorkAnswer asks one more round.
    /// </summary>
    private bool workAgain;
    /// <summary>
    /// Latched when the office answers work with code "unknown"; stops further work asks until
    /// NewGeneration clears it.
    /// </summary>
    private bool workUnknown;
    /// <summary>
    /// Per-size latches set by an "unknown" logo answer, so that size is not asked again until a
    /// new generation.
    /// </summary>
    private bool logoUnknown;
    private bool logo128Unknown;
    /// <summary>
    /// Requests sent or held that still await an answer; ids are unique within it, and Answered
    /// looks them up by id.
    /// </summary>
    private readonly List<Pending> pending = new();
    /// <summary>
    /// Sealed writes waiting for TakePut, in order; Enqueue keeps at most one write per request id.
    /// </summary>
    private readonly List<SharedLinkPut> line = new();
    /// <summary>
    /// Per agent, the highest message number known but not yet loaded; drives follow-up reads.
    /// </summary>
    private readonly Dictionary<string, long> news = new(StringComparer.Ordinal);
    /// <summary>
    /// Sends removed by NewGeneration, kept with their agent until a deadline so a late ok can
    /// still settle the outbox entry.
    /// </summary>
    private readonly Dictionary<string, (string Agent, DateTimeOffset Until)> dropped = new(StringComparer.Ordinal);
    /// <summary>
    /// Answers keyed by the id returned to the caller (AnswerId), so a reissued request still
    /// reports under the first id.
    /// </summary>
    private readonly Dictionary<string, SharedLinkMessage> answers = new(StringComparer.Ordinal);
    private readonly HashSet<string> givenUp = new(StringComparer.Ordinal);
    /// <summary>
    /// Device ask id to its sequence number; removed on answer or when the request is given up.
    /// </summary>
    private readonly Dictionary<string, int> deviceOrder = new(StringComparer.Ordinal);
    /// <summary>
    /// Fetched logos, at most one per size, until KeptLogo says the file holds them.
    /// </summary>
    private readonly List<SharedLinkLogo> logos = new();

    /// <summary>
    /// The persisted connection; the engine changes its fields directly.
    /// </summary>
    public SharedLink Link { get; }
    /// <summary>
    /// Key material and check state; RD is zeroed once the check passes.
    /// </summary>
    public SharedLinkSecrets Secrets { get; }

    /// <summary>The devices of the person as the office last reported them.</summary>
    public SharedLinkDevices Devices { get; private set; } = new();

    /// <summary>
    /// Six lists in a row gave no answer, or the window stayed closed too long —
    /// what decides that the card says the replies never came.
    /// </summary>
    public bool Silent { get; private set; }

    /// <summary>
    /// Every answer that named a request, kept until the card is shown.
    /// </summary>
    public IReadOnlyDictionary<string, SharedLinkMessage> Answers => answers;

    /// <summary>
    /// Asks the engine gave up on: their answers matter no longer, and whatever they were
    /// showing clears rather than waits forever.
    /// </summary>
    public IReadOnlySet<string> GivenUp => givenUp;

    /// <summary>
    /// Terminal phases. Leaving is not among them, so its leave ask keeps listening until Left.
    /// </summary>
    public bool Over => Link.Phase is SharedLinkPhase.Refused or SharedLinkPhase.Again or SharedLinkPhase.Ended or SharedLinkPhase.Failed or SharedLinkPhase.Left;

    /// <summary>
    /// The card is hidden once leaving starts and stays hidden after Left.
    /// </summary>
    public bool Shown => !(Link.Phase is SharedLinkPhase.Leaving or SharedLinkPhase.Left);

    /// <summary>
    /// Logos are asked for while active, and while waiting until the offer is accepted.
    /// </summary>
    private bool TakesLogo => Link.Phase switch
    {
        SharedLinkPhase.Waiting => Link.Step != SharedLinkStep.Accepted,
        SharedLinkPhase.Active => true,
        _ => false,
    };

    /// <summary>
    /// The derived number, once the accept was answered while waiting.
    /// </summary>
    public string? Number => Link.Phase == SharedLinkPhase.Waiting && Link.AcceptAnswered && Secrets.RD is { } rd
        ? SharedLinkJoinDigits.Number(Secrets.Inv, Secrets.K, rd) : null;

    /// <summary>The boxes still listened to — the answer's box, until the exchange is over.</summary>
    public IReadOnlySet<string> Boxes => Over ? new HashSet<string>() : new HashSet<string>(StringComparer.Ordinal) { Secrets.Keys.BoxDown };

    /// <summary>
    /// Logo bytes this run fetched, for the card to store (<see cref="KeptLogo"/> clears them).
    /// </summary>
    public IReadOnlyList<SharedLinkLogo> LogosToKeep => logos;

    /// <summary>
    /// Private: instances come only from Adopt or Kept.
    /// </summary>
    private SharedLinkEngine(SharedLink link, SharedLinkSecrets secrets, Func<string>? newId = null)
    {
        Link = link;
        Secrets = secrets;
        // Without an injected generator, ids are fresh GUID strings.
        this.newId = newId ?? (() => Guid.NewGuid().ToString());
    }

    /// <summary>
    /// Prepares a verified join for adoption, waiting for the offer. No request is made here.
    /// </summary>
    public static SharedLinkEngine? Adopt(SharedLinkJoin join, DateTimeOffset now, Guid id, Func<string>? newId = null)
    {
        // An invalid join yields no engine at all.
        if (!join.Valid)
        {
            return null;
        }

        // A new link starts waiting on the Offered step, with its wait deadline counted from
        // FirstFind rather than from now.
        var link = new SharedLink(id, SharedLinkPhase.Waiting, now)
        {
            From = join.From,
            First = join.First,
            WaitUntil = join.FirstFind + SharedLinkJoin.WaitDays,
            Lookup = join.Lookup,
            Company = join.Company,
            Step = SharedLinkStep.Offered,
            Role = join.Role,
            Person = join.Person,
            JoinAgents = [.. join.Agents],
            Fleet = join.Fleet,
            Kind = join.Kind,
        };
        // A fresh join has no wrong tries and has not passed the check.
        return new SharedLinkEngine(link,
            new SharedLinkSecrets(join.Inv, join.K, join.DeviceKey, join.RD, 0, false), newId);
    }

    /// <summary>
    /// A connection loaded from the folder. A check already recorded as passed becomes active,
    /// posts left mid-send are asked again in their order (one at a time), and a company leave
    /// already asked is asked again.
    /// </summary>
    public static SharedLinkEngine Kept(SharedLink link, SharedLinkSecrets secrets, Func<string>? newId = null)
    {
        var engine = new SharedLinkEngine(link, secrets, newId);
        // A check that passed before the phase was saved still shows Checking; Secrets.Checked is
        // what proves it, so the link is promoted here.
        if (link.Phase == SharedLinkPhase.Checking && secrets.Checked)
        {
            link.Phase = SharedLinkPhase.Active;
            link.CheckUntil = default;
        }

        // Only an active link has sends or a company leave to resume.
        if (link.Phase != SharedLinkPhase.Active)
        {
            return engine;
        }

        // Sends left in the Sending state are gathered from all conversations and ordered by
        // count, so the office receives them in the order it expects.
        foreach (var held in link.Conversations
            .SelectMany(pair => pair.Value.Outbox.Where(sent => sent.State == SharedOutgoingState.Sending)
                .Select(sent => (Agent: pair.Key, Sent: sent)))
            .OrderBy(one => one.Sent.Count))
        {
            // The first resumed send gets Next = MinValue, so the first Tick puts it. Later ones
            // are held at MaxValue, which Tick and NextDue skip until ReleaseNextSend frees them
            // one by one.
            var queued = engine.pending.Any(request => request.Op == Op.Send);
            engine.pending.Add(new Pending(held.Sent.Id, Op.Send, held.Agent,
                SendJson(held.Sent.Id, held.Agent, held.Sent.Count, held.Sent.Seen, held.Sent.Text),
                queued ? DateTimeOffset.MaxValue : DateTimeOffset.MinValue)
            {
                Held = queued,
            });
        }

        // The company leave is reasked under a new id but keeps the original ask time for both
        // "at" and Until, so a reload does not extend the CompanyLeaveWait window.
        if (link.CompanyLeaveAsked is { } asked)
        {
            var id = engine.newId();
            engine.pending.Add(new Pending(id, Op.CompanyLeave, null, CompanyLeaveJson(id, asked.ToUnixTimeSeconds()), DateTimeOffset.MinValue)
            {
                Until = asked + CompanyLeaveWait,
                At = asked.ToUnixTimeSeconds(),
            });
        }

        return engine;
    }

    public void Start(DateTimeOffset now)
    {
        // Handled first: an overdue company leave turns the link to Leaving, and the leave block
        // below then dedups against the leave it already asked.
        if (CompanyLeaveOver(now))
        {
            LeaveAlone(now);
        }

        if (Link.Phase is SharedLinkPhase.Waiting or SharedLinkPhase.Active)
        {
            // AskSimple skips this when a list is already pending, so calling Start again does not
            // double it.
            AskSimple(Op.List, now);
        }

        if (Link.Phase == SharedLinkPhase.Waiting)
        {
            // Logos are asked here only while waiting; an active link asks after its list answer
            // brings the company.
            AskLogos(now);
        }

        // Covers a link loaded already in Leaving, whose leave was never asked in this run.
        if (Link.Phase == SharedLinkPhase.Leaving)
        {
            AskSimple(Op.Leave, now);
        }
    }

    /// <summary>
    /// A message (<paramref name="text"/>) for an agent of this link's company.
    /// </summary>
    public SharedSendStart Send(string agent, string? text, DateTimeOffset now)
    {
        // A rejected send returns no id and a code, and changes nothing.
        if (Link.Phase != SharedLinkPhase.Active || Link.Agents.All(listed => listed.Agent != agent))
        {
            return new SharedSendStart(null, "unknown");
        }

        // The text check comes before any id or count is taken.
        if (SharedLinkWire.TextProblem(text) is { } problem)
        {
            return new SharedSendStart(null, problem);
        }

        var id = newId();
        // The office orders posts by count, so each new post is one past the link's count; Active
        // can raise Link.Count from the office's own value.
        var count = Link.Count + 1;
        // "seen" tells the office how far this side had read; it is 0 for an agent with no
        // conversation yet.
        var seen = Link.Conversations.TryGetValue(agent, out var conversation) ? conversation.Seen : 0;
        var command = SendJson(id, agent, count, seen, text!);
        // The size is checked on the sealed form before Link.Count or the outbox changes, so a
        // too-long text leaves no trace.
        if (SharedLinkWire.SealedSize(command) > 20480)
        {
            return new SharedSendStart(null, "too_long");
        }

        Link.Count = count;
        // The outbox entry carries the same id, so SendAnswer can find it when the answer arrives.
        Conversation(agent).Outbox.Add(new SharedOutgoing(id, count, seen, text!, SharedOutgoingState.Sending, null));
        // Only one post is put to the office at a time, and counts are how the office puts
        // them in order: every post waits behind one already asked until that one is answered.
        if (pending.Any(request => request.Op == Op.Send))
        {
            // A held send is not put on the line; it waits at MaxValue until the send ahead of it
            // is answered.
            pending.Add(new Pending(id, Op.Send, agent, command, DateTimeOffset.MaxValue) { Held = true });
        }
        else
        {
            Request(new Pending(id, Op.Send, agent, command, now), now);
        }

        return new SharedSendStart(id, null);
    }

    /// <summary>Marks everything read up to a conversation's newest message.</summary>
    public void Drew(string agent)
    {
        // Nothing happens for an agent with no conversation.
        if (Link.Conversations.TryGetValue(agent, out var conversation))
        {
            conversation.Seen = conversation.Newest;
        }
    }

    public void Drop(string agent, string message)
    {
        if (Link.Conversations.TryGetValue(agent, out var conversation))
        {
            // Entries still sending stay, because a pending request still points at them; only
            // refused or newer entries can be dropped.
            conversation.Outbox.RemoveAll(sent => sent.Id == message && sent.State != SharedOutgoingState.Sending);
        }
    }

    public void Leave(DateTimeOffset now, SharedLinkCause? why = null)
    {
        // Only Waiting, Checking and Active can start a leave, so calling it again while leaving
        // does nothing.
        if (Link.Phase is not (SharedLinkPhase.Waiting or SharedLinkPhase.Checking or SharedLinkPhase.Active))
        {
            return;
        }

        Link.Phase = SharedLinkPhase.Leaving;
        // LeaveAsked starts the LeaveDays deadline and the hourly resend pacing used in Repeat.
        Link.LeaveAsked = now;
        Link.LeaveWhy = why;

        // Leaving is asking to leave, so the only thing answered now is the leave itself.
        var leaves = pending.Where(request => request.Op == Op.Leave).Select(request => request.Id).ToHashSet(StringComparer.Ordinal);
        pending.RemoveAll(request => request.Op != Op.Leave);
        // Removes every queued write except one belonging to a leave already asked.
        line.RemoveAll(put => !leaves.Contains(put.What));
        // Posts that were still sending are marked refused with "unknown", since their answers
        // will no longer be read.
        NotSent("unknown");
        news.Clear();
        dropped.Clear();
        listNext = default;
        AskSimple(Op.Leave, now);
    }

    /// <summary>
    /// Asks to leave the company group for good, once. "ended" closes the link at once;
    /// anything else — or silence through <see cref="CompanyLeaveWait"/> — leaves the link
    /// from this device alone. Returns the command id, or null when there is nothing to ask.
    /// </summary>
    public string? LeaveCompany(DateTimeOffset now)
    {
        // A company leave is asked at most once per link, because CompanyLeaveAsked stays set.
        if (Link.Phase != SharedLinkPhase.Active || Link.CompanyLeaveAsked is not null)
        {
            return null;
        }

        Link.CompanyLeaveAsked = now;
        var id = newId();
        // Until gives the office CompanyLeaveWait to answer, and At holds the time sent as "at" so
        // a "late" answer can shift it.
        Request(new Pending(id, Op.CompanyLeave, null, CompanyLeaveJson(id, now.ToUnixTimeSeconds()), now)
        {
            Until = now + CompanyLeaveWait,
            At = now.ToUnixTimeSeconds(),
        }, now);
        return id;
    }

    /// <summary>Starts the named operation from its name and typed fields, returning the command id.</summary>
    public string? Ask(string op, IReadOnlyList<(string Key, SharedLinkJson Value)> fields, DateTimeOffset now)
        => AskAt(op, fields, now, null);

    private string? AskAt(string op, IReadOnlyList<(string Key, SharedLinkJson Value)> fields, DateTimeOffset now, long? at)
    {
        // Commands the engine issues itself (OwnOps) cannot be started through this path.
        if (Link.Phase != SharedLinkPhase.Active || OwnOps.Contains(op))
        {
            return null;
        }

        var id = newId();
        // The caller's fields follow "id" and "op"; the request keeps them so LateAgain can
        // rewrite "at".
        var json = SharedLinkJson.Object([("id", SharedLinkJson.Text(id)), ("op", SharedLinkJson.Text(op)), .. fields]).Written;
        // An oversized command is refused before it becomes a pending request.
        if (SharedLinkWire.SealedSize(json) > 20480)
        {
            return null;
        }

        // Caller operations are given up after AskWithin; Tick then lists their ids in GivenUp.
        Request(new Pending(id, Op.Other, op, json, now)
        {
            Until = now + AskWithin,
            At = at,
            Fields = [.. fields],
        }, now);
        // Numbering happens after Request, which is fine because the answer can only come later
        // through Received.
        if (DeviceOps.Contains(op))
        {
            deviceOrder[id] = ++deviceAsked;
        }

        return id;
    }

    /// <summary>Asks for an agent to be reached through one of the connect apps.</summary>
    public string? Connect(string app, string agent, string language, DateTimeOffset now)
        => ConnectApps.Contains(app) && Link.Agents.Any(listed => listed.Agent == agent)
            ? Ask("connect", [
                ("app", SharedLinkJson.Text(app)),
                ("agent", SharedLinkJson.Text(agent)),
                ("lang", SharedLinkJson.Text(language == "es" ? "es" : "en")),
            ], now)
            : null;

    /// <summary>
    /// Thin wrappers over Ask; each returns null when the link is not active or the command is too
    /// large.
    /// </summary>
    public string? Handles(DateTimeOffset now)
        => Ask("handles", [], now);

    /// <summary>
    /// Only the apps in ConnectApps can be removed.
    /// </summary>
    public string? RemoveHandle(string app, DateTimeOffset now)
        => ConnectApps.Contains(app)
            ? Ask("remove_handle", [("app", SharedLinkJson.Text(app))], now) : null;

    public string? ListDevices(DateTimeOffset now)
        => Ask("devices", [], now);

    public string? DeviceCode(DateTimeOffset now)
        => Ask("device_code", [], now);

    public string? DeviceState(DateTimeOffset now)
        => Ask("device_state", [], now);

    /// <summary>
    /// Lets another phone join: <paramref name="ask"/> must be from the code's
    /// <see cref="SharedDeviceAsk"/> list and <paramref name="typed"/> the number it shows.
    /// </summary>
    public string? DeviceJoin(string ask, string typed, DateTimeOffset now)
        => SharedLinkNames.AgentOk(ask) && SharedLinkTyped.Number(typed) is { } number
            ? Ask("device_join", [("ask", SharedLinkJson.Text(ask)), ("number", SharedLinkJson.Text(number))], now) : null;

    public string? DeviceCodeEnd(DateTimeOffset now)
        => Ask("device_code_end", [], now);

    /// <summary>
    /// The removal time goes out both as the "at" field and as At, which makes it eligible for one
    /// LateAgain reissue.
    /// </summary>
    public string? DeviceRemove(string reference, DateTimeOffset now)
        => SharedLinkWire.FleetId(reference) is { } id
            ? AskAt("device_remove", [("ref", SharedLinkJson.Text(id)), ("at", SharedLinkJson.Number(now.ToUnixTimeSeconds()))], now, now.ToUnixTimeSeconds())
        : null;

    /// <summary>
    /// The accepting answer, asked once while waiting; the step is recorded as accepted
    /// the moment it is asked.
    /// </summary>
    public string? AskWaiting(string op, IReadOnlyList<(string Key, SharedLinkJson Value)> fields, DateTimeOffset now)
    {
        // Only "accept", only while waiting, only before an ok answer, and only one in flight at a
        // time; it has no Until, so it is resent until answered or the phase changes.
        if (op != "accept" || Link.Phase != SharedLinkPhase.Waiting || Link.AcceptAnswered
            || pending.Any(request => request.Op == Op.Accept))
        {
            return null;
        }

        var id = newId();
        var json = SharedLinkJson.Object([("id", SharedLinkJson.Text(id)), ("op", SharedLinkJson.Text(op)), .. fields]).Written;
        // Too large: nothing is recorded, and the step stays as it was.
        if (SharedLinkWire.SealedSize(json) > 20480)
        {
            return null;
        }

        if (Link.Step != SharedLinkStep.Accepted)
        {
            // Logo asks no longer matter once the offer is accepted.
            Link.Step = SharedLinkStep.Accepted;
            // Logo requests are removed from both pending and the line, so none of their writes
            // still go out.
            var asked = pending.Where(request => request.Op is Op.Logo or Op.Logo128).Select(request => request.Id).ToHashSet(StringComparer.Ordinal);
            pending.RemoveAll(request => asked.Contains(request.Id));
            line.RemoveAll(put => asked.Contains(put.What));
        }

        // The accept is put right away; later repeats follow the Waits backoff.
        Request(new Pending(id, Op.Accept, null, json, now), now);
        return id;
    }

    /// <summary>
    /// Checks what was typed against the derived number; null when there is nothing to check.
    /// </summary>
    public SharedLinkCheck? Confirm(string typed, DateTimeOffset now)
    {
        // Null when not checking, when RD is already gone, or when the tries are used up.
        if (Link.Phase != SharedLinkPhase.Checking || Secrets.RD is null || Secrets.Wrong >= CheckTries)
        {
            return null;
        }

        // A shape that is not the derived form is rejected without counting as a wrong try.
        if (SharedLinkTyped.Check(typed) is not { } digits)
        {
            return new SharedLinkCheck(SharedLinkCheckKind.NotTheForm, 0);
        }

        // Only a well-formed entry reaches the comparison with the number derived from Inv, K and
        // RD.
        if (SharedLinkJoinDigits.CheckMatches(digits, Secrets.Inv, Secrets.K, Secrets.RD))
        {
            Link.Phase = SharedLinkPhase.Active;
            Link.CheckUntil = default;
            // RD is wiped and dropped on success, so Number and Confirm can no longer derive
            // anything from it.
            CryptographicOperations.ZeroMemory(Secrets.RD);
            Secrets.RD = null;
            Secrets.Wrong = 0;
            Secrets.Checked = true;
            // Start now finds the link Active and asks the first list.
            Start(now);
            return new SharedLinkCheck(SharedLinkCheckKind.Right, 0);
        }

        // Wrongs are limited locally and the third ends this link as wrong.
        Secrets.Wrong++;
        // The third wrong try sends a leave with cause Wrong rather than just ending the link.
        if (Secrets.Wrong >= CheckTries)
        {
            Leave(now, SharedLinkCause.Wrong);
            return new SharedLinkCheck(SharedLinkCheckKind.Third, 0);
        }

        // Tries left: after the first wrong try Wrong is 1, so 3 - 1 = 2 remain.
        return new SharedLinkCheck(SharedLinkCheckKind.Wrong, CheckTries - Secrets.Wrong);
    }

    /// <summary>The window closed or reopened; a window closed this long settles the card as silent.</summary>
    public void Closed(DateTimeOffset? since, DateTimeOffset now)
    {
        // A null since means the window is open; only the closed-to-open change restarts.
        var was = closedSince;
        closedSince = since;
        if (was is not null && since is null)
        {
            // Nothing tells a closed window what changed meanwhile, so reopening asks again.
            Start(now);
        }

        // Runs on both opening and closing, so a window already closed long enough is settled at
        // once.
        SettleSilence(now);
    }

    /// <summary>The wall-clock pass: deadlines, silence, and each pending schedule.</summary>
    public void Tick(DateTimeOffset now)
    {
        // A leave that is never answered ends by itself after LeaveDays.
        if (Link.Phase == SharedLinkPhase.Leaving && Link.LeaveAsked is { } asked && now - asked >= LeaveDays)
        {
            // Ends without further asks; End clears pending and the line.
            End(SharedLinkPhase.Left);
            return;
        }

        // The wait deadline: an offer never accepted simply fails, while an accepted one asks to
        // leave with cause Time.
        if (Link.Phase == SharedLinkPhase.Waiting && Link.WaitUntil is { } until && until <= now)
        {
            if (Link.Step != SharedLinkStep.Accepted)
            {
                End(SharedLinkPhase.Failed);
                return;
            }

            Leave(now, SharedLinkCause.Time);
        }

        // After the Leave above the phase is Leaving, so this block never runs in the same Tick.
        if (Link.Phase == SharedLinkPhase.Checking)
        {
            // Wrong can already be at the limit from a saved Secrets, so this is checked before
            // the deadline.
            if (Secrets.Wrong >= CheckTries)
            {
                Leave(now, SharedLinkCause.Wrong);
            }
            else if (Link.CheckUntil is not { } deadline || deadline <= now)
            {
                Leave(now, SharedLinkCause.Time);
            }
        }

        if (CompanyLeaveOver(now))
        {
            LeaveAlone(now);
        }

        // ToList copies the keys so the dictionary can be changed inside the loop.
        foreach (var id in dropped.Where(pair => pair.Value.Until <= now).Select(pair => pair.Key).ToList())
        {
            dropped.Remove(id);
        }

        // Requests past their Until are given up. GivenUp gets their AnswerId, the id the caller
        // holds, and their queued writes and device numbers go too.
        var ending = pending.Where(request => request.Until is { } until && until <= now).Select(request => request.Id).ToHashSet(StringComparer.Ordinal);
        if (ending.Count > 0)
        {
            givenUp.UnionWith(pending.Where(request => ending.Contains(request.Id)).Select(request => request.AnswerId));
            pending.RemoveAll(request => ending.Contains(request.Id));
            line.RemoveAll(put => ending.Contains(put.What));
            foreach (var id in ending)
            {
                deviceOrder.Remove(id);
            }
        }

        // The next list while waiting waits both for listNext and for no list to be in flight.
        if (Link.Phase == SharedLinkPhase.Waiting && listNext is { } next && next <= now && pending.All(request => request.Op != Op.List))
        {
            listNext = null;
            AskSimple(Op.List, now);
        }

        // Held requests are skipped. A request added earlier in this Tick has Next = now + its
        // first wait, so it is not resent in the same pass.
        for (var i = 0; i < pending.Count; i++)
        {
            if (pending[i].Next <= now && !pending[i].Held)
            {
                if (pending[i].Op == Op.List)
                {
                    // Only list repeats count toward silence.
                    unansweredLists++;
                }

                Repeat(pending[i], now);
            }
        }

        SettleSilence(now);
    }

    /// <summary>The nearest moment something is due, so the caller sleeps until then rather than on a loop.</summary>
    public DateTimeOffset? NextDue
    {
        get
        {
            // Held sends carry MaxValue and are left out, so they cannot pull NextDue forward or
            // push it off.
            var times = pending.Where(request => !request.Held).Select(request => request.Next).ToList();
            // Until times count as well, so the caller wakes to give requests up on time.
            times.AddRange(pending.Select(request => request.Until).OfType<DateTimeOffset>());
            if (Link.Phase == SharedLinkPhase.Waiting && listNext is { } next)
            {
                times.Add(next);
            }

            if (Link.Phase == SharedLinkPhase.Waiting && Link.WaitUntil is { } until)
            {
                times.Add(until);
            }

            if (Link.Phase == SharedLinkPhase.Checking && Link.CheckUntil is { } deadline)
            {
                times.Add(deadline);
            }

            if (Link.Phase == SharedLinkPhase.Active && Link.CompanyLeaveAsked is { } asked)
            {
                times.Add(asked + CompanyLeaveWait);
            }

            if (Link.Phase == SharedLinkPhase.Leaving && Link.LeaveAsked is { } left)
            {
                times.Add(left + LeaveDays);
            }

            // Write pacing matters only while something is queued.
            if (line.Count > 0 && lastPut is { } put)
            {
                times.Add(put + PutGap);
            }

            // Null means nothing is scheduled; the caller waits for input instead.
            return times.Count > 0 ? times.Min() : null;
        }
    }

    /// <summary>
    /// One write due now, or null when nothing is waiting or the pacing does not allow one yet.
    /// </summary>
    public SharedLinkPut? TakePut(DateTimeOffset now)
    {
        // Returns nothing when the line is empty or less than PutGap has passed since the last
        // write.
        if (line.Count == 0 || lastPut is { } last && now - last < PutGap)
        {
            return null;
        }

        // Writes leave in order, one per call; the time is recorded before returning so the next
        // call is paced.
        lastPut = now;
        var put = line[0];
        line.RemoveAt(0);
        return put;
    }

    /// <summary>A file changed in a box the exchange still listens to: it is opened and what is in it is read.</summary>
    public void Received(byte[] data, DateTimeOffset now)
    {
        // The down key is tried first; a file it opens is an answer or an event.
        var keys = Secrets.Keys;
        if (SharedLinkWire.Open(keys.Down, data) is { } message)
        {
            Answered(message, now);
            return;
        }

        // A file that opens under neither key is ignored.
        if (SharedLinkWire.Open(keys.End, data) is not { } end)
        {
            return;
        }

        // Other states are ignored.
        var state = end.Text("state");
        if (state is not ("refused" or "again" or "ended"))
        {
            return;
        }

        // While leaving, any end is the leave itself.
        if (Link.Phase == SharedLinkPhase.Leaving)
        {
            End(SharedLinkPhase.Left);
            return;
        }

        // A refusal or a request to start again only counts while waiting.
        switch (state)
        {
            case "refused":
                if (Link.Phase == SharedLinkPhase.Waiting)
                {
                    End(SharedLinkPhase.Refused);
                }

                break;
            case "again":
                if (Link.Phase == SharedLinkPhase.Waiting)
                {
                    End(SharedLinkPhase.Again);
                }

                break;
            default:
                // "ended" closes an active link as Ended, or as Left when this side had asked the
                // company leave; a waiting or checking link fails. Over prevents a second end.
                if (!Over)
                {
                    End(Link.Phase == SharedLinkPhase.Active
                        ? (Link.CompanyLeaveAsked is null ? SharedLinkPhase.Ended : SharedLinkPhase.Left)
                        : SharedLinkPhase.Failed);
                }

                break;
        }
    }

    /// <summary>
    /// The file holds <paramref name="value"/> with its image; the fetched bytes of that size are dropped.
    /// </summary>
    public void KeptLogo(string value, bool large)
    {
        // Stores the value the file now holds, so AskLogos will not ask for it again.
        if (large)
        {
            Link.Logo128 = value;
        }
        else
        {
            Link.Logo = value;
        }

        logos.RemoveAll(logo => logo.Large == large);
    }

    /// <summary>The single line that sends a message — shared by <see cref="Send"/> and the resume of its wait.</summary>
    internal static string SendJson(string id, string agent, long count, long seen, string text)
        => SharedLinkJson.Object([("id", SharedLinkJson.Text(id)), ("op", SharedLinkJson.Text("send")),
            ("agent", SharedLinkJson.Text(agent)), ("count", SharedLinkJson.Number(count)),
            ("seen", SharedLinkJson.Number(seen)), ("text", SharedLinkJson.Text(text))]).Written;

    /// <summary>
    /// Shows only the id and phase, none of the secrets.
    /// </summary>
    public override string ToString() => $"SharedLinkEngine({Link.Id:D}, {Link.Phase})";

    private void AskSimple(Op op, DateTimeOffset now)
    {
        // At most one request per simple op is pending; a second ask is a no-op.
        if (pending.Any(request => request.Op == op))
        {
            return;
        }

        var id = newId();
        Request(new Pending(id, op, null, SimpleJson(op, id), now), now);
    }

    private string SimpleJson(Op op, string id)
    {
        // The only ops passed here are List, Work and Leave, so the fallback name is always the
        // leave.
        var name = op switch { Op.List => "list", Op.Work => "work", _ => "leave" };
        var fields = new List<(string, SharedLinkJson)> { ("id", SharedLinkJson.Text(id)), ("op", SharedLinkJson.Text(name)) };
        // A leave carries "why" only when a cause was given; the user's own leave and a company
        // leave left alone send none.
        if (op == Op.Leave && Link.LeaveWhy is { } why)
        {
            fields.Add(("why", SharedLinkJson.Text(why == SharedLinkCause.Wrong ? "wrong" : "time")));
        }

        return SharedLinkJson.Object(fields).Written;
    }

    // One leave is asked at a time; an answer that did not end the link asks again on the same schedule.
    private void LeaveAgain(Pending answered)
    {
        if (pending.Any(request => request.Op == Op.Leave))
        {
            return;
        }

        var id = newId();
        // The new leave keeps the old Next and Sends, so the backoff carries on. It is not put
        // now: Tick sends it when Next comes due.
        pending.Add(new Pending(id, Op.Leave, null, SimpleJson(Op.Leave, id), answered.Next) { Sends = answered.Sends });
    }

    private void Read(string agent, DateTimeOffset now)
    {
        // One read per agent at a time.
        if (pending.Any(request => request.Op == Op.Read && request.Arg == agent))
        {
            return;
        }

        var id = newId();
        // "after" asks for messages past the conversation's ReadFrom, or from the start when there
        // is no conversation.
        var readFrom = Link.Conversations.TryGetValue(agent, out var conversation) ? conversation.ReadFrom : 0;
        var json = SharedLinkJson.Object([("id", SharedLinkJson.Text(id)), ("op", SharedLinkJson.Text("read")),
            ("agent", SharedLinkJson.Text(agent)), ("after", SharedLinkJson.Number(readFrom))]).Written;
        Request(new Pending(id, Op.Read, agent, json, now), now);
    }

    private void AskLogos(DateTimeOffset now)
    {
        // A logo is fetched only when the company names one that differs from the stored value.
        if (Link.Company?.Logo is { } logo && logo != Link.Logo)
        {
            AskLogo(logo, large: false, now);
        }

        if (Link.Company?.Logo128 is { } large && large != Link.Logo128)
        {
            AskLogo(large, large: true, now);
        }
    }

    private void AskLogo(string value, bool large, DateTimeOffset now)
    {
        var op = large ? Op.Logo128 : Op.Logo;
        // Skipped outside TakesLogo, after an "unknown" for that size, or while the same size is
        // already in flight.
        if (!TakesLogo || (large ? logo128Unknown : logoUnknown) || pending.Any(request => request.Op == op))
        {
            return;
        }

        var id = newId();
        // Both sizes use the "logo" op; the large one adds "size" 128, and Arg keeps the value for
        // LogoAnswer.
        var fields = new List<(string, SharedLinkJson)> { ("id", SharedLinkJson.Text(id)), ("op", SharedLinkJson.Text("logo")),
            ("logo", SharedLinkJson.Text(value)) };
        if (large)
        {
            fields.Add(("size", SharedLinkJson.Number(LogoSide)));
        }

        Request(new Pending(id, op, value, SharedLinkJson.Object(fields).Written, now), now);
    }

    private static string CompanyLeaveJson(string id, long at)
        => SharedLinkJson.Object([("id", SharedLinkJson.Text(id)), ("op", SharedLinkJson.Text("leave_person")),
            ("at", SharedLinkJson.Number(at))]).Written;

    /// <summary>
    /// The company leave was asked and went unanswered for <see cref="CompanyLeaveWait"/>.
    /// </summary>
    private bool CompanyLeaveOver(DateTimeOffset now)
        => Link.Phase == SharedLinkPhase.Active && Link.CompanyLeaveAsked is { } asked && now - asked >= CompanyLeaveWait;

    /// <summary>
    /// LeftAlone records that only this device left; the leave then goes out without a cause.
    /// </summary>
    private void LeaveAlone(DateTimeOffset now)
    {
        Link.LeftAlone = true;
        Leave(now);
    }

    /// <summary>The office's "late" with its own "now" moves <c>at</c> by the clock difference and asks once again.</summary>
    private bool LateAgain(Pending request, SharedLinkMessage message, DateTimeOffset now)
    {
        // A reissue needs a stamped request on its first try, a "late" code, the office's "now"
        // and time left before Until.
        if (request.At is not { } at || request.Again || message.Text("code") != "late"
            || message.Whole("now") is not { } officesNow || request.Until is not { } until || until <= now)
        {
            return false;
        }

        // Shifts "at" by the office's clock lead. With at 1000, office now 1030 and local now
        // 1000, the reissue sends 1030.
        var moved = at + (officesNow - now.ToUnixTimeSeconds());
        var id = newId();
        // Only the "at" field is replaced; the other caller fields are copied as they were.
        var fields = request.Fields.Select(field => field.Key == "at"
            ? (field.Key, SharedLinkJson.Number(moved)) : field).ToList();
        // A company leave is rebuilt by its own builder; other reissues take the op name from Arg.
        var json = request.Op == Op.CompanyLeave
            ? CompanyLeaveJson(id, moved)
            : SharedLinkJson.Object([("id", SharedLinkJson.Text(id)), ("op", SharedLinkJson.Text(request.Arg!)), .. fields]).Written;

        // The reissue keeps Until and AnswerId, so it expires on the original schedule and answers
        // under the caller's id. Again stops a second reissue.
        Request(new Pending(id, request.Op, request.Arg, json, now) { Until = until, AnswerId = request.AnswerId, At = moved, Fields = fields, Again = true }, now);
        return true;
    }

    /// <summary>
    /// A new request is put at once; Repeat also sets its first backoff.
    /// </summary>
    private void Request(Pending request, DateTimeOffset now)
    {
        pending.Add(request);
        Repeat(request, now);
    }

    private void Repeat(Pending request, DateTimeOffset now)
    {
        var keys = Secrets.Keys;
        // The command is sealed again on each repeat, replacing any unsent copy.
        Enqueue(keys.BoxUp, keys.Up, request.Json, request.Id);
        var asking = Link.Phase == SharedLinkPhase.Waiting && request.Op == Op.List;
        var leaving = Link.Phase == SharedLinkPhase.Leaving && Link.LeaveAsked is { } asked && now - asked >= LeaveHourly;
        // While waiting, lists repeat every AskEvery, and a leave older than LeaveHourly repeats
        // hourly. Everything else backs off through Waits: Sends 0 waits 5 s, then 10, 20, 40, and
        // 60 s from the fifth repeat on.
        request.Next = now + (asking ? AskEvery : leaving ? LeaveHourly : Waits[Math.Min(request.Sends, Waits.Count - 1)]);
        request.Sends++;
    }

    private void Enqueue(string box, byte[] key, string json, string what)
    {
        byte[] bytes;
        try
        {
            bytes = SharedLinkWire.Seal(key, json);
        }
        catch (SharedLinkTooLargeException)
        {
            // When sealing throws as too large, no write is queued, but the pending entry is kept.
            return;
        }

        // Removing an older write for the same id keeps the line at one copy per request.
        line.RemoveAll(put => put.What == what);
        line.Add(new SharedLinkPut(box, bytes, what));
    }

    private void Answered(SharedLinkMessage message, DateTimeOffset now)
    {
        // Events carry "ev" instead of an id and go to Heard.
        if (message.Text("ev") is { } ev)
        {
            Heard(ev, message, now);
            return;
        }

        if (message.Text("id") is not { } id)
        {
            return;
        }

        var at = pending.FindIndex(request => request.Id == id);
        // No pending request matches this id.
        if (at < 0)
        {
            // An answer to a send dropped with an old generation still settles it while it is kept.
            if (Link.Phase == SharedLinkPhase.Active && dropped.Remove(id, out var gone) && gone.Until > now && message.Flag("ok") == true)
            {
                SendAnswer(gone.Agent, id, message, now);
            }

            return;
        }

        var request = pending[at];
        // The answered request leaves both pending and the line, and any answer at all proves the
        // office is reachable, so silence resets.
        pending.RemoveAt(at);
        line.RemoveAll(put => put.What == id);
        Silent = false;
        unansweredLists = 0;

        switch (request.Op)
        {
            case Op.List:
                Listed(message, now);
                break;
            case Op.Read:
                ReadAnswer(request.Arg!, message, now);
                break;
            case Op.Send:
                SendAnswer(request.Arg!, id, message, now);
                // Releases the next held send. After a "slow" answer SendAnswer has re-added this
                // send unheld, so nothing is released yet.
                ReleaseNextSend(now);
                break;
            case Op.Work:
                WorkAnswer(message, now);
                break;
            case Op.Leave:
                // Only "ended" finishes the leave; any other answer while leaving schedules
                // another ask.
                if (message.Text("state") == "ended")
                {
                    End(SharedLinkPhase.Left);
                }
                else if (Link.Phase == SharedLinkPhase.Leaving)
                {
                    LeaveAgain(request);
                }

                break;
            case Op.CompanyLeave:
                CompanyLeaveAnswer(request, message, now);
                break;
            case Op.Other:
                OtherAnswer(request, message, now);
                break;
            case Op.Logo:
            case Op.Logo128:
                LogoAnswer(request.Arg!, request.Op == Op.Logo128, message);
                break;
            case Op.Accept:
                // Every accept answer is stored, but AcceptAnswered is set only for an ok while
                // the office still reports waiting; that flag lets Number appear.
                answers[id] = message;
                if (Link.Phase == SharedLinkPhase.Waiting && message.Flag("ok") == true && message.Text("state") == "waiting")
                {
                    Link.AcceptAnswered = true;
                }

                break;
        }
    }

    private void CompanyLeaveAnswer(Pending request, SharedLinkMessage message, DateTimeOffset now)
    {
        if (LateAgain(request, message, now))
        {
            return;
        }

        // Stored under AnswerId, so a reissued ask reports under the id LeaveCompany returned.
        answers[request.AnswerId] = message;
        if (message.Flag("ok") == true && message.Text("state") == "ended")
        {
            End(SharedLinkPhase.Left);
            return;
        }

        // Anything but "ended": the link is left from this device alone.
        LeaveAlone(now);
    }

    /// <summary>
    /// Handles every caller operation: a "late" code reissues, otherwise the answer is stored and
    /// device state may be updated.
    /// </summary>
    private void OtherAnswer(Pending request, SharedLinkMessage message, DateTimeOffset now)
    {
        if (LateAgain(request, message, now))
        {
            return;
        }

        answers[request.AnswerId] = message;
        // Only the newest device request may move the saved code: answers can arrive in any
        // order, and an older code must not undo a newer one.
        if (deviceOrder.Remove(request.Id, out var order) && order > deviceFollowed)
        {
            deviceFollowed = order;
            if (message.Flag("ok") == true)
            {
                Follow(message);
            }
        }

        // A device join answer sets either the refusal code or a confirm value, and clears the
        // other. The confirm is kept only when it is already in the form SharedLinkTyped.Check
        // gives back.
        if (request.Arg == "device_join")
        {
            Devices = message.Flag("ok") != true
                ? Devices with { Confirm = null, JoinRefused = message.Text("code") ?? "unknown" }
                : Devices with
                {
                    Confirm = message.Text("confirm") is { } typed && SharedLinkTyped.Check(typed) == typed ? typed : null,
                    JoinRefused = null,
                };
        }
    }

    private void Heard(string ev, SharedLinkMessage message, DateTimeOffset now)
    {
        // Events are ignored outside Active.
        if (Link.Phase != SharedLinkPhase.Active)
        {
            return;
        }

        // Device events carry no agent and are handled apart.
        if (DeviceEvents.Contains(ev))
        {
            DeviceEvent(ev, message);
            return;
        }

        if (message.Text("agent") is not { } agent)
        {
            return;
        }

        if (Link.Agents.All(listed => listed.Agent != agent))
        {
            // News from an agent this link does not know yet asks for the list again, at most once a minute.
            if (ev == "news" && SharedLinkNames.AgentOk(agent)
                && (unknownNewsList is not { } known || now - known >= UnknownNewsEvery))
            {
                unknownNewsList = now;
                AskSimple(Op.List, now);
            }

            return;
        }

        // A heard event from a known agent counts as a sign of life.
        Silent = false;
        if (ev == "news" && message.Whole("n") is { } newest)
        {
            // Only a message number beyond what is loaded is remembered and read.
            if (newest > (Link.Conversations.TryGetValue(agent, out var conversation) ? conversation.ReadFrom : 0))
            {
                news[agent] = Math.Max(news.GetValueOrDefault(agent), newest);
                Read(agent, now);
            }

            // A work request already in flight is marked to run once more instead of starting a
            // second one.
            if (pending.Any(request => request.Op == Op.Work))
            {
                workAgain = true;
            }
            else if (!workUnknown)
            {
                AskSimple(Op.Work, now);
            }
        }
        else if (ev == "replying" && Link.Conversations.TryGetValue(agent, out var conversation2))
        {
            // Only an existing conversation is marked; this never creates one.
            conversation2.Replying = true;
        }
    }

    private void Follow(SharedLinkMessage message)
    {
        string? fleet;
        // A present code_id that is not a valid fleet id drops the whole answer; an explicit null
        // means there is no code.
        if (!message.IsNull("code_id"))
        {
            if (SharedLinkWire.FleetId(message.Text("code_id")) is not { } code)
            {
                return;
            }

            fleet = code;
        }
        else
        {
            fleet = null;
        }

        // A different code, or losing the code, clears everything tied to the previous one.
        var moving = fleet != Devices.Code;
        var next = moving ? Devices with { Code = fleet, Asks = [], Ended = null, Letters = null, Until = null, Confirm = null, JoinRefused = null } : Devices;
        if (message.Has("code"))
        {
            var code = message.Object("code");
            // Letters are kept only when SharedLinkTyped.Code returns them unchanged, and Until
            // only goes with letters.
            var letters = code?.Text("code") is { } value && SharedLinkTyped.Code(value).Value == value ? value : null;
            next = next with { Letters = fleet is null ? null : letters, Until = letters is null ? null : code!.Whole("until") };
        }

        // Asks are replaced only when there is a code and the answer lists them. Entries with a
        // bad or repeated name are skipped, and "wrong" is clamped to int.MaxValue.
        if (fleet is not null && message.Objects("asks") is { } asked)
        {
            var asks = new List<SharedDeviceAsk>();
            foreach (var one in asked)
            {
                if (one.Text("ask") is not { } ask || !SharedLinkNames.AgentOk(ask) || asks.Any(existing => existing.Ask == ask))
                {
                    continue;
                }

                asks.Add(new SharedDeviceAsk(ask, one.Text("kind") is { } kind && DeviceKinds.Contains(kind) ? kind : null,
                    one.Whole("wrong") is { } wrong ? (int)Math.Min(wrong, int.MaxValue) : 0));
            }

            next = next with { Asks = asks };
        }

        Devices = next;
    }

    private void DeviceEvent(string ev, SharedLinkMessage message)
    {
        // An unknown kind becomes null rather than dropping the event.
        var kind = message.Text("kind") is { } value && DeviceKinds.Contains(value) ? value : null;
        if (ev == "device_added")
        {
            // Added devices are deduplicated by ref and do not depend on the current code.
            if (SharedLinkWire.FleetId(message.Text("ref")) is { } reference && Devices.Added.All(added => added.Ref != reference))
            {
                Devices = Devices with { Added = [.. Devices.Added, new SharedDeviceAdded(reference, kind)] };
            }

            return;
        }

        // Events about another code are not this one's.
        if (Devices.Code is not { } code || message.Text("code_id") != code)
        {
            return;
        }

        if (ev == "device_asks")
        {
            // A repeated ask name is ignored.
            if (message.Text("ask") is { } ask && SharedLinkNames.AgentOk(ask) && Devices.Asks.All(one => one.Ask != ask))
            {
                Devices = Devices with { Asks = [.. Devices.Asks, new SharedDeviceAsk(ask, kind, 0)] };
            }
        }
        else
        {
            // Any end not listed in DeviceEnds is recorded as "ended"; the code and everything
            // tied to it is cleared.
            var why = message.Text("why") is { } text && DeviceEnds.Contains(text) ? text : "ended";
            Devices = Devices with { Ended = why, Code = null, Asks = [], Letters = null, Until = null };
        }
    }

    private void Listed(SharedLinkMessage message, DateTimeOffset now)
    {
        // States other than these leave the engine unchanged.
        switch (message.Text("state"))
        {
            case "offered" or "waiting":
                if (Link.Phase == SharedLinkPhase.Waiting)
                {
                    // The offer is still open, so another list is due after AskEvery.
                    listNext = now + AskEvery;
                }

                break;
            case "active":
                if (Link.Phase == SharedLinkPhase.Waiting && Link.Step == SharedLinkStep.Accepted)
                {
                    // The office is active and the offer was accepted, so the joiner now has to
                    // type the number.
                    StartCheck(message, now);
                }
                else if (Link.Phase == SharedLinkPhase.Waiting)
                {
                    // Active but not yet accepted here, so polling goes on.
                    listNext = now + AskEvery;
                }
                else if (Link.Phase == SharedLinkPhase.Active)
                {
                    listNext = null;
                    Active(message, now);
                }

                break;
        }
    }

    private void StartCheck(SharedLinkMessage message, DateTimeOffset now)
    {
        Link.Phase = SharedLinkPhase.Checking;
        listNext = null;
        // Nothing asked while waiting is carried into checking.
        pending.Clear();
        // Clearing pending also removes the accept, which has no Until.
        line.Clear();

        // The office's remaining time is used when it is at most CheckLife, and a value of zero or
        // less gives a deadline already past. A missing or larger value gives seven days; for
        // example check_left 900 means 15 minutes.
        var seconds = message.Whole("check_left") is { } left && left <= CheckLife ? left : CheckLife;
        Link.CheckUntil = now + TimeSpan.FromSeconds(seconds);
    }

    private void Active(SharedLinkMessage message, DateTimeOffset now)
    {
        // A db value is taken only when it is 1 to 64 code points long.
        if (message.Text("db") is { } db && db.Length > 0 && SharedLinkTyped.CodePoints(db).Length <= 64)
        {
            if (Link.Db is not null && Link.Db != db)
            {
                // A new database means a new history.
                NewGeneration(now);
            }

            Link.Db = db;
        }

        // At most AgentsMost valid agents are kept, in message order. Entries with a repeated or
        // bad agent, a bad name or role, or no "newest" are skipped.
        var agents = new List<SharedLinkAgent>();
        foreach (var one in message.Objects("agents") ?? [])
        {
            if (agents.Count >= AgentsMost)
            {
                break;
            }

            if (one.Text("agent") is not { } agent || !SharedLinkNames.AgentOk(agent) || agents.Any(existing => existing.Agent == agent)
                || one.Text("name") is not { } name || !SharedLinkNames.Ok(name, 60)
                || one.Text("role") is not { } role || !SharedLinkNames.RoleOk(role)
                || one.Whole("newest") is not { } newest)
            {
                continue;
            }

            agents.Add(new SharedLinkAgent(agent, new SharedAgentName(name, role), newest, SharedAgentAI.Of(one)));
        }

        Link.Agents = agents;
        // Conversations of agents no longer listed are removed along with their outboxes and news.
        foreach (var agent in Link.Conversations.Keys.Where(agent => agents.All(one => one.Agent != agent)).ToList())
        {
            Link.Conversations.Remove(agent);
            news.Remove(agent);
        }

        // The count only moves up, so local posts never reuse a number the office has seen.
        if (message.Whole("count") is { } count && count > Link.Count)
        {
            Link.Count = count;
        }

        Link.Fleet = SharedLinkWire.FleetId(message.Text("fleet"));
        // The company is replaced outright, and AskLogos then compares its logos with the stored
        // ones.
        Link.Company = SharedLinkCompany.Read(message.Object("company"));
        AskLogos(now);

        // Each listed agent with messages past ReadFrom gets a read.
        foreach (var unread in agents.Where(one => one.Newest > (Link.Conversations.TryGetValue(one.Agent, out var conversation) ? conversation.ReadFrom : 0)))
        {
            news[unread.Agent] = Math.Max(news.GetValueOrDefault(unread.Agent), unread.Newest);
            Read(unread.Agent, now);
        }

        // Work is asked after every active list unless the office said it does not know the op.
        if (!workUnknown)
        {
            AskSimple(Op.Work, now);
        }
    }

    /// <summary>
    /// Erases what this link had read — transcripts, jobs, unknown latches — for the new generation.
    /// </summary>
    private void NewGeneration(DateTimeOffset now)
    {
        // Sends still in flight are first marked refused "unknown". A late ok for a dropped send
        // then still removes the entry in SendAnswer.
        NotSent("unknown");

        // Held sends are dropped outright; only unheld ones, already put to the office, are
        // remembered for a late answer.
        var answered = pending.Where(request => request.Op is Op.Read or Op.Send).ToList();
        foreach (var send in answered.Where(request => request.Op == Op.Send && !request.Held))
        {
            // Kept for a late answer only, for a while.
            dropped[send.Id] = (send.Arg!, now + DroppedKeep);
        }

        var ids = answered.Select(request => request.Id).ToHashSet(StringComparer.Ordinal);
        pending.RemoveAll(request => ids.Contains(request.Id));
        line.RemoveAll(put => ids.Contains(put.What));

        // Only conversations with an outbox are kept, without their transcripts.
        Link.Conversations = Link.Conversations.Where(pair => pair.Value.Outbox.Count > 0)
            .ToDictionary(pair => pair.Key, pair => new SharedConversation(pair.Value.Id) { Outbox = pair.Value.Outbox }, StringComparer.Ordinal);
        Link.Jobs = null;
        news.Clear();
        // Unknown latches reset, since a new database may know these ops.
        workUnknown = false;
        logoUnknown = false;
        logo128Unknown = false;
    }

    private void ReadAnswer(string agent, SharedLinkMessage message, DateTimeOffset now)
    {
        // A failed read, or one for an agent no longer listed, forgets that agent's news so it is
        // not read again.
        if (message.Flag("ok") != true || Link.Agents.All(listed => listed.Agent != agent))
        {
            news.Remove(agent);
            return;
        }

        var conversation = Conversation(agent);
        // ReadFrom before this page, used to tell whether the page moved it.
        var loaded = conversation.ReadFrom;
        foreach (var raw in message.Objects("messages") ?? [])
        {
            // Only what extends the loaded history.
            if (raw.Whole("n") is not { } number || number <= conversation.ReadFrom)
            {
                continue;
            }

            // Served advances even when the entry is then skipped for a missing who, text or at.
            conversation.Served = number;
            if (raw.Text("who") switch { "you" => SharedWho.You, "agent" => SharedWho.Agent, _ => (SharedWho?)null } is not { } who
                || raw.Text("text") is not { } text || raw.Whole("at") is not { } at)
            {
                continue;
            }

            conversation.Messages.Add(new SharedMessage(number, who, text, at));
        }

        // Only the newest SharedConversation.Kept messages stay; older ones are removed from the
        // front.
        if (conversation.Messages.Count > SharedConversation.Kept)
        {
            conversation.Messages.RemoveRange(0, conversation.Messages.Count - SharedConversation.Kept);
        }

        conversation.Replying = message.Flag("replying") == true;
        // A follow-up read happens only when this page moved ReadFrom, so a page that adds nothing
        // does not loop.
        if (conversation.ReadFrom > loaded)
        {
            // A page that says there is more, or news newer than what was read, asks for the rest.
            if (message.Flag("more") == true || news.GetValueOrDefault(agent) > conversation.ReadFrom)
            {
                Read(agent, now);
                return;
            }
        }

        // Reached when the history is caught up or the page made no progress.
        news.Remove(agent);
    }

    private void SendAnswer(string agent, string id, SharedLinkMessage message, DateTimeOffset now)
    {
        // The conversation may be gone, for example after its agent left the list.
        if (!Link.Conversations.TryGetValue(agent, out var conversation))
        {
            return;
        }

        var asked = conversation.Outbox.FindIndex(sent => sent.Id == id);
        if (asked < 0)
        {
            return;
        }

        // The office numbered the post, so it leaves the outbox; a number beyond ReadFrom triggers
        // a read to load it.
        if (message.Flag("ok") == true && message.Whole("n") is { } number)
        {
            conversation.Outbox.RemoveAt(asked);
            if (number > conversation.ReadFrom)
            {
                news[agent] = Math.Max(news.GetValueOrDefault(agent), number);
                Read(agent, now);
            }

            return;
        }

        switch (message.Text("code") ?? "unknown")
        {
            case "slow":
                // Asked once more after SlowWait.
                pending.Add(new Pending(id, Op.Send, agent, SendJson(id, agent, conversation.Outbox[asked].Count, conversation.Outbox[asked].Seen, conversation.Outbox[asked].Text), now + SlowWait) { Sends = Waits.Count - 1 });
                break;
            case "newer":
                // "newer" means messages arrived that the post did not account for; it stays in
                // the outbox and the newer messages are read.
                conversation.Outbox[asked] = conversation.Outbox[asked] with { State = SharedOutgoingState.Newer };
                Read(agent, now);
                break;
            default:
                // A refusal; "order" also asks for the list again.
                conversation.Outbox[asked] = conversation.Outbox[asked] with { State = SharedOutgoingState.Refused, Code = message.Text("code") ?? "unknown" };
                if (message.Text("code") == "order")
                {
                    AskSimple(Op.List, now);
                }

                break;
        }
    }

    /// <summary>
    /// Once no send is on its way, the first held one is asked.
    /// </summary>
    private void ReleaseNextSend(DateTimeOffset now)
    {
        // Nothing is released while a send is still in flight.
        if (pending.Any(request => request.Op == Op.Send && !request.Held))
        {
            return;
        }

        // Held sends were added in count order, so Find releases the lowest count first.
        if (pending.Find(request => request.Op == Op.Send && request.Held) is not { } next)
        {
            return;
        }

        next.Held = false;
        // Repeat puts it now and starts its backoff.
        Repeat(next, now);
    }

    private void WorkAnswer(SharedLinkMessage message, DateTimeOffset now)
    {
        if (message.Flag("ok") != true)
        {
            // Only the "unknown" code latches; other failures leave work to be asked again on the
            // next list or news.
            if (message.Text("code") == "unknown")
            {
                workUnknown = true;
            }

            return;
        }

        var jobs = new List<SharedJob>();
        foreach (var raw in message.Objects("jobs") ?? [])
        {
            // Jobs missing any required field or with an unknown state are skipped; "line" is read
            // only for jobs no longer working.
            if (raw.Whole("n") is not { } number || raw.Text("agent") is not { } agent || !SharedLinkNames.AgentOk(agent)
                || raw.Text("title") is not { } title || JobState(raw.Text("state")) is not { } state
                || raw.Whole("at") is not { } at)
            {
                continue;
            }

            jobs.Add(new SharedJob(number, agent, title, state, state == SharedJobState.Working ? null : raw.Text("line"), at));
        }

        // The job list is replaced, not merged.
        Link.Jobs = jobs;

        // News that arrived while this read flew asks one more round.
        if (workAgain)
        {
            workAgain = false;
            AskSimple(Op.Work, now);
        }
    }

    /// <summary>
    /// Null for any state this engine does not show.
    /// </summary>
    private static SharedJobState? JobState(string? text) => text switch
    {
        "working" => SharedJobState.Working,
        "done" => SharedJobState.Done,
        "failed" => SharedJobState.Failed,
        "canceled" => SharedJobState.Canceled,
        _ => null,
    };

    /// <summary>
    /// Keeps a fetched logo, one per size; an "unknown" answer stops asking for that size.
    /// </summary>
    private void LogoAnswer(string value, bool large, SharedLinkMessage message)
    {
        // A logo is kept only with ok, png text, a "size" of 128 for the large one, and bytes that
        // pass LogoPng under that size's cap.
        if (message.Flag("ok") == true && message.Text("png") is { } text
            && (!large || message.Whole("size") == LogoSide) && LogoPng(text, large ? Logo128Bytes : LogoBytes) is { } bytes)
        {
            // The new logo replaces an earlier one of the same size.
            logos.RemoveAll(logo => logo.Large == large);
            logos.Add(new SharedLinkLogo(value, bytes, large));
        }
        else if (message.Text("code") == "unknown")
        {
            if (large)
            {
                logo128Unknown = true;
            }
            else
            {
                logoUnknown = true;
            }
        }
    }

    /// <summary>
    /// The decoded bytes when they are a PNG of at most <paramref name="most"/> bytes and at most
    /// <see cref="LogoSide"/> on each side.
    /// </summary>
    public static byte[]? LogoPng(string text, int most = LogoBytes)
    {
        // The text length is checked before decoding. The decoded bytes must be more than 24 long,
        // begin with the 8-byte PNG signature and have IHDR as the first chunk type at offset 12.
        if (text.Length > (most + 2) / 3 * 4 || SharedLinkWire.Unbase64(text) is not { } png || png.Length > most || png.Length <= 24 || !png.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
        {
            return null;
        }

        // Reads a big-endian 32-bit value; a set top bit gives a negative number, which the range
        // check rejects.
        int Side(int at) => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
        var width = Side(16);
        // IHDR holds width at offset 16 and height at 20, and each must be 1 to 128 pixels.
        if (width < 1 || width > LogoSide || Side(20) is var height && (height < 1 || height > LogoSide))
        {
            return null;
        }

        return png;
    }

    private void End(SharedLinkPhase phase)
    {
        // Terminal states drop every request, write, piece of news and dropped send. Answers,
        // GivenUp and fetched logos are left for the card.
        Link.Phase = phase;
        pending.Clear();
        line.Clear();
        news.Clear();
        dropped.Clear();
        Silent = false;
        listNext = null;
        // Outbox entries still sending are marked refused so none stays in Sending forever.
        NotSent("unknown");
        foreach (var conversation in Link.Conversations.Values)
        {
            conversation.Replying = false;
        }
    }

    /// <summary>
    /// Marks everything still sending as refused with <paramref name="code"/>.
    /// </summary>
    private void NotSent(string code)
    {
        foreach (var conversation in Link.Conversations.Values)
        {
            for (var i = 0; i < conversation.Outbox.Count; i++)
            {
                if (conversation.Outbox[i].State == SharedOutgoingState.Sending)
                {
                    // The entries are records, so each is replaced by a copy with the new state
                    // and code.
                    conversation.Outbox[i] = conversation.Outbox[i] with { State = SharedOutgoingState.Refused, Code = code };
                }
            }
        }
    }

    private void SettleSilence(DateTimeOffset now)
    {
        // Silence is set only while active: after SilentLists unanswered list repeats, or with the
        // window closed for SilentClosed. Answers, known-agent events and End clear it.
        if (Link.Phase == SharedLinkPhase.Active && (unansweredLists >= SilentLists || closedSince is { } since && now - since >= SilentClosed))
        {
            Silent = true;
        }
    }

    private SharedConversation Conversation(string agent)
    {
        if (Link.Conversations.TryGetValue(agent, out var existing))
        {
            return existing;
        }

        // A new conversation gets a fresh GUID of its own, not one from newId.
        var created = new SharedConversation(Guid.NewGuid());
        Link.Conversations[agent] = created;
        return created;
    }

    /// <summary>
    /// Backoff steps by send count; Repeat stays on the last one once the list runs out.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> Waits = [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(60)];
    public static readonly TimeSpan SilentClosed = TimeSpan.FromSeconds(180);
    public static readonly TimeSpan AskEvery = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan SlowWait = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan PutGap = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan AskWithin = TimeSpan.FromSeconds(600);
    public static readonly TimeSpan UnknownNewsEvery = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan LeaveHourly = TimeSpan.FromHours(1);
    public static readonly TimeSpan LeaveDays = TimeSpan.FromDays(30);
    public static readonly TimeSpan DroppedKeep = TimeSpan.FromSeconds(240);
    public static readonly TimeSpan CompanyLeaveWait = TimeSpan.FromSeconds(120);
    public static readonly IReadOnlyList<string> ConnectApps = ["whatsapp", "telegram"];

    /// <summary>
    /// Ops the engine sends itself, refused in AskAt. "leave_person" is the company leave.
    /// </summary>
    private static readonly HashSet<string> OwnOps = new(StringComparer.Ordinal) { "list", "read", "send", "work", "leave", "logo", "accept", "leave_person" };
    /// <summary>
    /// Device ops whose answers are ordered through deviceOrder before Follow runs.
    /// </summary>
    private static readonly HashSet<string> DeviceOps = new(StringComparer.Ordinal) { "device_code", "device_state" };
    private static readonly HashSet<string> DeviceEvents = new(StringComparer.Ordinal) { "device_asks", "device_ended", "device_added" };
    private static readonly HashSet<string> DeviceKinds = new(StringComparer.Ordinal) { "mac", "iphone", "pc", "android" };
    private static readonly HashSet<string> DeviceEnds = new(StringComparer.Ordinal) { "time", "done", "wrong", "ended" };

    private sealed class Pending
    {
        public Pending(string id, Op op, string? arg, string json, DateTimeOffset next)
        {
            Id = id;
            Op = op;
            Arg = arg;
            Json = json;
            Next = next;
            // The id the caller sees; it stays the same across a LateAgain reissue, while Id
            // changes.
            AnswerId = id;
            Fields = [];
        }

        public string Id { get; }
        public Op Op { get; }
        public string? Arg { get; }
        public string Json { get; }
        /// <summary>
        /// Count of puts so far; Repeat uses it to index Waits.
        /// </summary>
        public int Sends { get; set; }
        /// <summary>
        /// Next resend time; MaxValue while held.
        /// </summary>
        public DateTimeOffset Next { get; set; }
        /// <summary>
        /// Give-up deadline; null means the request is resent until answered or cleared.
        /// </summary>
        public DateTimeOffset? Until { get; init; }
        /// <summary>
        /// Set for sends queued behind another; Tick and NextDue skip them.
        /// </summary>
        public bool Held { get; set; }
        public string AnswerId { get; init; }
        /// <summary>
        /// Timestamp sent as "at"; only stamped requests can be reissued by LateAgain.
        /// </summary>
        public long? At { get; init; }
        public IReadOnlyList<(string Key, SharedLinkJson Value)> Fields { get; init; }
        /// <summary>
        /// Marks a LateAgain reissue, so there is never a second one.
        /// </summary>
        public bool Again { get; init; }
    }

    private enum Op
    {
        List = 0,
        Work = 1,
        Leave = 2,
        Read = 3,
        Send = 4,
        Logo = 5,
        Logo128 = 6,
        Accept = 7,
        CompanyLeave = 8,
        /// <summary>
        /// Every caller operation from Ask; Arg holds its op name.
        /// </summary>
        Other = 9,
    }
}
