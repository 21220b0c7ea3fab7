/*
 * Keeps a hub's central vault in order over repeated rounds. RunAsync reads the hub and takes the
 * step named by the plan field: install, recover, update, pin machines' keys, or sign due pool
 * statements. It repeats that read-and-step cycle up to MostReads times, then reads once more.
 * Per-hub memory (the reading, the plan, the failure records per step and per machine, and the
 * confirmed pins and recovery key) stays on the instance between runs, and Forget clears most of
 * it when the hub changes. Each run gets a Round that caches owner-key looks and the server list,
 * and disposes the keys it opened. Steps throw Stop inside; their catch blocks turn a failure into
 * a VaultTries record unless the round has moved or the generation changed.
 */
using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;
using Valberix.Remote;
using Valberix.Setup.Install;

namespace Valberix.Setup.RootJobs;

/// <summary>
/// The step that keeps a hub's central vault: its installing, its updating to the program of
/// the hub's release, its recovery key, and the pins of its machines' vault keys. A round reads
/// the hub's vault, runs the step its plan names, and reads again, a few times at most; a round
/// whose hub or generation has moved stops.
/// </summary>
public sealed partial class VaultRound : IVaultRound
{
    /// <summary>
    /// Time limit handed to RootCall for the install or update script run as root on the hub's
    /// machine.
    /// </summary>
    public static readonly TimeSpan InstallLimit = TimeSpan.FromSeconds(900);
    /// <summary>
    /// Upper bound on read-then-step cycles in one run; a final read follows the last cycle.
    /// </summary>
    public const int MostReads = 5;
    /// <summary>
    /// With HubReadEvery, the wait for the hub to name the newly installed key lasts at most 36 × 5
    /// s = 180 s.
    /// </summary>
    public const int HubReads = 36;
    public static readonly TimeSpan HubReadEvery = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Pins and grant-clock records live under these names in the folder given to the constructor.
    /// </summary>
    public const string PinsFile = "vault-pins.json";
    public const string ClockFile = "grant-clock.json";

    /// <summary>
    /// Carries words meant for the log and for the failure record; each step's catch block takes it
    /// alongside ordinary failures.
    /// </summary>
    private class Stop(string says) : Exception(says);

    /// <summary>
    /// The hub's server cannot be reached this pass: the step waits for it up to
    /// <see cref="NoRouteGrace"/> before it counts a failed try.
    /// </summary>
    private sealed class NoRoute(string says) : Stop(says);

    /// <summary>
    /// InstalledAsync's verdict, which InstallOwnAsync and UpdateOwnAsync turn into failure
    /// records, flags or silence.
    /// </summary>
    private enum Outcome { Done, Stopped, OtherOwner, WaitsForSetUp, Moved, NoConnection }

    private readonly IOwnerKeyStore keys;
    private readonly ISecretBox box;
    private readonly string releaseKeys;
    private readonly ICentralVaultPins pins;
    private readonly IMacVaultPins macPins;
    private readonly IGrantClockRecord clock;
    private readonly Func<TimeSpan, CancellationToken, Task> pause;
    /// <summary>
    /// 0 when idle and 1 while RunAsync is active, swapped atomically so two runs never overlap.
    /// </summary>
    private int running;
    /// <summary>
    /// The hub the remembered state below belongs to; a run for another hub wipes that state first.
    /// </summary>
    private Uri? hub;
    private string? database;
    private VaultReading? reading;
    private bool hubOnRecord;
    private bool otherOwner;
    /// <summary>
    /// Failure records for each step, null once the step has succeeded or before it has failed.
    /// </summary>
    private VaultTries? install;
    private VaultTries? recovery;
    private VaultTries? update;

    /// <summary>
    /// How long, in seconds, the hub's server may stay unreachable before the install or the
    /// update counts it as a failed try.
    /// </summary>
    public const double NoRouteGrace = 3600;

    /// <summary>
    /// Time of the first pass that found the hub's server unreachable, on the clock of Now(); null
    /// while reachable.
    /// </summary>
    private double? noRouteSince;
    /// <summary>
    /// The program the update's failure record counts toward; a different program starts the count
    /// afresh.
    /// </summary>
    private string? updateFor;
    private string? confirmedRecovery;
    private VaultPlan plan = VaultPlan.None;

