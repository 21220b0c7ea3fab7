using Valberix.Owner.Reads;
using Valberix.Remote;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

/// <summary>The owner's record of what reaches a server, and the local root connection handed out for that server.
/// The machine list and the row are read for every server; the own-server's login stands in only for a hub
/// neither names.</summary>
/// <remarks>A class rather than free functions because the list is read once and shared: re-reading it per hub and
/// again per member would repeat the read. A fresh instance starts from unread.</remarks>
public sealed class ServerRecords(
    Func<Task<IReadOnlyList<MachineAccess>?>> machines,
    Func<Task<OwnServer>> own,
    Func<ServerEntry, InstallTarget?>? keptOf = null)
{
    /// <summary>
    /// Serializes the list read so that concurrent RecordAsync calls do not each call machines.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IReadOnlyList<MachineAccess>? list;

    public async Task<FleetRecord> RecordAsync(string server, bool isHub, MachineReach? row = null)
    {
        // read once per instance: concurrent callers share one read of the list
        IReadOnlyList<MachineAccess>? machinesRead;
        await this.gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A null result is not cached, so the next call retries a failed read.
            this.list ??= await machines().ConfigureAwait(false);
            machinesRead = this.list;
        }
        finally
        {
            this.gate.Release();
        }
        if (isHub)
        {
            return await FleetRecord.OfAsync(server, row, machines: () => Task.FromResult(machinesRead), own).ConfigureAwait(false);
        }
        // not a hub: no own-server fallback — the own-server describes the hub's own login.
        var listed = machinesRead is null ? null : MachineReach.Of(server, machinesRead);
        // ownRead is true here, so a non-hub missing from a list that was read is a definite None,
        // not Unknown.
        return FleetRecord.Of(server, listed, machinesRead is not null, row, own: null, ownRead: true);
    }

    /// <summary>The local root's connection for <paramref name="server"/>. A kept entry wins, the record's root
    /// connection otherwise — and nothing, where the record named none or named no root login.</summary>
    internal async Task<InstallTarget> ConnectionAsync(ServerEntry server, InstallTarget? kept)
    {
        MachineReach? record = null;
        // With a kept entry the record is never read.
        if (kept is null) switch (await RecordAsync(server.Name, server.Hub, MachineReach.Row(server)).ConfigureAwait(false))
        {
            case FleetRecord.Reach answers: record = answers.Machine; break;
            case FleetRecord.None: throw RootUnreached.NoConnection();
            default: throw RootUnreached.RecordNotRead();
        }
        // Target gives null for a non-root login or an invalid target, and that is reported as no
        // connection.
        return Target(server, kept, record) ?? throw RootUnreached.NoConnection();
    }

    /// <summary>That connection, checked against <see cref="TailnetNodes.DeviceOf"/> so that it leads to the device
    /// named <paramref name="server"/> before it is handed out.</summary>
    public async Task<InstallTarget> RootConnectionAsync(ServerEntry server, string? tailscaleStatus)
    {
        var target = await ConnectionAsync(server, keptOf?.Invoke(server)).ConfigureAwait(false);
        // A connection whose host the tailscale status maps to another device, or to none, is
        // refused.
        return TailnetNodes.DeviceOf(target.Host, tailscaleStatus) == server.Name ? target : throw RootUnreached.NotThatServer();
    }

    public static InstallTarget? Target(ServerEntry server, InstallTarget? kept, MachineReach? record, bool rootOnly = true)
    {
        // a kept entry wins and is not widened: only the become posture is set here.
        if (kept is { } connection) return new MachineReach(server.Address, null).Reaching(connection with { BecomeRoot = connection.User != "root" });
        // the record's connection, and with rootOnly nothing for any login other than root.
        if (record?.OnRecord is not { } onRecord) return null;
        var (host, user, port) = onRecord;
        if (rootOnly && user != "root") return null;
        // With rootOnly the user is always root, so BecomeRoot is false; other logins get it set.
        var target = new InstallTarget(host, user, port, BecomeRoot: user != "root");
        return target.IsValid ? target : null;
    }
}
