namespace Valberix.Setup.Servers;

using System.Globalization;
using System.Security.Cryptography;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Remote;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;
using Valberix.Setup.RootJobs;

/// <summary>
/// A machine's own page as one object: how it checks out, which connection the owner wants,
/// what it last found, and the one operation allowed to run against it. Check, Restart and
/// Update each use one connection per run, and while one of them is running no other can
/// start. What it found is kept per machine, so coming back shows what was last found before
/// anything runs again.
///
/// The page writes the connection fields, and runs report their progress from elsewhere, so
/// every piece of state is taken under <see cref="gate"/>: a run works from a snapshot of
/// the fields, not from the object.
/// </summary>
public sealed class ServerOpsModel {
    readonly object gate = new();
    readonly Remote.IRemote remote;
    readonly KeptConnections? keptConnections;
    readonly ServerChecksStore? checksStore;
    readonly InstallerClock clock;
    readonly ServerCheck.PolicyPlace? policy;
    MachineCheckout kind;
    bool linux;
    string host = "";
    string user = "";
    string port = "22";
    VerifyChecklist? checks;
    MachineOps ops;
    string? failure, updateFailure;
    bool asksForTheMachine;
    MachineReach? fleetReach;
    bool fleetHasNoConnection;
    bool lookedNow, settled;
    ReachSource source;
    LoginPromptKind loginNeeded;
    string? portGivenFor;
    bool typedPort;
    string? recordPort, recordUser;
    long connectionVersion;

    /// <summary>Raised whenever what the page shows would change — also from a running operation.</summary>
    public event EventHandler? Changed;

    /// <param name="kind">How this machine checks out today.</param>
    /// <param name="remote">The connection the runs ride.</param>
    /// <param name="keptConnections">
    /// Where the connection last used for this machine is kept — read at open.
    /// </param>
    public ServerOpsModel(
        string machine,
        Uri hub,
        MachineCheckout kind,
        Remote.IRemote remote,
        bool linux = false,
        KeptConnections? keptConnections = null,
        ServerChecksStore? checksStore = null,
        InstallerClock? clock = null,
        ServerCheck.PolicyPlace? policy = null,
        Valberix.Owner.Reads.ServerEntry? server = null) {
        ArgumentException.ThrowIfNullOrEmpty(machine);
        ArgumentNullException.ThrowIfNull(hub);
        ArgumentNullException.ThrowIfNull(remote);
        Machine = machine;
        Hub = hub;
        this.kind = kind;
        this.linux = linux;
        this.remote = remote;
        this.keptConnections = keptConnections;
        this.checksStore = checksStore;
        this.clock = clock ?? InstallerClock.System;
        this.policy = policy;
        checks = checksStore?.Read(machine, hub);
        // With a server row the kept connection is looked up by that row, otherwise by machine
        // name.
        InstallTarget? kept = server != null
            ? keptConnections?.Of(server, hub)
            : keptConnections?.Target(machine, hub);
        if (kept != null) {
            host = kept.Host;
            user = kept.User;
            port = kept.Port.ToString(CultureInfo.InvariantCulture);
            portGivenFor = kept.PortGivenFor;
            // recordPort holds the port only when it was not the owner's own choice;
            // BuildTargetLocked compares typed ports against it.
            if (!kept.Remote.PortIsOwners) recordPort = port;
            // A kept connection counts as settled, so a fleet record arriving later does not
            // replace it.
            settled = true;
            source = ReachSource.Kept;
        }
    }

    public string Machine { get; }

    public Uri Hub { get; }

    public MachineCheckout Kind {
        get { lock (gate) return kind; }
        set {
            lock (gate) kind = value;
            Notify();
        }
    }

    public bool Linux {
        get { lock (gate) return linux; }
        set {
            lock (gate) linux = value;
            Notify();
        }
    }

    public bool MacServer {
        // Any machine not marked Linux is taken as a Mac.
        get { lock (gate) return !linux; }
    }

    public string Host {
        get { lock (gate) return host; }
        set {
            lock (gate) {
                host = value ?? "";
                // An edit clears any pending sign-in prompt, which was about the old connection.
                loginNeeded = LoginPromptKind.None;
                // Source turns to OwnerEntered only while asking or unsettled; editing a settled
                // connection keeps its source.
                if (asksForTheMachine || !settled) source = ReachSource.OwnerEntered;
                connectionVersion++;
            }
            Notify();
        }
    }