    /// <summary>
    /// Failure records for pinning each machine's vault key, keyed by machine name and removed when
    /// a pin succeeds.
    /// </summary>
    private readonly Dictionary<string, VaultTries> servers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// When each machine's key was last signed and pinned by this instance.
    /// </summary>
    private readonly Dictionary<string, double> signedAt =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The recipient this instance last pinned for each machine.
    /// </summary>
    private readonly Dictionary<string, string> confirmedPins =
        new(StringComparer.Ordinal);

    public VaultRound(IOwnerKeyStore keys, ISecretBox box, string releaseKeys,
        string folder) : this(keys, box, releaseKeys, folder, null)
    {
    }

    internal VaultRound(IOwnerKeyStore keys, ISecretBox box, string releaseKeys,
        string folder, Func<TimeSpan, CancellationToken, Task>? pause)
    {
        this.keys = keys;
        this.box = box;
        this.releaseKeys = releaseKeys;
        pins = new CentralVaultPinsFile(Path.Combine(folder, PinsFile));
        macPins = new MacVaultPinsFile(Path.Combine(folder, "mac-vault-pins.json"));
        clock = new GrantClockFile(Path.Combine(folder, ClockFile));
        // Without a supplied wait, Task.Delay is used, so HubReadEvery pauses are real delays that
        // the round's token can cancel.
        this.pause = pause ?? ((wait, token) => Task.Delay(wait, token));
    }

    /// <summary>
    /// Read-only views of the remembered state for code in the same assembly.
    /// </summary>
    internal VaultPlan Plan => plan;
    internal IReadOnlyDictionary<string, VaultTries> ServerTries => servers;
    internal VaultTries? InstallTries => install;
    internal VaultTries? RecoveryTries => recovery;
    internal VaultTries? UpdateTries => update;

    public async Task<VaultRoundResult> RunAsync(VaultRoundContext context,
        CancellationToken cancel)
    {
        // A second call while one is active returns Unknown at once and touches nothing.
        if (Interlocked.Exchange(ref running, 1) == 1) return VaultRoundResult.Unknown;
        var round = new Round(this, context, cancel);
        try
        {
            // Uri's == compares by value, so the same hub address keeps the remembered tries and
            // confirmations.
            if (hub != context.Hub) Forget(context.Hub);

            // A step changes what the hub reads, so the plan is read again after each, a few
            // times at most.
            int read = 0;
            // Each step changes what the hub reports, so the plan is refreshed before the next
            // step; five cycles bound a run that keeps finding work.
            while (read < MostReads)
            {
                cancel.ThrowIfCancellationRequested();
                // A false read ends the run with whatever result the round holds so far.
                if (!await ReadAsync(round).ConfigureAwait(false)) return round.Result();
                // The step comes from the plan field as it stands after this read.
                VaultStep step = plan.Step;
                if (step.Equals(VaultStep.Install))
                {
                    await InstallOwnAsync(round).ConfigureAwait(false);
                }
                else if (step.Equals(VaultStep.Recover))
                {
                    await RecoverAsync(round).ConfigureAwait(false);
                }
                else if (step.Equals(VaultStep.Update))
                {
                    await UpdateOwnAsync(round).ConfigureAwait(false);
                }
                else if (step is VaultStep.Trust trust)
                {
                    foreach (string name in trust.Machines)
                    {
                        // Once the hub or generation moves, the rest of the machines wait for a
                        // later run.
                        if (round.Moved) break;
                        await TrustAsync(round, name).ConfigureAwait(false);
                    }
                }
                else
                {
                    // Only the Nothing step signs pool statements; any other step kind ends the
                    // run with no action.
                    if (step.Equals(VaultStep.Nothing))
                        await PoolsAsync(round).ConfigureAwait(false);
                    return round.Result();
                }
                // A moved round skips the re-read: its answers would belong to another hub or
                // generation.
                if (round.Moved) return round.Result();
                read++;
            }
            // After MostReads cycles one more read brings the remembered reading up to date with
            // the last step; its outcome is not checked.
            await ReadAsync(round).ConfigureAwait(false);
            return round.Result();
        }
        finally
        {
            round.Dispose();
            // Released in finally, so a throwing step does not block later runs.
            Volatile.Write(ref running, 0);
        }
    }

