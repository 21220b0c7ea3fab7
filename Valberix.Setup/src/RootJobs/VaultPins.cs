using Valberix.Core;
using Valberix.Remote;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

/// <summary>A machine to pin, the vault key the hub reports for it, and how to reach it.</summary>
public sealed record PinAsk(
    string Machine,
    string Reported,
    InstallTarget Target,
    string Kind = "linux",
    bool Kept = false);

/// <summary>What <see cref="VaultPins.TrustAsync"/> came back to.</summary>
/// <remarks>Closed: an outcome is either signed or stopped.</remarks>
public abstract record PinOutcome
{
    /// <summary>
    /// The private constructor limits subclasses to the two nested records, so matching on Signed
    /// and Stop covers every outcome.
    /// </summary>
    private PinOutcome() { }

    /// <summary>A signed statement that pins <paramref name="Recipient"/>.</summary>
    public sealed record Signed(string Statement, string Signature, string Recipient) : PinOutcome;

    /// <summary>Nothing was signed. <paramref name="Says"/> is what to tell the person.</summary>
    public sealed record Stop(string Says) : PinOutcome;
}

/// <summary>Reads a machine's vault key and signs a statement that pins it.</summary>
public static class VaultPins
{
    /// <remarks>
    /// Finds the age key file the broker's vault config names and prints its public key line.
    /// </remarks>
    public const string ReadBrokerKey =
        "k=$(python3 -c 'import json; print(json.load(open(\"/etc/fleet-vault/vault.json\"))[\"age_key\"])')" +
        " && grep -m1 -E '^# public key: age1[0-9a-z]{58}$' \"$k\"";

    /// <summary>
    /// Asks the Mac's vault agent over its socket for its status and prints its recipient as a public key line.
    /// </summary>
    public const string ReadMacVaultKey =
        "python3 -c 'import json, os, socket; s = socket.socket(socket.AF_UNIX); s.settimeout(10)" +
        "; s.connect(os.path.expanduser(\"~/Library/Application Support/AgentFleet/vault.sock\"))" +
        "; s.sendall(b\"{\\\"v\\\": 2, \\\"op\\\": \\\"status\\\"}\\n\"); print(\"# public key: \" + str(json.loads(s.makefile().readline()).get(\"recipient\")))'";

    /// <summary>How the sentence for a failed read names what could not be read.</summary>
    internal const string ItsVaultKey = "its vault key";

    /// <summary>The one distinct age recipient on the output's public key lines, or null when there is not exactly one.</summary>
    public static string BrokerKey(string output) =>
        output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(RootJob.Trimmed)
            .Where(l => l.StartsWith("# public key: ", StringComparison.Ordinal))
            .Select(l => l["# public key: ".Length..])
            .Where(AgeRecipient.IsValid)
            .Distinct(StringComparer.Ordinal)
            .ToList() is [var key]
            ? key
            : null;

    /// <summary>A machine answers or it does not.</summary>
    public static readonly TimeSpan ReadLimit = TimeSpan.FromSeconds(120);

