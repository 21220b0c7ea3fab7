using Valberix.Owner.Reads;
using Valberix.Setup.Network;

namespace Valberix.Setup.Cloud;

/// <summary>
/// The fleet the PC reported, narrowed to the fleet this inventory described: the known server addresses
/// (the hub included) and the devices that reported.
/// </summary>
/// <remarks>
/// The list is captured by reference, so the equality compares contents explicitly.
/// </remarks>
public sealed record FleetKnown
{
    public IReadOnlySet<string> Addresses { get; }
    public IReadOnlyList<PcNetwork.Device> Devices { get; }

    FleetKnown(HashSet<string> addresses, IReadOnlyList<PcNetwork.Device> devices)
    {
        Addresses = addresses;
        Devices = devices;
    }

    /// <summary>
    /// Builds the known address set from the <paramref name="servers"/> and <paramref name="hub"/>.
    /// <c>null</c> when no report came back, or when none of the reports is from a known address.
    /// </summary>
    public static FleetKnown? Of(
        IReadOnlyList<ServerEntry> servers,
        string hub,
        IReadOnlyList<PcNetwork.Device>? devices)
    {
        if (devices == null) return null;
        // Ordinal comparison, so addresses match only exactly, case included.
        HashSet<string> addresses = new(StringComparer.Ordinal);
        foreach (ServerEntry server in servers)
            if (!string.IsNullOrEmpty(server.Address)) addresses.Add(server.Address);
        if (!string.IsNullOrEmpty(hub)) addresses.Add(hub);
        // No device at a known address, including an empty device list, gives null rather than an
        // empty fleet.
        if (!devices.Any(d => addresses.Contains(d.Address)))
            return null;
        // ToList copies the devices, so later changes to the caller's list do not reach this
        // record.
        return new FleetKnown(addresses, devices.ToList());
    }

    public bool Equals(FleetKnown? other)
        => other is not null &&
           Addresses.SetEquals(other.Addresses) &&
           Devices.SequenceEqual(other.Devices);

    /// <summary>
    /// Counts only, so records that Equals calls equal always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Addresses.Count, Devices.Count);
}
