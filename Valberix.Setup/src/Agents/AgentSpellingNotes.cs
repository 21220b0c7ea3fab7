using System.Globalization;
using Valberix.Core;
using Valberix.Setup.FirstRun;

namespace Valberix.Setup.Agents;

/// <summary>
/// One improved agent spelling THIS device knows the hub's team doesn't carry yet: the agent it
/// was sent toward, the spelling it was sent for, which hub and which team — and how often it has
/// been sent. Kept only while it is true.
/// </summary>
public sealed record AgentSpellingNote(Uri Hub, string Db, string Agent, string Spelling, int Sends = 0)
{
    /// <summary>True when this note is true about that team.</summary>
    public bool IsOf(Uri hub, string db) =>
        db == Db && hub.IsAbsoluteUri
        && Uri.Compare(hub, Hub, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
}

/// <summary>
/// The improved agent spellings this device has found its hub's team to lack — kept, as one
/// setting line of their own, until sent or until they stop being true. The list is read and
/// rewritten whole under one lock.
/// </summary>
public static class AgentSpellingNotes
{
    public const string ChoiceName = "agentSpellings";

    /// <summary>Most notes kept; only the newest are kept.</summary>
    public const int Most = 8;

    /// <summary>Most times one note is sent — one or twice can land before the echo; after, the
    /// team's refusal is the answer and the note stops bothering.</summary>
    public const int SendsMost = 3;

    /// <summary>
    /// One process-wide lock: every change reads, edits and rewrites the whole line, so two
    /// unguarded writers could each drop the other's change.
    /// </summary>
    private static readonly object Writes = new();

    /// <summary>What this device may still send, in the order it was learned.</summary>
    public static IReadOnlyList<AgentSpellingNote> Read(ISetupChoices choices)
    {
        lock (Writes)
        {
            return Parse(choices.Get(ChoiceName));
        }
    }

    /// <summary>Remembers one the team lacked, replacing any other kept for that team under
    /// that name.</summary>
    public static void Note(ISetupChoices choices, Uri hub, string db, string agent, string typed)
    {
        // A relative or non-http(s) hub, or a team name that Parse would reject, is never written.
        if (hub is not { IsAbsoluteUri: true, Scheme: "http" or "https" } || !Fits(db))
        {
            return;
        }

        // Worked out before the lock. When it yields null, the old note for this agent is still
        // dropped and nothing replaces it.
        var spelling = AgentBook.Spelling(typed, agent, true);

        lock (Writes)
        {
            // At most one note per agent per team. A replacement starts again at zero sends.
            var kept = Parse(choices.Get(ChoiceName))
                .Where(n => !n.IsOf(hub, db) || n.Agent != agent)
                .ToList();
            if (spelling is not null)
            {
                kept.Add(new AgentSpellingNote(hub, db, agent, spelling));
            }

            // Newest notes are appended last, so with nine notes the oldest one goes.
            Write(choices, kept.TakeLast(Most));
        }
    }

    /// <summary>Stops sending this one — the hub refused it, the team has no such agent, or the
    /// activation would not name what the hub named — and keeps every other.</summary>
    public static void Forget(ISetupChoices choices, AgentSpellingNote note)
    {
        lock (Writes)
        {
            var kept = Parse(choices.Get(ChoiceName));
            // Record equality covers Sends too, so a copy read before a later count matches
            // nothing and nothing is written.
            if (kept.Contains(note))
            {
                Write(choices, kept.Where(n => n != note));
            }
        }
    }

    /// <summary>Counts one more send into this note, or <c>null</c> when it is no longer kept.</summary>
    public static AgentSpellingNote? Count(ISetupChoices choices, AgentSpellingNote note)
    {
        lock (Writes)
        {
            var kept = Parse(choices.Get(ChoiceName));
            // Same equality: a stale or removed copy is not found, and the caller gets null.
            var i = kept.IndexOf(note);
            if (i < 0)
            {
                return null;
            }

            kept[i] = note with { Sends = note.Sends + 1 };
            Write(choices, kept);
            return kept[i];
        }
    }

    /// <summary>Drops every note about the hub's team that is not this one — a team replaced under
    /// another database name is not sent a greeting meant for what it lost.</summary>
    public static void ForgetOtherGenerations(ISetupChoices choices, Uri hub, string db)
    {
        lock (Writes)
        {
            var kept = Parse(choices.Get(ChoiceName));
            // Comparing each note with its own Db matches that hub under any team. The line is
            // rewritten only when something is dropped.
            if (kept.Any(n => n.IsOf(hub, n.Db) && n.Db != db))
            {
                Write(choices, kept.Where(n => !n.IsOf(hub, n.Db) || n.Db == db));
            }
        }
    }

    /// <summary>Drops every note about that hub.</summary>
    public static void ForgetHub(ISetupChoices choices, Uri hub)
    {
        lock (Writes)
        {
            var kept = Parse(choices.Get(ChoiceName));
            if (kept.Any(n => n.IsOf(hub, n.Db)))
            {
                Write(choices, kept.Where(n => !n.IsOf(hub, n.Db)));
            }
        }
    }

    /// <summary>Writes the list newest-last, or clears the line when nothing is owed.</summary>
    private static void Write(ISetupChoices choices, IEnumerable<AgentSpellingNote> notes)
    {
        // Each line is the hub's origin with a trailing '/', then team, agent, spelling and send
        // count, joined by '|'. The hub's path and query are not kept.
        var lines = notes.Select(n => string.Join('|',
            n.Hub.GetLeftPart(UriPartial.Authority) + "/", n.Db, n.Agent, n.Spelling,
            n.Sends.ToString(CultureInfo.InvariantCulture))).ToList();
        choices.Set(ChoiceName, lines.Count == 0 ? null : string.Join('\n', lines));
    }

    /// <summary>
    /// The recorded list; a bad line is none rather than a guess at what it spells.
    /// </summary>
    private static List<AgentSpellingNote> Parse(string? kept)
    {
        var notes = new List<AgentSpellingNote>();
        foreach (var line in (kept ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('|');
            // A four-field line carries no count and is read as never sent.
            if (parts.Length is not (4 or 5))
            {
                continue;
            }

            var (hub, db, agent, spelling) = (parts[0], parts[1], parts[2], parts[3]);
            // The spelling must come back unchanged from AgentBook.Spelling, or the line is
            // dropped.
            if (!Fits(db) || !ManagerSetupMark.Holds(agent) || AgentBook.Spelling(spelling, agent, true) != spelling)
            {
                continue;
            }

            var sends = 0;
            // Digits only, with no sign or spaces. A count above SendsMost drops the line.
            if (parts.Length == 5 && !(int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out sends) && sends <= SendsMost))
            {
                continue;
            }

            // An address HubClient rejects drops only that line, not the whole read.
            try
            {
                notes.Add(new AgentSpellingNote(HubClient.Address(hub), db, agent, spelling, sends));
            }
            catch (HubException)
            {
            }
        }

        return notes;
    }

    /// <summary>
    /// Whether this team's name is one the hub would have taken — non-empty, short enough to keep,
    /// and free of the line's own separators.
    /// </summary>
    private static bool Fits(string db) =>
        db.Length is > 0 and <= 200 && db.IndexOfAny(['|', '\n', '\r']) < 0;
}
