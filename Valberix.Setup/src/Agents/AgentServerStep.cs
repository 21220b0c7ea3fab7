/*
 * Sets up a server for an agent and joins it to the owner's hub. The server is either found online
 * on this computer's network or made through the cloud step, and a fleet key is asked for when the
 * network needs one. The join is a remote install that is retried until it succeeds or stops.
 * Afterwards the hub's server list is polled and the server is handed over through the give
 * callback. All view state is one AgentServerView, replaced under gate by Set, which then raises
 * Changed; the cloud step's changes are folded into that same view. One join runs at a time on a
 * background task. Its target is remembered so that a stopped run can be joined again. Close
 * cancels the token that the join and handover loops check.
 */
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;
using Valberix.Setup.Network;
using Valberix.Remote;

namespace Valberix.Setup.Agents;

/// <summary>
/// The wizard step that sets up a server for an agent and joins it to the
/// owner's hub.
/// </summary>
public sealed class AgentServerStep
{
    /// <summary>
    /// Key under which the chosen policy place is kept in the setup choices; it is read once, when
    /// the cloud step is built.
    /// </summary>
    private const string PolicyChoice = "tailscalePolicyPlace";

    /// <summary>
    /// life owns the token that ends runs; closed is an int so that Interlocked.Exchange lets Close
    /// act only once.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    private readonly CancellationToken ends;
    private int closed;

    /// <summary>
    /// Guards view, joins, keyEnded, joined and stopWords, which both the UI thread and the
    /// background join task touch.
    /// </summary>
    private readonly object gate = new();
    private AgentServerView view;
    /// <summary>
    /// True from the moment Join claims a run until that run's background task finishes; while it
    /// is set, a second Join is refused.
    /// </summary>
    private bool joins;
    /// <summary>
    /// Latched true when the cloud view or an auth key request reports the fleet key as ended; only
    /// a key made in SendKeyAsync clears it.
    /// </summary>
    private bool keyEnded;
    /// <summary>
    /// Written by Join and ShowStop, read by JoinAgain, and cleared once a handover finishes.
    /// </summary>
    private (InstallTarget, string?)? joined; // the run to join again; null when none
    /// <summary>
    /// Keyed by the install record id, so that ShowStop reuses this wording only for that same
    /// record.
    /// </summary>
    private (Guid, string)? stopWords;        // the stop wording built for the run that stopped
    private bool KeyEnded { get { lock (gate) { return keyEnded; } } }

    private readonly AgentServerSettings settings;
    private readonly OwnerReads.ICalls calls;
    private readonly ISetupChoices choices;
    private readonly CloudStep cloud;
    private readonly string hub;       // the owner's hub, left part, for the record
    private readonly Uri hubAddress;   // the owner's hub as addressed
    /// <summary>
    /// give receives the server name once the handover ends; sameHub is checked before each pass so
    /// that switching hubs ends a run; note gets the name after a successful join.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<bool>> give;
    private readonly Func<bool> sameHub;
    private readonly Action<string> note;

    public event Action? Changed;

    internal AgentServerStep(AgentServerSettings settings, OwnerReads.ICalls calls, ISetupChoices choices,
                             Uri hub, Func<string, CancellationToken, Task<bool>> give,
                             Func<bool> sameHub, Action<string> note)
    {
        this.settings = settings;
        this.calls = calls;
        this.choices = choices;
        // Keeps only the scheme, host and port, plus a trailing slash, so any path on the given
        // address is dropped; this form is matched against install records.
        this.hub = hub.GetLeftPart(UriPartial.Authority) + "/";
        hubAddress = hub;
        this.give = give;
        this.sameHub = sameHub;
        this.note = note;
        ends = life.Token;
        // AppPublicLine is passed as a delegate, so the app key is read or made only when the
        // cloud step asks for it.
        cloud = new(new CloudDeps(settings.Cloud, settings.Tailscale, settings.Status, AppPublicLine,
                                  settings.Records.Builds, settings.Now, settings.Pause,
                                  PolicyPlace.FromKept(choices.Get(PolicyChoice))));
        view = new() { Cloud = cloud.Now };
        // The latch is set before Set, so any Changed handler that reads KeyEnded already sees it.
        cloud.Changed += () =>
        {
            CloudStep.View now = cloud.Now;
            // Latched until a key is made (SendKeyAsync).
            if (now.KeyEnded)
            {
                lock (gate)
                    keyEnded = true;
            }
            // AsksKey is OR'd, so an ended key keeps asking until a page reset or a made key clears it.
            Set(v => v with
            {
                Cloud = now,
                AsksKey = v.AsksKey || now.KeyEnded
            });
        };
    }