    /// <summary>Reads a machine's vault key and signs a statement to pin it, or nothing.</summary>
    /// <remarks>
    /// Three questions, in the only order that tells the truth. Whether this PC can say the hub's name is that
    /// machine at all, because Tailscale picks peers by name. Whether an account on the machine can read
    /// its vault key on this start, where a Linux machine answers only as root and a Mac only as its
    /// owner through its agent. Whether that key is the one the hub reports,
    /// because pinning a key the machine did not answer with is the easy way to be wrong.
    /// Nothing here changes the machine.
    /// </remarks>
    public static async Task<PinOutcome> TrustAsync(
        PinAsk ask, string fleet, string tailscaleStatus, string clockProblem, IOwnerKey key, long at,
        Func<InstallTarget, string, TimeSpan, Task<RootCall.Answer>> run)
    {
        // A clock problem stops everything before anything else is checked.
        if (clockProblem is not null) return new PinOutcome.Stop(clockProblem);

        // On a network this PC cannot name, the host is a hostname it may resolve to some other machine.
        var peer = TailnetNodes.Peer(ask.Target.Host, tailscaleStatus);

        // A peer must exist and carry exactly the name asked for. A host that Tailscale maps to
        // some other machine stops here as well, so the key read below is known to come from
        // ask.Machine.
        if (peer is null || peer.Name != ask.Machine) return new PinOutcome.Stop(TailscaleSaysOther(ask.Target.Host, ask.Machine));

        // A Mac has no system scope for these programs, so there the read runs as the user,
        // and a Linux machine answers as root.
        if (ReadOf(ask.Kind, peer.Os, ask.Target.User, ask.Kept) is not { } read)
            return new PinOutcome.Stop(NoConnection(ask.Machine));

        // The agent's socket path goes through expanduser, which resolves against the account
        // running the script. Becoming root would look in root's home instead of the owner's, so
        // the Mac read keeps the login account.
        var on = read == TrustRead.Agents
            ? ask.Target with { BecomeRoot = false }
            : ask.Target;

        // Both commands end in a "# public key: " line, so one parser reads either answer.
        // ReadLimit bounds the whole call at 120 seconds.
        var answer = await run(on, read == TrustRead.Agents ? ReadMacVaultKey : ReadBrokerKey, ReadLimit).ConfigureAwait(false);

        // The output is parsed even when a failure is set, so a key that was printed still counts.
        // The failure only picks the sentence when nothing usable came back. Two different keys in
        // the output also count as unread.
        if (BrokerKey(answer.Output) is not { } found)
            return new PinOutcome.Stop(Unread(answer.Failure, ask.Machine));

        // The key on the machine must be the one the hub reports for it, or this pins a stranger's.
        if (found != ask.Reported) return new PinOutcome.Stop(OtherVaultKey(ask.Machine));

        // Here found equals ask.Reported by ordinal comparison. The time comes from the caller, so
        // this method never reads the clock itself.
        var statement = OwnerStatement.Pin(fleet, ask.Machine, found, at);

        // The recipient returned is the same string the statement pins, and the signature covers
        // that exact statement text.
        return new PinOutcome.Signed(statement, key.Sign(statement), found);
    }

    /// <summary>Which account can read a machine's vault pin on this start, if one can at all.</summary>
    /// <remarks>
    /// A Mac, and only a machine Tailscale reports as macOS alone, is read as the user through its agent.
    /// Otherwise the read runs as root, which needs a pin kept before or a root login.
    /// <c>null</c> is no account at all.
    /// </remarks>
    public static TrustRead? ReadOf(string kind, IReadOnlySet<string> os, string user, bool kept) =>
        kind == "mac" && os.Count == 1 && os.Contains("macOS")
            ? TrustRead.Agents
            : kept || user == "root" ? TrustRead.Root : null;

    /// <summary>Why the read gave nothing: a host key SSH refused, or only that it could not be read.</summary>
    internal static string Unread(RemoteFailure? failure, string machine) => failure switch
    {
        RemoteFailure.HostKeyChanged => ServerCheck.HostKeyChanged(machine, false),
        RemoteFailure.HostKeyUnknown => ServerCheck.HostKeyUnknown(machine, false),
        _ => CannotRead(ItsVaultKey, machine),
    };

    /// <summary>The read gave nothing legible, and on which machine.</summary>
    internal static string CannotRead(string what, string machine) =>
        $"Valberix could not read {what} on {machine}.";

    /// <summary>Tailscale is the only thing that can vouch for a hostname you type, so this stops there.</summary>
    internal static string TailscaleSaysOther(string host, string machine) =>
        $"This PC's Tailscale does not say that {host} is {machine}. Valberix pinned nothing.";

    /// <summary>The sentence a mismatched vault key refuses with.</summary>
    internal static string OtherVaultKey(string machine) =>
        "The vault key on " + machine + " is not the one the hub reports for it. Valberix pinned nothing.";

    /// <summary>No account to run the read as.</summary>
    internal static string NoConnection(string machine) =>
        "The fleet has no SSH connection to " + machine + " on record. Record one on its page in Servers.";
}

/// <summary>Who its vault is read as on one machine, on this start. Root over sshd, or as the user over their Mac.</summary>
public enum TrustRead
{
    /// <summary>As root, over sshd, the way a Linux machine keeps what the programs own.</summary>
    Root,

    /// <summary>As the user, through the vault agent.</summary>
    Agents,
}
