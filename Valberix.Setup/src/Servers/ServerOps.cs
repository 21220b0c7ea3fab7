using Valberix.Owner.Reads;
using Valberix.Remote;
using Valberix.Setup.Install;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Valberix.Setup.Servers;

/// <summary>The arithmetic both views read of the same thing: what a connection is, and what
/// a missing one costs.</summary>
public static class ServerOps
{
    /// <summary>Whether the server runs Linux: its entry's kind when it names one, else the operating
    /// system its reading reports.</summary>
    public static bool ReportsLinux(ServerEntry server, IReadOnlyList<MachineStatus>? readings = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        // Only a server whose entry says nothing waits on the read's word for it.
        if (server.Kind is not null)
        {
            // A named kind decides alone, by exact case: "Linux" or "mac" both give false here.
            return server.Kind == "linux";
        }

        string? os = MachineOsName(server.Name, readings);
        // No reading, no name or an empty name counts as not Linux. Only a name starting with
        // "macOS" in that exact case counts as a Mac.
        return !string.IsNullOrEmpty(os) && !os.StartsWith("macOS", StringComparison.Ordinal);
    }

    /// <summary>Which checkout role a server holds.</summary>
    public static MachineCheckout CheckoutOf(ServerEntry server, IReadOnlyList<MachineStatus>? readings = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        // The hub is checked first, so a hub on a Mac is still Hub.
        if (server.Hub)
        {
            return MachineCheckout.Hub;
        }

        if (server.IsMac)
        {
            return MachineCheckout.MacWorker;
        }

        // The reading is consulted only when the entry names no kind. Any named kind that IsMac
        // rejects becomes LinuxWorker. Here "mac" anywhere in the name, in any case, counts.
        if (server.Kind is null)
        {
            string? os = MachineOsName(server.Name, readings);
            if (os is not null && os.Contains("mac", StringComparison.OrdinalIgnoreCase))
            {
                return MachineCheckout.MacWorker;
            }
        }

        return MachineCheckout.LinuxWorker;
    }

    /// <summary>The host-key rule for a target: a Linux target whose Remote owns its port gets the
    /// forgiving rule; every other target keeps the strict rule.</summary>
    public static HostKeyRule HostKeyRuleFor(InstallTarget target, bool linux)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Both conditions are needed: a Mac target, or a Linux one whose port is not its Remote's,
        // stays strict.
        return linux && target.Remote.PortIsOwners ? HostKeyRule.TakeNew : HostKeyRule.Known;
    }

    /// <summary>Whether the target asks for its own port: its Remote does not own the port and the
    /// port differs from 22.</summary>
    public static bool AsksForItsPort(InstallTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Port 22 never asks, whatever the Remote says.
        return !target.Remote.PortIsOwners && target.Port != 22;
    }

    /// <summary>What the ring says when the server asks its own port field.</summary>
    public static string TypeItsPort(string server) =>
        $"Type the port that the SSH of {server} listens on, on its page in Servers, then check again.";

    /// <summary>What the ring says when the fleet holds a record of this machine but no connection
    /// on it.</summary>
    public static string NothingOnRecord(string machine) =>
        $"The fleet has no connection to {machine} on record: it knows no SSH user for that server. Give the one you reach it with.";

    /// <summary>The one sentence every view says: the user, the address, and the port when it is not
    /// 22.</summary>
    public static string ConnectionSentence(string machine, string user, string address, int port) =>
        port != 22
            ? $"Valberix reaches {machine} as {user} at {address} on port {port}."
            : $"Valberix reaches {machine} as {user} at {address}.";

    /// <summary>Whether Setup should keep the connection it holds: the target's user is `root`, or is
    /// not the user on record.</summary>
    public static bool Keeps(InstallTarget target, string? recordUser)
    {
        ArgumentNullException.ThrowIfNull(target);
        string name = target.User.Trim();
        string? held = recordUser?.Trim();
        // Users are compared trimmed and case-sensitive. With no user on record, every target
        // keeps. " deploy " against "deploy" does not keep, and root always keeps.
        return name == "root" || !string.Equals(name, held, StringComparison.Ordinal);
    }

    /// <summary>What is said when a user needs a sudo password for each command.</summary>
    public static string SudoRequiresPassword(string user, string server) =>
        $"The user {user} on {server} requires a sudo password for each command. Use root or an account with passwordless sudo.";

    /// <summary>Whether a port field names the same port as the record: the same trimmed text, or the
    /// same whole number.</summary>
    internal static bool SamePort(string field, string? recordPort)
    {
        // Without a record port, nothing matches, so the owner's port mark survives.
        if (recordPort is null)
        {
            return false;
        }

        string own = field.Trim();
        string other = recordPort.Trim();
        if (string.Equals(own, other, StringComparison.Ordinal))
        {
            return true;
        }

        // Text that differs can still match when both sides parse as the same whole number under
        // WholeNumber.
        return ServerCheck.WholeNumber(own, out int a) && ServerCheck.WholeNumber(other, out int b) && a == b;
    }

    private static string? MachineOsName(string machine, IReadOnlyList<MachineStatus>? readings)
    {
        if (readings == null)
        {
            return null;
        }

        // Only the first reading for the machine counts; later duplicates are ignored.
        var reading = readings.FirstOrDefault(r => r.Machine == machine);
        // Any Os value that is not an object holding a string "name" reads as no OS name.
        if (reading == null ||
            reading.Os.ValueKind != JsonValueKind.Object ||
            !reading.Os.TryGetProperty("name", out JsonElement name) ||
            name.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return name.GetString();
    }
}