    public AgentServerView Now
    {
        get
        {
            lock (gate)
                return view;
        }
    }

    /// Called when the window closes: cuts whatever the step still runs.
    internal void Close()
    {
        // A second Close returns here, so the already disposed source is never cancelled again;
        // life is cancelled before the cloud step so that join loops see ends first.
        if (Interlocked.Exchange(ref closed, 1) != 0)
            return;
        life.Cancel();
        cloud.Cancel();
        life.Dispose();
    }

    /// <summary>
    /// The change runs under gate and always sees the latest view; Changed is raised after the lock
    /// is released, and it is raised even when the change returns the view unchanged.
    /// </summary>
    private void Set(Func<AgentServerView, AgentServerView> change)
    {
        lock (gate)
            view = change(view);
        Changed?.Invoke();
    }

    /// This computer's own public key, made once here and kept.
    private string AppPublicLine()
    {
        // A stored private key is only read to derive its public line; the buffer is zeroed
        // whether or not that throws.
        byte[]? held = settings.Box.Read("app-ssh-key");
        if (held is not null)
        {
            try { return AppSshKey.PublicLine(held); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(held); }
        }
        // With no stored key, a new pair is made and the private half is written to the box before
        // its memory is zeroed; later calls then take the read path.
        AppSshKey.Made made = AppSshKey.Make();
        try
        {
            settings.Box.Write("app-ssh-key", made.PrivateKey);
            return made.PublicLine;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(made.PrivateKey);
        }
    }

    public void ChooseVps()
    {
        // Page choices are ignored while Now.Runs is true.
        if (Now.Runs)
            return;
        Set(v => v with { ChoseVps = true });
    }

    public void ChooseProvider(CloudProvider provider)
    {
        if (Now.Runs)
            return;
        // Any earlier provider work is cut first. The key page is shown when no fleet client is
        // held or the key is latched as ended; otherwise the provider opens right away.
        cloud.Cancel();
        bool asks = !settings.Tailscale.IsHeld || KeyEnded;
        Set(v => v with
        {
            ChoseVps = true,
            Provider = provider,
            AsksKey = asks,
            Key = KeyView.Start,
            Install = InstallView.None
        });
        if (!asks)
            Open(provider);
    }

    private void Open(CloudProvider provider)
    {
        // Opening is fire-and-forget, and happens only for providers the cloud step holds.
        if (cloud.Holds(provider))
            _ = cloud.OpenAsync(provider, CloudServerUse.Agent, false);
    }

    public Task SendTokenAsync(string token)
    {
        // A token is passed on only when nothing runs, no key is being asked for, and a provider
        // is chosen; otherwise it is dropped and a completed task is returned.
        CloudProvider? provider = Now is { Runs: false, AsksKey: false, Provider: { } p } ? p : null;
        return provider is null
            ? Task.CompletedTask
            : cloud.SendTokenAsync(provider.Value, token, CloudServerUse.Agent, false);
    }

    public void ChooseOffer(CloudOffer offer) => cloud.Choose(offer);

    /// Makes the network's fleet client from the pasted key, as the first run's
    /// key page does; a key that is ready joins the stopped run again, or opens
    /// the chosen provider.
    public async Task SendKeyAsync(string key)
    {
        string trimmed = key.Trim();
        // Captured before the claim, so its Failure and Provider decide what follows once the key
        // is made.
        AgentServerView before = Now;
        bool took = false;
        // While one key is in use, no second is taken.
        if (trimmed.Length > 0)
            Set(v =>
            {
                // The claim happens inside Set's lambda under gate, so two quick sends cannot both
                // set took; a blank key makes no claim at all.
                if (v is not { AsksKey: true, Key.Busy: false })
                    return v;
                took = true;
                return v with { Key = new KeyView(true, null, null, null) };
            });
        if (!took)
            return;
        KeyView done = await SetupStore.MakeKeyAsync(settings.Tailscale, choices, trimmed, ends)
            .ConfigureAwait(false);
        // Only a made key clears the latch; a refused key leaves AsksKey true so the key page
        // stays up showing done.
        if (done.Made)
            lock (gate)
                keyEnded = false;
        Set(v => v with { Key = done, AsksKey = !done.Made });
        if (!done.Made)
            return;
        // A stopped install is joined again on its remembered target; otherwise the chosen
        // provider opens.
        if (before.Install.Failure is not null)
            JoinAgain();
        else if (before.Provider is { } provider)
            Open(provider);
    }

