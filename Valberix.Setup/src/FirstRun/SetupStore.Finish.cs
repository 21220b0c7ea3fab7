using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Reads;

namespace Valberix.Setup.FirstRun;

public sealed partial class SetupStore
{
    /// <summary>
    /// Hands the window over to the fleet's manager, once: the hand-over is recorded with the provider chosen, the
    /// server joined or made here, and whether the manager's sign-in was asked for; then the state says so, and the
    /// window opens the manager's chat. A Start again since <paramref name="at"/> makes this hand-over stale.
    /// </summary>
    private async Task FinishAsync(int at)
    {
        SetupState s = State;
        if (Epoch != at || s.HandedOver || FleetNow() is not { } fleet
            || fleet.Agents.FirstOrDefault(a => a.Role == "manager") is not { } manager) return;
        string? joined = JoinedHere(s);
        // A server made here and not joined goes with the hand-over, as the dashboard last saw it.
        MadeServer? made = MadeHere(s, joined) is not null ? s.ManagersServer : null;
        bool asked;
        lock (gate) asked = signsIn;
        var next = FirstRunHandover.Of(s.ChosenAi, manager.Machine is not null, manager.Runtime,
            s.OneServer, settings.Owner.State.CanWrite(settings.Now()), asked);
        if (next is FirstRunHandover.SignIn signIn)
        {
            try
            {
                await OwnerReads.SignInAsync(Calls(), manager.Name, signIn.Provider).ConfigureAwait(false);
                asked = true;
            }
            catch (Exception error) when (error is HubException or InvalidOperationException or ArgumentException
                                              or JsonException)
            {
                // The manager's own setup asks again for a sign-in that did not reach the hub.
            }
        }
        lock (gate)
        {
            if (epoch != at || handover is not null) return;
            signsIn = asked;
            handover = new Handover(manager.Name, s.ChosenAi, joined, asked, made);
        }
        Set(x => x with { HandedOver = true, HandedTo = manager.Name });
    }
}
