using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;
using Valberix.Remote;
using Valberix.Setup;
using Valberix.Setup.Install;
using Valberix.Setup.RootJobs;

namespace Valberix.Windows.Fleet;

/// <summary>
/// The raw parts the Root fleet work is made of, as the page hands them over, none of
/// them built yet. Ten members; the page constructs this in an object initializer.
/// </summary>
internal sealed record RootWorkSettings
{
    /// <summary>
    /// The owner's calls, not yet shaped into adapters.
    /// </summary>
    public required Func<IVaultCalls> Calls { get; init; }
    public required ISecretBox Box { get; init; }

    /// <summary>The remote folder the work runs in.</summary>
    public required string Folder { get; init; }

    /// <summary>
    /// Resolves the network address asynchronously; the token lets the lookup be cancelled while
    /// the page waits.
    /// </summary>
    public required Func<CancellationToken, Task<string>> Tailscale { get; init; }

    /// <summary>
    /// Unlike the other unset-able members, this has no initializer, so it stays null unless the
    /// page sets it.
    /// </summary>
    public Func<HostKeys, IRemote> Remote { get; init; }

    /// <summary>
    /// The target a server's existing board is kept under, for the server and fleet given.
    /// <c>null</c> answers "none", which is also the default.
    /// </summary>
    public Func<ServerEntry, Uri, InstallTarget?> KeptOf { get; init; } = (_, _) => null;

    /// <summary>
    /// Settles survivors under the fleet's new name; does nothing when unset.
    /// </summary>
    public Action<Uri, IReadOnlyList<ServerEntry>> FollowRenames { get; init; } = (_, _) => { };

    /// <summary>The vault grant round; the shared no-op when unset.</summary>
    public IVaultRound Vault { get; init; } = NoVaultRound.Shared;

    /// <summary>
    /// Taken as a function so each reading is fresh rather than fixed when the settings are built.
    /// </summary>
    public required Func<double> Now { get; init; }
    public required Action<string> Log { get; init; }
}
