using Valberix.Core;
using Valberix.Owner.Vault;

namespace Valberix.Setup.RootJobs;

public sealed partial class VaultRound
{
    /// <summary>
    /// Reads the hub's vault and makes the plan of it. False when there is nothing to act on: the round moved, the
    /// read failed, or the hub serves no vault (then the round says the hub did not serve).
    /// </summary>
    private async Task<bool> ReadAsync(Round round)
    {
        if (round.Moved) return false;
        VaultReading? read;
        try
        {
            read = await VaultRoutes.ReadingAsync(round.Calls, round.Cancel).ConfigureAwait(false);
        }
        catch (Exception e) when (round.Fails(e))
        {
            if (!round.Moved && e is not HubException { IsGenerationChanged: true })
                round.Log("the hub's vault was not read: " + Words(e));
            return false;
        }
        if (round.Moved) return false;
        if (read is null)
        {
            round.Served = false;
            reading = null;
            plan = VaultPlan.None;
            return false;
        }
        round.Served = true;
        reading = read;
        database = round.Generation;
        // The hub counts as on record when its own reading names a login this PC can reach it by.
        hubOnRecord = read.Hub is { } own && Reach(own).OnRecord is not null;
        plan = VaultPlan.Of(read, Facts(round));
        return true;
    }
}
