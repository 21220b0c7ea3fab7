using Valberix.Owner.Reads;
using Valberix.Remote;
using Valberix.Setup.Install;
using Valberix.Setup.RootJobs;
using System;
using System.Collections.Generic;

namespace Valberix.Setup.Servers;

/// <summary>The resolved reach of one machine: the target to connect with, where it came from, the
/// host-key rule that applies to it, and the words the ring shows. The resolution runs once, the
/// caller holds the value, and every later place reads it.</summary>
public sealed record ReachResolution(
    InstallTarget Target,
    ReachSource Source,
    HostKeyRule HostKeyRule,
    bool Linux,
    bool KeepsConnection,
    bool AsksForItsPort,
    string? ConnectionWords)
{
    /// <summary>Whether the chain came out a connection: a user to turn up as and a server to turn
    /// up at.</summary>
    public bool IsValid => Target.IsValid;

    /// <summary>Whether the server is a Mac rather than a Linux machine.</summary>
    public bool MacServer => !Linux;

    /// <summary>The held record of <paramref name="server"/>: its row among <paramref name="machines"/>,
    /// else the server's own row, else, for the hub only, the own-server value from
    /// <paramref name="own"/>.</summary>
    public static MachineReach? HeldRecord(
        ServerEntry server,
        IReadOnlyList<MachineAccess>? machines = null,
        Func<OwnServer?>? own = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        MachineReach? row = machines == null ? null : MachineReach.Of(server.Name, machines);
        var shared = MachineReach.Row(server);
        // The callback runs only for the hub, and only when neither the fleet rows nor the
        // server's own row hold a record; otherwise it is never invoked.
        OwnServer? mine = row == null && shared == null && server.Hub ? own?.Invoke() : null;
        return FleetRecord.Named(server.Name, row, shared, mine);
    }

    /// <summary>Resolve the reach of <paramref name="machine"/>. The first level that yields a
    /// connection wins: the kept target, then the fleet's record, then the connection the owner
    /// entered; with none of them, an empty target on <paramref name="serverAddress"/>.</summary>
    /// <param name="kept">The earned reach handed onward, or null. This outranks everything.</param>
    /// <param name="fleetRecord">The held connection of <paramref name="machine"/>, or null when the
    /// machine is not on the fleet.</param>
    /// <param name="serverAddress">The address to fall back to when the fleet record names none.</param>
    /// <param name="ownerEntered">The connection the owner entered for this machine, or null.</param>
    /// <param name="recordPort">The port on the server record; when the owner-entered port is the same
    /// one, its per-server port mark is dropped.</param>
    /// <param name="recordUser">The SSH user on the fleet record, compared with the owner-entered user
    /// to decide whether the held connection is kept.</param>
    public static ReachResolution Resolve(
        string machine,
        bool linux,
        InstallTarget? kept = null,
        MachineReach? fleetRecord = null,
        string? serverAddress = null,
        InstallTarget? ownerEntered = null,
        string? recordPort = null,
        string? recordUser = null)
    {
        if (kept is { IsValid: true })
        {
            // A kept target takes the fleet record's address when there is one, else the server
            // address. Every user but root is marked to become root.
            InstallTarget earned = new MachineReach(fleetRecord?.Address ?? serverAddress, null, null)
                .Reaching(kept with { BecomeRoot = kept.User != "root" });
            // A kept target always keeps its connection, and it never reports a fleet record
            // without a connection, even when one was passed in.
            return Build(machine, earned, ReachSource.Kept, linux, keepsConnection: true, fleetHasNoConnection: false);
        }

        if (fleetRecord?.OnRecord is { } onRecord)
        {
            var (recHost, recUser, recPort) = onRecord;
            // The record's own user decides becoming root, and the same user is passed to Keeps.
            // So a record holding root is kept, and any other user is not.
            InstallTarget held = new(recHost, recUser, recPort, recUser != "root");
            return Build(machine, held, ReachSource.FleetRecord, linux,
                ServerOps.Keeps(held, recUser), fleetHasNoConnection: false);
        }

        if (ownerEntered is { } owner)
        {
            // A port mark that names the same port the server record holds is not a separate
            // per-server mark, so it is dropped before the chain is built.
            string? ownPort = owner.PortGivenFor;
            // Port 22 skips the comparison, so its port mark stays as the owner gave it. For
            // example, owner port 2222 against record " 2222 " drops the mark.
            if (owner.Port != 22)
            {
                if (ServerOps.SamePort(owner.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), recordPort))
                {
                    ownPort = null;
                }
            }
            InstallTarget chain = owner with { BecomeRoot = owner.User != "root", PortGivenFor = ownPort };
            // This is true only when the fleet knows the machine but holds no connection for it. A
            // machine off the fleet gives false.
            bool ownerFleetHasNoConnection = fleetRecord != null && !fleetRecord.OnRecord.HasValue;
            return Build(machine, chain, ReachSource.OwnerEntered, linux,
                ServerOps.Keeps(chain, recordUser), ownerFleetHasNoConnection);
        }

        // No level named a connection: when the fleet holds a record with no connection on it, the
        // ring says so instead of reaching by a guess.
        bool fleetHasNoConnection = fleetRecord != null && !fleetRecord.OnRecord.HasValue;
        // This bypasses Build, so the rule stays strict even for Linux. The empty user makes the
        // target answer IsValid from its own check, and no port is asked for.
        return new ReachResolution(new InstallTarget(serverAddress ?? "", "", 22, false),
            ReachSource.None, HostKeyRule.Known, linux,
            false, false, fleetHasNoConnection ? ServerOps.NothingOnRecord(machine) : null);
    }

    /// <summary>Finish a resolution from its target and its record: whether the target asks a port from
    /// its Remote, the host-key rule for the target, and the words the ring shows.</summary>
    internal static ReachResolution Build(
        string machine,
        InstallTarget target,
        ReachSource source,
        bool linux,
        bool keepsConnection,
        bool fleetHasNoConnection)
    {
        // Asking for a port outranks everything else, so such a target shows no sentence even when
        // it is valid.
        bool asks = ServerOps.AsksForItsPort(target);
        // A connection the Remote reads the port from has none to say: its page answers for it.
        string? words = asks ? null
            : target.IsValid ? ServerOps.ConnectionSentence(machine, target.User, target.Host, target.Port)
            : fleetHasNoConnection ? ServerOps.NothingOnRecord(machine)
            : null;
        // The host-key rule is worked out from the final target, after the port mark was possibly
        // dropped.
        return new ReachResolution(target, source, ServerOps.HostKeyRuleFor(target, linux), linux, keepsConnection, asks, words);
    }
}
