using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Agents;
using Valberix.Owner.Reads;
using Valberix.Setup.FirstRun;

namespace Valberix.Setup.Agents;

/// <summary>
/// The state of setting one agent up on local. One model for the setup screen and the card it came from; it
/// reads the hub and sends what was chosen by the engine the tool already runs: Owner.Agents,
/// Owner.Reads.OwnerReads, the placing rule in AgentReading/ServerEntry, the stages in AgentSetupFlow. Nothing
/// runs programs or touches a disk on the device.
///
/// The box you type into should not start again because the fleet card was refreshed. Every fleet card refresh
/// rebuilds this model from the last reading, and the setup screen follows that card: a fresh model means the
/// focus is lost, the branch name deleted, a saved recourse cancelled. The provider and the join do not wait
/// for a read, and the editors rebuild off every refresh, so one model is kept per agent for as long as the
/// fleet is open. What one run chose -- the join, the place wrong on the account, a refusal from the hub, who
/// was asked to sign in -- lives on this object, not on a page or a card. The machine has only one agent being
/// set up at a time, so it stays with the open fleet, and a visit starts again where it did before.
/// State is guarded by one lock so a refresh during a send cannot lose either write.
/// </summary>
public sealed partial class AgentSetupModel
{
    /// <summary>
    /// Shown as the refusal whenever a write gets no usable answer: an empty team read, a failed
    /// send, or a switch with no reply.
    /// </summary>
    public const string NoAnswer = "The hub has not answered. Try again.";

    public const string CodeLost = "The code did not reach the hub. Paste it again.";

    /// <summary>What the setup says when the team could not be read.</summary>
    public const string CannotReadTeam = "Valberix cannot read the team now. Try again.";

    public static string CannotReadServer(string agent)
    {
        return "Valberix cannot read " + agent + "'s server now.";
    }

    /// <summary>
    /// Fixed for the model's life; fleet rows, servers and machines are all picked by this exact
    /// name.
    /// </summary>
    public string Agent { get; }

    /// <summary>
    /// Starts from the empty book's label and is replaced on every ReadAsync from the fleet it is
    /// given.
    /// </summary>
    private string label;

    public string Label
    {
        get { lock (sync) return label; }
        private set { lock (sync) label = value; }
    }

    /// <summary>The cards to show until the first read lands.</summary>
    public IReadOnlyList<string> Cards(AgentReading reading)
    {
        var agent = reading.Agent;
        // A missing row and an unplaced agent both offer both providers; only a placed agent
        // narrows the cards to its own runtime.
        return agent is not { Placed: true } ? ["codex", "claude"] : [agent.Runtime];
    }

    private OwnerReads.ICalls calls;

    /// <summary>
    /// Handed to AgentSetupFlow.Places on every Placing call, together with the reading's features.
    /// </summary>
    private bool placing;

    private readonly AgentsClient agents;

    // Every member below is read and written under this one lock: the page thread chooses a card, taps a
    // join or opens the sign-in while a refresh or the hub's own answer is running on another thread.
    private readonly object sync;

    /// <summary>
    /// Passing a gate lets several models share one lock; without one the model locks on its own
    /// private object.
    /// </summary>
    public AgentSetupModel(OwnerReads.ICalls calls, string agent, bool placing = true, object? gate = null,
        IAgentsCalls? agentsCalls = null)
    {
        this.calls = calls;
        this.placing = placing;
        sync = gate ?? new object();
        // Without agentsCalls, agent writes go through the same calls as the reads, via an adapter
        // that refuses query parameters.
        agents = new AgentsClient(agentsCalls ?? new OwnerAgentsCalls(this.calls));
        label = AgentBook.Empty.Label(agent);
        Agent = agent;
    }

    private string? provider;

    public string? Provider
    {
        get { lock (sync) return provider; }
        set { lock (sync) provider = value; }
    }

    private string? joined;

    /// <summary>The machine this visit joined on this machine. Kept on the model, not on a page or a card.</summary>
    public string? Joined
    {
        get { lock (sync) return joined; }
        set { lock (sync) joined = value; }
    }

    private string? refusal;

    /// <summary>What the hub said in words when it would not register the agent.</summary>
    public string? Refusal
    {
        get { lock (sync) return refusal; }
        private set { lock (sync) refusal = value; }
    }

    private string? switchingTo;