    /// Makes a server from the offer shown, then joins it to the hub once it is
    /// on the network. False when nothing was started.
    public bool MakeServer()
    {
        string? name = null;
        // name is filled by the first callback and read by the second; if the target callback ran
        // first, the join would start with no name.
        return !Now.Runs && cloud.MakeNew(hub, (made, _) => name = made, target =>
        {
            Join(target, name);
            return Task.CompletedTask;
        });
    }

    /// Joins the chosen server to the hub in the background, then hands it
    /// over. Returns false when another run is already in flight or the step
    /// has closed.
    public bool Join(InstallTarget target, string? name = null, char[]? sudo = null)
    {
        // The claim is made under gate. On refusal this method still owns sudo, so it clears sudo
        // before returning false.
        lock (gate)
        {
            if (joins || ends.IsCancellationRequested)
            {
                if (sudo is not null)
                    Array.Clear(sudo);
                return false;
            }
            joins = true;
            joined = (target, name);
        }
        // Shows a fresh running install, stamped with the start time, name and hub, and clears
        // HandsOver and AsksKey so the key page gives way.
        Set(v => v with
        {
            Install = new(true, [], [], settings.Now(), null, null, null, false, name, hub, null, null),
            HandsOver = false,
            AsksKey = false
        });
        // The run is fire-and-forget; the finally releases joins even when JoinAsync throws.
        _ = Task.Run(async () =>
        {
            try
            {
                await JoinAsync(target, name, sudo).ConfigureAwait(false);
            }
            finally
            {
                lock (gate)
                    joins = false;
            }
        });
        return true;
    }

    /// Runs the stopped join again on the same server, without a sudo answer.
    public bool JoinAgain()
    {
        (InstallTarget, string?)? again;
        lock (gate)
            again = joined;
        // Only an install that has stopped with a failure, and has a remembered target, is rerun;
        // no sudo answer is passed, so the rerun goes without one.
        if (Now.Install is { Running: false, Failure: not null } && again is { } run)
            return Join(run.Item1, run.Item2);
        return false;
    }

