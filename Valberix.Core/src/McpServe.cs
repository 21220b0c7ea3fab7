using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Valberix.Core;

/// <summary>One notice to show above the Chats list. It is named from its
/// <paramref name="Context"/> (the fleet it concerns) and <paramref name="Need"/>
/// (the need it is behind, or <c>null</c> when it is not behind one), and
/// carries the title and body to show. <see cref="Tag"/> is its stable
/// notification id.</summary>
public sealed record Notice(string Context, long? Need, string Title,
    string Body)
{
    /// <summary>The stable identity: the context and the need, or
    /// <c>warning</c> where it is not behind one.</summary>
    public string Tag => Need is { } need ? $"{Context}/{need}" : Context + "/warning";
}

/// <summary>The identity of a need's episode and its notice tag.</summary>
/// <remarks>
/// The ordinal in an episode fingerprint is written the way Swift writes a
/// double: C#'s shortest round-trip form (<c>R</c>) drops the <c>.0</c> of a
/// whole number, and <see cref="SwiftDouble"/> restores it.
/// </remarks>
public static partial class Notifications
{
    /// <summary>The fleet's context: a lowercase hex SHA-256 of the hub's
    /// address and the database name.</summary>
    public static string Context(Uri hub, string database) =>
        System.Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(hub.AbsoluteUri + "\n" + database)));

    /// <summary>The manager warning's episode fingerprint — its kind and the
    /// time it began — or <c>null</c> when there is no warning or it is not
    /// well formed.</summary>
    public static string? Episode(ManagerWarning? warning)
    {
        // Only a finite, positive start time and a kind matching WarningKind make an episode. NaN,
        // infinity, zero, a negative time or a badly shaped kind all give null.
        if (warning is { } standing && double.IsFinite(standing.Since)
            && standing.Since > 0d && WarningKind().IsMatch(standing.Kind))
        {
            // For example, kind "idle" with Since 1700000000 gives "idle/1700000000.0".
            return standing.Kind + "/" + SwiftDouble(standing.Since);
        }
        return null;
    }

    /// <summary>The notices due, in discovery order: the fleet's needs, then
    /// its manager warning.</summary>
    public static IReadOnlyList<Notice> Due(
        NotificationLedger ledger, Uri hub, MobileSnapshot fleet, AgentBook names)
    {
        string context = Notifications.Context(hub, fleet.Db);
        var due = new List<Notice>();
        // Notices for needs follow the order in which the ledger yields ids.
        foreach (long id in ledger.Observe(context, fleet.Needs))
        {
            // The list was observed on the line above it, so the id is in it.
            OwnerNeed need = fleet.Needs.First(n => n.Id == id);
            // The notice title is the label of the agent that raised the need. The body falls back
            // to the need's reason when its title is empty.
            due.Add(new Notice(context, id, names.Label(need.By),
                need.Title.Length == 0 ? need.Why : need.Title));
        }
        // The warning notice is added after all need notices, so it is always last in the list.
        if (ledger.ObserveWarning(context, fleet.ManagerWarning) != null)
        {
            // It is not behind a need, so its notice carries no need id.
            due.Add(new Notice(context, default,
                "Check the Valberix manager",
                "The manager needs your attention."));
        }
        return due;
    }

    /// <summary>Whether a shown notice stays: its notification is still open
    /// on the hub, or it names a need of this same fleet that may still be
    /// left out.</summary>
    /// <remarks>The context comparison is here rather than left to <see
    /// cref="Open"/>: a need's id is a rowid of that fleet and means nothing
    /// in another, so an old fleet's notification must never be weighed
    /// against the fleet observed now.</remarks>
    public static bool Stays(Uri hub, MobileSnapshot fleet, Notice shown)
    {
        // A warning notice has no need id, so this lookup is the only way it can stay.
        if (Open(hub, fleet).Contains(shown.Tag))
        {
            return true; // the notification itself still means something
        }
        // The context is hashed afresh from the hub and database, so a notice from another hub or
        // database never passes.
        return shown.Context == Notifications.Context(hub, fleet.Db)
            && shown.Need is { } id && fleet.MayBeLeftOut(id);
    }

    /// <summary>The notification id of every need currently waiting on the
    /// owner, and of the manager warning while it stands.</summary>
    public static IReadOnlySet<string> Open(Uri hub, MobileSnapshot fleet)
    {
        string context = Notifications.Context(hub, fleet.Db);
        // Each id is built exactly like Notice.Tag for a need, so Stays can look a shown notice up
        // by its tag. Only needs that are still open are included.
        var ids = fleet.Needs.Where(n => n.IsOpen)
            .Select(n => $"{context}/{n.Id}").ToHashSet();
        if (Episode(fleet.ManagerWarning) != null)
        {
            // This must match the warning form of Notice.Tag. A warning that is present but
            // malformed adds no id here, because Episode returns null for it.
            ids.Add(context + "/warning");
        }
        return ids;
    }

    /// <summary>Renders a double the way Swift's interpolation renders it, so
    /// both apps fingerprint the same episode.</summary>
    internal static string SwiftDouble(double value)
    {
        // The invariant culture keeps the decimal separator a '.'. Under a comma culture the check
        // below would miss it and append a second fraction.
        string text = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // A whole number such as 1700000000 renders as "1700000000" and becomes "1700000000.0".
        // The value 1.5 stays "1.5", and an exponent form such as "1E+20" is left as it is.
        return !text.Contains('.') && !text.Contains('E') ? text + ".0" : text;
    }

    /// <summary>The shape a manager warning's <c>kind</c> must have to
    /// fingerprint an episode.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\A[a-z][a-z0-9_-]{0,63}\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex WarningKind();
}