    public string User {
        get { lock (gate) return user; }
        set {
            lock (gate) {
                user = value ?? "";
                loginNeeded = LoginPromptKind.None;
                if (asksForTheMachine || !settled) source = ReachSource.OwnerEntered;
                connectionVersion++;
            }
            Notify();
        }
    }

    public string Port {
        get { lock (gate) return port; }
    }

    public bool AsksForTheMachine {
        get { lock (gate) return asksForTheMachine; }
        set {
            lock (gate) {
                asksForTheMachine = value;
                connectionVersion++;
            }
            Notify();
        }
    }

    public VerifyChecklist? Checks {
        get { lock (gate) return checks; }
    }

    public ServerOp RunningOp {
        get { lock (gate) return ops.Current; }
    }

    public bool Busy {
        get { lock (gate) return ops.Busy; }
    }

    public bool Reading {
        get { lock (gate) return ops.Current is ServerOp.Checking; }
    }

    public string? Restarting {
        get { lock (gate) return ops.Current is ServerOp.Restarting r ? r.Says : null; }
    }

    public double? RestartedAt {
        get { lock (gate) return ops.RestartedAt; }
    }

    /// <summary>What Update says while it runs.</summary>
    public string? Updating {
        get { lock (gate) return ops.Current is ServerOp.Updating u ? u.Says : null; }
    }

    public double? UpdatedAt {
        get { lock (gate) return ops.UpdatedAt; }
    }

    /// <summary>The last failure; cleared when a run other than Update starts.</summary>
    public string? Failure {
        get { lock (gate) return failure; }
    }

    /// <summary>Update's own failure, kept apart from <see cref="Failure"/>.</summary>
    public string? UpdateFailure {
        get { lock (gate) return updateFailure; }
        set {
            lock (gate) updateFailure = value;
            Notify();
        }
    }

    public MachineReach? FleetReach {
        get { lock (gate) return fleetReach; }
    }

    public bool FleetHasNoConnection {
        get { lock (gate) return fleetHasNoConnection; }
    }

    public bool LookedNow {
        get { lock (gate) return lookedNow; }
    }

    public LoginPromptKind LoginNeeded {
        get { lock (gate) return loginNeeded; }
    }

    /// <summary>A sign-in was asked for and not yet given.</summary>
    public bool NeedsLogin {
        get { lock (gate) return loginNeeded != LoginPromptKind.None; }
    }

    /// <summary>Whether the page should ask which port, going by the failures alone.</summary>
    public bool NeedsPort => PortStepIsDue(null);

    /// <summary>The target built from the fields as they stand.</summary>
    public InstallTarget Target {
        get { lock (gate) return BuildTargetLocked(); }
    }

    public HostKeyRule HostKeyRule {
        get { lock (gate) return ServerOps.HostKeyRuleFor(BuildTargetLocked(), linux); }
    }

    public bool AsksForItsPort {
        get { lock (gate) return ServerOps.AsksForItsPort(BuildTargetLocked()); }
    }

    public string ConnectionWords => Resolution.ConnectionWords;

    public bool OffersAnotherConnection {
        // Another connection is offered only when not already asking, and something failed or the
        // fields do not form a valid target.
        get { lock (gate) return !asksForTheMachine && (failure != null || !BuildTargetLocked().IsValid); }
    }

    public ReachResolution Resolution {
        get {
            lock (gate) {
                InstallTarget target = BuildTargetLocked();
                // Asking means the owner entered it. Otherwise the known source is used, and with
                // none a valid target counts as entered.
                ReachSource used = asksForTheMachine ? ReachSource.OwnerEntered
                    : source != ReachSource.None ? source
                    : target.IsValid ? ReachSource.OwnerEntered
                    : ReachSource.None;
                return ReachResolution.Build(Machine, target, used, linux, KeepsLocked(target), fleetHasNoConnection);
            }
        }
    }

    public bool Keeps(InstallTarget target) {
        ArgumentNullException.ThrowIfNull(target);
        lock (gate) return KeepsLocked(target);
    }

    /// <summary>The port as the owner typed it.</summary>
    public void TypedPort(string value) {
        lock (gate) {
            typedPort = true;
            port = value ?? "";
            loginNeeded = LoginPromptKind.None;
            if (asksForTheMachine || !settled) source = ReachSource.OwnerEntered;
            connectionVersion++;
        }
        Notify();
    }

