using System.Linq;

namespace Valberix.Core;

/// <summary>
/// The connection line the main pane shows: the words it reports and its single action.
/// Rendering owns the pixels.
/// </summary>
public sealed record ConnectionLine(string Words, bool ActionIsSettings)
{
    /// <summary>The words of the button's single action - Settings, else Try again.</summary>
    public string ActionWords => ActionIsSettings ? "Settings" : "Try again";

    /// <summary>
    /// Whether the line carries its action at all. On by default; off when the words
    /// alone say it.
    /// </summary>
    public bool ShowsAction { get; init; } = true;
}

/// <summary>
/// The hub's main-window pane as the app stands it up: which bottom-left mark buttons
/// show and whether they are the pane behind the staff window's, the words the reading shows,
/// and the agent list beneath the bottom row. The engine owns every bit of it;
/// the app only asks.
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

    /// <summary>Whether the reading notice shows - always under the hub's pane, on every presentation.</summary>
    public bool Reading { get; init; }

    /// <summary>The words the reading notice shows.</summary>
    public string ReadingWords => "Reading the hub…";

    /// <summary>The agent rows, in the hub's order (the needs agent's own placement).</summary>
    public ValueList<AgentRow> Agents { get; init; } = ValueList<AgentRow>.Empty;

    /// <summary>The title-bar answer badge this pane's refresh wants drawn – off today.</summary>
    public AnswerBadgeModel Badge { get; init; } = AnswerBadgeModel.None;
}

/// <summary>
/// One agent row's view: the lead word and its optional role (a standing
/// agent in the build's register has one; a durable member has none today — an absent user
/// rides as Lead), the latest line or its plain count, the updated-time, the mark,
/// the activity dot (a durable member shows none yet), and the read/selected states
/// (the engine stamped the states). The mark and the
/// dot are
/// <em>named</em> looks: the membrane serializes the look in its own notation and
/// Rendering resolves it, never re-deriving one from the other.
/// </summary>
public sealed record AgentRow
{
    /// <summary>Which row this is — the agent's name. A durable member's row key is its own name too.</summary>
    public string Key => Name;

    /// <summary>Which agent — the name the hub knows them by.</summary>
    public string Name { get; init; } = "";

    /// <summary>What the row shows for the agent: a durable member's own name, else the recorded origin or the hub's own presentation name, else — a user speaking at a hub whose memory names none — the word "You".</summary>
    public string Label { get; init; } = "";

    /// <summary>The standing agent's role, or <c>null</c> when it has none (so far only the user resident does). The lead word says who it is; this is how it serves.</summary>
    public string? Role { get; init; }

    /// <summary>The lead word of the row: the label.</summary>
    public string Lead => Label;

    /// <summary>The quieter trailing text — " · " and the role, or empty when there is none.</summary>
    public string Trail => Role == null ? "" : " · " + Role;

    /// <summary>Both halves as one spoken string, for the accessible name.</summary>
    public string Spoken => Role == null ? Label : Label + ", " + Role;

    /// <summary>The last message line, or the plain <c>N lines</c>/<c>N line</c> count.</summary>
    public string Line { get; init; } = "";

    /// <summary>The latest line alone — the part of Line that is spoken words, there under both reads; empty when the agent has no message yet.</summary>
    public string LineText { get; init; } = "";

    /// <summary>The plain count in <c>N lines</c> / <c>N line</c> register — &quot;&quot; when the agent has no message yet.</summary>
    public string LineCount { get; init; } = "";

    /// <summary>The row borrows the mark's own yellow for its lead word while this is set — a needs agent's line was not yet read by any connector. An agent with only a task shows the mark instead; green is left to the mark alone.</summary>
    public bool NeedsYou { get; init; }

    /// <summary>The updated-time phrase — sortable by this, not by the line.</summary>
    public string Time { get; init; } = "";

    /// <summary>The mark's named look: workful while it holds the agent's standing tasks, else the NeedsYou-driven look — a moment, permanent when a needs list is open beneath it. Absent for a durable member or a user — true channel principals with nobody running it and standing no tasks.</summary>
    public MarkLook Mark { get; init; } = MarkLook.Departed;

    /// <summary>The activity dot's look: the meaningful two-state view of it the engine hands rows that have no presence yet — existing, hence present: a durable member's own standing or spoken-for being green and a user's meaningful presence-state (present — historical, existing — in a room, at a place, in a process of the app, or in a connector). A backgrounded app is BetweenSchedule — asleep. Three other callers draw no dot at all — the action's offered initials, policy's naming, a needs list's rows. Always present for a list's rows.</summary>
    public AgentStatus Status { get; init; } = new(AgentState.Unknown);

    /// <summary>Whether the dot shows at all — forever in lists.</summary>
    public bool ShowsDot { get; init; }

    /// <summary>Whether the row reads as unread: a needs agent whose line was not yet read by any connector (whatever its other read-marks), a message counting as the hub's user reading, or an external connector's attention — drawn lighter / bolder (the engine's one rule).</summary>
    public bool Unread { get; init; }

    /// <summary>Whether the line position draws as moving: holds state only — the app animates it.</summary>
    public bool LineMoves { get; init; }

    /// <summary>Whether the row paints selected (the hub's own presentation, forever in the needs list).</summary>
    public bool Selected { get; init; }
}