    private void Forget(Uri next)
    {
        // Clears the reading, plan, flags, failure records and confirmations of the previous hub;
        // noRouteSince is not touched here.
        hub = next;
        database = null;
        reading = null;
        plan = VaultPlan.None;
        hubOnRecord = otherOwner = false;
        install = recovery = update = null;
        updateFor = null;
        servers.Clear();
        signedAt.Clear();
        confirmedRecovery = null;
        confirmedPins.Clear();
    }

    /// <summary>
    /// A reading already checked for the hub it names, who reads the answer from.
    /// </summary>
    private static MachineReach Reach(VaultHub own) =>
        new(own.Address, own.User,
            own.Port is { } port and >= int.MinValue and <= int.MaxValue ? (int)port : null);

    /// <summary>
    /// The facts this vintage's plan is made of.
    /// </summary>
    private VaultFacts Facts(Round round)
    {
        // Without a known fleet the key store is not consulted and the facts say no key is held
        // and no pin exists.
        string? fleet = reading?.FleetId;
        var look = fleet is null ? new OwnerKeyLook(OwnerKeyFound.None, null, 0, "") : round.Look(fleet);
        return new VaultFacts
        {
            KeyHeld = look.Found is OwnerKeyFound.Held or OwnerKeyFound.NotNow,
            KeyOtherPc = look.Found == OwnerKeyFound.OtherPc,
            Pin = fleet is null ? null : pins.Recipient(round.Hub, fleet),
            HubOnRecord = hubOnRecord,
            OtherOwner = otherOwner,
            ConfirmedRecovery = confirmedRecovery,
            ConfirmedPins = new Dictionary<string, string>(confirmedPins, StringComparer.Ordinal),
            SignedAt = new Dictionary<string, double>(signedAt, StringComparer.Ordinal),
            Install = install,
            Recovery = recovery,
            Servers = new Dictionary<string, VaultTries>(servers, StringComparer.Ordinal),
            Update = update,
            Now = round.Now(),
        };
    }

    // ---------- what the vault needs ----------

    private async Task InstallOwnAsync(Round round)
    {
        // own: true and no release selects an install of this PC's own key rather than an update.
        var (outcome, says) = await InstalledAsync(round, own: true, release: null).ConfigureAwait(false);
        switch (outcome)
        {
            // Success clears the install's failures and the other-owner flag the plan may have
            // been waiting on.
            case Outcome.Done:
                install = null;
                otherOwner = false;
                round.Log("the central vault is installed, and its key is pinned");
                break;
            case Outcome.Stopped:
                install = VaultTries.Failed(install, round.Now(), says);
                round.Log("the central vault's install stopped: " + says);
                break;
            // Not counted as a failure: the flag makes the plan wait for the owner's Set up
            // instead of retrying the install.
            case Outcome.OtherOwner:
                otherOwner = true;
                round.Log("the central vault on the hub's server holds another owner key: it waits for the owner's Set up");
                break;
            case Outcome.WaitsForSetUp:
                round.Log("this PC holds an owner key that it cannot use: the install waits for the owner's Set up");
                break;
            // Returns before clearing noRouteSince so the one-hour grace window keeps running
            // across passes.
            case Outcome.NoConnection:
                if (NoRouteCounts(round, "install", says))
                    install = VaultTries.Failed(install, round.Now(), says);
                return;
        }
        // Every outcome other than NoConnection reaches here, Moved included, and ends the
        // unreachable window.
        noRouteSince = null;
    }

    private bool NoRouteCounts(Round round, string step, string says)
    {
        // Example: unreachable at 1000 starts the window and returns false; at 2000 still false;
        // at 4700 (3700 s on) true, and every later unreachable pass stays true until a step
        // clears noRouteSince.
        double now = round.Now();
        if (noRouteSince is not { } since) { noRouteSince = now; round.Log($"the central vault's {step} waits for a connection to the hub's server: " + says); return false; }
        if (now - since < NoRouteGrace) return false;
        round.Log($"the central vault's {step} stopped: " + says);
        return true;
    }

