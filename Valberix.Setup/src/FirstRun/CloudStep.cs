/*
 * Drives the cloud part of first-run setup as a small state machine. A token is checked, the
 * provider's offers and existing servers are listed for choosing, and then either an existing
 * server is handed back as a UseAction or a new server is made and waited on until it joins the
 * network. All shared state sits behind one lock: the View, the running CancellationTokenSource
 * and the wanted offer kind. Every change replaces the immutable View and raises Changed after the
 * lock is released. At most one background run is active: Begin claims it, SetIf lets only that
 * run publish, and End releases it.
 */
using Valberix.Setup.Cloud;
using Valberix.Setup.Install;
using Valberix.Setup.Network;

namespace Valberix.Setup.FirstRun;

public sealed class CloudStep
{
    /// <summary>
    /// Token waits for credentials, Choosing shows offers and servers, Making orders a new server,
    /// and Joining waits for it to come online.
    /// </summary>
    public enum Stage { Token, Choosing, Making, Joining }

    public static readonly TimeSpan ReadAgainAfter = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Pause between status reads in NewNameAsync while looking for a free server name.
    /// </summary>
    public static readonly TimeSpan NameReadEvery = TimeSpan.FromSeconds(2);

    /// <summary>
    /// NameReads caps those reads: with 5 reads and a 2 second pause, NewNameAsync spends at most
    /// about 8 seconds pausing before it gives up with NoNetworkReading.
    /// </summary>
    public const int ReadsAgain = 30, NameReads = 5;

    private CloudDeps deps;

    private readonly object gate = new();

    /// <summary>
    /// Starting view: Token stage, no provider, empty lists, Use Hub, Listing 0 and Lists true.
    /// </summary>
    private View now = new(Stage.Token, null, null, null, CloudServerUse.Hub, null, [], [], null, false, false, 0, true);

    /// <summary>
    /// The run currently allowed to publish results, or null when idle. Busy reads it, and SetIf
    /// and End compare against it by reference.
    /// </summary>
    private CancellationTokenSource? work;

    private bool readsAgain;

    private readonly HashSet<string> taken = new(StringComparer.Ordinal);
    /// <summary>
    /// Offer kind last picked with Choose, so that a reread of offers keeps the same kind selected.
    /// It is cleared whenever a new choice starts or the view resets.
    /// </summary>
    private string? wanted;

    public CloudStep(CloudDeps deps)
    {
        this.deps = deps;
    }

    public event Action? Changed;

    public View Now { get { lock (gate) return now; } }

    public bool Busy { get { lock (gate) return work != null; } }

    public bool Holds(CloudProvider provider)
    {
        // While another project is being asked for on the same provider, its credentials count as
        // not held so a token is requested again. Otherwise the provider decides.
        lock (gate) if (now.AnotherProject && now.Provider == provider) return false;
        return deps.Cloud(provider).IsHeld;
    }

    private void Set(Func<View, View> change)
    {
        // The change runs under the lock, but Changed is raised after the lock is left, so
        // handlers never run while it is held.
        lock (gate) now = change(now);
        Changed?.Invoke();
    }

    private bool SetIf(CancellationTokenSource run, Func<View, View> change)
    {
        // A run that was cancelled or replaced no longer matches work, so its late results are
        // dropped, and false tells the caller to stop.
        lock (gate) if (!ReferenceEquals(work, run)) return false; else now = change(now);
        Changed?.Invoke();
        return true;
    }