    private async Task JoinAsync(InstallTarget target, string? name, char[]? sudo)
    {
        // The record is written at once, and written again each time Note, Done, Cancel, Stop or
        // Retry reports a change.
        var log = new InstallLog(InstallKind.Join, hub, target.Host, settings.Records.Installs.Launch,
                                 settings.Now());
        void Save() => settings.Records.Installs.Write(log.Record);
        Save();

        // Remembered because sudo is handed to the first installer and nulled, while the retry
        // decision still needs to know whether one was given.
        bool usedSudo = sudo is not null;
        JoinCode? code = null;
        bool freshCode = false;

        try
        {
        // tries counts passes starting at 1 and grows only after a retry is chosen.
        int tries = 1;
        for (;;)
        {
            string? authKey = null;
            InstallRetry.FailedStep failed = new();
            FleetKeyException? keyRefused = null;

            try
            {
                // Each pass first checks that the hub is unchanged and nothing is cancelled, and
                // ends quietly with an empty view if not.
                if (!sameHub() || ends.IsCancellationRequested)
                {
                    if (log.Cancel(settings.Now()))
                        Save();
                    Set(v => v with { Install = InstallView.None, HandsOver = false });
                    return;
                }

                // A code still good to the hub's own clock gets reused.
                if (freshCode || code is null
                    || !InstallRetry.KeepsCode(
                           code.ExpiresAt,
                           settings.Now().ToUnixTimeMilliseconds() / 1000.0))
                {
                    // The old code is dropped before the fetch, so a fetch that fails or yields no
                    // line leaves none behind; the thrown error goes to the retry decision below.
                    // Expiry is compared in seconds, so 2500 ms becomes 2.5.
                    code = null;
                    JoinCode? made = (await OwnerReads.JoinCodeAsync(calls).ConfigureAwait(false)).Value;
                    if (made is null || made.Line is null || made.Code is null)
                        throw InstallError.CannotStart(
                            "The hub gave no join line. Try again.");
                    code = made;
                }

                try
                {
                    // The auth key is asked for only when a fleet client is held. A refused
                    // request goes on without a key when the join line has tags, and is rethrown
                    // as keyRefused when it has none.
                    if (settings.Tailscale.IsHeld)
                        authKey = await settings.Tailscale.AuthKeyAsync(target.Host, TailscaleApi.KeyLifeSeconds).ConfigureAwait(false);
                }
                catch (FleetKeyException exception)
                {
                    if (exception.Failure == FleetKeyFailure.FleetKeyEnded)
                        lock (gate) keyEnded = true;
                    if (NetworkSignIn.Tags(code.Line).Count == 0)
                    {
                        keyRefused = exception;
                        throw;
                    }
                }
                InstallPlan plan = InstallPlan.Join(target, code.Line, code.Code, authKey);
                // The plan's redactions are registered with the log before the installer reports
                // any step.
                log.Hide(plan.Redactions);
                Set(v => v with
                {
                    Install = v.Install with
                    {
                        Planned = plan.Steps.Select(p => p.Id).ToList()
                    }
                });
                var installer = new Installer(plan, authKey, sudo, null, null, settings.JoinClock);
                // sudo now belongs to the installer. Nulling it keeps later passes from reusing it
                // and keeps the finally below from clearing the array the installer got.
                sudo = null;
                VerifyChecklist checklist = await installer.RunAsync(
                    settings.Remote,
                    progress =>
                    {
                        // Each progress report feeds failed, which tells the retry decision which
                        // step broke, and also the log and the view.
                        failed.Note(progress);
                        if (log.Note(progress.Step, Recorded(progress.State), settings.Now()))
                            Save();
                        Set(v => v with { Install = v.Install.Reported(progress, settings.Now()) });
                    },
                    ends).ConfigureAwait(false);
                if (log.Done(settings.Now()))
                    Save();
                Set(v => v with
                {
                    Install = v.Install with { Running = false, Checklist = checklist },
                    HandsOver = true
                });
                if (name is not null)
                    note(name);
                // Leaving the loop this way is the only path to the handover below.
                break;
            }
            catch (OperationCanceledException) when (ends.IsCancellationRequested)
            {
                if (log.Cancel(settings.Now()))
                    Save();
                Set(v => v with { Install = InstallView.None, HandsOver = false });
                return;
            }
            catch (Exception fault)
            {
                InstallRetry.Stopped stopped = InstallRetry.StoppedBy(
                    fault, keyRefused is not null, authKey is null);
                // A null decision stops the run; otherwise the decision says whether to fetch a
                // fresh code and what to wait for before the next pass.
                InstallRetry? choice = InstallRetry.Decision(stopped.Stop, stopped.Cause,
                    InstallJob.Join, failed.Value, tries, stopped.NeedsNetworkKey, usedSudo);
                if (choice is null)
                {
                    // The words shown in the view are built here, while the log gets its own
                    // wording from InstallRecord.WordsOf.
                    string words = fault is InstallError error
                        ? error.Plain(target.Host)
                        : fault is OperationCanceledException
                            ? ServerCheck.Unreached(target.Host)
                            : fault.Message;

                    if (log.Stop(stopped.Stop, InstallRecord.WordsOf(fault, target.Host),
                                      stopped.Cause, stopped.NeedsNetworkKey, settings.Now()))
                        Save();
                    lock (gate)
                        stopWords = (log.Record.Id, words);
                    // AsksKey follows NeedsNetworkKey, so SendKeyAsync will take a key and then
                    // call JoinAgain because Failure is set.
                    Set(v => v with
                    {
                        Install = v.Install with
                        {
                            Running = false,
                            Failure = words,
                            NeedsNetworkKey = stopped.NeedsNetworkKey,
                            NetworkFailure = keyRefused?.Message
                        },
                        AsksKey = stopped.NeedsNetworkKey,
                        Key = KeyView.Start
                    });
                    return;
                }
                freshCode = choice.FreshCode;
                if (log.Retry(stopped.Stop, stopped.Cause))
                    Save();

                // Clears the shown steps so the next pass reports its own from scratch.
                Set(v => v with
                {
                    Install = v.Install with { Steps = [] }
                });
                try
                {
                    // Waits as the decision says, pausing 15 seconds at a time and using
                    // HubAnswersAsync to probe the hub.
                    await InstallRetry.WaitAsync(
                        choice.Waits,
                        () => settings.Pause(TimeSpan.FromSeconds(15), ends),
                        HubAnswersAsync,
                        () => ends.IsCancellationRequested)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ends.IsCancellationRequested)
                {
                    // The next pass records the cancel.
                }
            }
            tries++;
        }
        }
        finally
        {
            // Clears sudo only when it never reached an installer, for example after a cancel or a
            // failed code fetch.
            if (sudo is not null)
                Array.Clear(sudo);
        }

        // Reached only through the break, so code was set on that pass.
        await HandOverAsync(code!, name).ConfigureAwait(false);
    }

