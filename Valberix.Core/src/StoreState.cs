/*
 * Holds the app's whole store as one immutable record: hub address and key state, the latest
 * snapshot with its read times and errors, page states, the outbox in both its lane and
 * single-request forms, drafts, presses, staged files, and what was seen. Many collections store
 * the hub and database with each entry. Readers such as PressedOn and EndedTasks return those
 * entries only while they match the current Hub and snapshot. The remaining members answer
 * per-agent questions for the sidebar and chat: new replies, thinking, status, ready files, and a
 * summary of the pending request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Valberix.Core;

public sealed partial record StoreState
{
    public const int TextLimit = 16000;
    public const int ChatFirstPage = 30;
    public const string SavedRequestWaits = "A saved request waits. Check it in Settings.";
    public const string NoAnswer = "Your hub did not answer. Check that its server is on.";
    public const string ConnectionChanged = "Not sent. The hub connection changed.";
    public const double UploadStaysFor = 2700d;

    /// <summary>
    /// The window after LastRead in which AnswersWrites still accepts writes.
    /// </summary>
    public static readonly TimeSpan CurrentFor = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Per-snapshot caches, set lazily by Cached rather than at init.
    /// </summary>
    private Cache<AgentBook>? names;
    private Cache<IReadOnlyDictionary<string, GlyphLook>>? marks;

    internal ClientStateDB ScreenDB { get; init; }

    internal PageKind? Screen { get; init; }

    internal ActivityPeriod BoardPeriod { get; init; } = ActivityPeriod.Week;
    internal string BoardAgent { get; init; }

    internal int LaneLimit { get; init; } = 60;
    internal bool EndedOpen { get; init; }

    internal long? SelectedNeed { get; init; }

    public long Version { get; init; }
    public Uri? Hub { get; init; }
    public HubRole Role { get; init; }
    public bool HasWelcome { get; init; }

    public bool HasNoHub => Hub is null;
    public string? AddressError { get; init; }

    public KeyState Key { get; init; }
    public string? KeyDetail { get; init; }

    public MobileDevice Device { get; init; }
    public MobileSnapshot? Fleet { get; init; }
    public DateTimeOffset? SnapshotAt { get; init; }

    public DateTimeOffset? LastRead { get; init; }

    /// <summary>
    /// Read through Max as a floor for the current time in freshness and hub-time math, so time
    /// never reads earlier than this value.
    /// </summary>
    public DateTimeOffset? Clock { get; init; }

    public HubException? ReadError { get; init; }
    public bool ReadWasRefused { get; init; }
    /// <summary>
    /// Any non-null value makes Problem KeyRefused. Two specific codes mark a refusal for a missing
    /// device key.
    /// </summary>
    public string? AuthProblem { get; init; }

    public bool ReadHeld { get; init; }

    /// <summary>
    /// While set, ShowsCurrent can be true and UnavailableWords returns null even when reads are
    /// stale.
    /// </summary>
    public bool FirstReadWaits { get; init; }

    public bool Refreshing { get; init; }

    public ImmutableDictionary<string, ChatPageState> Chats { get; init; } = ImmutableDictionary<string, ChatPageState>.Empty;
    public ImmutableDictionary<long, TaskPageState> TaskPages { get; init; } = ImmutableDictionary<long, TaskPageState>.Empty;
    public OutputsState? Outputs { get; init; }
    public EndedReading? Ended { get; init; }

    public IReadOnlyList<MobileTaskHead>? EndedTasks =>
        Ended is { } ended && Fleet is { } fleet && ended.Db == fleet.Db ? ended.Tasks : null;

    public IReadOnlyList<MobileTaskHead> AllTasks() => Fleet is { } fleet ? Activity.AllTasks(fleet, EndedTasks) : [];

    /// <summary>
    /// OutboxOrder fixes the lane order for OutboxRequests. OutboxLanes and SendingScopes form the
    /// per-scope outbox. Pending together with Sending is the single-request form, read only when
    /// OutboxLanes is empty.
    /// </summary>
    public PendingRequest? Pending { get; init; }
    public ValueList<OutboxScope> OutboxOrder { get; init; } = ValueList<OutboxScope>.Empty;
    public ImmutableDictionary<OutboxScope, ValueList<PendingRequest>> OutboxLanes { get; init; } = ImmutableDictionary<OutboxScope, ValueList<PendingRequest>>.Empty;
    public ImmutableHashSet<OutboxScope> SendingScopes { get; init; } = ImmutableHashSet<OutboxScope>.Empty;
    public PendingRequest? Delivered { get; init; }
    public bool Sending { get; init; }
    public string? SendError { get; init; }
    public string? StorageError { get; init; }
    public string? StorageErrorDetail { get; init; }
    public ImmutableDictionary<long, PendingRequest> AnswersTaken { get; init; } = ImmutableDictionary<long, PendingRequest>.Empty;
    public ImmutableDictionary<long, int> WaitingPresses { get; init; } = ImmutableDictionary<long, int>.Empty;
    public ImmutableDictionary<long, HeldAnswer> HeldAnswers { get; init; } = ImmutableDictionary<long, HeldAnswer>.Empty;
    public ImmutableDictionary<long, UndoneAnswer> Undone { get; init; } = ImmutableDictionary<long, UndoneAnswer>.Empty;
    public ImmutableDictionary<string, double> Seen { get; init; } = ImmutableDictionary<string, double>.Empty;
    public string? SeenContext { get; init; }
    public ImmutableDictionary<string, string> Drafts { get; init; } = ImmutableDictionary<string, string>.Empty;
    public ImmutableDictionary<long, string> GuidanceDrafts { get; init; } = ImmutableDictionary<long, string>.Empty;
    public ImmutableDictionary<string, ValueList<ChatQuote>> Quotes { get; init; } = ImmutableDictionary<string, ValueList<ChatQuote>>.Empty;

    public ValueList<ChatQuote> QuotesFor(string composer) => Quotes.GetValueOrDefault(composer, ValueList<ChatQuote>.Empty);

    public ImmutableDictionary<long, string> AnswerDrafts { get; init; } = ImmutableDictionary<long, string>.Empty;
    public ImmutableDictionary<long, string> ClarifyDrafts { get; init; } = ImmutableDictionary<long, string>.Empty;
    public ImmutableDictionary<long, QuestionPresses> Presses { get; init; } = ImmutableDictionary<long, QuestionPresses>.Empty;

    /// <summary>
    /// Presses are stored per need with the hub and database they were made on, and read back as
    /// empty once either one differs.
    /// </summary>
    public ValueList<int> PressedOn(long need) =>
        Presses.TryGetValue(need, out var presses) && presses.Hub == Hub && Fleet is { } fleet && presses.Database == fleet.Db
            ? presses.Pressed
            : ValueList<int>.Empty;

    public ImmutableHashSet<string> KeysKept { get; init; } = ImmutableHashSet<string>.Empty;
    public ImmutableHashSet<string> KeyDrafts { get; init; } = ImmutableHashSet<string>.Empty;

    /// <summary>
    /// True only when the box is not in KeysKept and KeyInText matches the text.
    /// </summary>
    public bool HoldsKey(string box, string text) => !KeysKept.Contains(box) && KeyInText.Contains(text);

    public ImmutableDictionary<long, int> ClarifyGiven { get; init; } = ImmutableDictionary<long, int>.Empty;
    public ImmutableDictionary<long, ValueList<NeedMessage>> TalkTaken { get; init; } = ImmutableDictionary<long, ValueList<NeedMessage>>.Empty;
    public ImmutableDictionary<long, double> LaterTaken { get; init; } = ImmutableDictionary<long, double>.Empty;
    public ImmutableDictionary<string, ValueList<StagedFile>> Staged { get; init; } = ImmutableDictionary<string, ValueList<StagedFile>>.Empty;
    public ImmutableHashSet<Guid> Uploading { get; init; } = ImmutableHashSet<Guid>.Empty;
    public ImmutableHashSet<long> FilesReading { get; init; } = ImmutableHashSet<long>.Empty;
    public ImmutableHashSet<long> FilesUnloaded { get; init; } = ImmutableHashSet<long>.Empty;
    public string? FileError { get; init; }
    public string? FileErrorDetail { get; init; }
    public HubSearch Search { get; init; }
    public string? OpenChat { get; init; }
    public long? OpenTask { get; init; }
    public bool Front { get; init; }

    public bool HasRead(string agent) => Chats.ContainsKey(agent);

    public bool HasNewReply(string agent)
    {
        var person = Agent(agent);
        // An agent missing from Seen defaults to 0, so any agent-side last message counts as new.
        return person?.Last is { Side: "agent" } last && last.Ts > Seen.GetValueOrDefault(agent);
    }

    public bool Thinks(string agent, DateTimeOffset now)
    {
        if (Fleet is null || Agent(agent) is not { } person) return false;
        return ChatWaiting.Thinks(person, Items(agent), Fleet.Time, Offers("chat_waits"), ShowsCurrent(now),
            ChatWaiting.WaitsOnAnswers(person.Role, Offers("chat_waits_answers")));
    }

    public AgentStatus StatusOf(string agent, DateTimeOffset now)
    {
        var fleet = Fleet;
        if (fleet is null || Agent(agent) is not { } person) return new AgentStatus(AgentState.Unknown, null, false);
        // When the screen database has a sidebar slice for this agent, its task heads replace the
        // snapshot's task heads for the status.
        if (ScreenDB?.SidebarAgent(this, agent) is { } slice) fleet = fleet with { Tasks = slice.StatusHeads };
        return AgentStatus.Of(person, fleet, ShowsCurrent(now), Thinks(agent, now));
    }

    public IReadOnlyList<long> ReadyFiles(string composer) =>
        Staged.TryGetValue(composer, out var files) ? files.Where(f => f.IsOnHub).Select(f => f.Id!.Value).ToList() : [];

    /// <summary>
    /// Hub and database joined by a newline name the place the files belong to.
    /// </summary>
    public static string FilePlace(Uri hub, string database) => hub + "\n" + database;

    public string? FilesPlace => Hub is { } hub && Fleet is { } fleet ? FilePlace(hub, fleet.Db) : null;

    public bool FilesWait(string composer) => Staged.TryGetValue(composer, out var files) && files.Any(f => !f.IsOnHub);

    /// <summary>
    /// If any unsent file has an upload in flight, this reports sending rather than failure.
    /// Otherwise it returns the retry message with Failed set.
    /// </summary>
    public (string Words, bool Failed)? FileWaitWords(string composer) => FilesWait(composer)
        ? (Staged[composer].Any(f => !f.IsOnHub && Uploading.Contains(f.RequestId)) ? ("Sending a file…", false) : ("A file did not go up. Send it again, or take it out.", true))
        : null;

    public string? PendingSummary
    {
        get
        {
            // Cases are tried from top to bottom, so a request with a NeedId reads as an answer
            // even if it also carries talk, a later or a command.
            switch (Pending)
            {
                case var p when p is { NeedId: { } need }: return $"Answer to item {need}";
                case { ReplacesRequestId: not null } p: return "Correction to " + Names.Label(p.Recipient ?? "manager");
                // The recipient is the need's author, looked up only for the same hub and
                // database, with manager as the fallback.
                case { TalkNeed: { } need } p: return "Message to " + Names.Label((Fleet is { } fleet && p.Hub == Hub
                    && p.Database == fleet.Db ? fleet.Needs.FirstOrDefault(n => n.Id == need)?.By : null) ?? "manager");
                case { LaterNeed: { } need } p: return NeedLater.RequestName(CardTitle(p, need), p.Text);
                case { Command: { } command }: return command.Kind == "steer" ? "Guidance to a task" : "A control of a task";
                case { } p: return "Message to " + Names.Label(p.Recipient ?? "manager");
                default: return null;
            }
        }
    }

    /// <summary>
    /// Case-sensitive replacements that cover both capitalizations of the listed phone phrases.
    /// </summary>
    internal static string PcWords(string words) => words
        .Replace("This phone's", "This PC's").Replace("this phone's", "this PC's")
        .Replace("This phone", "This PC").Replace("this phone", "this PC")
        .Replace("the phone sent", "the PC sent").Replace("The phone may", "The PC may")
        .Replace("the phone's routes", "the PC's routes").Replace("the phone's API", "the PC's API");

    /// <summary>
    /// A null Clock yields now.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset? a, DateTimeOffset b) => a is { } c && c > b ? c : b;

    /// <summary>
    /// The scope-free check: fresh for writes, no storage error, and under the 4-scope cap.
    /// </summary>
    public bool CanWrite(DateTimeOffset now)
        => AnswersWrites(now) && StorageError is null && ActiveScopeCount < 4;
}
