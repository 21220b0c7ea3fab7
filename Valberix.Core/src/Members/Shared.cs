/*
 * Holds the in-memory state of shared links: link records with their conversations and outboxes,
 * the byte-array key material behind a link, and a pending join built from an offer. The Clone
 * methods give copies whose lists and dictionaries can be changed without touching the original.
 * The elements inside those collections, such as records, byte arrays and company objects, are
 * still the same instances. SharedLinkSecrets derives its link keys on first use and caches them
 * per instance. SharedLinkJoin.Valid checks the byte lengths and text fields of a join in one
 * expression.
 */
using System.Collections.Immutable;

namespace Valberix.Core.Members;

public sealed record SharedOutgoing(string Id, long Count, long Seen, string Text,
    SharedOutgoingState State, string? Code = null);

public sealed class SharedConversation(Guid id)
{
    public const int Kept = 2000;
    public Guid Id { get; } = id;
    public List<SharedMessage> Messages { get; init; } = [];
    public List<SharedOutgoing> Outbox { get; init; } = [];
    public long Seen { get; set; }
    public bool Replying { get; set; }
    public long Served { get; set; }
    /// <summary>
    /// Reads the N of the last list entry, so it is the highest N only while messages are appended
    /// in N order; an empty list gives 0.
    /// </summary>
    public long Newest =>
        Messages.Count > 0 ? Messages[^1].N : 0;
    /// <summary>
    /// Takes the larger of the last message number and Served, e.g. Newest 5 and Served 9 give 9;
    /// with no messages it is just Served.
    /// </summary>
    public long ReadFrom => Math.Max(Newest, Served);
    /// <summary>
    /// Counts only agent messages numbered above Seen, e.g. Seen 3 with agent messages 2, 4 and 5
    /// gives 2; messages from any other sender never count.
    /// </summary>
    public int Unread =>
        Messages.Count(message => message.Who == SharedWho.Agent && message.N > Seen);
    /// <summary>
    /// The two lists are new, so adding or removing on the copy leaves this conversation alone, but
    /// both hold the same message and outbox instances.
    /// </summary>
    public SharedConversation Clone() => new(Id)
    {
        Messages = [.. Messages],
        Outbox = [.. Outbox],
        Seen = Seen,
        Replying = Replying,
        Served = Served,
    };
}

public sealed class SharedLink(Guid id, SharedLinkPhase phase, DateTimeOffset made)
{
    public Guid Id { get; } = id;
    public SharedLinkPhase Phase { get; set; } = phase;
    public DateTimeOffset Made { get; } = made;
    public string? From { get; set; }
    public SharedAgentName? First { get; set; }
    public string? Db { get; set; }
    public string? Fleet { get; set; }
    public List<SharedLinkAgent> Agents { get; set; } = [];
    public long Count { get; set; }
    public SharedLinkCompany? Company { get; set; }
    public string? Logo { get; set; }
    public string? Logo128 { get; set; }
    public List<SharedJob>? Jobs { get; set; }
    /// <summary>
    /// Conversation keys are compared ordinally, and Clone keeps the same comparer for its copy.
    /// </summary>
    public Dictionary<string, SharedConversation> Conversations { get; set; } = new(StringComparer.Ordinal);
    public DateTimeOffset? LeaveAsked { get; set; }
    public DateTimeOffset? WaitUntil { get; set; }
    public string? Lookup { get; set; }
    public SharedLinkStep? Step { get; set; }
    public bool AcceptAnswered { get; set; }
    public DateTimeOffset? CheckUntil { get; set; }
    public SharedLinkCause? LeaveWhy { get; set; }
    public string? Role { get; set; }
    public string? Person { get; set; }
    public List<SharedLinkJoinAgent> JoinAgents { get; set; } = [];
    public SharedLinkPurpose? Kind { get; set; }
    public DateTimeOffset? CompanyLeaveAsked { get; set; }
    public bool LeftAlone { get; set; }
    /// <summary>
    /// Conversations are cloned one by one through SharedConversation.Clone, while Agents, Jobs and
    /// JoinAgents get new lists of the same elements; a null Jobs stays null, and Company and First
    /// are shared by reference.
    /// </summary>
    public SharedLink Clone() => new(Id, Phase, Made)
    {
        From = From,
        First = First,
        Db = Db,
        Fleet = Fleet,
        Agents = [.. Agents],
        Count = Count,
        Company = Company,
        Logo = Logo,
        Logo128 = Logo128,
        Jobs = Jobs is null ? null : [.. Jobs],
        Conversations = Conversations.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.Clone(),
            StringComparer.Ordinal),
        LeaveAsked = LeaveAsked,
        WaitUntil = WaitUntil,
        Lookup = Lookup,
        Step = Step,
        AcceptAnswered = AcceptAnswered,
        CheckUntil = CheckUntil,
        LeaveWhy = LeaveWhy,
        Role = Role,
        Person = Person,
        JoinAgents = [.. JoinAgents],
        Kind = Kind,
        CompanyLeaveAsked = CompanyLeaveAsked,
        LeftAlone = LeftAlone,
    };
}
public sealed class SharedLinkSecrets
{
    /// <summary>
    /// Holds the result of the first Keys read so the derivation runs once per instance.
    /// </summary>
    private SharedLinkKeys? keys;
    public SharedLinkSecrets(byte[] inv, byte[] k, byte[] deviceKey, byte[]? rD = null,
        int wrong = 0, bool @checked = false)
    {
        Inv = inv;
        K = k;
        DeviceKey = deviceKey;
        RD = rD;
        Wrong = wrong;
        Checked = @checked;
    }
    public byte[] Inv { get; }
    public byte[] K { get; }
    public byte[] DeviceKey { get; }
    public byte[]? RD { get; set; }
    public int Wrong { get; set; }
    public bool Checked { get; set; }
    /// <summary>
    /// Derived only from Inv and K on first access; DeviceKey, RD, Wrong and Checked do not take
    /// part.
    /// </summary>
    public SharedLinkKeys Keys => keys ??= SharedLinkWire.LinkKeys(Inv, K);
    /// <summary>
    /// The copy shares the same byte arrays but not the cached keys, so it derives them again on
    /// its first Keys read.
    /// </summary>
    public SharedLinkSecrets Clone() => new(Inv, K, DeviceKey, RD, Wrong, Checked);
    /// <summary>
    /// Compares array contents byte by byte rather than references, with two null RD values equal
    /// and null against non-null unequal; the cached keys are not compared.
    /// </summary>
    public bool SameAs(SharedLinkSecrets other) =>
        Inv.AsSpan().SequenceEqual(other.Inv) && K.AsSpan().SequenceEqual(other.K)
        && DeviceKey.AsSpan().SequenceEqual(other.DeviceKey) && (RD is null ? other.RD is null
            : other.RD is not null && RD.AsSpan().SequenceEqual(other.RD))
        && Wrong == other.Wrong && Checked == other.Checked;
    /// <summary>
    /// Prints only whether RD is present and the two counters, never the contents of any byte
    /// array.
    /// </summary>
    public override string ToString() => $"SharedLinkSecrets(rD: {(RD is null ? "none" : "kept")}, wrong: {Wrong}, checked: {Checked})";
}

