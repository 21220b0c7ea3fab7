using System.Linq;

namespace Valberix.Core;

/// <summary>
/// The connection line the main pane shows: the words it reports and its single action.
/// Rendering owns the pixels.
/// </summary>
public sealed record ConnectionLine(string Words, bool ActionIsSettings)
{
    /// <summary>The words of the button's single action - Settings, else Try again (decision 2).</summary>
    public string ActionWords => ActionIsSettings ? "Settings" : "Try again";

    /// <summary>
    /// Whether the line carries its action at all. On by default; off when the words
    /// alone say it.
    /// </summary>
    public bool ShowsAction { get; init; } = true;
}

/// <summary>
/// The hub's main-window pane as the app stands it up (3ar2): which bottom-left mark buttons
/// show and whether they are the pane behind the staff window's, the words the reading shows
/// (decision 9), and the agent list beneath the bottom row. The engine owns every bit of it;
/// the app only asks (tenet 12).
/// </summary>
public sealed record PaneModel
{
    /// <summary>Whether the yellow rounded-star button is showing at all.</summary>
    public bool ShowsNeeds { get; init; }

    /// <summary>The live number the needs presentation named, for the count drawn beside the mark.</summary>
    public int NeedsCount { get; init; }

    /// <summary>What naming the needs presentation says - the button's hover tooltip.</summary>
    public string NeedsHover { get; init; } = "";

    /// <summary>The yellow rounded-star button pushed in - the needs presentation its pane is the hub's.</summary>
    public bool NeedsSelected { get; init; }

    /// <summary>The notebook button pushed in - the tasks presentation its pane is the hub's.</summary>
    public bool TasksSelected { get; init; }

    /// <summary>The three-dots button pushed in - settings, and today nothing else's, shows it.</summary>
    public bool SettingsSelected { get; init; }

    /// <summary>
    /// The magnifier in the notebook pane's row - the search control, today's only entry point.
    /// </summary>
    public bool ShowsSearch { get; init; }

    /// <summary>Whether the reading notice shows - always under the hub's pane, on every presentation (decision 9).</summary>
    public bool Reading { get; init; }

    /// <summary>The words the reading notice shows.</summary>
    public string ReadingWords => "Reading the hub…";

    /// <summary>The agent rows, in the hub's order (the needs agent's own placement, χ5).</summary>
    public ValueList<AgentRow> Agents { get; init; } = ValueList<AgentRow>.Empty;

    /// <summary>The title-bar answer badge this pane's refresh wants drawn – off today (χ5).</summary>
    public AnswerBadgeModel Badge { get; init; } = AnswerBadgeModel.None;
}

/// <summary>
/// One agent row's view (3…6v2 – decision 11): the lead word and its optional role (a standing
/// agent in the build's register has one; a durable member has none today — an absent user
/// rides as Lead, decision 12), the latest line or its plain count, the updated-time, the mark,
/// the activity dot (a durable member shows none yet — 3…7w), and the read/selected states
/// (6v3 — χ5: the engine stamped the states; both read-state decisions). The mark and the
/// dot are
/// <em>named</em> looks (decision 2): the membrane serializes the look in its own notation and
/// Rendering resolves it, never re-deriving one from the other (tenet-12 line).
/// </summary>
public sealed record AgentRow
{
    /// <summary>Which row this is — the agent's name. A durable member's row key is its own name too.</summary>
    public string Key => Name;

    /// <summary>Which agent — the name the hub knows them by.</summary>
    public string Name { get; init; } = "";

    /// <summary>What the row shows for the agent (decisions 11 and 12): a durable member's own name (display-name decision 6), else (χ20) the recorded origin or the hub's own presentation name, else — a user speaking at a hub whose memory names none — the word "You".</summary>
    public string Label { get; init; } = "";

    /// <summary>The standing agent's role, or <c>null</c> when it has none (decision 12 – so far only the user resident does). The lead word says who it is; this is how it serves.</summary>
    public string? Role { get; init; }

    /// <summary>The lead word of the row: the label.</summary>
    public string Lead => Label;

    /// <summary>The quieter trailing text — " · " and the role, or empty when there is none.</summary>
    public string Trail => Role == null ? "" : " · " + Role;

    /// <summary>Both halves as one spoken string, for the accessible name.</summary>
    public string Spoken => Role == null ? Label : Label + ", " + Role;

    /// <summary>The last message line, or the plain <c>N lines</c>/<c>N line</c> count (3…7w).</summary>
    public string Line { get; init; } = "";

    /// <summary>The latest line alone (χ20) — the part of Line that is spoken words, there under both reads; empty when the agent has no message yet.</summary>
    public string LineText { get; init; } = "";

    /// <summary>The plain count in <c>N lines</c> / <c>N line</c> register — &quot;&quot; when the agent has no message yet (χ20).</summary>
    public string LineCount { get; init; } = "";

    /// <summary>Decision 1 of the χ16 round: the row borrows the mark's own yellow for its lead word while this is set — a needs agent's line was not yet read by any connector. An agent with only a task shows the mark instead (decision 8); green is left to the mark alone.</summary>
    public bool NeedsYou { get; init; }

    /// <summary>The updated-time phrase (3…7u) — sortable by this, not by the line.</summary>
    public string Time { get; init; } = "";

    /// <summary>The mark's named look (χ16): workful while it holds the agent's standing tasks, else the NeedsYou-driven look — a moment, permanent when a needs list is open beneath it (decision 5). Absent for a durable member or a user — true channel principals with nobody running it and standing no tasks.</summary>
    public MarkLook Mark { get; init; } = MarkLook.Departed;

    /// <summary>The activity dot's look (3…7w): the meaningful two-state view of it the engine hands rows that have no presence yet (decision 5) — existing, hence present: a durable member's own standing or spoken-for being green (decisions 5 and 9) and a user's meaningful presence-state (χ15, the user-agent-presence round: present — historical, existing — in a room, at a place, in a process of the app, or in a connector). A backgrounded app is BetweenSchedule (decision 4 of that round) — asleep. Three other callers draw no dot at all — the action's offered initials, policy's naming, a needs list's rows (decision 7). Always present for a list's rows.</summary>
    public AgentStatus Status { get; init; } = new(AgentState.Unknown);

    /// <summary>Whether the dot shows at all (3…7u, 3…7v) — forever in lists.</summary>
    public bool ShowsDot { get; init; }

    /// <summary>Whether the row reads as unread (3…6v3, the channel-read decision 4 — superseding the needs/message vocabulary's): a needs agent whose line was not yet read by any connector (whatever its other read-marks), a message counting as the hub's user reading, or an external connector's attention — drawn lighter / bolder (χ5 — the engine's one rule).</summary>
    public bool Unread { get; init; }

    /// <summary>Whether the line position draws as moving (3…6v3): holds state only — the app animates it.</summary>
    public bool LineMoves { get; init; }

    /// <summary>Whether the row paints selected (3…6v3, χ5: the hub's own presentation, forever in the needs list).</summary>
    public bool Selected { get; init; }
}
