namespace Valberix.Setup.RootJobs;

/// <summary>What the owner's record says about a fleet server: a reach it names, no reach at all, or no answer
/// because a read it needed failed.</summary>
public abstract record FleetRecord
{
    /// <summary>
    /// Private so only the nested Reach, None and Unknown can derive, which keeps a switch over
    /// them closed.
    /// </summary>
    private FleetRecord()
    {
    }

    public static FleetRecord Of(string server, MachineReach? listed, bool listRead, MachineReach? row, OwnServer? own, bool ownRead)
    {
        var named = Named(server, listed, row, own);
        if (named is null)
        {
            // nothing named: a definite "none" only when every read that could have named one succeeded
            return listRead && ownRead ? new None() : new Unknown();
        }
        // An entry that names the server but has no OnRecord answers None rather than Unknown.
        return named.OnRecord is null ? new None() : new Reach(named);
    }

    /// <summary>The reach the record names for <paramref name="server"/>: the machine list first, then the row,
    /// then the own-server when it is that server.</summary>
    public static MachineReach? Named(string server, MachineReach? listed, MachineReach? row, OwnServer? own) =>
        listed ?? row ?? (own is not null && own.Machine == server ? own.Reach : null);

    public static async Task<FleetRecord> OfAsync(
        string server,
        MachineReach? row,
        Func<Task<IReadOnlyList<MachineAccess>?>> machines,
        Func<Task<OwnServer>> own)
    {
        // Null stands for a list that was not read, which is distinct from an empty list that
        // names nothing.
        var list = await machines().ConfigureAwait(false);
        var listed = list is null ? null : MachineReach.Of(server, list);
        OwnServer? named = null;
        var ownRead = false;
        // the own-server is read only when neither the list nor the row names the server
        if (listed is null && row is null)
        {
            try
            {
                named = await own().ConfigureAwait(false);
                ownRead = true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // an unread own-server leaves the answer unknown
            }
        }
        // A failed list read sets listRead false, so a server nothing names comes back Unknown.
        return Of(server, listed, list is not null, row, named, ownRead);
    }

    public sealed record Reach(MachineReach Machine) : FleetRecord;

    public sealed record None : FleetRecord;

    public sealed record Unknown : FleetRecord;
}