    private CancellationTokenSource? Begin(Func<View, View>? change, bool newChoice)
    {
        CancellationTokenSource run;
        CancellationTokenSource? firstRun = null;
        bool moved = false;
        View wasNow;
        lock (gate)
        {
            // Only one run at a time: a second start gets null. The exception is a new choice
            // while readsAgain is set; the old run is then replaced and cancelled once the lock is
            // left.
            if (work != null)
            {
                if (!newChoice || !readsAgain) return null;
                firstRun = work;
                readsAgain = false;
            }

            wasNow = now;
            run = work = new();
            if (newChoice)
            {
                taken.Clear();
                wanted = null;
            }
            if (change != null)
            {
                View next = change(now);
                // A change that returns the same instance means nothing was accepted, as MakeNew's
                // change does when its checks fail. In that case Changed is not raised.
                moved = !ReferenceEquals(next, now);
                now = next;
            }
        }
        try
        {
            // The replaced run may already have been disposed by its own End, so that exception is
            // ignored.
            firstRun?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        if (moved)
        {
            try
            {
                Changed?.Invoke();
            }
            catch
            {
                // If a Changed handler throws, the start is rolled back. The run is released and
                // the previous view restored, but only if no other run took over meanwhile. The
                // source is then disposed and the exception rethrown.
                lock (gate)
                {
                    if (ReferenceEquals(work, run))
                    {
                        work = null;
                        readsAgain = false;
                        now = wasNow;
                    }
                }
                run.Dispose();
                throw;
            }
        }
        return run;
    }

    private void End(CancellationTokenSource run, Func<View, View>? last = null)
    {
        bool shown = false;
        lock (gate)
        {
            // Only a run that is still current is released, so ending a run displaced by Cancel or
            // a newer run leaves the new state alone. The source is disposed either way.
            if (ReferenceEquals(work, run))
            {
                work = null;
                readsAgain = false;
                if (last != null)
                {
                    now = last(now);
                    // last is applied in the same locked step that releases the run. BuildAsync
                    // uses this to return to Token before installing.
                    shown = true;
                }
            }
        }
        run.Dispose();
        if (shown) Changed?.Invoke();
    }

    public async Task SendTokenAsync(CloudProvider provider, string token, CloudServerUse use, bool lists = true)
    {
        // Starts a fresh listing and clears earlier failures, offers and servers. Listing is
        // bumped so choices made against the old list are rejected, and newChoice clears wanted.
        CancellationTokenSource? run = Begin(v => v with
        {
            Listing = v.Listing + 1, Failure = null, Stopped = null, Provider = provider,
            Use = use, TokenTaken = true, Lists = lists, AccountFull = false, Offer = null,
            Choices = [], Existing = [], Chosen = null, Stage = Stage.Choosing,
            KeyEnded = false, AnotherProject = false
        }, true);
        if (run == null) return;
        try
        {
            // The token is checked first. A refusal falls into the general catch below and sends
            // the view back to Token.
            await deps.Cloud(provider).CheckTokenAsync(token, run.Token).ConfigureAwait(false);
            await ReadAsync(run, provider, use, lists).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception err)
        {
            // A token the provider did not take is not kept, and it is asked for again.
            SetIf(run, v => v with { Failure = err.Message, Stopped = Stage.Token, TokenTaken = false, Stage = Stage.Token });
        }
        finally
        {
            // Ends with no final change, so the view keeps whatever ReadAsync or the catch
            // published.
            End(run);
        }
    }

    public async Task OpenAsync(CloudProvider provider, CloudServerUse use, bool lists = true)
    {
        // Same reset as SendTokenAsync, but no token is checked, so it suits a provider whose
        // token is already held.
        CancellationTokenSource? run = Begin(v => v with
        {
            Listing = v.Listing + 1, Failure = null, Stopped = null, Provider = provider,
            Use = use, TokenTaken = true, Lists = lists, AccountFull = false, Offer = null,
            Choices = [], Existing = [], Chosen = null, Stage = Stage.Choosing,
            KeyEnded = false, AnotherProject = false
        }, true);
        if (run == null) return;
        try
        {
            await ReadAsync(run, provider, use, lists).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            End(run);
        }
    }

    private async Task ReadAsync(CancellationTokenSource run, CloudProvider provider, CloudServerUse use, bool lists)
    {
        for (int round = 0; ; round++)
        {
            // Snapshot taken before the offers are replaced. It decides below whether a failing
            // read can stay in Choosing with the earlier list.
            View chosen = now;
            try
            {
                ICloud cloud = deps.Cloud(provider);
                var offers = await cloud.OffersAsync(use, cancel: run.Token).ConfigureAwait(false);
                if (!run.IsCancellationRequested) Set(v =>
                {
                    // Keeps the earlier offer kind if it is still offered, otherwise forgets it
                    // and takes the first offer. With offers of kinds [A, B] and wanted B, B stays
                    // selected.
                    var pick = offers.FirstOrDefault(o => o.Kind == wanted);
                    if (pick == null) wanted = null;
                    return v with
                    {
                        Failure = round == 0 ? null : v.Failure, Stopped = round == 0 ? null : v.Stopped,
                        Offer = pick ?? offers[0], Choices = offers, Existing = []
                    };
                });
                // Without listing, the step ends with offers only. Otherwise the server list is
                // published only if this run is still current.
                if (!lists) return;
                var existing = await cloud.ServersAsync(run.Token).ConfigureAwait(false);
                if (run.IsCancellationRequested) return;
                SetIf(run, v => v with { Existing = existing });
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation on the first round propagates to the caller, which swallows it.
                if (round > 0) continue;
                throw;
            }
            catch (CloudNeedsAuth err)
            {
                // An authentication refusal drops the token and returns to Token so that it is
                // asked for again.
                if (!run.IsCancellationRequested) SetIf(run, v => v with { Failure = err.Message, Stopped = Stage.Token, TokenTaken = false, Stage = Stage.Token });
                return;
            }
            catch (CloudException err)
            {
                // A provider error stays in Choosing only on the first round and only when a list
                // was shown before the read. Otherwise it returns to Token but, unlike the auth
                // case, keeps TokenTaken.
                if (!run.IsCancellationRequested && round == 0 && chosen.Choices.Count > 0) SetIf(run, v => v with { Failure = err.Message, Stopped = Stage.Choosing });
                else if (!run.IsCancellationRequested) SetIf(run, v => v with { Failure = err.Message, Stopped = Stage.Token, Stage = Stage.Token });
                return;
            }
            catch (Exception err)
            {
                // Any other error returns to Token with its message. This includes offers[0]
                // throwing on an empty offer list inside Set.
                if (!run.IsCancellationRequested) SetIf(run, v => v with { Failure = err.Message, Stopped = Stage.Token, Stage = Stage.Token });
                return;
            }
        }
    }

    public void Choose(CloudOffer offer)
    {
        lock (gate)
        {
            var v = now;
            // Ignored outside Choosing or for an offer not in the current list, so a click on a
            // stale list has no effect.
            if (v is not { Stage: Stage.Choosing } || !v.Choices.Contains(offer)) return;
            wanted = offer.Kind;
            now = v with { Offer = offer };
        }
        Changed?.Invoke();
    }

    public void ChooseExisting(string id) =>
        Set(v => v.Stage != Stage.Choosing ? v : v with { Chosen = id });

    /// <summary>
    /// Like the overload above, but also ignored when the list was reloaded after the caller saw
    /// it. Changed is raised even when nothing changed.
    /// </summary>
    public void ChooseExisting(string id, int expectedListing) =>
        Set(v => (v.Stage != Stage.Choosing || v.Listing != expectedListing) ? v : v with { Chosen = id });

    public void Stop(string why)
    {
        lock (gate)
        {
            // Only an idle step in Choosing records a stop reason, and a null reason clears
            // Stopped.
            if (work != null || now.Stage != Stage.Choosing) return;
            now = now with { Failure = why, Stopped = why == null ? null : Stage.Choosing };
        }
        Changed?.Invoke();
    }

    public void Cancel()
    {
        CancellationTokenSource? run;
        lock (gate)
        {
            run = work;
            work = null;
            readsAgain = false;
            taken.Clear();
            wanted = null;
            // Full reset to Token that keeps Use and Lists. Listing is bumped so any caller
            // holding the old listing is turned away.
            now = new View(Stage.Token, null, null, null, now.Use, null, [], [], null, false, false, now.Listing + 1, now.Lists);
        }
        try
        {
            // The run is cancelled after work was cleared, so its later SetIf and End calls leave
            // the reset view alone. It may already be disposed.
            run?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        Changed?.Invoke();
    }

    public bool AskAnotherProject()
    {
        CancellationTokenSource? run = null;
        lock (gate)
        {
            // Refused while a run is active unless that run may be replaced. A displaced run is
            // cancelled after the lock is left.
            if (work != null)
            {
                if (!readsAgain) return false;
                run = work;
                work = null;
                readsAgain = false;
            }
            taken.Clear();
            wanted = null;
            // Provider and Use are kept. AnotherProject makes Holds report that provider's token
            // as not held, so a new one is asked for.
            now = now with
            {
                Stage = Stage.Token, Stopped = null, Failure = null, AnotherProject = true,
                TokenTaken = false, AccountFull = false, Offer = null, Choices = [], Existing = [],
                Chosen = null, KeyEnded = false, Listing = now.Listing + 1
            };
        }
        try
        {
            run?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        Changed?.Invoke();
        return true;
    }

    public UseAction? UseChosen(
        InstallJob job, IReadOnlySet<string> fleet, CloudReuse? reuse,
        IReadOnlySet<string>? made = null, FleetKnown? known = null, bool placing = false, int? expectedListing = null, string? expectedServerId = null
    )
    {
        UseAction action;
        lock (gate)
        {
            // Only an idle step in Choosing whose Chosen id matches a listed server can be used.
            // expectedListing and expectedServerId turn away a request made against an older list
            // or another server.
            if (work != null || now is not { Stage: Stage.Choosing, Provider: { } provider, ChosenServer: { } server }) return null;
            if (expectedListing is { } expected && now.Listing != expected) return null;
            if (expectedServerId != null && server.Id != expectedServerId) return null;
            if (reuse is CloudReuse.Place take)
            {
                // Placing onto another server needs both the caller's placing flag and a nonblank
                // server.
                if (!placing || string.IsNullOrWhiteSpace(take.Server)) return null;
                action = new UseAction.Place(take.Server);
            }
            else if (reuse is CloudReuse.Install direct)
            {
                if (string.IsNullOrWhiteSpace(direct.Address)) return null;
                string lower = server.Name.ToLowerInvariant();
                // Installs straight away when there is no job, or when the server's name is one
                // that made contains, compared ignoring case. Otherwise the address is checked
                // first. The target is root on port 22.
                action = job == default(InstallJob) || made?.Any(m => string.Equals(m, lower, StringComparison.OrdinalIgnoreCase)) == true
                    ? new UseAction.InstallDirect(provider, server.Id, server.Name, new InstallTarget(direct.Address, "root", 22, false))
                    : new UseAction.CheckVps(provider, server.Id, server.Name, direct.Address);
            }
            else if (server.Unfit(job, fleet, known) != null || string.IsNullOrEmpty(server.Ipv4)) return null;
            else action = new UseAction.CheckVps(provider, server.Id, server.Name, server.Ipv4);
            // After a successful hand-off the step resets to Token, as in Cancel.
            taken.Clear();
            wanted = null;
            now = new View(Stage.Token, null, null, null, now.Use, null, [], [], null, false, false, now.Listing + 1, now.Lists);
        }
        Changed?.Invoke();
        return action;
    }

    public bool MakeNew(string? hub, Action<string, string?> made, Func<InstallTarget, Task> install) =>
        MakeNew(hub, made, install, null);

    public bool MakeNew(string? hub, Action<string, string?> made, Func<InstallTarget, Task> install, int? expectedListing, CloudProvider? expectedProvider = default, CloudOffer? expectedOffer = null)
    {
        // A quick check on a snapshot, so that a refused request does not claim a run. The same
        // checks run again inside Begin because the view may change in between.
        View answered = Now;
        if (answered is not { Stage: Stage.Choosing, Chosen: null, Provider: not null, Offer: not null } ||
                expectedListing is { } heardListing && answered.Listing != heardListing ||
                    expectedProvider is { } heardProvider && answered.Provider != heardProvider ||
                        expectedOffer != null && answered.Offer != expectedOffer) return false;
        View? heard = null;
        CancellationTokenSource? run = Begin(x =>
        {
            if (x is not { Stage: Stage.Choosing, Chosen: null, Provider: { } shownProvider, Offer: { } shownOffer } ||
                    expectedListing is { } shownListing && x.Listing != shownListing ||
                        expectedProvider is { } stillProvider && shownProvider != stillProvider ||
                            expectedOffer != null && shownOffer != expectedOffer)
                return x;
            // Keeps the view that passed the checks, so the build uses exactly the provider, offer
            // and use that were shown.
            heard = x;
            return x with { Failure = null, Stopped = null, Stage = Stage.Making, KeyEnded = false };
        }, false);
        if (run == null) return false;
        // heard is null when the rechecked view no longer matched. The claimed run is then
        // released without a view change.
        if (heard is not { Provider: { } provider, Offer: { } offer, Use: var use })
        {
            End(run);
            return false;
        }
        // The build runs in the background and MakeNew returns true at once. The finally block
        // releases the run whatever happens.
        _ = Task.Run(async () =>
        {
            try
            {
                await BuildAsync(run, provider, use, offer, hub, made, install).ConfigureAwait(false);
            }
            finally
            {
                End(run);
            }
        });
        return true;
    }

    private async Task BuildAsync(CancellationTokenSource run, CloudProvider provider, CloudServerUse use, CloudOffer offer, string? hub, Action<string, string?> made, Func<InstallTarget, Task> install)
    {
        CancellationToken cancel = run.Token;
        DateTimeOffset started = deps.Now();
        BuildRecord? kept = null;
        Stage reached = Stage.Making;
        Exception? why = null, stoppedBy = null;
        string? failure = null;
        bool full = false;
        // Writes the latest build record, so each milestone is stored as soon as it is reached:
        // begun, made, joined and ended.
        void keep()
        {
            if (kept != null) deps.Builds.Write(kept);
        }
        try
        {
            (string name, IReadOnlySet<string> before) = await NewNameAsync(cancel).ConfigureAwait(false);
            string publicKey = deps.AppPublicLine();
            string key = await deps.Tailscale.AuthKeyAsync(name, 3600, cancel).ConfigureAwait(false);
            // made gets the name before the order, and again with the server id once the provider
            // returns it.
            made?.Invoke(name, null);
            kept = BuildRecord.Begin(CloudProviders.Raw(provider), use == CloudServerUse.Hub ? "hub" : "agent", hub, name, AppLaunchOf(deps), deps.Now());
            keep();
            CloudServer server = await deps.Cloud(provider).MakeAsync(new CloudOrder(name, use, publicKey, key, offer), cancel).ConfigureAwait(false);
            made?.Invoke(name, server.Id);
            kept = kept.Made(server.Id, deps.Now(), server.Type, server.MonthlyPrice, server.Currency);
            keep();
            SetIf(run, v => v with { Stage = Stage.Joining });
            reached = Stage.Joining;
            // Waits for the new machine to join the network. before is the name set read in
            // NewNameAsync.
            CloudJoin.End end = await CloudJoin.WaitAsync(name, deps.Now(), deps.Status, c => deps.Tailscale.JoinedAsync(name, started, c), deps.Now, deps.Pause, cancel, before).ConfigureAwait(false);
            cancel.ThrowIfCancellationRequested();
            if (end is CloudJoin.End.Online online)
            {
                // A hub address is saved only when this build makes the hub itself, that is, when
                // no hub was given and the use is Hub.
                string? savedAs = hub == null && use == CloudServerUse.Hub ? StartAgain.HubAddress(online.Address) : null;
                kept = kept.Joined(deps.Now(), savedAs);
                keep();
                // The step returns to Token and is released before install, so the install runs
                // while the step is idle. The later End in MakeNew then finds work already
                // cleared.
                End(run, v => v with { Stage = Stage.Token });
                await install(new InstallTarget(online.Address, "root", 22, false)).ConfigureAwait(false);
                return;
            }
            // When not online, a device that did join gets Hidden or Unseen words, chosen by
            // FleetReach.Keeps, and the step returns to Token. With no device, the failure becomes
            // NotJoined.
            JoinedDevice? listed = (end as CloudJoin.End.Listed)?.Device ?? await deps.Tailscale.JoinedAsync(name, started, cancel).ConfigureAwait(false);
            if (listed != null)
            {
                string words = FleetReach.Keeps(listed, await deps.Status(cancel).ConfigureAwait(false) ?? "")
                    ? FleetReach.Hidden(name, use == CloudServerUse.Hub, deps.Policy)
                    : FleetReach.Unseen(name);
                kept = kept.End(deps.Now(), false, true);
                keep();
                SetIf(run, v => v with { Failure = words, Stopped = reached, Stage = Stage.Token });
                return;
            }
            failure = CloudJoin.NotJoined(name, provider);
        }
        catch (OperationCanceledException)
        {
            // A cancelled build still closes its record if one was started, but leaves the view
            // alone.
            if (kept != null)
            {
                kept = kept.End(deps.Now(), true, false);
                keep();
            }
            return;
        }
        catch (Exception err) when (cancel.IsCancellationRequested)
        {
            if (kept != null)
            {
                // An error raised after cancellation is treated as cancellation, with After noting
                // what may remain at the provider.
                kept = kept.CallEnded(After(err)).End(deps.Now(), true, false);
                keep();
            }
            return;
        }
        catch (Exception err)
        {
            // Other errors fall through to the shared failure handling below.
            failure = err.Message;
            if (kept != null) kept = kept.CallEnded(After(err));
            stoppedBy = err;
        }
        if (kept != null)
        {
            kept = kept.End(deps.Now(), false, false);
            keep();
        }
        full = stoppedBy is CloudException { Failure: CloudFailure.Full };
        // Only failures while still Making can reopen the list, and only when
        // CloudStop.ReadsListAgain allows it, given the error and whether a record was started.
        if (reached == Stage.Making && stoppedBy != null && CloudStop.ReadsListAgain(why = stoppedBy, kept != null))
        {
            bool lists = true;
            // A run that is no longer current stops here. Otherwise the list is cleared, Listing
            // is bumped and the offers are read again.
            if (!SetIf(run, v =>
            {
                // An offer the provider reported as taken has its key added to taken.
                if (why is CloudException { Failure: CloudFailure.Taken })
                    taken.Add(offer.Key);

                lists = v.Lists;
                return v with
                {
                    Failure = failure, Stopped = reached, AccountFull = full, Listing = v.Listing + 1,
                    Offer = null, Choices = [], Existing = [], Chosen = null, Stage = Stage.Choosing
                };
            })) return;
            try
            {
                await ReadAsync(run, provider, use, lists).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            return;
        }
        // Otherwise the failure is shown in Choosing. TokenTaken is dropped only when the error
        // refuses the token, and KeyEnded marks an ended fleet key. A build that never joined
        // reaches here with stoppedBy null.
        SetIf(run, v => v with
        {
            Failure = failure, Stopped = reached, AccountFull = full, Stage = Stage.Choosing,
            TokenTaken = (stoppedBy == null || !CloudStop.RefusesToken(stoppedBy)) && v.TokenTaken,
            KeyEnded = stoppedBy is FleetKeyException { Failure: FleetKeyFailure.FleetKeyEnded }
        });
    }

    private static string AppLaunchOf(CloudDeps deps) => deps.Builds.Launch;

    private async Task<(string Name, IReadOnlySet<string> Before)> NewNameAsync(CancellationToken cancel)
    {
        // Names used by builds within DeviceWindow are kept out of the choice.
        IReadOnlyList<string> taken = BuildRecord.NamesInUse(deps.Builds.All(), deps.Now(), StartAgain.DeviceWindow);
        for (int read = 1; ; read++)
        {
            cancel.ThrowIfCancellationRequested();
            // Each read asks for the status again. A free name ends the search; otherwise the
            // build fails after NameReads reads.
            if (ServerNamesOfPc.FreeLive(await deps.Status(cancel).ConfigureAwait(false), taken) is { } free) return free;
            if (read >= NameReads) throw new NoNetworkReading();
            await deps.Pause(NameReadEvery, cancel).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Maps an error to what may be left at the provider. Cancellation and other provider errors
    /// mean nothing is left, and LeftBehind says so. Network or reply failures, and any
    /// non-provider error, leave it unknown.
    /// </summary>
    public static AtProvider After(Exception error) => error switch
    {
        OperationCanceledException => AtProvider.Nothing,
        CloudException { Failure: CloudFailure.Unreachable or CloudFailure.Unsure or CloudFailure.Unread
            or CloudFailure.NotUnderstood } => AtProvider.NotKnown,
        CloudException { Failure: CloudFailure.LeftBehind } => AtProvider.LeftBehind,
        CloudException => AtProvider.Nothing,
        _ => AtProvider.NotKnown,
    };

    /// <summary>
    /// Immutable snapshot published through Now, and every change replaces the whole record.
    /// Listing counts reloads and resets for the stale-request checks.
    /// </summary>
    public sealed record View(
        Stage Stage, Stage? Stopped, string? Failure, CloudProvider? Provider, CloudServerUse Use,
        CloudOffer? Offer, IReadOnlyList<CloudOffer> Choices, IReadOnlyList<CloudExisting> Existing,
        string? Chosen, bool TokenTaken, bool AccountFull, int Listing, bool Lists,
        bool KeyEnded = false, bool AnotherProject = false)
    {
        /// <summary>
        /// Null when nothing is chosen or the chosen id is not in Existing.
        /// </summary>
        public CloudExisting? ChosenServer => Existing.FirstOrDefault(s => s.Id == Chosen);
    }

    public abstract record UseAction
    {
        /// <summary>
        /// The private constructor keeps the three nested records as the only kinds of UseAction.
        /// </summary>
        private UseAction()
        {
        }

        public sealed record Place(string Server) : UseAction;

        public sealed record InstallDirect(CloudProvider Provider, string ServerId, string Name, InstallTarget Target) : UseAction;

        public sealed record CheckVps(CloudProvider Provider, string ServerId, string Name, string Address) : UseAction;
    }
}
