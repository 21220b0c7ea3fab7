/*
 * Decides, for one agent at a time, which sign-in or account setup its chat shows, and keeps
 * watching the agent whose chat is open in front. Of builds a ManagerSetup from the store state
 * and the shared settings, caches it per agent and drops it once it ends or points at another hub
 * or fleet. Ended sign-out episodes and settled account runs are remembered so the same setup is
 * not offered again. Note swaps the watched agent and starts a loop that calls ReadAsync and
 * pauses between passes. All the shared collections are read and changed only under gate.
 */
using Valberix.Core;
using Valberix.Owner.Reads;
using System.Globalization;

namespace Valberix.Setup.Agents;

/// <summary>What the shared settings are for one sign-in.</summary>
public sealed class AgentSignInSettings
{
    public required OwnerReads.ICalls Calls { get; init; }
    public required Func<StoreState> State { get; init; }
    public required Valberix.Setup.FirstRun.ISetupChoices Choices { get; init; }
    public Func<Task> Refresh { get; init; }
    public Func<ModelAccount, string, CancellationToken, Task<bool>> GrantKey { get; init; }
    /// <summary>
    /// Pause and Now default to Task.Delay and the UTC clock; the watch loop and the setups built
    /// by SetupSettings both go through these two.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Pause { get; init; } = Task.Delay;
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
}

/// <summary>
/// The sign-in setup an owner's agent shows in its chat, and the watch that reads it while that chat is open.
/// </summary>
public sealed partial class AgentSignIn
{
    public AgentSignIn(AgentSignInSettings settings)
    {
        this.settings = settings;
    }

    /// <summary>How often the chat re-reads the sign-in already running for an agent, while it is open there.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long the next look waits when the one before it got no answer.
    /// </summary>
    public static readonly TimeSpan NotCurrent = TimeSpan.FromSeconds(2);

    public event EventHandler Changed;

    AgentSignInSettings settings;

    public const string SignedOut = "signed_out";

    readonly object gate = new();
    /// <summary>
    /// Per agent, the setup now shown and, for a manager's sign-out, the episode key it was built
    /// for.
    /// </summary>
    readonly Dictionary<string, (ManagerSetup Setup, string Episode)> setups = new();
    readonly HashSet<(string Hub, string Fleet, string Agent, string Program)> endedOnAccount = new();
    /// <summary>
    /// Filled when an account setup opens, so its run key can move to endedOnAccount when it ends.
    /// </summary>
    readonly Dictionary<string, (string, string, string, string)> onAccountSetups = new();
    readonly HashSet<string> endedEpisodes = new();
    /// <summary>
    /// What the last read found for an agent; a non-manager sign-in setup is built only when it
    /// names the same hub key and fleet and says signed out.
    /// </summary>
    readonly Dictionary<string, (string Hub, string Fleet, bool SignedOut)> read = new();
    string watched;
    CancellationTokenSource loop;

