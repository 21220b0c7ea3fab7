/*
 * Runs one root round for a hub and picks its work by kind: vault rounds go to the configured
 * vault runner, access rounds send the fleet's public access line to servers, and every other kind
 * builds a browser-share snapshot and logs each line the round returns. Each hub gets its own
 * RootRound and AccessLine, made on first use under a lock, so one hub's round state never mixes
 * with another's. The tailnet answer is cached per hub for StatusFor seconds and asked again when
 * recorded server names stop matching. The remote is disposed after every run, and any failure is
 * rethrown only after that.
 */
using System.Runtime.ExceptionServices;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;
using Valberix.Remote;
using Valberix.Setup;
using Valberix.Setup.Install;
using Valberix.Setup.RootJobs;

namespace Valberix.Windows.Fleet;

/// <summary>Runs the vault, access and browser-share rounds for this app, with one round and
/// one access line per hub.</summary>
internal sealed class RootRoundWork : IRootRoundWork
{
    /// <summary>How long a `tailscale status` answer is trusted.</summary>
    public const double StatusFor = 30;

    readonly RootWorkSettings settings;
    /// <summary>
    /// Built once on the settings folder and shared by every per-hub RootRound and AccessLine.
    /// </summary>
    readonly RootRecords records;

    /// <summary>What `tailscale status` said and when. Keyed by the hub so switching between
    /// two boxes never reads the other's answer.</summary>
    (Uri Hub, double At, string Tailnet)? status;

    /// <summary>
    /// Guards hubs; status has its own statusGate, so cache checks never wait on hub creation.
    /// </summary>
    readonly object gate = new();
    readonly Dictionary<Uri, (RootRound Round, AccessLine Access)> hubs = [];
    readonly object statusGate = new();

    public RootRoundWork(RootWorkSettings settings)
    {
        this.settings = settings;
        records = new RootRecords(settings.Folder);
    }

    internal RootWorkSettings Settings => settings;

    /// <summary>This machine's tailnet, asked at most once per <see cref="StatusFor"/> for the
    /// same hub unless <paramref name="again"/> is set. `Fresh` tells whether it was asked just
    /// now.</summary>
    async Task<(string? Tailnet, bool Fresh)> TailnetAsync(Uri hub,
        CancellationToken cancel, bool again = false)
    {
        // Taken before the ask, so the cached time marks when the question began. With At 100, a
        // call at 125 reuses the answer, one at 131 asks again, and one at 90 (clock moved back)
        // also asks again.
        var now = settings.Now();
        lock (statusGate)
            if (!again && status is { } held && held.Hub == hub
                && now >= held.At && now - held.At < StatusFor)
                return (held.Tailnet, false);
        string? tailnet;
        try { tailnet = await settings.Tailscale(cancel).ConfigureAwait(false); }
        catch (Exception e) when (e is not OutOfMemoryException and not OperationCanceledException) { tailnet = null; }
        lock (statusGate)
            status = (hub, now, tailnet);
        return (tailnet, true);
    }

    /// <summary>Whether every hub or linux server with an address still answers to its
    /// recorded name on this tailnet.</summary>
    static bool Names(IReadOnlyList<ServerEntry> servers, string? tailnet)
        => servers.Where(s => (s.Hub || s.Kind == "linux") && !string.IsNullOrEmpty(s.Address))
            .All(s => TailnetNodes.DeviceOf(s.Address, tailnet) == s.Name);

    /// <summary>The settings an app uses.</summary>
    public static RootWorkSettings AppSettings(Func<IVaultCalls?> calls, ISecretBox box,
        Func<CancellationToken, Task<string?>> tailscale, Action<string> log)
        => new()
        {
            Calls = calls,
            Box = box,
            Folder = AppFolders.Setup,
            Tailscale = tailscale,
            Now = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
            Log = log,
        };