    /// <summary>Ask the owner for the connection; a port that has to be asked for is emptied first.</summary>
    public void AskForTheConnection() {
        lock (gate) {
            // The port is emptied only when the target asks for it, together with the record port
            // and typed flag, so the owner supplies it afresh.
            if (ServerOps.AsksForItsPort(BuildTargetLocked())) {
                port = "";
                recordPort = null;
                typedPort = false;
            }
            asksForTheMachine = true;
            loginNeeded = LoginPromptKind.None;
            connectionVersion++;
        }
        Notify();
    }

    /// <summary>
    /// What the fleet says this machine is. Its address is taken unless the owner is being
    /// asked for the machine; its record is taken only while nothing is settled and the owner
    /// has entered nothing.
    /// </summary>
    public void FleetSays(MachineReach? reach, string? address = null) {
        lock (gate) {
            // While the owner is being asked for the machine, the fleet's address is ignored.
            if (!asksForTheMachine) {
                InstallTarget current = BuildTargetLocked();
                InstallTarget adopted = new MachineReach(reach?.Address ?? address, null, null).Reaching(current);
                // Only a changed host counts. The typed-port flag drops and the version is bumped,
                // so a run begun before it does not settle.
                if (!string.Equals(adopted.Host, current.Host, StringComparison.Ordinal)) {
                    host = adopted.Host;
                    typedPort = false;
                    if (!adopted.Remote.PortIsOwners) recordPort = port.Trim();
                    connectionVersion++;
                }
            }
            if (reach != null) {
                fleetReach = reach;
                // A reach with no record means the fleet holds no connection for this machine.
                fleetHasNoConnection = reach.OnRecord == null;
                // The record is taken at most once: it settles the fields, so later records are
                // ignored.
                if (!settled && !asksForTheMachine && source != ReachSource.OwnerEntered
                    && reach.OnRecord is (string recordedHost, string recordedUser, int recordedPort)) {
                    settled = true;
                    host = recordedHost;
                    user = recordedUser;
                    port = recordedPort.ToString(CultureInfo.InvariantCulture);
                    portGivenFor = null;
                    typedPort = false;
                    recordPort = port;
                    recordUser = user;
                    source = ReachSource.FleetRecord;
                    connectionVersion++;
                }
            }
        }
        Notify();
    }

    /// <summary>
    /// The fleet's row for this server: its checkout and platform are refreshed, then its
    /// record and address are taken as above. <paramref name="readings"/> is where checkout
    /// and platform come from when the row itself has none.
    /// </summary>
    public void FleetSays(ServerEntry server, IReadOnlyList<MachineAccess>? machines = null, Func<Valberix.Setup.RootJobs.OwnServer>? own = null, IReadOnlyList<MachineStatus>? readings = null) {
        ArgumentNullException.ThrowIfNull(server);
        UpdateServer(server, readings);
        FleetSays(ReachResolution.HeldRecord(server, machines, own), server.Address);
    }

    /// <summary>Takes the checkout and platform from the server row and its readings.</summary>
    public void UpdateServer(ServerEntry server, IReadOnlyList<MachineStatus>? readings = null) {
        ArgumentNullException.ThrowIfNull(server);
        MachineCheckout checkout = ServerOps.CheckoutOf(server, readings);
        bool looksLinux = ServerOps.ReportsLinux(server, readings);
        lock (gate) {
            kind = checkout;
            linux = looksLinux;
        }
        Notify();
    }

    /// <summary>The "Use this connection" action — the host, user and port the fleet has on record.</summary>
    public void UseTheFleetsConnection() {
        lock (gate) {
            // Without a record on file this does nothing and notifies no one.
            if (fleetReach?.OnRecord is not (string recordedHost, string recordedUser, int recordedPort)) return;
            host = recordedHost;
            user = recordedUser;
            port = recordedPort.ToString(CultureInfo.InvariantCulture);
            portGivenFor = null;
            typedPort = false;
            recordPort = port;
            recordUser = user;
            asksForTheMachine = false;
            source = ReachSource.FleetRecord;
            loginNeeded = LoginPromptKind.None;
            connectionVersion++;
        }
        Notify();
    }

    /// <summary>Whether the page should ask which port: the target asks for its port, and a failure or a vault stop names it.</summary>
    public bool PortStepIsDue(IEnumerable<string>? vaultStops = null) {
        string byHost, byMachine;
        string? fail, update;
        // The texts are copied under the gate and matched outside it, so vaultStops is never
        // enumerated while the gate is held.
        lock (gate) {
            InstallTarget target = BuildTargetLocked();
            if (!ServerOps.AsksForItsPort(target)) return false;
            byHost = ServerOps.TypeItsPort(target.Host);
            byMachine = ServerOps.TypeItsPort(Machine);
            fail = failure;
            update = updateFailure;
        }
        // A stop asks for the port when it contains the type-its-port text for either the host or
        // the machine name.
        bool Asks(string? stop) => stop != null && (stop.Contains(byHost, StringComparison.Ordinal) || stop.Contains(byMachine, StringComparison.Ordinal));
        if (Asks(fail) || Asks(update)) return true;
        return vaultStops != null && vaultStops.Any(Asks);
    }