    private async Task UpdateOwnAsync(Round round)
    {
        // No program in the reading means there is nothing to update to.
        string? program = reading?.Program;
        if (program is null) return;
        var (outcome, says) = await InstalledAsync(round, own: true, release: program).ConfigureAwait(false);
        switch (outcome)
        {
            // A move means the journal reading changed around this answer, whatever arrived.
            case Outcome.WaitsForSetUp or Outcome.Moved:
                return;
            case Outcome.NoConnection:
                if (NoRouteCounts(round, "update", says))
                {
                    // Only a failure that outlasts the grace is recorded, and it counts on from
                    // earlier tries only when they were for this same program.
                    update = VaultTries.Failed(updateFor == program ? update : null, round.Now(), says);
                    updateFor = program;
                }
                return;
            case Outcome.Done:
                update = null;
                // Only success clears the unreachable window here; Stopped and OtherOwner leave it
                // as it was.
                noRouteSince = null;
                round.Log("the central vault runs the program of the hub's release");
                break;
            case Outcome.Stopped:
                // Example: updateFor "A" and program "B" makes the failure start from null, so
                // tries for the old program are not counted against the new one.
                update = VaultTries.Failed(updateFor == program ? update : null, round.Now(), says);
                round.Log("the central vault's update stopped: " + says);
                break;
            case Outcome.OtherOwner:
                update = VaultTries.Failed(updateFor == program ? update : null, round.Now(),
                    "The central vault on the hub's server holds another PC's owner key.");
                round.Log("the central vault's update stopped: The central vault on the hub's server holds another PC's owner key.");
                break;
        }
        // Reached after Done, Stopped and OtherOwner, marking which program the update record now
        // belongs to.
        updateFor = program;
    }

    /// <summary>
    /// One install (<paramref name="release"/> is null) or the update to one: the key to install
    /// for, the program when updating, the read back until the generation changes, then the
    /// signing of the key that reads wait for.
    /// </summary>
    private async Task<(Outcome Outcome, string Says)> InstalledAsync(Round round, bool own, string? release)
    {
        try
        {
            // Checked before any remote call so a moved round spends nothing on the hub.
            if (round.Moved) throw new Stop("Valberix has no current status of the hub.");
            // The freshest reading: the hub's machine list can have moved since the round's own read.
            var reading = await VaultRoutes.ReadingAsync(round.Calls, round.Cancel).ConfigureAwait(false)
                          ?? throw new Stop("This hub has no central vault.");
            // Reading, fleet and hub must all be present; each absence stops with its own words.
            string fleet = reading.FleetId ?? throw new Stop("The hub did not say which fleet this is.");
            VaultHub? hub = reading.Hub;
            if (hub is null) throw new Stop("Valberix has no current status of the hub.");
            string machine = hub.Machine;
            // Resolved before the key is looked at; a NoRoute thrown here becomes NoConnection in
            // the catch below.
            var hubTarget = await HubTargetAsync(round, hub).ConfigureAwait(false);

            // The key: this PC's own, made here when the store holds none.
            var look = round.Look(fleet);
            // A key for another PC is left alone and no failure is counted.
            if (look.Found == OwnerKeyFound.OtherPc) return (Outcome.WaitsForSetUp, "");
            // A held key is used, an empty store gets a new key, and any other find (NotNow) stops
            // with the store's code.
            IOwnerKey key = look.Found switch
            {
                OwnerKeyFound.Held => look.Key!,
                OwnerKeyFound.None => round.Make(fleet),
                _ => throw new Stop(VaultRoundWords.KeyNotNow(look.Code!)),
            };
            // The release string is not used to build the script; it only decides below whether
            // the hub's reported source must match.
            string program = VaultInstall.Program(key.PublicKey, own, releaseKeys)
                ?? throw new Stop("Valberix cannot write the install for this owner key.");

            // A program the hub refuses installs nothing.
            var answer = await RootCall.AnswerAsync(round.Remote, hubTarget, program, InstallLimit,
                Runs.Root, CancellationToken.None).ConfigureAwait(false);
            if (round.Moved) return (Outcome.Moved, "");
            switch (VaultInstall.Installed(answer.Output))
            {
                case VaultInstalled.Ready ready:
                    // A vault answering for another fleet stops the step before anything is
                    // pinned.
                    if (ready.Fleet != fleet)
                        throw new Stop(VaultRoundWords.OtherFleet(machine, ready.Fleet, fleet));
                    string recipient = ready.Recipient;

                    // The key is pinned first, then the hub is read until it names it.
                    string? waits = pins.Pin(recipient, round.Hub, fleet, !own);
                    if (waits is not null) throw new Stop(waits);

                    // The hub is read until its vault names the recipient and, when updating,
                    // the release's program. A reading that cannot be taken waits the same way.
                    int read = 0;
                    // A read that throws a counted failure is treated like one that does not yet
                    // name the key, and the loop waits and tries again.
                    while (read < HubReads)
                    {
                        if (round.Moved) return (Outcome.Moved, "");
                        VaultReading? after = null;
                        try
                        {
                            after = await VaultRoutes.ReadingAsync(round.Calls, round.Cancel).ConfigureAwait(false);
                        }
                        catch (Exception failure) when (round.Fails(failure)) { }
                        var central = after?.Central;
                        // Done needs an Ok central vault naming this recipient and, for an update,
                        // reporting the release's program as its source.
                        if (central is { Ok: true } && central.Recipient == recipient
                            && (release is null || central.Source == release))
                            return (Outcome.Done, "");
                        await pause(HubReadEvery, round.Cancel).ConfigureAwait(false);
                        after = null;
                        read++;
                    }
                    // After 36 reads the words say whether the key or the program never appeared.
                    throw new Stop(release is null
                        ? VaultRoundWords.KeyNotRead(machine)
                        : VaultRoundWords.ProgramNotRead(machine));

                case VaultInstalled.OtherOwner:
                    return (Outcome.OtherOwner, "");
                case VaultInstalled.Refused refused:
                    throw new Stop(VaultRoundWords.InstallStopped(machine, refused.Says));
                default:
                    // An answer of no known shape stops with the call's failure and the machine
                    // name.
                    throw new Stop(VaultRoundWords.Unread(answer.Failure, machine, "the install's answer"));
            }
        }
        catch (Exception e) when (e is Stop || round.Fails(e))
        {
            // A moved round or a changed generation is not a failure of the vault's own.
            if (!round.Moved && e is not HubException { IsGenerationChanged: true })
                return e is NoRoute ? (Outcome.NoConnection, Words(e)) : (Outcome.Stopped, Words(e));
            // A moved round or changed generation records nothing, so the step runs again under
            // the fresh plan.
            return (Outcome.Moved, "");
        }
    }

