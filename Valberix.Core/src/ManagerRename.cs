using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Valberix.Core;

/// <summary>Walks a manager rename press to the one outcome the shell reports, shaped only
/// by what the hub actually answered.</summary>
public static class ManagerRename
{
    public const string NoSuchAgent = "no_such_agent";
    /// <summary>
    /// Must stay const because the 409 filter matches it in a property pattern.
    /// </summary>
    public const string TeamChanged = "team_changed";

    /// <summary>Reads the team live, settles on what it already shows when it no longer
    /// carries <paramref name="was"/>, and otherwise presses <paramref name="rename"/> with
    /// the team's hash. A refusal carrying <c>no_such_agent</c>, or a 409 carrying
    /// <c>team_changed</c>, retakes the team and tries once more; any other refusal is
    /// returned as <see cref="Outcome.Refused"/>. Transport and protocol failures come back
    /// as <see cref="Outcome.Unanswered"/>; cancellation by the caller is rethrown.</summary>
    public static async Task<Outcome> PressAsync(
        string was,
        string wanted,
        Func<Task<Team?>> team,
        Func<string, Task<bool>> rename,
        CancellationToken cancel = default)
    {
        var attempt = 0;
        while (attempt < 2)
        {
            try
            {
                // Each pass rereads the team, so a retry presses against the fresh hash rather
                // than the refused one.
                var t = await team().ConfigureAwait(false);
                if (t is null)
                    return new Outcome.Moved();
                // Checked before Keep: once the pressed-from name is gone, the manager the team
                // now shows is reported even when wanted equals was. With no manager, this falls
                // through to pressing.
                if (!t.Names.Contains(was) && t.Manager is { } mgr)
                    return new Outcome.Renamed(mgr);
                if (wanted == was)
                    return new Outcome.Keep();
                // A false answer is reported as Moved, the same as a team that could not be read.
                return await rename(t.Sha256).ConfigureAwait(false)
                    ? new Outcome.Named()
                    : new Outcome.Moved();
            }
            catch (HubException e) when (e.Kind == HubErrorKind.Refusal
                && attempt == 0
                && (e.Code == NoSuchAgent
                    || e is { Status: 409, Code: TeamChanged }))
            {
                // Only the first pass retries. The same refusal on the second pass reaches Refused
                // below.
                attempt++;
            }
            catch (HubException e) when (e.Kind == HubErrorKind.Refusal)
            {
                // Only refusals land here; other HubException kinds end as Unanswered.
                return new Outcome.Refused(e);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // Only the caller's own cancellation propagates. Any other
                // OperationCanceledException, such as a timeout, ends as Unanswered below.
                throw;
            }
            catch (Exception e) when (
                e is HubException or InvalidOperationException
                  or ArgumentException or JsonException or OperationCanceledException)
            {
                // A lost connection, a hub that stopped answering, or a body that no longer
                // reads as the protocol: nothing is known to have changed, so try again.
                return new Outcome.Unanswered();
            }
        }
        return new Outcome.Unanswered();
    }

    /// <summary>The team as read live: the agent names it carries, its manager (if any),
    /// and the hash the rename is pressed against.</summary>
    public sealed record Team(IReadOnlyList<string> Names, string? Manager, string Sha256);

    /// <summary>What a rename press came back with.</summary>
    public abstract record Outcome
    {
        /// <summary>
        /// The private constructor means only the nested records can be outcomes.
        /// </summary>
        private Outcome()
        {
        }

        /// <summary>The requested name equals the current one; nothing was pressed.</summary>
        public sealed record Keep : Outcome;

        /// <summary>The hub accepted the rename.</summary>
        public sealed record Named : Outcome;

        /// <summary>The team no longer carries the pressed-from name; <c>Now</c> is the
        /// manager name it carries instead.</summary>
        public sealed record Renamed(string Now) : Outcome;

        /// <summary>The hub refused the rename with an authored refusal.</summary>
        public sealed record Refused(HubException Refusal) : Outcome;

        /// <summary>No usable answer came back; nothing is known to have changed.</summary>
        public sealed record Unanswered : Outcome;

        /// <summary>The team could not be read, or the rename was not applied.</summary>
        public sealed record Moved : Outcome;
    }
}

/// <summary>The pending note a shell writes when it presses Rename: <c>(Hub, Db, Was)</c>
/// says the manager rename was addressed to the agent carrying <c>Was</c> on <c>Db</c>
/// at that hub.</summary>
public sealed record ManagerRenameNote(System.Uri Hub, string Db, string Was)
{
    /// <summary>Is this the note for this hub, db and pressed-from name?</summary>
    public bool Is(System.Uri hub, string db, string was) =>
        Db == db && Was == was && SameHub(hub, Hub);

    /// <summary>The manager name on <paramref name="reading"/>, or <c>null</c> when this
    /// reading does not speak for the note: another hub, another db, or a reading that
    /// still carries the pressed-from name.</summary>
    public string? Follow(System.Uri hub, MobileSnapshot reading)
    {
        // Db and Was compare ordinally and case-sensitively, while hubs compare case-insensitively
        // on scheme, host and port.
        if (!SameHub(hub, Hub) || reading.Db != Db
            || reading.Agents.Any(a => a.Name == Was))
            return null;
        return reading.Agents.FirstOrDefault(a => a.Role == "manager")?.Name;
    }

    // Scheme/host/port only; the base path does not matter.
    private static bool SameHub(System.Uri one, System.Uri other) =>
        System.Uri.Compare(one, other,
            System.UriComponents.SchemeAndServer, System.UriFormat.SafeUnescaped,
            System.StringComparison.OrdinalIgnoreCase) == 0;
}