    /// <summary>A problem the page found itself, reported like a run's.</summary>
    public void Problem(string says) {
        ArgumentNullException.ThrowIfNull(says);
        lock (gate) ProblemLocked(says);
        Notify();
    }

    /// <summary>
    /// One connection, one check. Returns false when an operation was already running or the
    /// target is not valid — no second connection against the machine at once.
    /// </summary>
    public Task<bool> CheckAsync(CancellationToken cancel = default) {
        if (!TryBegin(ServerOp.Checking.Instance, out RunSnapshot snapshot)) return Task.FromResult(false);
        return RunPlanAsync(static (target, kind) => InstallPlan.Check(target, kind), snapshot, cancel);
    }

    /// <summary>One connection, one restart. On success the checklist is reported like any other result; on failure the reason is the one written down.</summary>
    public Task<bool> RestartAsync(CancellationToken cancel = default) {
        var operation = new ServerOp.Restarting($"Restarting {Machine}…");
        if (!TryBegin(operation, out RunSnapshot snapshot)) return Task.FromResult(false);
        return RunPlanAsync(static (target, kind) => InstallPlan.Restart(target, kind), snapshot, cancel);
    }

    /// <summary>
    /// One connection, one update. <paramref name="label"/> is whose server it is called; by
    /// default the agent's name, capitalized.
    /// </summary>
    public Task<bool> UpdateAsync(string agent, string? label = null, CancellationToken cancel = default) {
        // A missing or non-server agent is refused before anything is begun or changed.
        if (string.IsNullOrEmpty(agent) || !ServerNames.IsServer(agent)) return Task.FromResult(false);
        string who = label ?? AgentBook.Capitalized(agent);
        var operation = new ServerOp.Updating(agent, $"Updating Valberix on {who}'s server…");
        if (!TryBegin(operation, out RunSnapshot snapshot)) return Task.FromResult(false);
        return RunPlanAsync((target, kind) => InstallPlan.Update(target, kind, agent, who), snapshot, cancel);
    }

    /// <summary>
    /// The first login, carrying a password, under the host key rule of
    /// <see cref="ServerOps"/>. A sudo password is asked for when the last attempt said so.
    /// </summary>
    public async Task<bool> EnrollWithPasswordAsync(char[] password, string appPublicLine, CancellationToken cancel = default) {
        // run stays 0 until TryBegin succeeds. The catch and finally use that to record a problem
        // and end the run only when one was begun.
        int run = 0;
        try {
            // Arguments are checked inside the try so the finally clears the password even when
            // they are rejected. ArgumentException, like cancellation, still reaches the caller.
            ArgumentNullException.ThrowIfNull(password);
            ArgumentException.ThrowIfNullOrEmpty(appPublicLine);
            LoginPromptKind priorLogin = LoginNeeded;
            // The password goes to sudo only when the last prompt asked for a sudo password;
            // otherwise it is the login password.
            ServerCheck.PasswordNeed need = priorLogin == LoginPromptKind.SudoPassword ? ServerCheck.PasswordNeed.Sudo : ServerCheck.PasswordNeed.Ssh;
            if (!TryBegin(ServerOp.Checking.Instance, out RunSnapshot snapshot)) return false;
            run = snapshot.Run;
            Notify();
            HostKeyRule hostKeyRule = ServerOps.HostKeyRuleFor(snapshot.Target, snapshot.Linux);
            var guarded = new GuardedRemote(remote, hostKeyRule);
            PasswordOnce.Outcome outcome = await PasswordOnce.RunAsync(guarded, snapshot.Target, need, password, appPublicLine, cancel).ConfigureAwait(false);
            // With no earlier prompt, a refused key falls back to asking for a password or a key.
            return ApplyEnrollmentOutcome(outcome, guarded, snapshot.Target, need == ServerCheck.PasswordNeed.Sudo, priorLogin == LoginPromptKind.None ? LoginPromptKind.PasswordOrKey : priorLogin);
        } catch (OperationCanceledException) {
            throw;
        } catch (ArgumentException) {
            throw;
        } catch (Exception error) when (error is not OutOfMemoryException) {
            if (run != 0) lock (gate) ProblemLocked(error.Message);
            return false;
        } finally {
            // The password is cleared whatever happened; nothing keeps it.
            if (password != null) Array.Clear(password);
            if (run != 0) {
                lock (gate) ops.End(run, ok: false, Now());
                Notify();
            }
        }
    }