    /// <summary>The hub's routed target, refusing a route whose host is not the hub's machine.</summary>
    private static async Task<InstallTarget> HubTargetAsync(Round round, VaultHub server)
    {
        ServerEntry entry = await round.EntryAsync(server.Machine).ConfigureAwait(false);
        InstallTarget target;
        try
        {
            target = await round.Servers.ConnectionAsync(entry, round.KeptOf(entry)).ConfigureAwait(false);
        }
        catch (RootUnreached e)
        {
            // Messages are compared to tell a missing connection, which gets the grace window,
            // from other unreachable causes, which stop at once.
            if (e.Message == RootUnreached.NoConnection().Message)
                throw new NoRoute(VaultPins.NoConnection(server.Machine));
            throw new Stop("Valberix has no current status of the hub.");
        }
        // The host the route gave must be the hub's own machine.
        string? halted = VaultInstall.HubMachineStop(target.Host, round.Hub, server.Machine,
            round.Context.TailscaleStatus);
        if (halted is not null) throw new Stop(halted);
        return target;
    }

    private async Task RecoverAsync(Round round)
    {
        try
        {
            // Recovery needs a known fleet and a key actually held; any other find stops with the
            // same words.
            if (round.Moved || reading?.FleetId is not { } fleet)
                throw new Stop("Valberix has no current status of the hub, or no owner key for it.");
            if (round.Look(fleet) is not { Found: OwnerKeyFound.Held, Key: { } key })
                throw new Stop("Valberix has no current status of the hub, or no owner key for it.");

            // The saved recovery key: its public half is what the hub is set to accept.
            var code = RecoveryKeeping.Kept(box, fleet, null);
            // Now() is truncated to whole units for the statement's time.
            string statement = OwnerStatement.Recovery(fleet, code.Recipient, (long)round.Now());
            // Sent with a fresh request id so the hub sees each attempt as a new request.
            await VaultRoutes.RecoveryAsync(round.Calls, statement, key.Sign(statement),
                Guid.NewGuid(), round.Cancel).ConfigureAwait(false);
            // Remembered so the next plan sees this recipient as confirmed and the failure record
            // is dropped.
            confirmedRecovery = code.Recipient;
            recovery = null;
            round.Log("the central vault has its recovery key");
        }
        catch (Exception e) when (e is Stop || round.Fails(e))
        {
            // A moved round or changed generation leaves the failure record as it was.
            if (round.Moved || e is HubException { IsGenerationChanged: true }) return;
            recovery = VaultTries.Failed(recovery, round.Now(), Words(e));
            round.Log("the central vault's recovery key stopped: " + Words(e));
        }
    }

