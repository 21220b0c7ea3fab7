using Valberix.Owner.Reads;
using Valberix.Owner.Vault;
using Valberix.Remote;

namespace Valberix.Setup.RootJobs;

/// <summary>What one vault round works with.</summary>
public sealed record VaultRoundContext(
    Uri Hub,
    string Generation,
    IVaultCalls Calls,
    ServerRecords Servers,
    Func<ServerEntry, Valberix.Setup.Install.InstallTarget> KeptOf,
    IRemote Remote,
    string TailscaleStatus,
    Func<double> Now, Action<string> Log, Action<Uri, IReadOnlyList<ServerEntry>>? FollowRenames = null);

/// <summary>What one vault round proved.</summary>
/// <param name="Served"><c>true</c> once the endpoint answered; <c>false</c> when the hub did not serve; <c>null</c>
/// means the round proved nothing either way.</param>
public sealed record VaultRoundResult(bool? Served)
{
    /// <summary>Nothing proven.</summary>
    public static readonly VaultRoundResult Unknown = new((bool?)null);
}

/// <summary>No vault: nothing proven.</summary>
public sealed class NoVaultRound : IVaultRound
{
    /// <summary>
    /// The class holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoVaultRound Shared = new();

    /// <summary>
    /// It completes at once without touching the context or the token, and it never reports that
    /// the hub served or did not serve.
    /// </summary>
    public Task<VaultRoundResult> RunAsync(VaultRoundContext context, CancellationToken cancel)
        => Task.FromResult(VaultRoundResult.Unknown);
}
