using System.Text.Json.Serialization;
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

/// <summary>
/// One model account's problem, named by its code rather than by prose.
///
/// The helper recognises two: `key_no_credit` and `server_no_answer`.
/// Any other code shows nothing but the message itself.
///
/// Words says the same thing in plain language, so a translation only has
/// one place to change when the helper names a new code, and the two codes
/// above keep their wording exactly.
/// </summary>
public sealed record AccountProblem(string Code, string Error)
{
    /// <summary>
    /// Words is derived from Code and Error, so it stays out of JSON and only the code and message
    /// travel.
    /// </summary>
    [JsonIgnore]
    public string Words => Code switch
    {
        "key_no_credit" => "The key has no credit.",
        "server_no_answer" => "Its model server does not answer.",
        _ => Error,
    };
}

/// <summary>
/// One placed agent as the owner need understands it.
///
/// The UI builds this from <c>overview.agents</c>. Here <c>can</c> is
/// "what the agent needs", not "what the authority allows".
///
/// <para><c>Can</c> gets a default because the demo and the tests name
/// only what they mean to show. A peer that omits <c>can</c> gets
/// an empty list.</para>
///
/// <para>Name and title are the two ways a surface speaks of an agent:
/// a name is an identifier (dolly, turing, henrietta) and a title is the
/// role word (manager, engineer, researcher). A fixture may leave the
/// title empty.</para>
///
/// <para><c>Spelling</c> is the long-form alphabet spelling of the
/// agent's name, "dolly" to "delta · oscar · lima · lima · yankee".
/// Empty when the snapshot does not offer it.</para>
///
/// <para><c>Kpis</c> is the points this agent has earned.</para>
///
/// <para><c>Alive</c> and <c>Client</c> are the helper's judgement of each
/// agent's two heartbeats (<c>alive</c> is absent on a stopped agent).
/// The raw clocks follow: <c>AliveTs</c> is the core helper's,
/// <c>ClientSeen</c> the agent client's. This client adds no judgement of
/// its own: it shows what the helper judged and the clocks it judged by.</para>
///
/// <para><c>UsageError</c>, when set, is why <c>Usage</c> is absent: the
/// helper left out an agent's usage reading because the reading failed to
/// parse. Without it a surface cannot tell "agent has no usage reading
/// yet" from "reading failed to parse".</para>
/// </summary>
public sealed record OwnerAgentState
{
    /// <summary>
    /// This text belongs to the client, not the helper, so it stays the same whatever error the
    /// helper reports.
    /// </summary>
    public const string InvalidUsageMessage = "The usage reading is invalid. Waiting for a new reading.";

    public OwnerAgentState(
        string name,
        string role,
        string runtime,
        IReadOnlyList<string>? can = null,
        string? title = null,
        string? spelling = null,
        bool? active = null,
        bool? directChat = null,
        bool? localModel = null,
        string? reportsTo = null,
        double? lastSeen = null,
        double? aliveTs = null,
        double? clientSeen = null,
        string? alive = null,
        string? client = null,
        AgentUsage? usage = null,
        RuntimeLimit? limit = null,
        string? usageError = null,
        bool? signedIn = null,
        bool? chatReady = null,
        bool placed = true,
        double? turnEndedAfter = null,
        bool? chatUndelivered = null,
        AgentModelAccount? modelAccount = null,
        AccountProblem? accountProblem = null,
        long? kpis = null)
    {
        Name = name;
        Role = role;
        Runtime = runtime;
        // Equals calls Can.SequenceEqual without a null check, so the constructor turns a missing
        // list into an empty one.
        Can = can ?? [];
        Title = title;
        Spelling = spelling;
        Active = active;
        DirectChat = directChat;
        LocalModel = localModel;
        ReportsTo = reportsTo;
        LastSeen = lastSeen;
        AliveTs = aliveTs;
        ClientSeen = clientSeen;
        Alive = alive;
        Client = client;
        Usage = usage;
        Limit = limit;
        UsageError = usageError;
        SignedIn = signedIn;
        ChatReady = chatReady;
        // Placed defaults to true, so only an agent known to be unplaced needs it set.
        Placed = placed;
        TurnEndedAfter = turnEndedAfter;
        ChatUndelivered = chatUndelivered;
        ModelAccount = modelAccount;
        AccountProblem = accountProblem;
        Kpis = kpis;
    }

    public string Name { get; init; }
    public string Role { get; init; }
    public string Runtime { get; init; }
    public IReadOnlyList<string> Can { get; init; }
    public string? Title { get; init; }
    public string? Spelling { get; init; }
    public bool? Active { get; init; }
    public bool? DirectChat { get; init; }
    public bool? LocalModel { get; init; }
    public string? ReportsTo { get; init; }
    public double? LastSeen { get; init; }
    public double? AliveTs { get; init; }
    public double? ClientSeen { get; init; }
    public string? Alive { get; init; }
    public string? Client { get; init; }
    public AgentUsage? Usage { get; init; }
    public RuntimeLimit? Limit { get; init; }
    public string? UsageError { get; init; }
    public bool? SignedIn { get; init; }
    public bool? ChatReady { get; init; }
    public bool Placed { get; init; }
    public double? TurnEndedAfter { get; init; }
    public bool? ChatUndelivered { get; init; }
    public AgentModelAccount? ModelAccount { get; init; }
    public AccountProblem? AccountProblem { get; init; }
    public long? Kpis { get; init; }

    /// <summary>
    /// Null whenever no model account was reported.
    /// </summary>
    public ModelProvider? ModelProvider => ModelAccount?.ModelProvider;