    /// <summary>
    /// The account being switched to, while that worker is switching on the server it is placed on. The
    /// worker still reads its program as the old one, so the worker page reads this once to show the step
    /// from that account to this one instead of off it onto the old one.
    /// </summary>
    public string? SwitchingTo
    {
        get { lock (sync) return switchingTo; }
        private set { lock (sync) switchingTo = value; }
    }

    private bool placeRefused;

    /// <summary>
    /// True when the last choice of where to work was refused, so the choice can say the agent is still
    /// placed where it was.
    /// </summary>
    public bool PlaceRefused
    {
        get { lock (sync) return placeRefused; }
        private set { lock (sync) placeRefused = value; }
    }

    private bool askedSignIn;

    /// <summary>
    /// True once this visit has actually asked the hub to sign the agent in. Only those visits follow the
    /// registration on out of the page on their own.
    /// </summary>
    public bool AskedSignIn
    {
        get { lock (sync) return askedSignIn; }
        private set { lock (sync) askedSignIn = value; }
    }

    private bool opened;

    /// <summary>True once the user has tapped the link this visit, so the sign-in page reads as checking.</summary>
    public bool Opened
    {
        get { lock (sync) return opened; }
        set { lock (sync) opened = value; }
    }

    private double? sentFrom;

    /// <summary>
    /// The offset of the answer to the code above which only the send code's own result is read. Advancing it
    /// on every answer would hide the earlier account's own refusal when the hub restarts another place; the
    /// scan over answers waiting in the inbox under the agent then passes a refusal aimed at an account, the
    /// account's own success hides it, and an outcome nobody understood is the agent landing on the server.
    /// Seeing the sent code's own answer returns the rule to the whole scan.
    /// </summary>
    public double? SentFrom
    {
        get { lock (sync) return sentFrom; }
        private set { lock (sync) sentFrom = value; }
    }

    private bool askedActivation;

    /// <summary>
    /// True once this visit has asked the hub to switch the worker on its server to the account just signed in:
    /// one switch, not one per read while that worker is the one being switched. Only under the lock.
    /// </summary>
    public bool AskedActivation
    {
        get { lock (sync) return askedActivation; }
        private set { lock (sync) askedActivation = value; }
    }

    private bool activated;

    /// <summary>
    /// True when the hub said this visit's switch finished, so the setup moves to the page that says it is.
    /// The guard returns true on its own while the worker has no desired account at all, which is the
    /// ordinary setup: that page reads as the check in progress, not as a switch that succeeded.
    /// </summary>
    public bool Activated
    {
        get { lock (sync) return activated; }
        private set { lock (sync) activated = value; }
    }

    /// <summary>
    /// The Start an answer from the hub decides, read under the lock so a refresh cannot change the fleet
    /// between a page change and a tap. Null while the fleet has not answered.
    /// </summary>
    private AgentReading? reading;

    public AgentReading? Reading
    {
        get { lock (sync) return reading; }
        private set { lock (sync) reading = value; }
    }

