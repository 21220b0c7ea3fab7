using System.Text.RegularExpressions;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Setup.FirstRun;

namespace Valberix.Setup.Agents;

/// <summary>
/// The first run server as the mark keeps it: its name, its address, and
/// whether it was already tried.
/// </summary>
public sealed record FirstRunServer(string Name, string Address, bool Tried = false);

/// <summary>
/// Keeps the first-setup page while conversion is running.
/// </summary>
public sealed partial record ManagerSetupMark(
    Uri Hub, string Db, string Agent,
    string? Provider = null, string? Joined = null, FirstRunServer? Made = null)
{
    /// <summary>
    /// The single choice key for the mark. Only one mark is kept at a time, for whichever hub and
    /// database wrote it last.
    /// </summary>
    public const string ChoiceName = "managerFirstSetup";
    /// <summary>
    /// When this word is the eighth column, the made server reads back as already tried.
    /// </summary>
    private const string TriedPart = "tried";

    /// <summary>
    /// Guards both the kept choice and the rename note. C# locks are re-entrant, so Keep and
    /// Renamed can lock again while a caller already holds this lock.
    /// </summary>
    private static readonly object Writes = new();

    // A rename answered with a name: remember which name it gave, so the
    // choice can be brought over to the new name. The mark written before
    // the call went out still carries the old one.
    private static ManagerRenameNote? renamed;

    /// <summary>An agent name as agent list showed it.</summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_-]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex AgentShape();

    /// <summary>
    /// Reads the mark for the active server. An unknown or broken choice is
    /// no mark, not an error: the page then asks for a name as before.
    /// </summary>
    public static ManagerSetupMark? Read(ISetupChoices choices)
    {
        string? raw = choices.Get(ChoiceName);
        string[]? parts = raw?.Split('|');

        // The columns are hub|db|agent|provider|joined, then optionally name|address|tried. That
        // gives 5 columns with no made server, or 7 or 8 with one.
        bool ok = parts is { Length: >= 5 };
        string hub = ok ? parts![0] : "";
        string db = ok ? parts![1] : "";
        string agent = ok ? parts![2] : "";
        string provider = ok ? parts![3] : "";
        string joined = ok ? parts![4] : "";
        string[] made = ok ? parts![5..] : [];
        // A made server has either 2 columns or 3 ending in exactly "tried". A single column, or a
        // longer tail, is read as no mark.
        ok = ok && made is ([] or [_, _] or [_, _, TriedPart]);

        Uri at;
        if (ok)
        {
            // A hub that HubClient.Address rejects is no mark, the same as a malformed value.
            try { at = HubClient.Address(hub); }
            catch (HubException) { return null; }
        }
        else { return null; }

        // The database name must be 1 to 200 characters long.
        if (db.Length > 200 || db.Length == 0)
        {
            ok = false;
        }

        if (ok && !AgentShape().IsMatch(agent))
        {
            ok = false;
        }

        // An empty provider column stands for null.
        if (ok && provider is not ("" or "claude" or "codex"))
        {
            ok = false;
        }

        // The two new columns are optional so marks written before they
        // existed still read. A value in them must be a machine or an
        // address; anything else is taken for a torn write and no mark.
        if (ok && (joined.Length > 0 && !ServerNames.IsMachine(joined)
            || made.Length >= 2 && (!ServerNames.IsMachine(made[0])
                || !System.Net.IPAddress.TryParse(made[1], out _))))
        {
            ok = false;
        }

        // Empty columns come back as null, so a mark written and read again compares equal in
        // KeepChanged.
        return !ok ? null : new ManagerSetupMark(at, db, agent,
            provider.Length == 0 ? null : provider,
            joined.Length == 0 ? null : joined,
            made.Length >= 2 ? new(made[0], made[1], made.Length == 3) : null);
    }

    /// <summary>
    /// Writes the mark. A value that cannot be read back as a mark is not
    /// written: better to ask for the name again than to leave junk behind.
    /// </summary>
    public void Keep(ISetupChoices choices)
    {
        // Anything other than an absolute http or https hub is not written, and the mark already
        // kept stays.
        if (Hub is not { IsAbsoluteUri: true, Scheme: "http" or "https" })
        {
            return;
        }

        List<string> parts =
        [
            // The address with no path: two spellings of the same address
            // must not make two different marks.
            Hub.GetLeftPart(UriPartial.Authority) + "/",
            Db,
            Agent,
            Provider ?? "",
            Joined ?? "",
            ..(Made is { } made ? (made.Tried ? new[] { made.Name, made.Address, TriedPart } : new[] { made.Name, made.Address }) : []),
        ];
        string[] all = [.. parts];

        // A '|' inside a value would shift every later column on read, so nothing is written.
        if (all.Any(p => p.Contains('|')))
        {
            return;
        }

        lock (Writes)
        {
            choices.Set(ChoiceName, string.Join('|', all));
        }
    }

    /// <summary>
    /// Keeps the mark only when no mark of this hub and database is kept.
    /// </summary>
    public void KeepIfNone(ISetupChoices choices)
    {
        lock (Writes)
        {
            // A mark kept for another hub or database is overwritten. One for this hub and
            // database is left as it is, whatever agent it holds.
            if (Read(choices)?.IsOf(Hub, Db) != true)
            {
                Keep(choices);
            }
        }
    }

    /// <summary>
    /// Keeps the mark unless the one kept for this hub and database already
    /// holds the same agent, provider, joined machine and made server.
    /// </summary>
    public void KeepChanged(ISetupChoices choices)
    {
        lock (Writes)
        {
            ManagerSetupMark? kept = Read(choices);
            // Made is a record, so this compares its name, address and tried flag.
            if (kept is not null && kept.IsOf(Hub, Db)
                && kept.Agent == Agent && kept.Provider == Provider
                && kept.Joined == Joined && kept.Made == Made)
            {
                return;
            }
            Keep(choices);
        }
    }

    public static void Forget(ISetupChoices choices)
    {
        lock (Writes)
        {
            choices.Set(ChoiceName, null);
        }
    }

    /// <summary>
    /// The mark, when the server open now is the one it was kept for. The
    /// agent that is shown is the one the server has today: a rename that
    /// is still being followed shows under its new name.
    /// </summary>
    public static ManagerSetupMark? Shown(
        StoreState state, ISetupChoices choices)
    {
        // A mark is shown only to an owner with a fleet loaded, and only when it was kept for this
        // hub and database.
        if (state.Role != HubRole.Owner || state.Fleet is not { } now
            || Read(choices) is not { } mark || !mark.IsOf(state.Hub, now.Db))
        {
            return null;
        }

        if (now.Agents.Any(a => a.Name == mark.Agent))
        {
            return mark;
        }

        // This adjusts a copy for display only. The stored mark keeps the old name until
        // TakeRename or FollowManager rewrites it.
        if (Renamed(state) is not { } rename || rename.Was != mark.Agent)
        {
            return null;
        }
        return mark with { Agent = rename.Has };
    }

    /// <summary>Forgets a rename remembered for another server.</summary>
    internal static void ForgetRename()
    {
        lock (Writes) { renamed = null; }
    }

    /// <summary>
    /// A rename was answered under a new name: the mark still carries the
    /// old one.
    /// </summary>
    public static void NoteRename(Uri hub, string db, string was)
    {
        // Only one rename is remembered, and a newer note replaces the one before.
        lock (Writes) { renamed = new(hub, db, was); }
    }

    /// <summary>
    /// Whether a rename of this agent on this hub and database is still
    /// being followed.
    /// </summary>
    public static bool RenameNoted(Uri hub, string db, string was)
    {
        lock (Writes) { return renamed?.Is(hub, db, was) == true; }
    }

    /// <summary>
    /// The name the manager of the open server had before, and the one it
    /// has now, while that rename is followed. <c>null</c> when no
    /// rename is remembered or it cannot be followed.
    /// </summary>
    private static (string Was, string Has)? Renamed(StoreState state)
    {
        lock (Writes)
        {
            // A non-null result guarantees state.Hub and state.Fleet were set, which TakeRename
            // relies on.
            if (renamed is not { } note || state.Hub is not { } hub
                || state.Fleet is not { } now
                || note.Follow(hub, now) is not { } has)
            {
                return null;
            }
            return (note.Was, has);
        }
    }

    /// <summary>
    /// Brings the mark to the name the server has: a rename settled on
    /// the page was answered by the hub after the mark went out, and the
    /// conversion must land under the name it has now. Returns the rename
    /// when one is taken.
    /// </summary>
    public static (string Was, string Has)? TakeRename(
        StoreState state, ISetupChoices choices)
    {
        (string Was, string Has) settled;

        lock (Writes)
        {
            if (Renamed(state) is { } found)
            {
                settled = found;
            }
            else
            {
                return null;
            }

            // The note is dropped even when the kept mark no longer holds the old name, so a
            // rename is taken once.
            renamed = null;

            ManagerSetupMark? kept = Read(choices);
            // Only a mark still on the old name moves. A mark already on another agent is left
            // alone.
            if (kept is not null && kept.IsOf(state.Hub, state.Fleet!.Db)
                && kept.Agent == settled.Was)
            {
                (kept with { Agent = settled.Has }).Keep(choices);
            }

            return settled;
        }
    }

    /// <summary>
    /// A conversion that finished under another name than the mark holds:
    /// the page follows it and keeps the first-setup form. Nothing the
    /// user typed is lost, only which agent the page is open on.
    /// </summary>
    public static void FollowManager(
        ISetupChoices choices, Uri hub, MobileSnapshot fleet, string manager)
    {
        lock (Writes)
        {
            ManagerSetupMark? kept = Read(choices);
            // The mark moves only when the manager exists and the marked agent is gone. While the
            // old agent still exists, the page stays on it.
            if (kept is not null && kept.IsOf(hub, fleet.Db) && kept.Agent != manager
                && fleet.Agents.Any(a => a.Name == manager)
                && fleet.Agents.All(a => a.Name != kept.Agent))
            {
                (kept with { Agent = manager }).Keep(choices);
            }
        }
    }

    /// <summary>
    /// An agent name this app can name itself as: the same shape it offers
    /// for a new one, never an arbitrary stored string.
    /// </summary>
    public static bool Holds(string agent) => AgentShape().IsMatch(agent);

    public bool IsOf(Uri hub)
    {
        // Compares scheme, host and port without regard to case and ignores the path, matching the
        // path-free address Keep writes.
        return hub.IsAbsoluteUri && Hub.IsAbsoluteUri
            && Uri.Compare(hub, Hub, UriComponents.SchemeAndServer,
                UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// The database name must match exactly, case included.
    /// </summary>
    public bool IsOf(Uri hub, string db) => hub is not null && db == Db && IsOf(hub);
}

/// <summary>
/// Settles the manager of a server during the first run.
/// </summary>
public sealed class ManagerPlacing(OwnerReads.ICalls calls, ISetupChoices choices)
{
    private readonly object gate = new();
    private bool reading;
    private string? placedOf;

    /// <summary>
    /// When the agent the mark holds is gone from the fleet, reads the team and moves the mark
    /// to the agent the hub now names manager, so the first-setup page follows the conversion.
    /// One read per hub, database, marked agent and roster; none while another is in flight.
    /// </summary>
    public async Task NoteAsync(StoreState state, DateTimeOffset now, CancellationToken cancel = default)
    {
        if (state is not { Role: HubRole.Owner, Hub: { } hub, Fleet: { } fleet } || !state.IsFresh(now)
            || ManagerSetupMark.Read(choices) is not { } mark || !mark.IsOf(hub, fleet.Db)
            || fleet.Agents.Any(a => a.Name == mark.Agent))
        {
            return;
        }

        // A changed roster is a new question; the same one is not asked twice.
        string of = string.Join('|', hub.GetLeftPart(UriPartial.Authority), fleet.Db, mark.Agent,
            string.Join(',', fleet.Agents.Select(a => a.Name)));
        lock (gate)
        {
            if (reading || placedOf == of)
            {
                return;
            }

            reading = true;
        }

        try
        {
            var team = (await OwnerReads.TeamAsync(calls, cancel).ConfigureAwait(false)).Value;
            if (team is not null && team.Db == fleet.Db)
            {
                if (team.Manager is { } manager)
                {
                    ManagerSetupMark.FollowManager(choices, hub, fleet, manager.Agent);
                }

                lock (gate)
                {
                    placedOf = of;
                }
            }
        }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or System.Text.Json.JsonException or OperationCanceledException)
        {
            // Nothing is kept: the next change of the store asks again.
        }
        finally
        {
            lock (gate)
            {
                reading = false;
            }
        }
    }
}
