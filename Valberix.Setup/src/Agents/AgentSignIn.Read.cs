using Valberix.Owner.Reads;

namespace Valberix.Setup.Agents;

public sealed partial class AgentSignIn
{
    /// <summary>
    /// One look at the watched agent: its machine's sign-in as the hub reads it now, kept with the hub and fleet it
    /// was read on, so <see cref="Of"/> can tell a worker that is signed out. Changed is raised when what the look
    /// says differs from the look before. False when the hub gave no answer to look at.
    /// </summary>
    async Task<bool> ReadAsync(AgentSetupModel model, string agent, CancellationToken cancel)
    {
        var state = settings.State();
        if (state.Hub is not { } hub || state.Fleet is not { } fleet) return false;
        var reading = await model.ReadAsync(fleet, cancel).ConfigureAwait(false);
        cancel.ThrowIfCancellationRequested();
        // Without the machines' reading there is nothing to say about a sign-in.
        if (reading?.Machines is null) return false;
        var machine = reading.Machine(agent);
        var runtime = reading.Agent?.Runtime ?? machine?.SignInRuntime;
        bool signedOut = machine is not null && runtime is not null && machine.SignedOut(runtime);
        var now = (Key(hub), fleet.Db, signedOut);
        bool changed;
        lock (gate)
        {
            // A look that finished after its chat went to the back vouches for nothing.
            if (watched != agent) return true;
            changed = !read.TryGetValue(agent, out var was) || was != now;
            read[agent] = now;
        }
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