    /// One read of the hub's server list: true when the hub answered.
    private async Task<bool> HubAnswersAsync()
    {
        try
        {
            // Any HubException except NotAnAgent counts as an answer; InvalidOperationException
            // and JsonException count as none; other exceptions propagate to WaitAsync.
            await OwnerReads.ServersAsync(calls).ConfigureAwait(false);
            return true;
        }
        catch (HubException exception)
        {
            return exception.Kind != HubErrorKind.NotAnAgent;
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or System.Text.Json.JsonException)
        {
            return false;
        }
    }

    /// Reads the hub's server list until the joined server shows free, then
    /// offers it.
    private async Task HandOverAsync(JoinCode code, string? name)
    {
        try
        {
            // Starts as the given name and is replaced by the name the hub recorded, but only when
            // the hub's join state matches this code's name, kind and expiry.
            string? server = name;
            // Reads at most HandOverReads times, pausing HandOverEvery between reads. If the
            // server never shows free, give is still called with the last known name; with zero
            // reads it gets the given name straight away.
            for (int read = 0; read < settings.HandOverReads; read++)
            {
                if (read > 0)
                    await settings.Pause(
                        settings.HandOverEvery, ends).ConfigureAwait(false);
                if (!sameHub() || ends.IsCancellationRequested)
                    return;

                ServerList? list = null;
                try
                {
                    list = (await OwnerReads.ServersAsync(
                            calls).ConfigureAwait(false))
                        .Value;
                }
                catch (Exception exception)
                    when (exception is HubException or InvalidOperationException
                              or System.Text.Json.JsonException)
                {
                    // Read again on the next pass.
                }
                if (list is not null)
                {
                    // The name the hub recorded for this join's own code.
                    JoinState? joinState = list.Join;
                    // A recorded name is taken only from a join in the "joined" state.
                    if (joinState is { State: "joined" } && joinState.Server is { } recorded
                        && joinState.IsOf(code.Name, code.Kind, code.ExpiresAt))
                        server = recorded;

                    ServerEntry? own = list.Servers.FirstOrDefault(s =>
                        s.Name == server);
                    // Stops reading as soon as the entry with that name is free by
                    // AgentSetupFlow.IsFree.
                    if (own is not null && AgentSetupFlow.IsFree(own))
                        break;
                    list = null;
                }
            }

            if (server is not null && sameHub() && !ends.IsCancellationRequested)
                await give(server, ends).ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is not OutOfMemoryException)
        {
            // A handover that could not be given is not the install's failure:
            // the machine is still joined.
        }
        finally
        {
            // Whatever happened, the remembered run is dropped, provider work is cut, and the view
            // returns to the first page.
            lock (gate)
                joined = null;

            cloud.Cancel();
            Set(v => v with { HandsOver = false, Install = InstallView.None, Provider = null });
        }
    }

    private static RecordStepState Recorded(ProgressState state) => state switch
    {
        ProgressState.Done => RecordStepState.Done,
        ProgressState.Failed => RecordStepState.Failed,
        _ => RecordStepState.Running
    };