    public async Task<bool?> RunAsync(RootRoundKind kind, RoundPlace place, StoreState? state,
        CancellationToken cancel)
    {
        (RootRound Round, AccessLine Access) machine;
        lock (gate)
            if (!hubs.TryGetValue(place.Hub, out machine!))
                hubs[place.Hub] = machine =
                    (new RootRound(records), new AccessLine(records));

        // Returns null without running when there are no calls or the calls point at another hub
        // or database generation than this place.
        var calls = settings.Calls();
        if (calls is null || calls.Hub != place.Hub || calls.Database != place.Generation)
            return null;
        // A NoVaultRound runner means vault rounds are off, so this is treated as skipped.
        if (kind == RootRoundKind.Vault && settings.Vault is NoVaultRound)
            return null;

        var reads = new RoundReads(calls, place.Generation);

        // Prefixes every log line this run writes with the round's name.
        var word = RootRounds.Word(kind) + ": ";
        var serverRecords = new ServerRecords(
            () => reads.MachinesAsync(cancel),
            () => reads.OwnAsync(cancel),
            server => settings.KeptOf(server, place.Hub));

        (string? Tailnet, bool Fresh) s = await TailnetAsync(place.Hub, cancel).ConfigureAwait(false);
        string? tailnet = s.Tailnet;
        // A Remote factory in the settings replaces the default SSH remote, whose key is read from
        // the secret box on demand.
        var remote = settings.Remote?.Invoke(new(settings.Folder)) ?? new SshRemote(
            new(settings.Folder), () => settings.Box.Read("app-ssh-key"));

        // Holding the exception lets finally dispose the remote before it is rethrown; returns
        // inside try also pass through finally.
        Exception? failure = null;
        try
        {
            switch (kind)
            {
                case RootRoundKind.Vault:
                {
                    var r = await settings.Vault.RunAsync(
                        new VaultRoundContext(place.Hub, place.Generation, calls, serverRecords,
                            server => settings.KeptOf(server, place.Hub),
                            new RoundRemote(remote, cancel), tailnet,
                            settings.Now, said => settings.Log(word + said), settings.FollowRenames), cancel)
                        .ConfigureAwait(false);
                    // Only the vault kind reports a result; the other kinds return null.
                    return r.Served;
                }

                case RootRoundKind.Access:
                {
                    var vault = await reads.VaultAsync(cancel).ConfigureAwait(false);
                    // Without a fleet id there is no access key to send, so nothing runs.
                    if (vault?.FleetId is not { } fleet) return null;
                    var (servers, files) = await reads.ServersAsync(cancel).ConfigureAwait(false);
                    settings.FollowRenames(place.Hub, servers.Servers);
                    // A cached answer is rechecked only when some hub or linux server no longer
                    // maps to its recorded name; a fresh answer is not asked again.
                    if (!s.Fresh && !Names(servers.Servers, tailnet))
                        (tailnet, _) = await TailnetAsync(place.Hub, cancel, again: true)
                            .ConfigureAwait(false);
                    await machine.Access.RoundAsync(place.Hub, servers.Servers,
                        OwnerAccessKeeping.Kept(settings.Box, fleet, null).PublicLine, serverRecords,
                        tailnet, (target, program, limit) =>
                        {
                            // RootCall gets no token, so cancellation is checked before each
                            // remote call instead.
                            cancel.ThrowIfCancellationRequested();
                            return RootCall.RunAsync(remote, target, program, limit,
                                Runs.Root, default);
                        }, settings.Now(), cancel).ConfigureAwait(false);
                    return null;
                }

                default:
                {
                    var (list, files) = await reads.ServersAsync(cancel).ConfigureAwait(false);
                    settings.FollowRenames(place.Hub, list.Servers);
                    if (!s.Fresh && !Names(list.Servers, tailnet))
                        (tailnet, _) = await TailnetAsync(place.Hub, cancel, again: true)
                            .ConfigureAwait(false);

                    // Fleet state is used only when it belongs to this database generation;
                    // otherwise agents and tasks stay null.
                    var fleet = state?.Fleet is { Db: var d } f && d == place.Generation ? f : null;
                    var donation = new RootFleet(place.Hub, list.Time, list.Join,
                        files, fleet?.Agents.Select(BrowserAgent.Of).ToList(),
                        fleet is null ? null : Valberix.Core.Activity.AllTasks(fleet, null)
                            .Select(BrowserTask.Of).ToList());
                    foreach (var line in await machine.Round.RunAsync(donation, serverRecords,
                        tailnet, (target, program, limit) =>
                        {
                            cancel.ThrowIfCancellationRequested();
                            return RootCall.RunAsync(remote, target, program, limit,
                                Runs.Root, default);
                        }, settings.Now, cancel).ConfigureAwait(false)) settings.Log(word + line);
                    return null;
                }
            }
        }
        catch (Exception e) { failure = e; }
        finally { if (remote is not null) await remote.DisposeAsync(); }
        // Rethrows with the original stack trace kept.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        return null;
    }
}