    /// <summary>
    /// The setup the chat of this agent shows now, or <c>null</c> when it shows none.
    /// </summary>
    public ManagerSetup Of(StoreState state, string agent, DateTimeOffset now)
    {
        if (state.Role is not HubRole.Owner ||
            state.Hub is not { } hub || state.Fleet is not { } view)
        {
            return null;
        }

        lock (gate)
        {
            if (setups.TryGetValue(agent, out var existing))
            {
                // A cached setup is reused only while it still matches this hub and fleet and has
                // not ended; if the state is not fresh it is hidden unless it is running.
                if (existing.Setup.Mark.IsOf(hub, view.Db) && !existing.Setup.View.Ended)
                {
                    return state.IsFresh(now) || existing.Setup.Runs ? existing.Setup : null;
                }

                // Otherwise it is dropped, and when it ended, its episode and a settled account
                // run on the same runtime are marked ended.
                setups.Remove(agent);
                var opened = onAccountSetups.Remove(agent, out var accountRun);
                if (existing.Setup.View.Ended)
                {
                    if (existing.Episode is { } signedOut)
                    {
                        endedEpisodes.Add(signedOut);
                    }

                    if (opened && existing.Setup.View.Reading?.Agent is { OnAccount: false, Active: false } settled &&
                        settled.Runtime == accountRun.Item4)
                    {
                        endedOnAccount.Add(accountRun);
                    }
                    read.Remove(agent);
                }
            }

            // Once the agent is gone or no longer inactive, its ended account runs are forgotten,
            // so a later inactive spell can show setup again.
            if (view.Agents.FirstOrDefault(a => a.Name == agent) is not { Active: false })
            {
                endedOnAccount.RemoveWhere(m => m.Agent == agent);
            }

            // Fresh needs both a fresh state and every feature in AgentSetupFlow.Features offered
            // by the fleet.
            var fresh = state.IsFresh(now) && AgentSetupFlow.Features.All(view.Offers);
            var active = fresh ? view.Agents.FirstOrDefault(a => a.Name == agent) : null;
            var onAccount = active is not null && active.Active == false && view.Offers("model_accounts")
                && ModelProviders.IsAccountProgram(active.Runtime);
            var endedRun = (Key(hub), view.Db, agent, active?.Runtime);
            if (onAccount && endedOnAccount.Contains(endedRun))
            {
                return null;
            }

            // Outside an account program, a setup needs a listed agent whose runtime can sign in
            // on its machine; this also makes active non-null below.
            if (!onAccount && (active is null || !MachineLogin.CanSignIn(active.Runtime)))
            {
                return null;
            }

            if (active.Active == false)
            {
                var setup = ManagerSetup.ForAgent(SetupSettings(), hub, view.Db, agent);
                setups[agent] = (setup, null);
                if (onAccount)
                {
                    onAccountSetups[agent] = (Key(hub), view.Db, agent, active.Runtime);
                }
                return setup;
            }

            // An unknown Active value shows nothing.
            if (active.Active != true)
            {
                return null;
            }

            string episode = null;
            if (active.Role == "manager")
            {
                if (view.ManagerWarning is not { Kind: SignedOut } warning)
                {
                    return null;
                }

                // Since is written with the round-trip format in the invariant culture, so the
                // same warning time always gives the same key, for example 1.5 gives "...|1.5".
                episode = Episode(hub, view.Db, agent, warning.Since);
                if (endedEpisodes.Contains(episode))
                {
                    return null;
                }
            }
            else if (!read.TryGetValue(agent, out var asked) || asked.Hub != Key(hub) ||
                asked.Fleet != view.Db || !asked.SignedOut)
            {
                return null;
            }

            var built = ManagerSetup.ForSignIn(SetupSettings(), hub, view.Db, agent);
            setups[agent] = (built, episode);
            return built;
        }
    }

    ManagerSetupSettings SetupSettings() => new()
    {
        Calls = settings.Calls,
        Fleet = () => settings.State().Fleet,
        Hub = () => settings.State().Hub,
        Choices = settings.Choices,
        Refresh = settings.Refresh,
        Fresh = ManagerSetupSettings.InFront(settings.State, settings.Now),
        CanWrite = () => settings.State().CanWrite(settings.Now()),
        Pause = settings.Pause,
        GrantKey = settings.GrantKey,
    };

    static string Key(Uri hub) => hub.GetLeftPart(UriPartial.Authority);

    static string Episode(Uri hub, string db, string agent, double since) =>
        $"{Key(hub)}|{db}|{agent}|{since.ToString("R", CultureInfo.InvariantCulture)}";

    /// <summary>Note which agent's chat is open in front, and start watching it.</summary>
    public void Note(StoreState state)
    {
        // Only a chat in front is watched; a null open stops the loop.
        var open = state.Front ? state.OpenChat : null;
        CancellationTokenSource started = null;
        lock (gate)
        {
            if (watched == open)
            {
                return;
            }

            if (watched is not null)
            {
                // The old agent's read is cleared so a stale answer cannot build a sign-in setup
                // later.
                read.Remove(watched);
            }

            watched = open;
            loop?.Cancel();
            loop = null;
            if (open is not null)
            {
                loop = started = new CancellationTokenSource();
            }
        }

        if (started is not null)
        {
            // The loop runs on its own, started outside the lock, and stops through its token.
            _ = RunAsync(open, started.Token);
        }
    }

    async Task RunAsync(string agent, CancellationToken cancel)
    {
        // One model serves every pass of this loop.
        var model = new AgentSetupModel(settings.Calls, agent, false, null, null);
        while (!cancel.IsCancellationRequested)
        {
            bool answered;
            try
            {
                answered = await ReadAsync(model, agent, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                // It will be tried again.
                answered = true;
            }

            try
            {
                // An answered read waits 30 seconds; an unanswered one retries after 2.
                await settings.Pause(answered ? Every : NotCurrent, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