    /// <summary>
    /// The first login with a key the owner holds, run under the host key rule of
    /// <see cref="ServerOps"/>. <paramref name="sudoPassword"/> is the optional sudo password,
    /// taken separately. Key and password are cleared whatever happens.
    /// </summary>
    public async Task<bool> EnrollWithKeyAsync(RemoteLogin.KeyOnce key, char[]? sudoPassword, string appPublicLine, CancellationToken cancel = default) {
        int run = 0;
        try {
            ArgumentNullException.ThrowIfNull(key);
            ArgumentException.ThrowIfNullOrEmpty(appPublicLine);
            LoginPromptKind priorLogin = LoginNeeded;
            if (!TryBegin(ServerOp.Checking.Instance, out RunSnapshot snapshot)) return false;
            run = snapshot.Run;
            Notify();
            HostKeyRule hostKeyRule = ServerOps.HostKeyRuleFor(snapshot.Target, snapshot.Linux);
            var guarded = new GuardedRemote(remote, hostKeyRule);
            PasswordOnce.Outcome outcome = await PasswordOnce.KeyAsync(guarded, snapshot.Target, key, sudoPassword, appPublicLine, cancel).ConfigureAwait(false);
            // Only a non-empty sudo password counts as given.
            return ApplyEnrollmentOutcome(outcome, guarded, snapshot.Target, sudoGiven: sudoPassword is { Length: > 0 }, priorLogin == LoginPromptKind.None ? LoginPromptKind.KeysOnly : priorLogin);
        } catch (OperationCanceledException) {
            throw;
        } catch (ArgumentException) {
            throw;
        } catch (Exception error) when (error is not OutOfMemoryException) {
            if (run != 0) lock (gate) ProblemLocked(error.Message);
            return false;
        } finally {
            // ClearKey also clears the sudo password, so without a key only the sudo password is
            // left to clear.
            if (key != null) ClearKey(key, sudoPassword);
            else if (sudoPassword != null) Array.Clear(sudoPassword);
            if (run != 0) {
                lock (gate) ops.End(run, ok: false, Now());
                Notify();
            }
        }
    }

    /// <summary>The one run driver — <see cref="CheckAsync"/>, <see cref="RestartAsync"/>, <see cref="UpdateAsync"/>.</summary>
    async Task<bool> RunPlanAsync(
        Func<InstallTarget, MachineCheckout, InstallPlan> makePlan,
        RunSnapshot started,
        CancellationToken cancel) {
        // ok is read by the finally, which ends the run on every path, cancellation included.
        bool ok = false;
        int stepOrder = 0;
        try {
            Notify();
            InstallPlan plan = makePlan(started.Target, started.Kind);
            HostKeyRule hostKeyRule = ServerOps.HostKeyRuleFor(started.Target, started.Linux);
            var guarded = new GuardedRemote(remote, hostKeyRule);
            var installer = new Installer(plan, null, null, null, null, clock, null, false, policy);
            try {
                // Progress may arrive on other threads. Only Running reports are shown, each
                // tagged with this run and a rising order taken with Interlocked. Notify fires
                // only when ops.Step returns true.
                VerifyChecklist checklist = await installer.RunAsync(guarded, progress => {
                    if (progress.State != ProgressState.Running) return;
                    int order = Interlocked.Increment(ref stepOrder);
                    bool notify = false;
                    lock (gate) notify = ops.Step(progress.Says, started.Run, order);
                    if (notify) Notify();
                }, cancel).ConfigureAwait(false);
                ok = true;
                lock (gate) {
                    // The checklist and lookedNow are taken whatever the version, since they
                    // describe what the machine itself reported.
                    checks = checklist;
                    lookedNow = true;
                    loginNeeded = LoginPromptKind.None;
                    // Every edit to host, user, port or asking bumps connectionVersion. A finished
                    // run settles the fields only if they still describe what it connected to, so
                    // an edit made during the run is left to stand.
                    if (connectionVersion == started.ConnectionVersion) {
                        asksForTheMachine = false;
                        settled = true;
                        portGivenFor = started.Target.PortGivenFor;
                        typedPort = false;
                        // A port the owner chose has worked, so there is no record port left to
                        // compare typed ports against.
                        if (started.Target.Remote.PortIsOwners) recordPort = null;
                        if (started.MayKeep) source = ReachSource.Kept;
                        else if (source == ReachSource.None) source = ReachSource.OwnerEntered;
                    }
                }
                // Saving and remembering happen outside the gate. MayKeep was decided when the run
                // began, not from the fields as they stand now.
                checksStore?.Save(checklist, Machine, Hub);
                if (started.MayKeep) keptConnections?.Remember(started.Target, Machine, Hub);
                return true;
            } catch (InstallError error) {
                // The guarded remote's last failure, offered login ways and sudo hint shape both
                // the message and the sign-in prompt.
                var (says, fix) = FormatFailure(error, started.Target, guarded.LastFailure, guarded.LastLoginWays, guarded.LastSudoPasswordRequired);
                lock (gate) {
                    loginNeeded = fix;
                    ProblemLocked(says);
                }
                return false;
            }
        } catch (OperationCanceledException) {
            throw;
        } catch (Exception error) when (error is not OutOfMemoryException) {
            lock (gate) ProblemLocked(error.Message);
            return false;
        } finally {
            // The run ends only after any problem was recorded, so ProblemLocked still saw the
            // running operation and an Update failure went to UpdateFailure.
            lock (gate) ops.End(started.Run, ok, Now());
            Notify();
        }
    }