    private async Task TrustAsync(Round round, string name)
    {
        try
        {
            // Each machine needs a fleet and a held key, like recovery.
            if (round.Moved || reading?.FleetId is not { } fleet)
                throw new Stop("Valberix has no current status of the hub, or no owner key for it.");
            if (round.Look(fleet) is not { Found: OwnerKeyFound.Held, Key: { } key })
                throw new Stop("Valberix has no current status of the hub, or no owner key for it.");
            // The machine must be in the reading's list with a reported broker key and marked as
            // trustable.
            var minutes = reading.Machines.FirstOrDefault(m => m.Machine == name);
            if (minutes?.BrokerRecipient is not { } reported || !minutes.CanBeTrusted)
                throw new Stop(VaultRoundWords.NoKeyReported(name));

            // The machine's grant door must be open now: its clock has to stand near the hub's.
            var clock = await VaultRoutes.ClockAsync(round.Calls, round.Cancel).ConfigureAwait(false);
            // A clock problem reported by the plan's check stops before the machine is contacted.
            string? late = VaultPlan.ClockProblem(clock.HubTime, clock.ReadAt);
            if (late is not null) throw new Stop(late);

            var entry = await round.EntryAsync(name).ConfigureAwait(false);
            var kept = round.KeptOf(entry);
            var recorded = await round.Servers.RecordAsync(entry.Name, entry.Hub,
                MachineReach.Row(entry)).ConfigureAwait(false);
            // A null target means neither the kept nor the recorded route reaches the machine;
            // this Stop counts as a failure at once, with no grace window.
            InstallTarget target = ServerRecords.Target(entry, kept, (recorded as FleetRecord.Reach)?.Machine, false)
                ?? throw new Stop(VaultPins.NoConnection(name));

            // The machine's OS set from the tailnet, empty when the peer is not found there.
            var tailnetOs = TailnetNodes.Peer(target.Host, round.Context.TailscaleStatus)?.Os
                ?? new HashSet<string>(StringComparer.Ordinal);
            // The guard combines the machine's kind, its OS set and any earlier Mac pin for it to
            // decide which keys may be read and signed.
            var guard = MacVaultPin.Of(entry.Kind, tailnetOs, macPins.Record(round.Hub, fleet, name));
            if (!guard.MayRead(reported))
                throw new Stop(VaultPins.OtherVaultKey(name));

            // The machine's answer is read and its key signed on the same connection.
            var result = await VaultPins.TrustAsync(
                new PinAsk(name, reported, target, entry.Kind, kept is not null),
                fleet, round.Context.TailscaleStatus, clockProblem: null, key,
                at: (long)round.Now(),
                run: (to, script, limit) => RootCall.AnswerAsync(round.Remote, to, script, limit,
                    Runs.Root, round.Cancel)).ConfigureAwait(false);
            // Any outcome other than Signed is taken as a Stop and its words become the failure.
            if (result is not PinOutcome.Signed signed) throw new Stop(((PinOutcome.Stop)result).Says);

            // The key signed must be one the guard lets this PC sign for the key reported.
            if (guard.Signs(signed.Recipient, reported) is null)
                throw new Stop(VaultPins.OtherVaultKey(name));
            // For guards that keep a record, the signed key is stored locally before the pin is
            // posted to the hub.
            if (guard.Keeps) macPins.Signed(signed.Recipient, name, round.Hub, fleet);
            await VaultRoutes.PinAsync(round.Calls, signed.Statement, signed.Signature,
                Guid.NewGuid(), round.Cancel).ConfigureAwait(false);
            // Success records the pinned key and its time and drops the machine's failure record.
            confirmedPins[name] = signed.Recipient;
            signedAt[name] = round.Now();
            servers.Remove(name);
            round.Log($"{name}: its vault key is pinned");
        }
        catch (Exception e) when (e is Stop || round.Fails(e))
        {
            if (round.Moved || e is HubException { IsGenerationChanged: true }) return;
            // Failures accumulate per machine name, starting from nothing for a machine with no
            // record.
            servers[name] = VaultTries.Failed(servers.GetValueOrDefault(name), round.Now(), Words(e));
            round.Log($"{name}: its vault key is not pinned: " + Words(e));
        }
    }