    /// <summary>
    /// The shared account limit a cloud agent is limited by.
    ///
    /// It comes from the agent's usage reading. A local model has no
    /// account, so it has no account limit either.
    ///
    /// <c>Limit</c> is not consulted here.
    /// </summary>
    public AccountLimits? AccountLimits =>
        LocalModel != true ? Usage?.Limits : null;

    /// <summary>
    /// The account's e-mail at the moment a surface is asking, as the
    /// account limits name it: <c>AccountLimits.CurrentEmail</c> switches
    /// reading as the clock crosses.
    /// </summary>
    public string? AccountEmail(double time) => AccountLimits?.CurrentEmail(time);

    /// <summary>
    /// Whether the helper reported this helper as recently alive: its
    /// heartbeat is within the sixty-second window and is not more than
    /// five seconds ahead of the given clock.
    /// </summary>
    public bool HelperIsRecent(double serverTime) =>
        LastSeen is { } seen
        && double.IsFinite(serverTime)
        && double.IsFinite(seen)
        && serverTime - seen >= -5
        && serverTime - seen < 60;

    /// <summary>
    /// A record would compare Can and other lists by reference, so equality is spelled out here.
    /// Nullable.Equals on the clocks uses double.Equals, so two NaN readings count as equal where
    /// == would not. Any property added to the record has to be added here too, or two differing
    /// states compare equal.
    /// </summary>
    public bool Equals(OwnerAgentState? other) =>
        other is not null
        && Name == other.Name
        && Role == other.Role
        && Runtime == other.Runtime
        && Can.SequenceEqual(other.Can, StringComparer.Ordinal)
        && Title == other.Title
        && Spelling == other.Spelling
        && Active == other.Active
        && DirectChat == other.DirectChat
        && LocalModel == other.LocalModel
        && ReportsTo == other.ReportsTo
        && Nullable.Equals(LastSeen, other.LastSeen)
        && Nullable.Equals(AliveTs, other.AliveTs)
        && Nullable.Equals(ClientSeen, other.ClientSeen)
        && Alive == other.Alive
        && Client == other.Client
        && Equals(Usage, other.Usage)
        && Equals(Limit, other.Limit)
        && UsageError == other.UsageError
        && SignedIn == other.SignedIn
        && ChatReady == other.ChatReady
        && Placed == other.Placed
        && Nullable.Equals(TurnEndedAfter, other.TurnEndedAfter)
        && ChatUndelivered == other.ChatUndelivered
        && Equals(ModelAccount, other.ModelAccount)
        && Equals(AccountProblem, other.AccountProblem)
        && Kpis == other.Kpis;

    /// <summary>
    /// The hash takes only a subset of the fields Equals checks, and only the count of Can, so
    /// states that are equal always hash alike. A field may be hashed only if Equals compares it,
    /// and hashed with the same comparer.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Name, StringComparer.Ordinal);
        hash.Add(Role, StringComparer.Ordinal);
        hash.Add(Runtime, StringComparer.Ordinal);
        hash.Add(Can.Count);
        hash.Add(Title, StringComparer.Ordinal);
        hash.Add(Spelling, StringComparer.Ordinal);
        hash.Add(Usage);
        hash.Add(Limit);
        hash.Add(UsageError, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}

/// <summary>
/// Agents keep the helper's order, and ManagerName and Agent depend on that order when names or
/// roles repeat.
/// </summary>
public sealed record OwnerStateSnapshot(
    string Db,
    double Time,
    IReadOnlyList<OwnerAgentState> Agents,
    IReadOnlyList<string>? UiFeatures = null)
{
    /// <summary>
    /// What the helper declared it offers a surface, named the same as
    /// the snapshot's <c>ui_features</c>. A surface asks here instead
    /// of repeating a version comparison, so one release's wording
    /// change cannot decide what another release reads.
    /// </summary>
    public bool Offers(string feature) => UiFeatures is not null
        && UiFeatures.Contains(feature);

    /// <summary>
    /// Names are matched ordinally and case-sensitively. With duplicate names the first in list
    /// order wins. An unknown name gives null.
    /// </summary>
    public OwnerAgentState? Agent(string name) =>
        Agents.FirstOrDefault(a => a.Name == name);

    /// <summary>
    /// The first agent's name whose role is manager, or the literal
    /// "manager", which keeps a surface addressing a manager by name even
    /// when no agent carries the manager role.
    /// </summary>
    public string ManagerName =>
        Agents.FirstOrDefault(a => a.Role == "manager")?.Name ?? "manager";

    /// <summary>
    /// The agent book as the helper offers it: which name belongs to
    /// which title and which long-form spelling to which name, drawn
    /// from the agents on this snapshot.
    /// </summary>
    public AgentBook Names() => new(
        Agents.Select(a => (a.Name, a.Title)),
        AgentBook.Spellings(Agents.Select(a => (a.Name, a.Spelling)), Offers("agent_spelling")));

    /// <summary>
    /// Agents are compared one by one through OwnerAgentState.Equals, in order. A null UiFeatures
    /// equals only another null, never an empty list, because null means the helper declared
    /// nothing.
    /// </summary>
    public bool Equals(OwnerStateSnapshot? other) =>
        other is not null
        && Db == other.Db
        && Time.Equals(other.Time)
        && Agents.SequenceEqual(other.Agents)
        && (UiFeatures is null
            ? other.UiFeatures is null
            : other.UiFeatures is not null && UiFeatures.SequenceEqual(other.UiFeatures, StringComparer.Ordinal));

    /// <summary>
    /// Null and empty UiFeatures hash alike but are unequal, which hashing allows. Agent contents
    /// are left out of the hash, and only their count is hashed.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Db, Time, Agents.Count, UiFeatures?.Count ?? 0);
}

public sealed record AgentShare(string Agent, double Points);
