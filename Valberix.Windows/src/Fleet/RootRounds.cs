using System.Globalization;
using Valberix.Core;
using Valberix.Install;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;
using Valberix.Remote;
using Valberix.Setup;
using Valberix.Setup.Install;
using Valberix.Setup.RootJobs;

namespace Valberix.Windows.Fleet;

/// <summary>
/// The timed root rounds, checked on every turn while the app runs as the owner's computer of a hub with its key in hand.
/// Three rounds, in this order when several are due: the vault round, the access-line check, the root round. A round that
/// runs longer than an hour is stopped at the hour, and until it ends no other round of its kind starts. While the schedule
/// runs, the app also reads the fleet again when its reading is no longer current, one read at a time. A round or read ends
/// when the hub or its generation changes.
/// </summary>
/// <remarks>
/// <para>The schedule holds a lock file, taken without waiting, so only one copy of the app runs rounds and reads. A turn
/// that finds the lock taken runs no round and reads nothing. The lock goes when the app ends and its last round has ended,
/// when this PC is no longer the owner's computer of a hub with its key in hand, or when ten minutes pass with no current
/// reading.</para>
/// </remarks>
internal sealed class RootRounds
{
    /// <summary>How often the schedule takes a turn.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);

    /// <summary>The longest a round may run: one hour.</summary>
    public static readonly TimeSpan RoundLimit = TimeSpan.FromHours(1);

    public const double VaultEvery = 60;
    /// <summary>
    /// 300 s; also the root round's interval.
    /// </summary>
    public const double VaultEveryWithNone = VaultEvery * 5;
    /// <summary>
    /// Seconds without a current reading before the lock goes: 600 s.
    /// </summary>
    public const double LockIdle = 600;

    private static readonly RootRoundKind[] Order = [RootRoundKind.Vault, RootRoundKind.Access, RootRoundKind.Root];

    private readonly Func<StoreState> state;
    private readonly IRootRoundWork work;
    private readonly Func<CancellationToken, Task> read;
    private readonly IStoreClock clock;
    private readonly Action<string> log;
    private readonly string lockFolder;

    private readonly object gate = new();
    private readonly CancellationTokenSource ending = new();
    private readonly Dictionary<RootRoundKind, double> started = [];
    private readonly Dictionary<RootRoundKind, Run> running = [];
    private readonly Dictionary<RootRoundKind, Run> overdue = [];
    private readonly HashSet<RootRoundKind> toldSkipped = [];

    private Uri? hub;
    private bool? served;
    private double? lastRead;
    private Run? reading;
    // The last reading's generation and token: when a reading brings a different generation than the last one, or a token
    // that wakes the last one, the vault round is due at once. The first reading of a hub asks nothing.
    private string? wokeDb;
    private LiveToken? wokeToken;
    private FileStream? held;
    private string? refused;
    private double retakeAfter = double.MinValue;
    private double nextOpen = double.MinValue;
    private double heldFresh;

    public RootRounds(Func<StoreState> state, IRootRoundWork work, Func<CancellationToken, Task> read,
        IStoreClock clock, Action<string> log, string lockFolder)
    {
        this.state = state;
        this.work = work;
        this.read = read;
        this.clock = clock;
        this.log = log;
        this.lockFolder = lockFolder;
    }

    /// <summary>The schedule's lock file.</summary>
    internal string LockPath => Path.Combine(lockFolder, "root-rounds.lock");