/// <summary>One action a pending request's bar offers — an explicit choice,
/// never a gesture — with the words it shows.</summary>
public sealed record BarAction(WriteAction Action, string Words);

/// <summary>The content an on-device pending-request bar renders — a pure
/// derivation of one pending control signal.</summary>
public sealed record PendingBarModel
{
    /// <summary>The signal's <c>request_id</c> the bar folds.</summary>
    public required Guid RequestId { get; init; }

    /// <summary>The request's state: <c>pending</c>, <c>approved</c> or
    /// <c>denied</c>.</summary>
    public string State { get; init; } = "";

    /// <summary>The one sentence naming what the other side is doing and why.</summary>
    public string Why { get; init; } = "";

    /// <summary>The counterpart hub named in the bar, when an id is offered.</summary>
    public string? OtherHub { get; init; }

    /// <summary>The offer's own words, alone in the body, when there are any.</summary>
    public string Text { get; init; } = "";

    /// <summary>The document chips the offer carries.</summary>
    public ValueList<FileChip> Files { get; init; } = ValueList<FileChip>.Empty;

    /// <summary>The actions the bar offers, each with its words.</summary>
    public ValueList<BarAction> Actions { get; init; } = ValueList<BarAction>.Empty;
}

/// <summary>One agent put up in search results. Its <see cref="Name"/> is the
/// canonical name <c>hub_send</c> takes — never its label. A row names its
/// match, not its place, so searching shares nothing with where an agent is
/// held: a hidden agent matches exactly like any other.</summary>
public sealed record SearchAgentRow(string Name, string Label, string Line, MarkLook Mark)
{
    /// <summary>Whether the fleet is waiting on the owner about this agent —
    /// its mark, spoken as well as seen.</summary>
    public bool NeedsYou { get; init; }

    /// <summary>The agent's registered role, spoken with its label — what
    /// distinguishes two agents both acting as a "tester".</summary>
    public string? Role { get; init; }

    /// <summary>The visible " · " + role form of <see cref="Role"/>, so the
    /// roster row renders what the announcement speaks. Empty when the agent
    /// registers no role.</summary>
    public string Trail => Role is null ? "" : " · " + Role;

    /// <summary>The row's one accessible announcement — name, role, then the
    /// visible material in order.</summary>
    public string Spoken => string.Join(", ",
        new[] { Label, Role, Line }.Where(w => w != null));
}

/// <summary>One task put up in search results. The row names its match, not
/// its place, so searching shares nothing with the list's filter.</summary>
public sealed record SearchTaskRow(long Id, string Title, TaskMark Mark);

/// <summary>
/// The on-device agent and task search model: the matching agents and tasks,
/// with a roving highlight and the page each result opens.
/// </summary>
public sealed record SearchModel
{
    /// <summary>The field's verbatim placeholder (<c>Search</c>).</summary>
    public string Placeholder => "Search";

    /// <summary>The agents heading, shown when at least one agent matches.</summary>
    public string AgentsHeading => "Agents";

    /// <summary>The tasks heading, shown when at least one task matches.</summary>
    public string TasksHeading => "Tasks";

    /// <summary>The field's verbatim text.</summary>
    public string Words { get; init; } = "";

    /// <summary>The matching agents.</summary>
    public ValueList<SearchAgentRow> Agents { get; init; } = ValueList<SearchAgentRow>.Empty;

    /// <summary>The matching tasks.</summary>
    public ValueList<SearchTaskRow> Tasks { get; init; } = ValueList<SearchTaskRow>.Empty;

    /// <summary>The roving highlight index over the combined results, agents
    /// first, in [0, <see cref="Count"/>). May be stale against a new result
    /// set — <see cref="Open"/> returns <c>null</c> for a stale index.</summary>
    public int Highlighted { get; init; }

    /// <summary>The total match count, agents then tasks.</summary>
    public int Count => Agents.Count + Tasks.Count;

    /// <summary>The highlight index after one Up (<c>-1</c>) or Down (<c>1</c>)
    /// move, clamped to [0, <paramref name="count"/> - 1] — no wrap. The host
    /// passes <see cref="Count"/> and stores the result as
    /// <see cref="Highlighted"/>.</summary>
    public static int Move(int highlighted, int delta, int count) =>
        Math.Clamp(highlighted + delta, 0, Math.Max(count - 1, 0));

    /// <summary>The page Enter opens at combined index <paramref
    /// name="index"/>: an agent opens a chat under its canonical name, a task
    /// opens its detail, or <c>null</c> for an out-of-range index.</summary>
    public Page? Open(int index)
    {
        // This also catches a highlight left over from a larger result set, and every index when
        // nothing matches.
        if (index < 0 || index >= Count)
        {
            return null;
        }
        // Agents take indices 0 to Agents.Count - 1 and tasks follow. With 2 agents and 3 tasks,
        // index 3 opens Tasks[1].
        return index < Agents.Count ? Page.Chat(Agents[index].Name) : Page.OfTask(Tasks[index - Agents.Count].Id);
    }
}
