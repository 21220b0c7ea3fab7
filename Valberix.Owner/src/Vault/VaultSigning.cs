using Valberix.Core;

namespace Valberix.Owner.Vault;

/// <summary>A signing stop, worded for the owner to read.</summary>
public sealed class SignStop(string words) : Exception(words);

/// <summary>The hub's clock, as one reading of its own.</summary>
/// <param name="HubTime">The hub's own clock, when it said.</param>
/// <param name="ReadAt">The machine's own clock, on the same scale as HubTime, when the hub answered.</param>
public sealed record HubClock(double? HubTime, double? ReadAt);

/// <summary>Signs the owner's grant, pool and replace statements with the owner's key, each with the
/// fleet's next grant clock number.</summary>
public sealed class VaultSigning
{
    IVaultCalls calls;
    Func<string, IOwnerKey?> ownerKey;
    IGrantClockRecord record;
    Func<string, string>? centralPin;

    /// <summary>The feature a hub names when it takes signed grants.</summary>
    public const string Feature = "signed_grants";

    /// <summary>The hub's feature name for the signed pool default.</summary>
    public const string PoolDefaultFeature = "pool_default";

    /// <summary>How many pooled agents one round signs for at most.</summary>
    public const int PoolBatch = 32;

    /// <summary>The agent name that stands for the door holder, signed for by that name alone.</summary>
    public const string DoorHolder = "door";

    public VaultSigning(IVaultCalls calls, Func<string, IOwnerKey?> ownerKey, IGrantClockRecord record,
                        Func<string, string>? centralPin = null) {
        this.calls = calls;
        this.ownerKey = ownerKey;
        this.record = record;
        this.centralPin = centralPin;
    }

    /// <summary>Whether the hub takes signed grants.</summary>
    public bool Offered => calls.Features.Contains(Feature);

    /// <summary>The same signing through other calls; the owner's key and the grant clock record stay shared.</summary>
    internal VaultSigning On(IVaultCalls other) => new(other, ownerKey, record, centralPin);

    /// <summary>Reads the hub's clock, and stops with the words for its problem when it has one.</summary>
    public async Task CheckClockAsync(CancellationToken cancel = default) {
        var (hubTime, readAt) = await VaultRoutes.ClockAsync(calls, cancel).ConfigureAwait(false);
        if (VaultPlan.ClockProblem(hubTime, readAt) is { } words) throw new SignStop(words);
    }

    /// <summary>Signs one grant with the owner's key.</summary><param name="level">
    /// The level the grant holds; null signs the withdrawal of the agent's grant.</param>
    public Task GrantAsync(SecretGrant? level, string reference, string agent, string agentLabel,
                           CancellationToken cancel = default) => SignAsync(level, reference, agent, agentLabel, null, cancel);

    /// <summary>Signs one read grant pinned to one site, as <see cref="GrantAsync"/> does.</summary>
    public Task ModelGrantAsync(string reference, string agent, string agentLabel, string site,
                                CancellationToken cancel = default) =>
        SignAsync(SecretGrant.Read, reference, agent, agentLabel, site, cancel);

    async Task SignAsync(SecretGrant? level, string reference, string agent, string agentLabel,
                         string? site, CancellationToken cancel) {
        // On a hub without the feature, nothing is signed and no error is raised.
        if (!Offered) return;
        // A withdrawal skips the clock check and the machine lookup, so access can be taken back
        // even when the hub's clock is off.
        if (level is not null) await CheckClockAsync(cancel).ConfigureAwait(false);
        var (fleet, key) = await OwnerAsync(cancel).ConfigureAwait(false);
        string? machine = null;
        if (level is not null) {
            // The door holder skips the team lookup and uses its own name as the machine.
            var name = agent == DoorHolder ? DoorHolder
                : (await VaultRoutes.TeamAsync(calls, cancel).ConfigureAwait(false))
                      .Team.LineOf(agent)?.Placement?.Machine;
            machine = name;
            // An agent without a placed machine stops here, before a clock number is taken.
            if (!VaultIds.IsMachine(machine)) throw new SignStop(VaultWords.NoServer(agentLabel));
        }
        // The number is taken only after every check, so a stop above uses none.
        var clock = Next(fleet);
        // The machine is null only for a withdrawal.
        var statement = machine is null ? OwnerStatement.Ungrant(fleet, reference, agent, clock)
            : site is null ? OwnerStatement.Grant(fleet, reference, agent, machine, clock)
            : OwnerStatement.ModelGrant(fleet, reference, agent, machine, site, clock);
        await VaultRoutes.SignedGrantAsync(calls, statement, key.Sign(statement), Guid.NewGuid(), cancel)
            .ConfigureAwait(false);
    }