    /// <returns>whether this schedule runs and reads now: it holds the lock and may still hold it. Takes the lock when it may,
    /// once in a while when it may not; runs nothing when no file opens.</returns>
    private bool HoldsSchedule(StoreState now)
    {
        if (held is not null)
        {
            // The idle count starts from the last turn that saw a current reading.
            if (now.IsFresh(clock.Now))
            {
                heldFresh = clock.Uptime;
            }

            // While any round runs or is overdue, the lock stays held even after the role or key
            // changes, so no other copy starts a round beside it.
            if (running.Count > 0 || overdue.Count > 0)
            {
                return true;
            }

            // The role and key are checked first, so their message wins when both causes hold.
            var fallen = !MayHold(now) ? "this PC is not the owner's computer of a hub with its key in hand now"
                : clock.Uptime - heldFresh > LockIdle ? "no current reading for ten minutes"
                : null;

            if (fallen is null)
            {
                return true;
            }

            LetGo("rounds: the schedule's lock goes: " + fallen);

            // Only the idle case waits a vault interval (60 s) before retaking; when this PC may
            // not hold, MayHold keeps it from retaking anyway.
            if (MayHold(now))
            {
                retakeAfter = clock.Uptime + VaultEvery;
            }

            return false;
        }

        // The retake pause and the pause after a refused open both hold off taking the lock.
        if (!MayHold(now) || clock.Uptime < retakeAfter || clock.Uptime < nextOpen)
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(lockFolder);
            // FileShare.None makes the open fail in any other copy while this handle is held;
            // OpenOrCreate leaves the file's content alone.
            held = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            heldFresh = clock.Uptime;
            refused = null;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A refused open is retried at most once a turn, every 5 s.
            nextOpen = clock.Uptime + Tick.TotalSeconds;
            // The error's type name and its HResult as eight hex digits, used to tell one refusal
            // from another.
            var word = error.GetType().Name + " 0x" + error.HResult.ToString("X8", CultureInfo.InvariantCulture);

            // A refusal is logged only when it differs from the last one, not on every turn while
            // another copy holds the lock.
            if (word != refused)
            {
                log("rounds: no round and no read: the schedule's lock does not open "
                    + "(another copy of the app holds it, or the folder takes no file): " + word);
            }

            refused = word;
            return false;
        }
    }

    /// <returns>whether this PC is the owner's computer of a hub with its key in hand</returns>
    internal static bool MayHold(StoreState now)
        => now.Role == HubRole.Owner && now.Hub is not null && now.Key == KeyState.InHand;

    private void LetGo(string line)
    {
        // Closing the handle frees the lock file for other copies.
        held?.Dispose();
        held = null;
        log(line);
    }

    /// <returns>the rounds and the read running now, overdue rounds included</returns>
    internal IReadOnlyList<Task> Running
    {
        get
        {
            lock (gate)
            {
                // The list is copied under the gate, so callers hold a snapshot.
                var among = running.Values.Concat(overdue.Values).Select(r => r.Task).ToList();

                if (reading is { } run)
                {
                    among.Add(run.Task);
                }

                return among;
            }
        }
    }

    /// <returns>how many seconds pass between rounds of <paramref name="kind"/>: the vault round every minute, or every five
    /// when the last one found no vault, the access check every fifteen minutes, the root round every five</returns>
    internal double Every(RootRoundKind kind) => kind switch
    {
        RootRoundKind.Vault => served is false ? VaultEveryWithNone : VaultEvery,
        RootRoundKind.Access => 900,
        _ => VaultEveryWithNone,
    };

    /// <returns>the place a round acts on for a reading, or nothing for a reading no round asks for: the account is not the
    /// owner's, has no hub, or the reading is old enough that <see cref="StoreState.IsFresh"/> no longer holds</returns>
    internal static RoundPlace? PlaceOf(StoreState state, DateTimeOffset now)
    {
        var hub = state.Hub;
        var fleet = state.Fleet?.Db;

        return state.Role == HubRole.Owner && hub is not null && fleet is not null && state.IsFresh(now)
            ? new RoundPlace(hub, fleet)
            : null;
    }

    /// <summary>Starts the schedule's turns on a worker, without waiting for the first.</summary>
    public void Start() => Task.Run(TickAsync);

    private async Task TickAsync()
    {
        while (!ending.IsCancellationRequested)
        {
            try
            {
                Note(state());
                await clock.Delay(Tick, ending.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ending.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                log("rounds: " + error.GetType().Name + ": " + error.Message);
                try
                {
                    await clock.Delay(Tick, ending.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    /// <summary>Takes a turn for a reading: stops every round and read whose place the reading moved away from, then, while
    /// this schedule holds the lock, starts the rounds that are due and a read when one is due.</summary>
    public void Note(StoreState now)
    {
        var stopped = new List<CancellationTokenSource>();

        lock (gate)
        {
            // After Stop, a turn neither stops nor starts anything.
            if (ending.IsCancellationRequested)
            {
                return;
            }

            foreach (var run in running.Values)
            {
                if (Moved(now, run.Place.Hub, run.Place.Generation))
                {
                    stopped.Add(run.Stop);
                }
            }

            if (reading is { } readRun && Moved(now, readRun.Place.Hub, readRun.Place.Generation))
            {
                stopped.Add(readRun.Stop);
            }

            // A hub change starts the counts over: every round of the new hub is due at once.
            if (now.Role == HubRole.Owner && now.Hub is { } changed && changed != hub)
            {
                hub = changed;
                started.Clear();
                served = null;
                lastRead = null;
                wokeDb = null;
                wokeToken = null;
            }

            Wake(now);

            if (HoldsSchedule(now))
            {
                StartDue(now);
                StartRead(now);
            }
        }

        // Cancel runs the token's callbacks on this thread, so stops are cancelled only after the
        // gate is released.
        foreach (var stop in stopped)
        {
            try
            {
                stop.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // the round or read already ended and disposed its stop
            }
        }
    }

    /// <summary>Makes the vault round due again when the reading brings a different generation, or a token that wakes the
    /// last one, while the last vault round found a vault and none of its kind is still going.</summary>
    private void Wake(StoreState now)
    {
        if (now.Role != HubRole.Owner || now.Hub is not { } at || at != hub || now.Fleet is not { } fleet)
        {
            return;
        }

        var token = fleet.LiveToken;

        // && binds tighter than ||: the vault round wakes on a new generation, or on a token that
        // wakes the last one when both are known. While a vault round runs or is overdue, nothing
        // changes.
        if (wokeDb is not null && (fleet.Db != wokeDb || token is not null && wokeToken is not null && token.Wakes(wokeToken))
            && served is true && !running.ContainsKey(RootRoundKind.Vault) && !overdue.ContainsKey(RootRoundKind.Vault))
        {
            started.Remove(RootRoundKind.Vault);
        }

        wokeDb = fleet.Db;
        // A reading without a token keeps the last one, so a later token is still compared with
        // it.
        if (token is not null)
        {
            wokeToken = token;
        }
    }

    // A reading moved away from a place when the account is no longer the owner's, or reads another hub or another generation.
    private static bool Moved(StoreState now, Uri at, string generation)
        => now.Role != HubRole.Owner || now.Hub != at || (now.Fleet?.Db ?? "") != generation;

    /// <summary>Starts every round that is due in the place <paramref name="now"/> points at, in <see cref="Order"/>, and
    /// registers each with its place and its stop. A round of a kind still running, or still overdue, does not start again.
    /// A reading of another hub or of none has nothing to run in.</summary>
    private void StartDue(StoreState now)
    {
        if (!MayHold(now) || PlaceOf(now, clock.Now) is not { } place || place.Hub != hub)
        {
            return;
        }

        var on = clock.Uptime;

        foreach (var kind in Order)
        {
            if (running.ContainsKey(kind))
            {
                continue;
            }

            // Example: a vault round stamped at uptime 100 s is due again at 160 s, or at 400 s
            // when the last one found no vault.
            if (started.TryGetValue(kind, out var when) && on - when < Every(kind))
            {
                continue;
            }

            // Stamped before the overdue check, so a skipped kind waits a full interval before it
            // is tried again.
            started[kind] = on;

            if (overdue.TryGetValue(kind, out var gone))
            {
                if (!gone.Task.IsCompleted)
                {
                    // The skip is logged once per overdue round; the mark is cleared when that
                    // round ends or is replaced.
                    if (toldSkipped.Add(kind))
                    {
                        log(Word(kind) + ": skipped: its round that ran longer than an hour has not ended yet");
                    }

                    continue;
                }

                overdue.Remove(kind);
                toldSkipped.Remove(kind);
            }

            var stop = CancellationTokenSource.CreateLinkedTokenSource(ending.Token);

            // The round gets this turn's reading and keeps it for its whole run.
            running[kind] = new Run(place, stop, Task.Run(() => RunAsync(kind, place, now, stop)));
        }
    }

    /// <summary>Starts reading the fleet for <paramref name="now"/>'s hub, unless a read is already going, the store is
    /// already reading, its last reading is still current, or the last read this schedule started is younger than the vault
    /// round's interval.</summary>
    private void StartRead(StoreState now)
    {
        if (reading is not null || now.Role != HubRole.Owner || now.Hub is not { } at || at != hub || now.Refreshing)
        {
            return;
        }

        if (now.LastRead is { } read && clock.Now - read < StoreState.CurrentFor)
        {
            return;
        }

        var uptime = clock.Uptime;

        // Reads are spaced by the vault interval, counted from when each one started, whether it
        // succeeded or failed.
        if (lastRead is { } since && uptime - since < Every(RootRoundKind.Vault))
        {
            return;
        }

        lastRead = uptime;

        // A reading without a fleet uses an empty generation, which Moved matches with its own
        // empty fallback.
        var place = new RoundPlace(at, now.Fleet?.Db ?? "");
        var stop = CancellationTokenSource.CreateLinkedTokenSource(ending.Token);

        reading = new Run(place, stop, Task.Run(() => ReadAsync(stop)));
    }

    /// <summary>Reads the fleet, clears the in-flight mark when done, whether the read ended or failed, and takes a turn.</summary>
    private async Task ReadAsync(CancellationTokenSource stop)
    {
        try
        {
            await read(stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // a hub change ended the read; the next turn reads where the app now stands
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            log("read: " + error.GetType().Name + ": " + error.Message);
        }
        finally
        {
            lock (gate)
            {
                // Only this read's own mark is cleared.
                if (reading?.Stop == stop)
                {
                    reading = null;
                }
            }

            stop.Dispose();
        }

        try
        {
            // A turn right after the read lets a round that is now due start without waiting for
            // the next tick.
            Note(state());
        }
        catch (Exception stateError) when (stateError is not OutOfMemoryException)
        {
            // a host whose state cannot be read: the next turn reads where this one found it
        }
    }

    /// <summary>Runs one round under the hour's limit, says how it ended when it was stopped or failed, takes the round off
    /// the schedule when it ends, and then takes a turn. A vault round's answer is kept for the hub it ran in.</summary>
    private async Task RunAsync(RootRoundKind kind, RoundPlace place, StoreState reading, CancellationTokenSource stop)
    {
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);

        try
        {
            // Not awaited: the timer is linked to the round's stop, so the hour's wait ends when
            // the round is stopped or when the finally below cancels the timer.
            _ = TimeLimitAsync(kind, stop, timer.Token);

            var ended = await work.RunAsync(kind, place, reading, stop.Token).ConfigureAwait(false);

            if (kind is RootRoundKind.Vault)
            {
                lock (gate)
                {
                    // An answer from a hub the app has moved off is dropped, so it cannot set the
                    // new hub's vault interval.
                    if (hub == place.Hub)
                    {
                        served = ended;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            log(Word(kind) + ": stopped: the hub or its generation changed, its time ran out, or the app ends");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            log(Word(kind) + ": " + error.GetType().Name + ": " + error.Message);
        }
        finally
        {
            // Ends the hour's wait first, so a round that finished is not later moved to overdue
            // and cancelled.
            timer.Cancel();

            lock (gate)
            {
                // Compared by stop, so an ended round never removes a newer run of its kind.
                if (running.TryGetValue(kind, out var living) && living.Stop == stop)
                {
                    running.Remove(kind);
                }

                if (overdue.TryGetValue(kind, out var late) && late.Stop == stop)
                {
                    overdue.Remove(kind);
                    toldSkipped.Remove(kind);
                }

                // Once the app ends, the lock goes with the last round, whichever path ends it.
                if (ending.IsCancellationRequested && running.Count == 0 && overdue.Count == 0 && held is not null)
                {
                    LetGo("rounds: the schedule's lock goes: the app ends, and its last round ended");
                }
            }

            stop.Dispose();
        }

        try
        {
            Note(state());
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // a host whose state cannot be read: the next turn reads where this one found it
        }
    }

    /// <summary>Ends a round at the hour: moves the round from running to overdue, so no round of the kind starts while this
    /// one is still going, then cancels its token. A round that ended before the hour has cancelled the timer first, which
    /// ends the wait here too.</summary>
    private async Task TimeLimitAsync(RootRoundKind kind, CancellationTokenSource stop, CancellationToken ended)
    {
        try
        {
            await clock.Delay(RoundLimit, ended).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        log(Word(kind) + ": stopped: it ran longer than an hour");

        lock (gate)
        {
            // When the round already left running, nothing moves; its stop is still cancelled
            // below.
            if (running.TryGetValue(kind, out var living) && living.Stop == stop)
            {
                running.Remove(kind);
                overdue[kind] = living;
            }
        }

        try
        {
            stop.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // the round already ended and disposed its stop
        }
        catch (AggregateException error)
        {
            log(Word(kind) + ": the cancel's callbacks: " + error.GetBaseException().GetType().Name);
        }
    }

    internal static string Word(RootRoundKind kind) => kind switch
    {
        RootRoundKind.Vault => "vault",
        RootRoundKind.Access => "access line",
        _ => "root round",
    };

    /// <summary>Ends the schedule: the lock goes at once when no round is going, otherwise when the last round ends.</summary>
    public void Stop()
    {
        try
        {
            // Every round's and read's stop is linked to this token, so this cancels them all.
            ending.Cancel();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // a callback that faults does not keep the schedule from ending
            log("rounds: the end's cancel: " + error.GetType().Name + ": " + error.GetBaseException().GetType().Name);
        }

        lock (gate)
        {
            // With a round still going, RunAsync's finally lets the lock go instead.
            if (running.Count == 0 && overdue.Count == 0 && held is not null)
            {
                LetGo("rounds: the schedule's lock goes: the app ends");
            }
        }
    }

    /// <summary>The schedule for the app's own store, logging to the app's setup folder and holding its lock there.</summary>
    public static RootRounds ForStore(OwnerStore store, ISecretBox box, ITailscaleStatus? tailscale,
        Valberix.Setup.RootJobs.IVaultRound vault,
        Func<ServerEntry, Uri, InstallTarget?>? keptOf = null,
        Action<Uri, IReadOnlyList<ServerEntry>>? followRenames = null)
    {
        var log = new RootRoundsLog(AppFolders.Setup, SystemClock.Shared);
        Func<CancellationToken, Task<string?>> tailnet = cancel
            => tailscale?.ReadAsync(cancel) ?? Task.FromResult<string?>(null);

        var settings = RootRoundWork.AppSettings(() => VaultCalls.Of(store).Held(), box, tailnet, log.Write) with { Vault = vault };

        // Without these, nothing is kept and renames are not followed.
        settings = settings with { KeptOf = keptOf ?? ((_, _) => null) };
        settings = settings with { FollowRenames = followRenames ?? ((_, _) => { }) };

        // WaitAsync only ends the wait at cancellation; the store's refresh is given no token and
        // goes on.
        return new RootRounds(() => store.State, new RootRoundWork(settings), cancel =>
                cancel.IsCancellationRequested ? Task.FromCanceled(cancel) : store.RefreshAsync().WaitAsync(cancel),
            SystemClock.Shared, log.Write, AppFolders.Setup);
    }

    private sealed record Run(RoundPlace Place, CancellationTokenSource Stop, Task Task);
}