    /// <summary>
    /// Turns an enrollment outcome into Failure and the sign-in prompt. It returns true only for
    /// Ready without KeepsPassword.
    /// </summary>
    bool ApplyEnrollmentOutcome(PasswordOnce.Outcome outcome, GuardedRemote guarded, InstallTarget target, bool sudoGiven, LoginPromptKind fallbackLogin) {
        switch (outcome) {
            // A Ready that keeps the password is reported as sudo wanting a password and counts as
            // failed.
            case PasswordOnce.Outcome.Ready ready when ready.KeepsPassword:
                lock (gate) {
                    loginNeeded = LoginPromptKind.None;
                    ProblemLocked(ServerOps.SudoRequiresPassword(target.User, target.Host));
                }
                return false;
            case PasswordOnce.Outcome.Ready:
                lock (gate) {
                    loginNeeded = LoginPromptKind.None;
                    failure = null;
                }
                return true;
            case PasswordOnce.Outcome.Refused refused:
                lock (gate) {
                    // Checked in order: host key, keys only, refused key, then any other remote
                    // failure. Only with no remote failure is the refusal text matched against the
                    // sudo messages.
                    if (guarded.LastFailure is RemoteFailure.HostKeyChanged or RemoteFailure.HostKeyUnknown) {
                        loginNeeded = LoginPromptKind.None;
                        ProblemLocked(FormatHostKeyFailure(target, guarded.LastFailure.Value));
                    } else if (guarded.LastFailure == RemoteFailure.LoginNotOffered) {
                        loginNeeded = LoginPromptKind.KeysOnly;
                        ProblemLocked(ServerCheck.KeysOnly(target.Host));
                    } else if (guarded.LastFailure == RemoteFailure.LoginRefused) {
                        // A refused key falls back to the prompt shown before, or to the kind of
                        // sign-in just tried.
                        loginNeeded = fallbackLogin;
                        ProblemLocked(refused.Says);
                    } else if (guarded.LastFailure is { } other) {
                        loginNeeded = LoginPromptKind.None;
                        ProblemLocked(ServerCheck.Failed(target.Host, target.Port, target.User, other, new RemoteLogin.AppKey(), false, policy));
                    } else if (refused.Says == PasswordOnce.SudoRefused(target.Host)) {
                        loginNeeded = LoginPromptKind.SudoPassword;
                        ProblemLocked(refused.Says);
                    } else if (!sudoGiven && target.User != "root" && refused.Says == ServerCheck.NotRoot(target.User)) {
                        loginNeeded = LoginPromptKind.SudoPassword;
                        ProblemLocked(InstallError.NeedsPassword(ServerCheck.PasswordNeed.Sudo).Description);
                    } else {
                        ProblemLocked(refused.Says);
                    }
                }
                return false;
        }
        return false;
    }