    /// <summary>Read the listing again and keep it.</summary>
    public async Task<AgentReading?> ReadAsync(MobileSnapshot fleet, CancellationToken cancel = default)
    {
        // The label follows the newest fleet on every read, even when every optional read below is
        // skipped.
        Label = AgentBook.Of(fleet).Label(Agent);
        // A fleet that lists no features is treated as having none, so the servers, machines and
        // team reads are all skipped.
        var features = fleet.UiFeatures ?? Array.Empty<string>();

        // A server without the feature is the signal that the hub cannot say where this agent goes, so that
        // read is skipped rather than asked. A page carried over from an earlier read against the same
        // database stays when this one cannot be taken: the choice it was about is still there, and a
        // refused read is not an answer that the agent has no server.
        var prior = Reading;
        // A carried listing is kept only for the same Db; a listing from another database is
        // dropped rather than shown against this one.
        var servers = prior?.Servers is { } kept && kept.Db == fleet.Db ? kept : null;
        if (features.Contains("servers"))
        {
            try
            {
                // A null answer or a caught failure keeps the carried listing. Cancellation is not
                // among the caught types, so it leaves ReadAsync.
                servers = (await OwnerReads.ServersAsync(calls!, cancel).ConfigureAwait(false)).Value ?? servers;
            }
            catch (Exception ex) when (ex is HubException or InvalidOperationException
                                            or JsonException) { }
        }

        // Same carry rule as the servers: same Db only, kept on a null answer or a caught failure.
        var machines = prior?.Machines is { } kept2 && kept2.Db == fleet.Db ? kept2 : null;
        if (features.Contains("machines"))
        {
            try
            {
                machines = (await OwnerReads.MachinesAsync(calls!, cancel).ConfigureAwait(false)).Value ?? machines;
            }
            catch (Exception ex) when (ex is HubException or InvalidOperationException
                                            or JsonException) { }
        }

        // Whether what this agent is signed in as is signed in as its own at all, which only the listing
        // answers: the line carries no account, and an account's own program is shared, so the runtime
        // says nothing when two team members chose the same one. Read only when the agent is on one, so a
        // server without the reads does not ask.
        var row = fleet.Agents.FirstOrDefault(a => a.Name == Agent);
        // The team is asked only when model_accounts is offered and the agent runs an account
        // program; otherwise the carried team stands.
        var accounts = features.Contains("model_accounts");
        var team = prior?.Team is { } carriedTeam && carriedTeam.Db == fleet.Db ? carriedTeam : null;
        if (accounts && row is not null && ModelProviders.IsAccountProgram(row.Runtime))
        {
            try
            {
                team = (await OwnerReads.TeamAsync(calls!, cancel).ConfigureAwait(false)).Value ?? team;
            }
            catch (Exception ex) when (ex is HubException or InvalidOperationException
                                            or JsonException) { }
        }

        // Built outside the lock because every read above awaits; only storing it and settling the
        // switch happen under the lock.
        var read = new AgentReading(
            row is null ? null : SetupAgent.Of(row, servers, machines, team, accounts),
            features,
            fleet.Time,
            servers,
            machines,
            team
        );
        // Reading's setter takes the same lock again, which a C# lock allows on the thread that
        // already holds it.
        lock (sync)
        {
            Reading = read;

            // A switch the worker is still on is settled under the same lock that reads it, once the
            // registration it asked for is what the hub holds and the runtime has said so: the account the
            // worker asked for, on the server it asked for it on. Asked rather than done, because a claim
            // the server has not taken yet is not a switch that happened; until then the page keeps saying
            // it is switching instead of losing its place to the machine card's moving rows.
            if (switchingTo is { } asked)
            {
                // All five must hold to clear the switch. A team line with no placement counts as
                // matching, and a Stale of null passes. A SettingsPending of null does not, so the
                // page keeps saying it is switching.
                var placedMachine = read.Machine(Agent);
                if (read.Agent?.Runtime == asked
                    && (read.Team?.LineOf(Agent)?.Placement?.Runtime ?? asked) == asked
                    && placedMachine is not null && placedMachine.Stale != true
                    && placedMachine.Runtime.Name == asked
                    && placedMachine.SettingsPending == false)
                    switchingTo = null;
            }

            // Returned even while the switch is still open; SwitchingTo stays set for the page
            // until a later read settles it.
            return read;
        }
    }

    /// <summary>Forget whatever the last choices left behind when the user goes back.</summary>
    public void PageChanged(AgentPage now)
    {
        // A choice on the setup screen's own pages keeps what the visit last tapped; leaving them forgets
        // it so a fresh visit starts with the idle taps.
        lock (sync)
        {
            // The link tap and the send offset are cleared on every page change. Only the sign-in
            // ask survives, and only on the three setup pages.
            opened = false;
            sentFrom = null;
            if (now.Kind is not (AgentSetupPage.Servers or AgentSetupPage.Provider
                   or AgentSetupPage.SignIn))
                askedSignIn = false;
        }
    }

    /// <summary>
    /// Clears only the words; PlaceRefused and the asked flags stay until NewVisit or TryAgain.
    /// </summary>
    public void ForgetRefusal()
    {
        Refusal = null;
    }

    /// <summary>
    /// Forget what an earlier visit or choice left on this model, so the screen asks again. Only a card is
    /// startable while the hub has not answered, and opening it while it is not sends nothing.
    /// </summary>
    public void NewVisit()
    {
        // Provider, Joined, the reading and the grant bookkeeping are kept, so choices carried
        // across fleet refreshes survive a new visit.
        lock (sync)
        {
            refusal = null;
            switchingTo = null;
            placeRefused = false;
            sentFrom = null;
            opened = false;
            askedSignIn = false;

            // A fresh visit asks again: a switch or a code refused the last time an answer came back is the
            // state the page says, so it has to go with the rest when the visit starts over.
            askedCheck = null;
            askedActivation = false;
            activated = false;
        }
    }