    /// <summary>
    /// Signs the pool statements the hub's default still waits for, when that default names the
    /// key this PC pinned for the fleet.
    /// </summary>
    private async Task PoolsAsync(Round round)
    {
        // Needs an unmoved round, a known fleet and at least one due pool statement.
        if (round.Moved || reading?.FleetId is not { } fleet || reading.PoolDue.Count == 0) return;
        string recipient;
        try { recipient = pins.Recipient(round.Hub, fleet); }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        { return; }                                                   // Nothing recorded keeps the PC's own pool.
        // Pooling happens only when the reading trusts the recipient this PC pinned for the fleet.
        if (reading.Trusted(recipient) is null) return;               // A default for another key pools nothing.
        // The signer gets a key only for this fleet with a held key, and the pinned recipient only
        // for this fleet; other fleets get null.
        int sent = await new VaultSigning(round.Calls,
            f => f == fleet && round.Look(f) is { Found: OwnerKeyFound.Held, Key: { } key } ? key : null,
            clock,
            f => f == fleet ? pins.Recipient(round.Hub, f) : null)
            .PoolsAsync(reading.PoolDue, round.Cancel).ConfigureAwait(false);
        // A count of zero logs nothing.
        if (sent > 0) round.Log($"the central vault took {sent} pool statements of the hub's default");
    }

    /// <summary>The words a failure leaves, preferring an infrastructure failure's own words.</summary>
    private static string Words(Exception e) => e is HubException hub ? hub.HubWords ?? hub.Message
        : e is IOException or UnauthorizedAccessException ? $"{e.GetType().Name} 0x{e.HResult:X8}"
        : e.Message;