    /// <summary>Signs one agent's pool membership: a pool statement, or an unpool statement. Pooling
    /// checks the hub's clock first.</summary>
    public async Task PoolAsync(bool inPool, string reference, CancellationToken cancel = default) {
        if (!Offered) return;
        if (inPool) await CheckClockAsync(cancel).ConfigureAwait(false);  // an unpooling always goes through
        var (fleet, key) = await OwnerAsync(cancel).ConfigureAwait(false);
        var clock = Next(fleet);
        var statement = inPool ? OwnerStatement.Pool(fleet, reference, clock)
                               : OwnerStatement.Unpool(fleet, reference, clock);
        await VaultRoutes.SignedGrantAsync(calls, statement, key.Sign(statement), Guid.NewGuid(), cancel).ConfigureAwait(false);
    }

    /// <summary>Signs the pool statements the hub's default still waits for, at most
    /// <see cref="PoolBatch"/> in one round, and only while the central vault names the key this PC
    /// pinned for the fleet. Gives how many were sent.</summary>
    public async Task<int> PoolsAsync(IReadOnlyList<VaultPoolDue> due, CancellationToken cancel = default) {
        if (!Offered || !calls.Features.Contains(PoolDefaultFeature) || due.Count == 0) return 0;
        var reading = await VaultRoutes.ReadingAsync(calls, cancel).ConfigureAwait(false);
        if (reading?.FleetId is not { } fleet || reading.Trusted(centralPin?.Invoke(fleet)) is null) return 0;
        var sent = 0;
        foreach (var pool in due.Take(PoolBatch)) {
            await PoolAsync(pool.In, pool.Login, cancel).ConfigureAwait(false);
            sent++;
        }
        return sent;
    }

    /// <summary>Signs the replacement of one sealed record with this copy, and returns the statement
    /// with its signature.</summary>
    public async Task<(string Sign, string Signing)> ReplaceAsync(string reference, string sealedCopy,
                                                                  CancellationToken cancel = default) {
        // Unlike the others, this runs whether or not the hub offers Feature, and sends nothing;
        // the caller carries the statement and signature.
        await CheckClockAsync(cancel).ConfigureAwait(false);  // a replacement signs over the clock like any other signing
        var (fleet, key) = await OwnerAsync(cancel).ConfigureAwait(false);
        // The checksum ties the signature to this exact sealed copy.
        var statement = OwnerStatement.Replace(fleet, reference, OwnerStatement.Checksum(sealedCopy), Next(fleet));
        return (statement, key.Sign(statement));
    }

    async Task<(string Fleet, IOwnerKey Key)> OwnerAsync(CancellationToken cancel) {
        // The fleet is asked of the hub on every signing, so the key and the clock entry follow
        // the hub being called.
        var fleet = (await VaultRoutes.ReadingAsync(calls, cancel).ConfigureAwait(false))?.FleetId;
        if (fleet is null) throw new SignStop("The hub did not say which fleet this is, so Valberix signed nothing.");
        return (fleet, ownerKey(fleet) ?? throw new SignStop("This PC holds no owner key for this fleet, so it cannot sign the change."));
    }

    /// <summary>
    /// Seconds, on the same scale as GrantClock.Ahead.
    /// </summary>
    long Next(string fleet) => GrantClock.Next(fleet, calls.Now.ToUnixTimeSeconds(), record);
}

/// <summary>Changes one agent's access to a secret: signed by the owner and sent to the hub.</summary>
public static class SecretAccess
{
    /// <summary>A grant is signed before it is sent; a withdrawal is sent first and signed after.</summary>
    public static async Task<GrantReceipt> ChangeAsync(IVaultCalls calls, VaultSigning signing,
                                                       string reference, string agent, string agentLabel,
                                                       SecretGrant? level, CancellationToken cancel = default) {
        // If signing fails, a grant is never sent. A withdrawal has already been taken by the hub
        // before its signing can fail.
        if (level is not null)
            await signing.GrantAsync(level, reference, agent, agentLabel, cancel).ConfigureAwait(false);
        var receipt = await VaultRoutes.GrantAsync(calls, reference, agent, level, Guid.NewGuid(), cancel).ConfigureAwait(false);
        if (level is null)
            await signing.GrantAsync(null, reference, agent, agentLabel, cancel).ConfigureAwait(false);
        return receipt;
    }
}