    /// <summary>Remembers what it chose, so opening a link counts as going to the site.</summary>
    public void OpenedSignIn()
    {
        lock (sync)
        {
            // Both are set under one lock, so OpensByItself never sees the link opened while the
            // earlier ask still counts.
            opened = true;
            askedSignIn = false;
        }
    }

    /// <summary>
    /// The machine to ask the hub to place this agent on for this visit, or null when there is no choice to make. A
    /// machine chosen on <see cref="AgentSetupPage.JoinMachine"/> wins, but only when the hub still takes it from
    /// that machine's server: the choice ran while joining was still a tap away, and taking the first start can
    /// start the agent elsewhere from the next refresh. The server names where the agent is going, not nothing.
    /// </summary>
    public string? PlaceOn(AgentReading reading, ManagerSetupStart start)
    {
        // A hub-decided machine wins over anything joined on this device.
        if (start is ManagerSetupStart.OnHub hub) return hub.Machine;
        if (Joined is not { } joined) return null;
        // The join is dropped only when a listing exists and no longer takes it first; with no
        // listing the joined machine is sent unchecked.
        if (reading.Servers is { } servers && !servers.TakesFirst(Agent, joined)) return null;
        return joined;
    }

    /// <summary>
    /// The start the hub decides next for this agent: it carries why the manager is enrolling right now, which is
    /// what the page that explains itself is about. The registration and the listing are two reads, and the board
    /// falls back to a known started server when the second one has not arrived.
    /// </summary>
    public ManagerSetupStart Start(AgentReading reading, bool named) => ManagerSetupStart.Page(
        reading.Agent?.Role, reading.Agent?.Placed, Joined is not null, reading.Features, named, reading.Servers);

    /// <summary>The page this setup is next, from the saved reading.</summary>
    public AgentPage Page(AgentReading reading, bool named = true, bool renaming = false)
    {
        // Start is evaluated twice from the same reading and arguments, so both uses see the same
        // start.
        if (reading.Agent is { Placed: false })
            return Start(reading, named).PageOf(renaming, Provider, PlaceOn(reading, Start(reading, named)),
                PlaceRefused);

        var server = Agent;
        // The third argument is the same test as SigningInAgain: active and not being placed for
        // the first time.
        var job = AgentSetupFlow.Job(server, reading.Server(Agent),
            reading.Agent is { Active: true } && !Placing(reading));

        // One account in the whole pool: the agent signs in again exactly as before, so no angles, no second
        // account and no names to answer. An agent already on an account that still owns it is checked rather
        // than asked again.
        if (reading.Agent is { OnAccount: true })
            return AgentSetupFlow.AccountPage(job, reading.Agent.Runtime);

        // With no agent row the runtime falls back to codex.
        return AgentSetupFlow.Page(reading.Agent?.Runtime ?? "codex", job,
            reading.Machine(Agent), SwitchingTo);
    }

    /// <summary>
    /// True while what is reported about this agent describes registering it onto a server for the first time,
    /// rather than signing in again on the one it is placed on. Reading the hub runs the guard, which can start
    /// an install before anything here asked for the agent to be placed, and that reports the placed runtime
    /// the local name now has with an install job already running, the same shape a second sign-in has.
    /// </summary>
    public bool Placing(AgentReading reading) => reading.Agent is { } a && AgentSetupFlow.Places(a, reading.Features, placing);

    /// <summary>
    /// Active is matched as exactly true, so an unknown activity counts as a first placing, not a
    /// second sign-in.
    /// </summary>
    public bool SigningInAgain(AgentReading reading) =>
        reading.Agent is { Active: true } && !Placing(reading);

    /// <summary>The sign-in page, from the saved reading.</summary>
    public SignInPage SignInPage(AgentReading reading, string provider)
    {
        var job = AgentSetupFlow.Job(Agent, reading.Server(Agent),
            reading.Agent is { Active: true } && !Placing(reading));
        return SignIn.Page(provider, job, reading.Machine(Agent), SentFrom, Refusal);
    }