    (string Says, LoginPromptKind Fix) FormatFailure(
        InstallError error,
        InstallTarget target,
        RemoteFailure? remoteFailure,
        IReadOnlyList<string> loginWays,
        bool sudoPasswordRequired) {
        // Order matters here. A timeout of the run wins, then a failure the error carries, and the
        // remote's own last failure is used only when no checklist came back.
        if (error.Kind == InstallErrorKind.TimedOut) return (error.Description, LoginPromptKind.None);
        RemoteFailure? failure = error.Failure ?? (error.Kind == InstallErrorKind.NoChecklist ? remoteFailure : null);
        if (failure is RemoteFailure.HostKeyChanged or RemoteFailure.HostKeyUnknown) {
            return (FormatHostKeyFailure(target, failure.Value), LoginPromptKind.None);
        }
        if (failure == RemoteFailure.LoginRefused) {
            // A refused key asks for a password or a key when the server offers password login,
            // and for keys only otherwise.
            LoginPromptKind asked = ServerCheck.TakesPassword(loginWays) ? LoginPromptKind.PasswordOrKey : LoginPromptKind.KeysOnly;
            return (asked == LoginPromptKind.KeysOnly ? ServerCheck.KeysOnly(target.Host) : ServerCheck.KeyRefused(target.Host), asked);
        }
        if (failure == RemoteFailure.LoginNotOffered) return (ServerCheck.KeysOnly(target.Host), LoginPromptKind.KeysOnly);
        if (failure == RemoteFailure.TimedOut) return (InstallError.TimedOut("Check the server").Description, LoginPromptKind.None);
        if (failure is { } typed) return (ServerCheck.Failed(target.Host, target.Port, target.User, typed, new RemoteLogin.AppKey(), false, policy), LoginPromptKind.None);
        // Sudo is blamed only when the target becomes root. && binds before ||, so either a step
        // or missing checklist while the remote saw the sudo text, or that text in the error
        // itself, is enough.
        if (target.BecomeRoot && ((error.Kind is InstallErrorKind.Step or InstallErrorKind.NoChecklist) && sudoPasswordRequired || error.Says?.Contains("sudo: a password is required", StringComparison.OrdinalIgnoreCase) == true))
            return (InstallError.NeedsPassword(ServerCheck.PasswordNeed.Sudo).Description, LoginPromptKind.SudoPassword);
        return (error.Description, LoginPromptKind.None);
    }

    /// <summary>The host-key failure, or the request to type the port where the target asks for it.</summary>
    static string FormatHostKeyFailure(InstallTarget target, RemoteFailure failure) {
        // Where the target asks for its port, a host-key failure is told as the request to type
        // the port; that text is what PortStepIsDue looks for.
        if (ServerOps.AsksForItsPort(target)) return ServerOps.TypeItsPort(target.Host);
        return failure == RemoteFailure.HostKeyChanged
            ? ServerCheck.HostKeyChanged(target.Host, firstRun: false)
            : ServerCheck.HostKeyUnknown(target.Host, firstRun: false);
    }

    bool TryBegin(ServerOp operation, out RunSnapshot snapshot) {
        bool invalid = false;
        lock (gate) {
            snapshot = default;
            InstallTarget target = BuildTargetLocked();
            // Busy is checked before validity, so an attempt during a run neither starts nor
            // overwrites that run's failure text.
            if (ops.Busy) return false;
            // An invalid target records its problem and notifies, but begins nothing.
            if (!target.IsValid) {
                failure = target.Problem;
                invalid = true;
            } else if (ops.Begin(operation) is int run) {
                snapshot = new RunSnapshot(run, target, kind, linux, KeepsLocked(target), connectionVersion);
                // Update clears only its own failure and the other runs clear only Failure, so
                // each message survives the other kind of run.
                if (operation is ServerOp.Updating) updateFailure = null;
                else failure = null;
                loginNeeded = LoginPromptKind.None;
                return true;
            }
        }
        // Notify runs outside the gate, as everywhere here, so handlers never run while it is
        // held.
        if (invalid) Notify();
        return false;
    }

    InstallTarget BuildTargetLocked() {
        string trimmedHost = host.Trim();
        string trimmedUser = user.Trim();
        string trimmedPort = port.Trim();
        // An empty port means 22, and text that is not a whole number becomes 0. " 2222 " gives
        // 2222 and "22a" gives 0.
        int portNumber = trimmedPort.Length == 0 ? 22
            : ServerCheck.WholeNumber(trimmedPort, out int parsed) ? parsed : 0;
        // PortGivenFor names the host a port was typed for. It does so only while the connection
        // is being entered, the port is non-empty, it differs from the record port and a host is
        // set; otherwise the earlier value stands. Typing 2222 for host "a" with record port "22"
        // gives "a".
        string? givenFor = (asksForTheMachine || !settled) && typedPort
            ? (trimmedPort.Length > 0 && !ServerOps.SamePort(trimmedPort, recordPort) && trimmedHost.Length > 0 ? trimmedHost : portGivenFor)
            : portGivenFor;
        // Any user other than exactly "root" after trimming becomes root through sudo.
        return new InstallTarget(trimmedHost, trimmedUser, portNumber, trimmedUser != "root") { PortGivenFor = givenFor };
    }

