using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Valberix.Owner.Reads;
using Valberix.Remote;
using Valberix.Setup.Agents;
using Valberix.Setup.Install;
using Valberix.Setup.Network;
using static Valberix.Setup.Install.InstallJob;
using Device = Valberix.Setup.Network.PcNetwork.Device;

namespace Valberix.Setup.Cloud;

// A server found in the cloud account, which the wizard may offer to reuse.
public sealed record CloudExisting(
    // The server id the cloud's commands take.
    string Id,
    // What the server calls itself.
    string Name,
    // Its IPv4 address, empty when none was reported.
    string Ipv4,
    // The server type's name.
    string Type,
    // How much memory, or none when the type was not known.
    int? MemoryMb,
    // The operating system the server was built from, absent when not reported.
    string? System,
    // Its version within that system, absent with the system.
    string? Version,
    // Where the server is.
    string Place,
    // Whether it is running now.
    bool Running,
    // The project it belongs to, if any.
    string? Project,
    // Which kind of server this machine made it for, a hub or an agent, absent when it was
    // made for neither.
    string? MadeFor)
{
    // Why it cannot be reused, or none when it can. The fleet's hosts are refused first so a
    // server someone is already using is never offered again.
    public string? Unfit(InstallJob job, IReadOnlySet<string> fleet, FleetKnown? known = null)
    {
        var name = Name.ToLowerInvariant();

        // A server this fleet already has under its own name.
        if (fleet.Any(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase)))
            return "In your fleet";

        // Made by this program as a hub or an agent: it is in the fleet when one of the known
        // devices under its name has a known address. An agent whose name no fleet host carries
        // with a numeric suffix, and which is online, belongs to another fleet.
        var wasHub = MadeFor == CloudServers.Use(CloudServerUse.Hub);
        var wasAgent = MadeFor == CloudServers.Use(CloudServerUse.Agent);
        if (wasHub || wasAgent)
        {
            // Without known devices, or with no name to match, a server this program made is
            // refused outright.
            if (known is null || name.Length == 0)
                return "Used by Valberix";

            var held = known.Devices
                .Where(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(d.Host, name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (held.Any(d => known.Addresses.Contains(d.Address)))
                return "In your fleet";

            // The length check keeps "box-" from matching, since All is true on an empty suffix.
            // For "box", "box-3" and "box-12" count, and "box-a" does not.
            var suffixed = fleet.Any(f => f.Length > name.Length + 1
                && f.StartsWith(name + "-", StringComparison.OrdinalIgnoreCase)
                && f[(name.Length + 1)..].All(c => c is >= '0' and <= '9'));
            // Only an agent can be reported as belonging to another fleet. An unmatched hub always
            // stays "Used by Valberix".
            return wasAgent && !suffixed && held.Any(d => d.Online) ? "Not in this fleet" : "Used by Valberix";
        }

        // This check comes after the made-by-this-program checks, so such a server that is off
        // reports its use, not "Off".
        if (!Running) return "Off";
        if (string.IsNullOrEmpty(Ipv4)) return "No IPv4 address";

        var needed = 1800;
        // An unknown memory size passes. 1024 MB is refused as "1 GB: too small".
        if (MemoryMb is { } had && had < needed)
            return $"{Size(had)}: too small";

        // Its operating system and version have to be of a kind the job being installed can run.
        if (System is { } sys && Version is { } ver && !Takes(job, sys, ver))
        {
            // A system is named as either job's list names it, falling back to its id with words
            // capitalized.
            var named = InstallPlan.Systems(Hub).Concat(InstallPlan.Systems(Join))
                .FirstOrDefault(s => s.Id == sys)?.Name
                ?? SystemName(sys);
            // A system that joining takes but a hub does not gets "not yet for a hub".
            return job == Hub && Takes(Join, sys, ver) ? $"{named} {ver}: not yet for a hub" : $"{named} {ver}: not supported";
        }

        return null;
    }

    // How to put an existing server on this network when joining: install on its address, or
    // place it when its run already finished; none when it cannot be taken.
    public CloudReuse? Reuse(
        InstallJob job,
        IReadOnlyList<ServerEntry> servers,
        IReadOnlyList<Device> devices,
        IReadOnlySet<string> finished,
        IReadOnlySet<string> made,
        bool placing)
    {
        // Only the join job, on a running server, is ever reused.
        if (job != Join || !Running || servers is null) return null;

        var name = Name.ToLowerInvariant();
        var entry = servers.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (entry is not null)
        {
            // An entry that is already a hub or carries agents is never taken.
            if (entry.Hub || entry.Agents.Count > 0) return null;

            // Held by another run.
            if (entry.Why.Contains("busy", StringComparer.Ordinal)) return null;

            // The entry's address, or where it has none, the one of the device under its name.
            var address = string.IsNullOrEmpty(entry.Address)
                ? devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Address
                : entry.Address;

            if (AgentSetupFlow.IsFree(entry))
            {
                // Its run already finished: place it, when placing.
                if (finished.Contains(name))
                {
                    // A finished run that is not being placed gets none, rather than a second
                    // install.
                    if (!placing) return null;
                    return new CloudReuse.Place(entry.Name);
                }

                // With no address from the entry or a device, there is nothing to install on.
                return !string.IsNullOrEmpty(address)
                    ? new CloudReuse.Install(address)
                    : null;
            }

            // Joined, but without a reading yet: install again on its address.
            return entry.Joined
                && entry.Why.Contains("no_reading", StringComparer.Ordinal)
                && !string.IsNullOrEmpty(address)
                ? new CloudReuse.Install(address)
                : null;
        }

        // Only a server this machine made, and not as a hub.
        if (!made.Contains(name) || MadeFor == CloudServers.Use(CloudServerUse.Hub)) return null;

        // A device online under the server's own name whose address no listed server has.
        var coordinator = devices.FirstOrDefault(d =>
            string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase) && d.Online);
        // A device whose address a listed server already has is accounted for by that entry.
        if (coordinator is null
            || servers.Any(s => s.Address == coordinator.Address)) return null;

        return new CloudReuse.Install(coordinator.Address);
    }

    // A hub this machine built on this server, found again on the network: the latest hub
    // build for this provider and server id, matched to an online device under the build's
    // name. A build that announced its hub address is matched by that address; one that did
    // not matches only when it is on the network, no other build carries the name, and
    // exactly one device does.
    public CloudReuse? HubAgain(
        CloudProvider provider,
        IReadOnlyList<BuildRecord> builds,
        IReadOnlyList<Device> devices,
        IReadOnlySet<string>? except = null)
    {
        if (!Running || !CloudServers.IsId(Id)) return null;

        var providerRaw = CloudProviders.Raw(provider);
        var hubUse = CloudServers.Use(CloudServerUse.Hub);
        // Builds that began at the same time are ordered by id, so the same build is always
        // picked.
        var build = builds
            .Where(b => b.Use == hubUse && b.Provider == providerRaw && b.ServerId == Id)
            .OrderByDescending(b => b.Began)
            .ThenByDescending(b => b.Id.ToString("D"), StringComparer.Ordinal)
            .FirstOrDefault();
        if (build is null) return null;

        var name = build.Name.ToLowerInvariant();
        if (name.Length == 0) return null;
        var onNetwork = devices
            .Where(d => d.Online && (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.Host, name, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        Device? device;
        if (build.Hub is { } announced)
        {
            // An announced hub that does not parse gives none. It never falls back to matching by
            // name.
            if (!Uri.TryCreate(announced, UriKind.Absolute, out var uri)
                || string.IsNullOrEmpty(uri.DnsSafeHost))
                return null;
            device = onNetwork.FirstOrDefault(d => d.Address == uri.DnsSafeHost);
        }
        else
        {
            // Any other build with this name makes the name unreliable, whatever its use or
            // provider.
            var contested = builds.Any(b =>
                b.Id != build.Id && string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            device = build.OnNetwork && !contested && onNetwork.Count == 1 ? onNetwork[0] : null;
        }
        // Addresses in except are never offered.
        if (device is null || (except is not null && except.Contains(device.Address))) return null;
        return new CloudReuse.Install(device.Address);
    }

    // One line about the server: its type, memory, system and version, and project.
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            // A type name with a dash is left out. "small" shows as "SMALL".
            if (Type.Length > 0 && !Type.Contains('-'))
                parts.Add(Type.ToUpperInvariant());
            if (MemoryMb is { } mb)
                parts.Add(Size(mb));
            if (System is { } sys && Version is { } ver)
                parts.Add(SystemName(sys) + " " + ver);
            if (Project is { } project)
                parts.Add(project);
            // With nothing known, the line is empty.
            return string.Join(" · ", parts);
        }
    }

    // Whether the job takes a system of this operating system at this version.
    internal static bool Takes(InstallJob job, string system, string? version) =>
        InstallPlan.Systems(job).Any(s => s.Id == system && s.Version == version);

    // The operating system's own name, words capitalized.
    internal static string SystemName(string id) =>
        string.Join(' ', id.Split(' ').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));

    // How much memory, in MB below a gigabyte and in GB above.
    public static string Size(int megabytes)
    {
        if (megabytes < 1024)
            return megabytes.ToString(CultureInfo.InvariantCulture) + " MB";
        // Only an exact multiple drops the decimal: 2048 MB shows "2 GB".
        if (megabytes % 1024 == 0)
            return (megabytes / 1024).ToString(CultureInfo.InvariantCulture) + " GB";

        // One decimal, halves rounded to even.
        var tenths = Math.DivRem(megabytes * 10L, 1024L, out var rest);
        // Halves are rounded to even on the tenths. 1792 MB gives 17920 / 1024 = 17 rest 512, odd,
        // so it shows "1.8 GB". 1280 MB gives 12 rest 512, even, so it shows "1.2 GB". Rounding up
        // can end on a whole number: 2047 MB shows "2.0 GB", not "2 GB".
        if (rest * 2 > 1024 || rest * 2 == 1024 && tenths % 2 == 1)
            tenths++;
        return (tenths / 10).ToString(CultureInfo.InvariantCulture) + "." + (tenths % 10).ToString(CultureInfo.InvariantCulture) + " GB";
    }
}