    /// <summary>
    /// Ask the hub to place the agent where the chosen card puts it. The choice is sent through the hub like every
    /// other write here; the agent stays wrong if the hub refuses. <c>reading</c> is whatever this device last
    /// read, and it is what decides the card: the new one, the unplaced existing card, or the same card to change
    /// its server. The picked card is handed in, so a refresh while the device is choosing cannot rebuild the
    /// card under the choice and send it somewhere else.
    /// </summary>
    public async Task PlaceChosenAsync(AgentReading reading, bool named = true,
        CancellationToken cancel = default)
    {
        // Nothing is sent and neither flag changes unless the agent is unplaced, a provider is
        // chosen and PlaceOn names a server.
        if (reading.Agent is { Placed: false } && Provider is { } picked
                                                 && PlaceOn(reading, Start(reading, named)) is { } server)
        {
            await PlaceAsync(server, picked, named, cancel).ConfigureAwait(false);

            lock (sync)
            {
                // Both flags come from the same refusal under one lock: a refused placing never
                // also starts the sign-in.
                placeRefused = refusal is not null;

                // Only a placing the hub took puts this visit's sign-in into motion.
                askedSignIn = refusal is null;
            }
        }
    }

    /// <summary>
    /// Whether the place the registration came back that it would take first when it refuses is still its
    /// choice. The hub works that choice out before it refuses, so an answer that arrives between the
    /// refusal and this read can leave already done work on the server the agent is not going to be logged
    /// in on. The agent could be placed a second while this call was running.
    /// </summary>
    private async Task<bool> StillTakesAsync(string server, bool named, CancellationToken cancel)
    {
        // Any caught failure or a null listing answers false, so a place that cannot be confirmed
        // is treated as no longer taken.
        ServerList? lines;
        try
        {
            lines = (await OwnerReads.ServersAsync(calls!, cancel).ConfigureAwait(false)).Value;
        }
        catch (Exception ex) when (ex is HubException or InvalidOperationException
                                        or JsonException)
        {
            return false;
        }

        if (lines is null) return false;

        AgentReading? current;
        // This writes the stored reading field, not a parameter: the fresh listing replaces
        // Servers, so later Page and PlaceOn calls see it. With no stored reading nothing is kept.
        lock (sync)
            current = reading = reading is null ? null : reading with
            {
                Servers = lines
            };

        // The whole start is rebuilt from the fresh listing; without a reading the listing alone decides.
        if (current is not null && Start(current, named) is ManagerSetupStart.OnHub hub
                                && hub.Machine == server)
            return true;

        // Reached also when the rebuilt start names another machine; the listing's own first
        // choice then decides.
        return lines.TakesFirst(Agent, server);
    }

    public Task<bool> ReplaceSignInAsync(string provider, CancellationToken cancel = default) =>
        SignInAsync(provider, true, cancel);

