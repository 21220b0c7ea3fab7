using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Setup.Agents;

public sealed partial class AgentSetupModel
{
    /// <summary>
    /// Ask the hub to add the agent to <paramref name="server"/> on <paramref name="provider"/>, keeping its role on
    /// the team. A refusal is the setup's to show; where the hub no longer takes that server first for the agent, the
    /// server this device joined is forgotten so the page asks where to work again.
    /// </summary>
    private async Task PlaceAsync(string server, string provider, bool named, CancellationToken cancel)
    {
        Refusal = null;
        if (await InstallAgainAsync(server, provider, cancel).ConfigureAwait(false)
            && !await StillTakesAsync(server, named, cancel).ConfigureAwait(false)) Joined = null;
    }

    /// <summary>
    /// Ask the hub to start the agent's sign-in on <paramref name="provider"/>; <paramref name="replace"/> signs in over
    /// the account it holds. True when the hub took the ask.
    /// </summary>
    private async Task<bool> SignInAsync(string provider, bool replace, CancellationToken cancel)
    {
        Refusal = null;
        try
        {
            await OwnerReads.SignInAsync(calls!, Agent, provider, replace, cancel: cancel).ConfigureAwait(false);
            lock (sync)
            {
                askedSignIn = true;
                opened = false;
            }
            return true;
        }
        catch (HubException rejected) when (rejected.Kind == HubErrorKind.Refusal)
        {
            Refusal = rejected.HubWords ?? rejected.Message;
        }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or ArgumentException
                                        or JsonException)
        {
            Refusal = NoAnswer;
        }
        return false;
    }

    /// <summary>
    /// The owner's choice of provider. An unplaced agent is placed on it; a placed agent on another runtime is added
    /// again on the chosen one (the page says it is switching until a read settles it); otherwise its sign-in starts.
    /// </summary>
    public async Task ChooseAsync(AgentReading reading, string provider, bool named = true,
        CancellationToken cancel = default)
    {
        Provider = provider;
        switch (reading.Agent)
        {
            case { Placed: false }:
                await PlaceChosenAsync(reading, named, cancel).ConfigureAwait(false);
                break;
            case { } agent when agent.Runtime != provider && reading.Server(Agent) is { } server:
                Refusal = null;
                SwitchingTo = provider;
                await InstallAgainAsync(server.Name, provider, cancel).ConfigureAwait(false);
                // A refused switch is no switch: the page shows the refusal, not a switch in progress.
                if (Refusal is not null) SwitchingTo = null;
                break;
            case not null:
                await SignInAsync(provider, false, cancel).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Send the sign-in code the owner pasted. True when the hub took it; the time of the reading it was sent
    /// against is kept, so the page waits for a newer sign-in than that.
    /// </summary>
    public async Task<bool> SendCodeAsync(AgentReading reading, string code, CancellationToken cancel = default)
    {
        Refusal = null;
        try
        {
            await OwnerReads.SignInCodeAsync(calls!, Agent, code, cancel: cancel).ConfigureAwait(false);
            SentFrom = reading.Time;
            return true;
        }
        catch (HubException rejected) when (rejected.Kind == HubErrorKind.Refusal)
        {
            Refusal = rejected.HubWords ?? rejected.Message;
        }
        catch (ArgumentException)
        {
            Refusal = CodeLost;
        }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or JsonException)
        {
            Refusal = CodeLost;
        }
        return false;
    }

    /// <summary>
    /// Ask the hub to add the agent again on the account it is on, on its own server, after its install there failed.
    /// </summary>
    public async Task InstallAgainOnAccountAsync(AgentReading reading, CancellationToken cancel = default)
    {
        if (reading.Server(Agent) is not { } server) return;
        Refusal = null;
        try
        {
            var team = (await OwnerReads.TeamAsync(calls!, cancel).ConfigureAwait(false)).Value;
            if (team?.ModelAccountOf(Agent) is not { } account)
            {
                Refusal = team is null ? NoAnswer : CannotReadTeam;
                return;
            }
            var role = team.LineOf(Agent)?.Role == "lead" ? "lead" : "worker";
            await OwnerReads.AddAgentOnAccountAsync(calls!, server.Name, team.Sha256, Agent, account.Id, role,
                cancel: cancel).ConfigureAwait(false);
        }
        catch (HubException rejected) when (rejected.Kind == HubErrorKind.Refusal)
        {
            Refusal = rejected.HubWords ?? rejected.Message;
        }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or ArgumentException
                                        or JsonException)
        {
            Refusal = NoAnswer;
        }
    }
}
