using Valberix.Setup.Network;

namespace Valberix.Setup.FirstRun;

/// <summary>A new device's default name, read from THIS pc's own tunnel status:
/// the lowest worker-N that its device names, the DNS host names they carry,
/// the pc's own name and the taken names do not already use.</summary>
public static class ServerNamesOfPc
{
    public static string Free(string statusJson, IEnumerable<string> taken)
    {
        // Names match by exact ordinal case. The taken names go in lowered, while the device
        // names, hosts and own name go in as read.
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var d in PcNetwork.Devices(statusJson))
        {
            used.Add(d.Name);
            if (d.Host.Length > 0) used.Add(d.Host);   // the DNS host behind the name
        }
        if (PcNetwork.OwnName(statusJson) is { } own) used.Add(own);
        foreach (var t in taken) used.Add(t.ToLowerInvariant());
        // With used.Count names known, the Count + 1 candidates cannot all be taken, so the loop
        // always returns. For example, used {worker-1, worker-2, pc} gives worker-3.
        for (var n = 1; n <= used.Count + 1; n++)
            if (!used.Contains($"worker-{n}")) return $"worker-{n}";
        return $"worker-{used.Count + 1}";
    }

    /// <summary>A new join's own read from the tunnel's live output: the name it
    /// takes and the addresses already on the network. Null when the output says
    /// nothing about this PC's network.</summary>
    public static (string Name, IReadOnlySet<string> Addresses)? FreeLive(string? output, IEnumerable<string> taken)
    {
        if (output is null || PcNetwork.Live(output) is not { } devices) return null;
        // Free reads the output from its first '{' on, so any text before the status JSON is left
        // out.
        return (Free(output[output.IndexOf('{')..], taken),
            devices.Select(d => d.Address).ToHashSet(StringComparer.Ordinal));
    }
}

/// <summary>Thrown when a new device's join finds this PC off its private
/// network.</summary>
public sealed class NoNetworkReading() : Exception("This PC is not on your private network. Open Tailscale, then press again.");

/// <summary>The live adapter the seam rides on, over a held
/// <see cref="TailscaleApi"/>.</summary>
public sealed class FleetNet(TailscaleApi api) : IFleetNet
{
    /// <summary>
    /// Each member hands its call straight to the held api, cancellation included.
    /// </summary>
    public bool IsHeld => api.IsHeld;
    public Task<FleetKeySetup> MakeFleetClientAsync(string accessToken, CancellationToken cancel = default) => api.MakeFleetClientAsync(accessToken, cancel);
    public Task<string> AuthKeyAsync(string hostname, int lifeSeconds, CancellationToken cancel = default) => api.AuthKeyAsync(hostname, lifeSeconds, cancel);
    public Task<JoinedDevice?> JoinedAsync(string hostname, DateTimeOffset since, CancellationToken cancel = default) => api.JoinedAsync(hostname, since, cancel);
    public Task<IReadOnlyList<FleetDevice>> DevicesAsync(CancellationToken cancel = default) => api.DevicesAsync(cancel);
    public Task DeleteDeviceAsync(string id, CancellationToken cancel = default) => api.DeleteDeviceAsync(id, cancel);
}