    bool KeepsLocked(InstallTarget target) => ServerOps.Keeps(target, recordUser);

    void ProblemLocked(string says) {
        // While Update runs, problems go to UpdateFailure so Failure keeps the last check or
        // restart message.
        if (ops.Current is ServerOp.Updating) {
            updateFailure = says;
            return;
        }
        failure = says;
    }

    /// <summary>
    /// Unix time in seconds as a double: 1,500 ms gives 1.5.
    /// </summary>
    double Now() => clock.Now.ToUnixTimeMilliseconds() / 1000d;

    void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    static void ClearKey(RemoteLogin.KeyOnce key, char[]? sudoPassword) {
        if (key.KeyFile != null) CryptographicOperations.ZeroMemory(key.KeyFile);
        if (key.Passphrase != null) Array.Clear(key.Passphrase);
        if (sudoPassword != null) Array.Clear(sudoPassword);
    }

    readonly record struct RunSnapshot(
        int Run,
        InstallTarget Target,
        MachineCheckout Kind,
        bool Linux,
        bool MayKeep,
        long ConnectionVersion);

    /// <summary>
    /// An <see cref="Remote.IRemote"/> the host key rule is clamped onto, with what its last
    /// call failed on remembered — the failure, the login ways offered, and whether sudo
    /// wanted a password. Any secret the call's login carried is cleared once the call is done.
    /// </summary>
    sealed class GuardedRemote : Remote.IRemote, IAsyncDisposable {
        readonly object lockObject = new();
        Remote.IRemote inner;
        HostKeyRule hostKeyRule;
        RemoteFailure? lastFailure;
        IReadOnlyList<string>? lastLoginWays;
        bool lastSudoPasswordRequired;

        public GuardedRemote(Remote.IRemote inner, HostKeyRule hostKeyRule) {
            this.inner = inner;
            this.hostKeyRule = hostKeyRule;
        }

        public RemoteFailure? LastFailure {
            get { lock (lockObject) return lastFailure; }
        }

        public IReadOnlyList<string>? LastLoginWays {
            get { lock (lockObject) return lastLoginWays; }
        }

        public bool LastSudoPasswordRequired {
            get { lock (lockObject) return lastSudoPasswordRequired; }
        }

        public async Task<RemoteResult> RunAsync(RemoteCall call, Action<string>? line, CancellationToken cancel) {
            // The remembered values are reset for every call, so they always describe the latest
            // call rather than an earlier one.
            lock (lockObject) {
                lastFailure = null;
                lastLoginWays = null;
                lastSudoPasswordRequired = false;
            }
            try {
                // The host key rule replaces whatever the call carried. A with expression copies
                // shallowly, so the secret arrays cleared below are the ones the inner call used.
                RemoteCall guarded = call with { HostKey = hostKeyRule };
                RemoteResult result = await inner.RunAsync(guarded, line, cancel).ConfigureAwait(false);
                // Sudo wanting a password is read only from a call that connected and then exited
                // non-zero, in either output stream.
                bool sudoPasswordRequired =
                    result.Failure == null && result.ExitStatus != 0 &&
                    (result.Errors.Contains("sudo: a password is required", StringComparison.OrdinalIgnoreCase) ||
                     result.Output.Contains("sudo: a password is required", StringComparison.OrdinalIgnoreCase));
                lock (lockObject) {
                    lastFailure = result.Failure;
                    lastLoginWays = result.LoginWays;
                    lastSudoPasswordRequired = sudoPasswordRequired;
                }
                return result;
            } finally {
                // The secret the login carried is cleared as soon as the call is over.
                switch (call.Login) {
                    case Remote.RemoteLogin.PasswordOnce { Password: not null } one:
                        Array.Clear(one.Password!);
                        break;
                    case Remote.RemoteLogin.KeyOnce key: {
                        if (key.KeyFile != null) CryptographicOperations.ZeroMemory(key.KeyFile);
                        if (key.Passphrase != null) Array.Clear(key.Passphrase);
                        break;
                    }
                }
            }
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