    /// <summary>
    /// Ask the hub to add the agent to the server again with the chosen provider, keeping its role on the
    /// team as lead or worker. True when the hub refused it.
    /// </summary>
    private async Task<bool> InstallAgainAsync(string server, string provider, CancellationToken cancel)
    {
        try
        {
            // The team read sits inside the try, so its failures become NoAnswer like a failed
            // add.
            var team = (await OwnerReads.TeamAsync(calls!, cancel).ConfigureAwait(false)).Value;
            // A null team gives no revision to add against, so nothing is sent.
            if (team is null)
            {
                Refusal = NoAnswer;
                return false;
            }

            // Anything other than exactly lead, including no line for this agent, is re-added as a
            // worker.
            var role = team.LineOf(Agent)?.Role == "lead" ? "lead" : "worker";
            await OwnerReads.AddAgentAsync(calls!, server, team.Sha256, Agent, provider, role, null,
                cancel: cancel).ConfigureAwait(false);
        }
        catch (HubException rejected) when (rejected.Kind == HubErrorKind.Refusal)
        {
            // Checked before the general clause; the hub's own words are preferred over the
            // exception message.
            Refusal = rejected.HubWords ?? rejected.Message;
            return true;
        }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or ArgumentException
                                        or JsonException)
        {
            Refusal = NoAnswer;
        }
        return false;
    }

    /// <summary>The check id the hub had when this device asked for a check.</summary>
    private long? askedCheck;

    /// <summary>The check id the hub had when this device asked for a check. Only under the lock.</summary>
    public long? AskedCheck
    {
        get { lock (sync) return askedCheck; }
        private set { lock (sync) askedCheck = value; }
    }

    /// <summary>Whether this device may ask the hub to switch the account, for the reading in the lock.</summary>
    public bool Permits(AgentReading reading)
    {
        // No verification on the machine means no switch is permitted, so the page asks for a
        // check instead.
        var machine = reading.Machine(Agent);
        return machine?.Verify is not null
               && machine.Verify.PermitsActivation(machine, reading.Machines?.DesiredRevision, reading.Time);
    }

    /// <summary>The hub is checking; asking again finds out it is not done, which is not running, so running this confirms nothing.</summary>
    private static bool Checking(MachineStatus? machine) => machine?.Check?.IsPending == true;

    /// <summary>The hub has said it checked the server: the outcome it would change the account from, once there is one to say.</summary>
    private static bool Checked(MachineStatus? machine) =>
        machine?.Check is { State: "completed" } check && machine.Verify?.Check == check.Id;

    /// <summary>The machine still has settings pending or an update that is not current.</summary>
    private static bool Loading(MachineStatus? machine)
    {
        // A null machine is not loading; SettingsPending must be exactly true, and any update
        // state other than current counts.
        return machine is not null
               && (machine.SettingsPending == true || machine.Update.State != "current");
    }

    /// <summary>
    /// The switch the hub asked for and what it is waiting on, in the lock so a refresh cannot end it while
    /// the answer is being taken: the hub's own reason when the account would go in wrong, running the
    /// guard once, then the hub's answer when it said it verified and waiting for another read when it has
    /// not; null while there is nothing to decide yet.
    /// </summary>
    public ActivationStop? Activation(AgentReading reading, bool busy)
    {
        var machine = reading.Machine(Agent);

        // Asking again finds out whether either is done yet, which is not running, so running the guard
        // confirms nothing while it is in flight.
        if (busy || Checking(machine) || Loading(machine))
            return null;

        // A standing refusal is reported before an install stop, so the hub's words are shown
        // first.
        if (Refusal is { } refused) return new ActivationStop(refused);

        // A refused install would leave an attempt retrying underneath the check, and the outcome that
        // finally came back could still be the next try's rather than a refusal of this device's own ask,
        // so what would land is which account leads the pool instead of what this device needed.
        if (InstallStopped(reading) is { } installStopped)
            return new ActivationStop(installStopped);

        // Permits says so here first, in the lock, so a guard started from a card another read or the send
        // code also tries does not revert what the reading shows; the guard runs once, and only a read with
        // no guard answer behind it is waited on.
        if (Permits(reading))
            return AskedActivation && !Activated ? new ActivationStop(null) : null;

        // Only a finished check newer than the one recorded at the ask is judged. For example,
        // with AskedCheck 7, check 7 is ignored and a finished check 8 decides.
        if (AskedCheck is { } since && machine?.Check is { } check && check.Id > since
            && !check.IsPending)
            return new ActivationStop(Checked(machine) ? AgentSetupFlow.Blocker(machine.Verify!)
                                                       : check.Detail);

        // No stop: either nothing was asked yet or the newer check has not come back.
        return null;
    }

    /// <summary>
    /// Whether the activate page should start the guard or the switch now: once per visit, and not while a
    /// check, an update or a refusal stands.
    /// </summary>
    public bool ActivationDue(AgentReading reading, AgentPage page)
    {
        var machine = reading.Machine(Agent);
        // Once per visit: a permitted reading asks for the switch only while AskedActivation is
        // false, any other reading asks for a check only while AskedCheck is null.
        return !(page.Kind != AgentSetupPage.Activate || SigningInAgain(reading) || Placing(reading)
                 || Checking(machine) || Loading(machine) || Refusal is not null
                 || AccountInstallFailed(reading))
               && (Permits(reading) ? !AskedActivation : !AskedCheck.HasValue);
    }

    /// <summary>Ask for the switch when the reading permits it, and for a check when it does not.</summary>
    public async Task FollowActivationAsync(AgentReading reading, AgentPage page,
        CancellationToken cancel = default)
    {
        if (!ActivationDue(reading, page))
            return;

        try
        {
            if (Permits(reading))
            {
                // Set before the await, so a read arriving while the switch is in flight does not
                // find it due again.
                AskedActivation = true;
                await ActivateAsync(reading, cancel).ConfigureAwait(false);
            }
            else
            {
                await CheckAsync(reading, cancel).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The card left before the answer came back: whatever the ask had settled is forgotten, so the
            // next card built over this screen checks again instead of waiting on an answer that will
            // never be read.
            lock (sync)
            {
                // Both are cleared under one lock so the next card finds the ask due again rather
                // than half settled.
                askedActivation = false;
                askedCheck = null;
            }

            // Rethrown so the caller still sees the cancellation.
            throw;
        }
    }

    /// <summary>
    /// Ask the hub to verify this agent's server, keeping the id of the check the reading had, so only a
    /// later check is judged.
    /// </summary>
    private async Task CheckAsync(AgentReading reading, CancellationToken cancel)
    {
        // The id the reading already had, or 0 with no check; only a higher id is later judged as
        // the answer to this ask.
        var sha = reading.Machine(Agent)?.Check?.Id ?? 0;
        // Recorded before sending, so a failed send still leaves the page waiting on a later
        // check.
        AskedCheck = sha;
        // Any old refusal is cleared so Activation waits on this check instead of repeating it.
        Refusal = null;
        try
        {
            await OwnerReads.CheckAsync(calls!, Agent, cancel: cancel).ConfigureAwait(false);
        }
        catch (HubException kept) when (kept.Kind == HubErrorKind.Refusal)
        {
            // The refusal is the setup's to show, the way every other write's is.
            Refusal = kept.HubWords ?? kept.Message;
        }
        catch (HubException kept) when (kept.Kind == HubErrorKind.Unavailable)
        {
            // The check this waits on will never appear, so nothing is waited on.
            AskedCheck = null;
        }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or ArgumentException
                                        or JsonException) { }
    }

    /// <summary>
    /// Ask the hub to switch the worker's account against the team's current revision. A revision that
    /// changed in between is read again and asked once more; any other refusal is kept to be shown.
    /// </summary>
    private async Task ActivateAsync(AgentReading reading, CancellationToken cancel)
    {
        // Checked again because the reading may have changed since ActivationDue passed.
        if (!Permits(reading))
            return;

        // Cleared first, so whatever this ask ends in is the only refusal shown.
        Refusal = null;

        // Registrations change the same revision one read apart, so a refusal registered against a stale
        // line is re-read and asked once about what the guard would allow now.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            TeamReading? line;
            try
            {
                // Read fresh on each attempt, so a retry sends the revision the hub now holds.
                line = (await OwnerReads.TeamAsync(calls!, cancel).ConfigureAwait(false)).Value;
            }
            catch (Exception ex) when (ex is HubException or InvalidOperationException or JsonException)
            {
                line = null;
            }

            if (line is null)
            {
                // No revision to ask about is not a question the hub can answer: nothing is asked, and
                // waiting says it could not be asked about.
                Refusal = CannotReadTeam;
                return;
            }

            try
            {
                var applied = await OwnerReads.ActivateAsync(
                    calls!, Agent, line.Sha256, cancel: cancel).ConfigureAwait(false);
                // A null answer returns without a refusal and without Activated, so Activation
                // keeps reporting the switch as waiting.
                if (applied.Value is not null) Activated = true;

                return;
            }
            catch (HubException kept) when (kept is { Status: 409, Code: "team_changed" } && attempt == 0)
            {
                // Only the first attempt retries; a second team_changed falls through to the
                // clauses below.
                continue;
            }
            catch (HubException kept) when (kept.Kind == HubErrorKind.Refusal)
            {
                Refusal = kept.HubWords ?? kept.Message;
                return;
            }
            catch (Exception ex) when (ex is HubException or InvalidOperationException or ArgumentException
                                            or JsonException)
            {
                // No answer is the hub not carrying this switch; saying nothing would leave the card waiting on it.
                Refusal = NoAnswer;
                return;
            }
        }
    }

    /// <summary>
    /// Forget the refusal and what was asked, so the next reading asks the hub again for the check or the
    /// switch.
    /// </summary>
    public void TryAgain()
    {
        lock (sync)
        {
            // Keeps SwitchingTo, PlaceRefused and the send offset; only what the check and switch
            // asked is forgotten.
            refusal = null;
            askedCheck = null;
            askedActivation = false;
            activated = false;
        }
    }

    /// <summary>
    /// The install the hub reports refused on the server this agent's runtime lives on, as the words the page
    /// is about to say, or null when there is nothing to stop for. Only an agent with a provider and a failed
    /// install job stops here.
    /// </summary>
    public string? InstallStopped(AgentReading reading) => reading.Agent?.Provider is { } stale
        && AgentSetupFlow.Job(Agent, reading.Server(Agent),
            reading.Agent is { Active: true } && !Placing(reading)) is { Kind: "install", State: "failed" } job
        ? AgentSetupFlow.Stopped(reading.Agent!.Runtime, job, reading.Machine(Agent), stale)
        : null;

    /// <summary>The verification id and time an install was last asked for. Only under the lock.</summary>
    private (long Id, double Time)? installedFor;

    /// <summary>The verification id and time an install was last asked for, under the lock.</summary>
    private (long Id, double Time)? InstalledFor
    {
        // Both accessors take the lock, so the id and time are always read and written as one
        // pair.
        get { lock (sync) return installedFor; }
        set { lock (sync) installedFor = value; }
    }

    /// <summary>The last check this device told the switch what passed under, under the lock: so the same account is told once per check instead of once per read.</summary>
    private long? grantedFor;

    /// <summary>The check the switch was granted for, under the lock.</summary>
    private long? GrantedFor
    {
        get { lock (sync) return grantedFor; }
        set { lock (sync) grantedFor = value; }
    }

    /// <summary>True when this agent is on an account and its install job on the server failed.</summary>
    public bool AccountInstallFailed(AgentReading reading)
    {
        // Uses the same signing-in-again test as Page and InstallStopped, so all three judge the
        // same job.
        return reading.Agent is { OnAccount: true } agent
               && AgentSetupFlow.Job(Agent, reading.Server(Agent),
                   agent.Active == true && !Placing(reading)) is { Kind: "install", State: "failed" };
    }

    /// <summary>
    /// Hand the account this agent is on to <c>grant</c>, once per check: a check already granted for is
    /// skipped, and an account without a secret is not handed on.
    /// </summary>
    public async Task GrantAgainAsync(AgentReading reading,
        Func<ModelAccount, string, CancellationToken, Task<bool>> grant,
        CancellationToken cancel = default)
    {
        // With no check id nothing is skipped: every call reads the team and offers the grant
        // again.
        var check = reading.Machine(Agent)?.Verify?.Check;
        if (check.HasValue && GrantedFor == check)
            return;

        OwnerAnswer<TeamReading> team;
        try
        {
            // A caught failure just returns; the next call reads the team again.
            team = await OwnerReads.TeamAsync(calls!, cancel).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or JsonException)
        {
            return;
        }

        // An account with no secret has nothing to sign in with: the switch refuses that itself, and asking
        // anyway would hand the system a prompt about a key that was never sent.
        if (team.Value?.ModelAccountOf(Agent) is not { Secret: not null } account)
            return;

        // Only a grant that reports true records the check; a false one is retried on the next
        // call.
        if (await grant(account, Agent, cancel).ConfigureAwait(false))
            GrantedFor = check;
    }

    /// <summary>The secret of the account this agent is on, when the hub checked the account and found no key behind it; null otherwise.</summary>
    public string? NoKeyGrant(AgentReading reading)
    {
        if (reading.Agent is not { Provider: not null })
            return null;
        // Only the first account item of the verification is looked at.
        var account = reading.Machine(Agent)?.Verify?.Items.FirstOrDefault(i => i.Kind == "account");
        // Hands back the account's secret itself, and only for a no_key item whose state is not
        // ok.
        return account is { State: not "ok", CodeName: "no_key" } ? reading.Team?.ModelAccountOf(Agent)?.Secret : null;
    }

    private sealed class OwnerAgentsCalls(OwnerReads.ICalls inner) : IAgentsCalls
    {
        public string Database => inner.Database;

        /// <summary>
        /// A null or empty query passes through to the inner reads; any parameter throws, since the
        /// inner calls cannot carry one.
        /// </summary>
        public Task<OwnerAnswer<T>> GetAsync<T>(string route, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type,
            IReadOnlyList<(string Key, string Value)>? query,
            int limit, CancellationToken cancel) where T : class =>
            query is { Count: > 0 }
                ? throw new NotSupportedException("OwnerReads.ICalls does not carry query parameters.")
                : inner.GetAsync(route, type, limit, cancel);

        /// <summary>
        /// The request id is passed on unchanged.
        /// </summary>
        public Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(string route, TBody body,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TBody> bodyType,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TAnswer> answerType,
            Guid? requestId, CancellationToken cancel) where TAnswer : class =>
            inner.PostAsync<TBody, TAnswer>(route, body, bodyType, answerType, requestId, cancel);
    }

    /// <summary>Whether the sign-in page opens its link by itself, from what this visit asked and opened.</summary>
    public bool OpensByItself(SignInPage page)
    {
        // Both flags are read under one lock, so they come from the same moment.
        lock (sync) return AgentSetupFlow.OpensByItself(askedSignIn, opened, page.Link);
    }
}
