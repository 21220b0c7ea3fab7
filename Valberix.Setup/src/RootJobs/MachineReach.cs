using Valberix.Owner.Reads;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

/// <summary>
/// How the fleet's record reaches one machine: its address, and the SSH login (user, port) where the record holds
/// one. A record with an address but no user names the machine without a connection.
/// </summary>
public sealed record MachineReach(string? Address, string? User, int? Port = null)
{
    /// <summary>The connection on record (host, user, port 22 unless given), or null where the record holds none.</summary>
    public (string Host, string User, int Port)? OnRecord =>
        string.IsNullOrWhiteSpace(Address) || string.IsNullOrWhiteSpace(User) ? null : (Address, User, Port ?? 22);

    /// <summary>
    /// A connection earned elsewhere (user, port, posture) taken to this machine's address: the host becomes the
    /// record's address where it names one, and a port given for the old host is given for the new one.
    /// </summary>
    public InstallTarget Reaching(InstallTarget connection) =>
        string.IsNullOrWhiteSpace(Address) || string.Equals(Address, connection.Host, StringComparison.Ordinal)
            ? connection
            : connection with { Host = Address, PortGivenFor = connection.PortGivenFor is null ? null : Address };

    /// <summary>The reach the machine list names for <paramref name="machine"/>, or null when it does not list it.</summary>
    public static MachineReach? Of(string machine, IReadOnlyList<MachineAccess> list) =>
        list.FirstOrDefault(m => string.Equals(m.Machine, machine, StringComparison.Ordinal))?.Reach;

    /// <summary>The reach the server's own row names: its address and user, or null when the row names no address.</summary>
    public static MachineReach? Row(ServerEntry server) =>
        string.IsNullOrWhiteSpace(server.Address) ? null : new MachineReach(server.Address, server.User);
}