public sealed class SharedLinkJoin(byte[] inv, byte[] k, byte[] deviceKey, byte[] rD,
    string from, DateTimeOffset firstFind)
{
    public static readonly TimeSpan WaitDays = TimeSpan.FromDays(8);
    public byte[] Inv { get; } = inv;
    public byte[] K { get; } = k;
    public byte[] DeviceKey { get; } = deviceKey;
    public byte[] RD { get; } = rD;
    public string From { get; } = from;
    public DateTimeOffset FirstFind { get; } = firstFind;
    public SharedAgentName? First { get; init; }
    public string? Lookup { get; init; }
    public SharedLinkCompany? Company { get; init; }
    public string? Role { get; init; }
    public string? Person { get; init; }
    public IReadOnlyList<SharedLinkJoinAgent> Agents { get; init; } = [];
    public string? Fleet { get; init; }
    public SharedLinkPurpose? Kind { get; init; }
    /// <summary>
    /// The ts argument becomes Inv, and First is the first offered agent's Words, or null when the
    /// offer lists no agents.
    /// </summary>
    public static SharedLinkJoin Of(SharedLinkOffer offer, byte[] ts, byte[] k, byte[] deviceKey,
        byte[] rD, DateTimeOffset firstFind, string lookup) => new(ts, k, deviceKey, rD, offer.From,
        firstFind)
    {
        First = offer.Agents.FirstOrDefault()?.Words, Lookup = lookup,
        Company = offer.Company, Role = offer.Role, Person = offer.Person,
        Agents = offer.Agents, Fleet = offer.Fleet, Kind = offer.Purpose,
    };
    /// <summary>
    /// Each of the four byte arrays must be exactly 32 bytes, each optional field passes when null,
    /// and at most 16 agents are allowed; an empty agent list passes the All check.
    /// </summary>
    internal bool Valid =>
        Inv.Length == 32 && K.Length == 32 && DeviceKey.Length == 32 && RD.Length == 32
        && SharedLinkNames.Ok(From, 60)
        && (First is null || (SharedLinkNames.Ok(First.Name, 60) && SharedLinkNames.RoleOk(First.Role)))
        && (Lookup is null || SharedLinkWire.IsBox(Lookup))
        && (Company is null
            || ((Company.Name is null || SharedLinkOffer.PageName(Company.Name))
                && (Company.Logo is null || SharedLinkCompany.LogoValue(Company.Logo) is not null)
                && (Company.Logo128 is null || SharedLinkCompany.LogoValue(Company.Logo128) is not null)))
        && (Role is null || SharedLinkOffer.PageName(Role))
        && (Person is null || SharedLinkOffer.PageName(Person))
        && Agents.Count <= 16
        && Agents.All(agent => SharedLinkOffer.PageName(agent.Words.Name)
            && SharedLinkNames.RoleOk(agent.Words.Role)
            && SharedLinkNames.PageText(agent.Words.Role))
        && (Fleet is null || SharedLinkWire.FleetId(Fleet) is not null);
    /// <summary>
    /// Shows only the lookup and the agent count, leaving out all key bytes and names.
    /// </summary>
    public override string ToString() => $"SharedLinkJoin(lookup: {Lookup ?? "none"}, agents: {Agents.Count})";
}
public sealed record SharedLinkPut(string Box, byte[] Data, string What);
public sealed record SharedLinkLogo(string Value, byte[] Png, bool Large);

public sealed record SharedDeviceAsk(string Ask, string Kind, int Wrong = 0);
public sealed record SharedDeviceAdded(string Ref, string Kind);