    /// <summary>
    /// Per-run state: cached key looks, keys opened this run, and the server list read at most
    /// once.
    /// </summary>
    private sealed class Round(VaultRound owner, VaultRoundContext context,
        CancellationToken cancel) : IDisposable
    {
        /// <summary>
        /// One look per fleet per run, so the key store is asked once even when several steps need
        /// the key.
        /// </summary>
        private readonly Dictionary<string, OwnerKeyLook> looks = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys handed out this run, disposed in Dispose.
        /// </summary>
        private readonly List<IOwnerKey> opened = [];
        private IReadOnlyList<ServerEntry>? list;
        private bool listRead;

        public VaultRoundContext Context => context;
        public Uri Hub => context.Hub;
        public string Generation => context.Generation;
        public IVaultCalls Calls => context.Calls;
        public ServerRecords Servers => context.Servers;
        public IRemote Remote => context.Remote;
        public CancellationToken Cancel => cancel;

        /// <summary>
        /// Carried into the result; no step here sets it.
        /// </summary>
        public bool? Served { get; set; }
        public double Now() => context.Now();
        /// <summary>
        /// A logger that throws is ignored, except for out-of-memory, so logging never fails a
        /// step.
        /// </summary>
        public void Log(string line) { try { context.Log(line); } catch (Exception e) when (e is not OutOfMemoryException) { } }
        /// <summary>
        /// The round has moved when it is cancelled or when the calls now point at another hub or
        /// database than the one it started with.
        /// </summary>
        public bool Moved => cancel.IsCancellationRequested || Calls.Hub != Hub || Calls.Database != Generation;
        /// <summary>
        /// Counts everything except out-of-memory, and cancellations only when this round's own
        /// token was not the cause.
        /// </summary>
        public bool Fails(Exception e) => e is not OutOfMemoryException
            && (e is not OperationCanceledException || !cancel.IsCancellationRequested);
        /// <summary>
        /// The result holds only the Served flag.
        /// </summary>
        public VaultRoundResult Result() => new(Served);

        public InstallTarget? KeptOf(ServerEntry entry)
        {
            // A route that cannot be recalled counts as none kept, never as a failure.
            try { return context.KeptOf(entry); }
            catch (Exception e) when (e is not OutOfMemoryException) { return null; }
        }

        public OwnerKeyLook Look(string fleet)
        {
            if (looks.TryGetValue(fleet, out var known)) return known;
            OwnerKeyLook res;
            // A store that throws yields NotNow with the exception's HResult and type name as the
            // code.
            try { res = owner.keys.Look(fleet); }
            catch (Exception e) when (e is not OutOfMemoryException) { res = new(OwnerKeyFound.NotNow, null, e.HResult, e.GetType().Name); }
            // Any key handed out is tracked for disposal, whatever the find says.
            if (res.Key is { } key) opened.Add(key);
            // A Held find without a key is downgraded to NotNow, so callers can trust that Held
            // comes with a key.
            if (res.Found == OwnerKeyFound.Held && res.Key is null) res = new(OwnerKeyFound.NotNow, null, 0, "the store gave no key");
            looks[fleet] = res;
            return res;
        }

        public IOwnerKey Make(string fleet)
        {
            // Refuses to make a key over an existing one, including one found on another PC or not
            // usable now.
            if (Look(fleet).Found != OwnerKeyFound.None)
                throw new InvalidOperationException("an owner key is made only where the store holds none");
            var key = owner.keys.Make(fleet);
            opened.Add(key);
            // The cache now says Held, so later looks this run use the new key.
            looks[fleet] = new(OwnerKeyFound.Held, key, 0, "");
            return key;
        }

        /// <summary>
        /// The list entry for a named machine, the list read once a round; a stand-in when the
        /// list has none, carrying the hub's address when it is the hub's machine.
        /// </summary>
        public async Task<ServerEntry> EntryAsync(string name)
        {
            // listRead is set before the read, so a failed read is not retried within the run and
            // leaves the list null.
            if (!listRead)
            {
                listRead = true;
                try
                {
                    list = (await OwnerReads.ServersAsync(new ReadCalls(Calls), cancel)
                        .ConfigureAwait(false)).Value?.Servers;
                }
                catch (Exception e) when (Fails(e)) { list = null; }
                // Renames are followed only when a list was read and the context supplies a
                // handler.
                if (list is not null && context.FollowRenames is { } followed)
                    followed(Hub, list);
            }
            if (list?.FirstOrDefault(s => s.Name == name) is { } entry) return entry;
            bool local = owner.reading?.Hub?.Machine == name;
            string? address = local ? owner.reading?.Hub?.Address : null;
            return new ServerEntry(name, local, true, [], false, [], null, address, null, null, null,
                null, null, null, null, null);
        }

        public void Dispose()
        {
            // Distinct keeps a key held more than once from being disposed twice; keys that are
            // not IDisposable are skipped.
            foreach (var key in opened.Distinct()) (key as IDisposable)?.Dispose();
            opened.Clear();
        }
    }

    /// <summary>
    /// Lets OwnerReads fetch the server list over the vault's calls; it serves GET only.
    /// </summary>
    private sealed class ReadCalls(IVaultCalls calls) : OwnerReads.ICalls
    {
        public string Database => calls.Database;

        public async Task<OwnerAnswer<T>> GetAsync<T>(string route,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type, int limit, CancellationToken cancel)
            where T : class
        {
            // A null answer means the generation changed, and the reader gets that marker instead
            // of a value.
            var answer = (await calls.GetAsync(route, null, limit, cancel).ConfigureAwait(false)).Value;
            if (answer is null) return OwnerAnswer<T>.GenerationChanged;
            using JsonDocument document = answer;
            return new(JsonSerializer.Deserialize(document.RootElement, type));
        }

        /// <summary>
        /// Any write through this adapter throws, so the list read cannot change setup state.
        /// </summary>
        public Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(string route, TBody body,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TBody> bodyType,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TAnswer> answerType,
            Guid? requestId, CancellationToken cancel)
            where TAnswer : class
            => throw new NotSupportedException("the vault's round writes no setup route");
    }
}
