using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Setup.FirstRun;

namespace Valberix.Setup.Agents;

/// <summary>
/// Sends the agent spellings this device has heard its hub's own team lack — until the hub
/// answers, the greeting stops being true, or <see cref="AgentSpellingNotes.SendsMost"/> sends
/// are spent. <see cref="NoteAsync"/> is what a refresh calls after every read of its status;
/// nothing runs while another send is still in flight.
/// </summary>
public sealed class AgentSpellingSender(OwnerReads.ICalls calls, ISetupChoices choices, Func<Task>? refresh = null)
{
    private readonly object gate = new();
    /// <summary>
    /// Guarded by gate. A second call while one runs returns at once instead of waiting.
    /// </summary>
    private bool sending;

    /// <summary>Sends every note the hub just said its current fleet lacks, newest name still here.</summary>
    public async Task NoteAsync(StoreState state, DateTimeOffset now, CancellationToken cancel = default)
    {
        if (state is not { Role: HubRole.Owner, Hub: { } hub, Fleet: { } fleet } || !state.IsFresh(now))
        {
            return;
        }

        // Runs before the offer check, so notes for a replaced team are dropped even when the hub
        // takes no spellings.
        AgentSpellingNotes.ForgetOtherGenerations(choices, hub, fleet.Db);
        if (!fleet.Offers("agent_spelling"))
        {
            return;
        }

        var notes = AgentSpellingNotes.Read(choices).Where(n => n.IsOf(hub, fleet.Db)).ToList();
        if (notes.Count == 0)
        {
            return;
        }

        lock (gate)
        {
            if (sending)
            {
                return;
            }

            sending = true;
        }

        try
        {
            var spellings = AgentBook.Spellings(fleet.Agents.Select(a => (a.Name, a.Spelling)), true);
            var taken = false;
            foreach (var note in notes)
            {
                if (!fleet.Agents.Any(a => a.Name == note.Agent))
                {
                    AgentSpellingNotes.Forget(choices, note);
                    continue;
                }

                if (spellings.ContainsKey(note.Agent))
                {
                    // The team spells the name; another device's send already landed.
                    AgentSpellingNotes.Forget(choices, note);
                    continue;
                }

                // The send is counted before it goes out, so a failed or interrupted send still
                // uses up one of SendsMost.
                if (note.Sends >= AgentSpellingNotes.SendsMost
                    || AgentSpellingNotes.Count(choices, note) is not { } spent)
                {
                    AgentSpellingNotes.Forget(choices, note);
                    continue;
                }

                // The counted copy is passed on so the Forget below matches the stored record.
                var sent = await SendAsync(spent, cancel).ConfigureAwait(false);
                // Any answer ends the note. An unanswered note ends only on its last allowed send,
                // e.g. one counted from 2 to 3.
                if (sent != Sent.Unanswered || spent.Sends >= AgentSpellingNotes.SendsMost)
                {
                    AgentSpellingNotes.Forget(choices, spent);
                }

                taken |= sent == Sent.Taken;
            }

            // One refresh for the whole pass, not one per taken note.
            if (taken && refresh is not null)
            {
                await refresh().ConfigureAwait(false);
            }
        }
        finally
        {
            // Cleared in finally so a throw or cancellation does not block later passes.
            lock (gate)
            {
                sending = false;
            }
        }
    }

    /// <summary>
    /// One send, retrying once when the team changed between the two calls; the hub's own
    /// answer is read by taking the team again.
    /// </summary>
    private async Task<Sent> SendAsync(AgentSpellingNote note, CancellationToken cancel)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var team = (await OwnerReads.TeamAsync(calls, cancel).ConfigureAwait(false)).Value;
                // A different team name counts as unanswered, so the note is kept.
                if (team is null || team.Db != note.Db)
                {
                    return Sent.Unanswered;
                }

                // The team hash read just above goes with the respell. A roster change in between
                // comes back as team_changed.
                var receipt = (await OwnerReads.RespellAsync(calls, note.Agent, team.Sha256, note.Spelling, null, cancel).ConfigureAwait(false)).Value;
                return receipt is null ? Sent.Unanswered : Sent.Taken;
            }
            catch (HubException ex) when (ex.Kind == HubErrorKind.Refusal && ex.Status == 409)
            {
                if (ex is { Status: 409, Code: "team_changed" })
                {
                    if (attempt == 0)
                    {
                        continue; // the roster moved between the two calls
                    }

                    return Sent.Unanswered;
                }

                return Sent.Refused; // the team has no such agent — nothing to retry
            }
            catch (ArgumentException)
            {
                return Sent.Refused; // the display spelling would not pass the hub's row check
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HubException or InvalidOperationException or System.Text.Json.JsonException or OperationCanceledException)
            {
                return Sent.Unanswered;
            }
        }

        return Sent.Refused;
    }

    private enum Sent
    {
        Taken,

        /// <summary>The hub named no such agent, or the activation would not name what the hub
        /// named — the note is spent, nothing else is.</summary>
        Refused,

        /// <summary>Nothing has written; the note is still true and worth another try later.</summary>
        Unanswered,
    }
}