    /// While this step is on its first page: a server online on this
    /// computer's network and free on the hub starts its join, and one whose
    /// last join stopped shows that stop instead.
    internal async Task OpenedAsync(FirstRunServer server, string agent, ServerList list, Action starts,
                                    CancellationToken cancel)
    {
        // Acts only while the view is on the first page.
        if (list is null || !OnFirstPage)
            return;
        ServerEntry? listed = Listed(list, server.Name);
        // A server the hub lists is skipped when it does not take this agent first or its reason
        // mentions busy; an unlisted server goes on to the network check.
        if (listed is not null && (!list.TakesFirst(agent, listed.Name) || listed.Why.Contains("busy")))
            return;
        string? status = await settings.Status(cancel).ConfigureAwait(false);
        // The device must be online with the same name, compared case-insensitively, and exactly
        // the same address.
        if (!PcNetwork.Devices(status ?? "{}").Any(d =>
                d.Online && string.Equals(d.Name, server.Name, StringComparison.OrdinalIgnoreCase)
                && d.Address == server.Address))
            return;
        // Checked again after the await, since the page may have changed while the status was
        // read.
        if (!OnFirstPage)
            return;
        InstallRecord? newest = NewestJoin(server);
        if (newest is { Runs: true })
            return;
        // A server already tried whose last join stopped or was interrupted shows that stop; any
        // other server starts a join as root on port 22.
        if (server.Tried && newest is { Outcome: InstallOutcome.Stopped or InstallOutcome.Interrupted })
            ShowStop(server, newest);
        else if (Join(new InstallTarget(server.Address, "root", 22, false), server.Name))
            starts();
    }

    /// <summary>
    /// Takes the first record All returns that is a join to this hub at the server's address; a
    /// record with no server name matches any name at that address.
    /// </summary>
    private InstallRecord? NewestJoin(FirstRunServer server) =>
        settings.Records.Installs.All().FirstOrDefault(r =>
            r.Kind == InstallKind.Join && r.Hub == hub && r.Host == server.Address
            && (r.Server is null || string.Equals(r.Server, server.Name, StringComparison.OrdinalIgnoreCase)));

    private void ShowStop(FirstRunServer server, InstallRecord stopped)
    {
        string words;
        lock (gate)
        {
            // Remembered so that JoinAgain, or a key made later, can rerun this join.
            joined = (new InstallTarget(server.Address, "root", 22, false), server.Name);
            // Prefers the wording kept for this same record, then the record's own words, and
            // finally a wording built from the step where it stopped.
            words = stopWords is { } kept && kept.Item1 == stopped.Id
                ? kept.Item2
                : stopped.Says ?? StoppedAt(server, stopped);
        }
        Set(v => v with
        {
            Install = InstallView.None with
            {
                Failure = words,
                Server = server.Name,
                JoinHub = hub,
                NeedsNetworkKey = stopped.WaitsForNetwork
            },
            AsksKey = stopped.WaitsForNetwork,
            Key = KeyView.Start,
            HandsOver = false
        });
    }

    private static string StoppedAt(FirstRunServer server, InstallRecord stopped)
    {
        // The plan is rebuilt with an empty line and code only to read its step titles; when no
        // step matches, the first step is used.
        IReadOnlyList<InstallStep> steps =
            InstallPlan.Join(new InstallTarget(server.Address, "root", 22, false), "", "", null).Steps;
        InstallStep step = steps.FirstOrDefault(s =>
            stopped.StoppedAt is { } at && InstallStepIds.Named(s.Id) == at) ?? steps[0];
        return InstallError.StoppedAt(step.Title);
    }

    private bool OnFirstPage =>
        Now is { Runs: false, ChoseVps: false, Provider: null, Install: { Failure: null } };

    /// Reaching the step again: the provider page resets.
    internal void NewVisit()
    {
        // Does nothing while Now.Runs is true; otherwise cuts provider work and clears every
        // choice made on the provider page.
        if (Now.Runs)
            return;
        cloud.Cancel();
        Set(v => v with
        {
            ChoseVps = false,
            Provider = null,
            AsksKey = false,
            Key = KeyView.Start,
            Install = InstallView.None
        });
    }

    private static ServerEntry? Listed(ServerList list, string name) =>
        list.Servers.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// Leaves the provider page or a stopped run's page for the first page,
    /// or the first page for the launcher.
    public void Back()
    {
        AgentServerView before = Now;
        if (before.Runs)
            return;
        cloud.Cancel();
        // Leaving a provider, a stopped run or the key page goes back to the first page; from the
        // first page, only ChoseVps is cleared.
        if (before is not { Provider: null, Install.Failure: null, AsksKey: false })
            Set(v => v with { Provider = null, AsksKey = false, Key = KeyView.Start,
                              Install = InstallView.None });
        else
            Set(v => v with { ChoseVps = false });
    }
}
