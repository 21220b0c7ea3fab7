/*
 * Runs the first-run setup wizard as one SetupState snapshot that is replaced under a lock and
 * never edited in place. The UI calls the public methods to move between pages and save answers to
 * settings.Choices. They also start background runs that check a VPS, install the hub and join a
 * second server. Each kind of run owns a WorkSlot and writes state only through SetIf while it
 * still owns that slot, so a cancelled or replaced run's results are dropped. Every write raises
 * Changed and then checks whether the window can be handed over. Two CloudStep instances, one for
 * the hub and one for the second server, push their views back into state through their Changed
 * events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Valberix.Core;
using Valberix.Owner;
using Valberix.Owner.Reads;
using Valberix.Remote;
using Valberix.Setup.Agents;
using Valberix.Setup.Cloud;
using Valberix.Setup.Install;
using Valberix.Setup.Network;

namespace Valberix.Setup.FirstRun;

public sealed partial class SetupStore : IDisposable
{
    /// <summary>
    /// The only provider words ChooseAi accepts. The constructor restores a kept provider only when
    /// it is one of these two words; any other kept word leaves AiProvider null.
    /// </summary>
    public static readonly IReadOnlyList<string> AiChoices = ["codex", "claude"];

    /// <summary>
    /// The failure text JoinAsync raises when the hub's join-code answer lacks either its line or
    /// its code.
    /// </summary>
    public const string NoJoinLine = "The hub gave no join line. Try again.";

    /// <summary>
    /// Every outside effect goes through these settings: kept choices, records, cloud accounts, the
    /// fleet network, the remote shell, the host keys, the clock and the pause.
    /// </summary>
    private readonly SetupSettings settings;
    /// <summary>
    /// The single lock over state, epoch, disposed, the held key, passphrase and sudo password,
    /// installed, signsIn and handover. All three WorkSlots share it, so SetIf can test slot
    /// ownership and write state as one atomic step.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Replaced whole inside Set, SetIf or Go through `with` copies. A caller holding an earlier
    /// State keeps a consistent snapshot.
    /// </summary>
    private SetupState state;
    /// <summary>
    /// Both steps are built from the same CloudDeps. hubCloud makes or chooses the hub's server,
    /// and managersCloud the optional second fleet server.
    /// </summary>
    private readonly CloudStep hubCloud;
    private readonly CloudStep managersCloud;
    // Three independent worker kinds, each with its own slot.
    private readonly WorkSlot vpsWork, installWork, joinWork;
    /// <summary>
    /// Raised only by Start again, in ClearAppAsync. SendKeyAsync and HandOverIfDue capture it when
    /// they begin, so a result that began before a Start again can be recognised and dropped.
    /// </summary>
    private int epoch;
    /// <summary>
    /// Makes Dispose run its teardown once. SendKeyAsync also checks it and drops a key result that
    /// lands after Dispose.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// A 0/1 flag taken with Interlocked.CompareExchange, so only one DeliverReportsAsync posts at
    /// a time. A second caller returns false at once and does not wait.
    /// </summary>
    private int reportsDelivering;
    /// <summary>
    /// The earliest time the next error-reports post may go out. A failed post moves it 60 seconds
    /// ahead, and a success resets it to MinValue.
    /// </summary>
    private DateTimeOffset reportsNotBefore = DateTimeOffset.MinValue;

    /// <summary>
    /// Raised with the new snapshot after each write that took effect, outside the lock. Writers
    /// include workers started with Task.Run, so handlers can be called on thread-pool threads.
    /// </summary>
    public event EventHandler<SetupState>? Changed;

    /// <summary>
    /// Builds the three slots on the shared gate and both cloud steps from one CloudDeps, which
    /// gets AppPublicLine as the source of the app's public key and the kept policy place. Saved
    /// answers come back from settings.Choices, then the store subscribes to both cloud steps and
    /// to the owner.
    /// </summary>
    public SetupStore(SetupSettings settings)
    {
        this.settings = settings;
        vpsWork = new WorkSlot(gate);
        installWork = new WorkSlot(gate);
        joinWork = new WorkSlot(gate);
        // The policy place is read once here for the cloud steps. Policy() reads it again on each
        // call, so a key made later is seen by server checks and installs.
        CloudDeps clouds = new(settings.Cloud, settings.Tailscale, settings.Status,
            AppPublicLine, settings.Records.Builds, settings.Now, settings.Pause,
            PolicyPlace.FromKept(settings.Choices.Get("tailscalePolicyPlace")));
        hubCloud = new(clouds);
        managersCloud = new(clouds);

        ISetupChoices choices = settings.Choices;
        // Restores earlier answers. With no saved name the name is "Juno", and with no saved step
        // the servers step is Two. SendsReports goes through Answer, so a saved "send" gives true,
        // "none" gives false, and a missing or other word gives null. The flags Named, ChoseAi and
        // Shaped start false, so saved values only prefill the pages.
        state = new SetupState
        {
            ManagerName = choices.Get("firstRunManagerName") ?? "Juno",
            AiProvider = choices.Get("firstRunAIProvider") is "codex" or "claude" ? choices.Get("firstRunAIProvider") : null,
            ServersStep = ServersSteps.FromRaw(choices.Get("firstRunServersStep")) ?? ServersStep.Two,
            SendsReports = Answer(choices.Get("firstRunErrorReports")),
            HoldsFleetKey = settings.Tailscale.IsHeld,
            Cloud = hubCloud.Now,
            ManagersCloud = managersCloud.Now
        };
        // FleetKeyEnded only ever turns on here: once either cloud step reports KeyEnded it stays
        // true until SendKeyAsync makes a key. After the hub's view is copied in, a newly taken
        // hub token may open the second server's listing, and a refused second-server make is
        // looked at again.
        hubCloud.Changed += () =>
        {
            CloudStep.View step = hubCloud.Now;
            Set(s => s with { Cloud = step, FleetKeyEnded = s.FleetKeyEnded || step.KeyEnded });
            OpensManagersChoice();
            ManagersRefused();
        };
        // The handler is kept in a field so that Dispose can unsubscribe this same delegate from
        // settings.Owner.Changed.
        ownerChanged = (_, _) => OwnerChanged();
        settings.Owner.Changed += ownerChanged;
        // The second server's view is copied in the same way. ManagersTokenTaken then clears or
        // raises the token ask, and ManagersRefused handles a make the account turned down.
        managersCloud.Changed += () =>
        {
            CloudStep.View step = managersCloud.Now;
            Set(s => s with { ManagersCloud = step, FleetKeyEnded = s.FleetKeyEnded || step.KeyEnded });
            ManagersTokenTaken();
            ManagersRefused();
        };
    }

    /// <summary>
    /// Read under the gate. The value returned is a snapshot, and later writes replace it rather
    /// than change it.
    /// </summary>
    public SetupState State { get { lock (gate) return state; } }

    /// <summary>
    /// A second call returns at once. Cancelling the slots and cloud steps makes their running work
    /// fail SetIf, and the held sudo password, owner key and passphrase are then zeroed.
    /// </summary>
    public void Dispose()
    {
        // The disposed flag is set under the gate, so concurrent calls cannot both pass and
        // unsubscribe or cancel twice.
        lock (gate) { if (disposed) return; disposed = true; }
        settings.Owner.Changed -= ownerChanged;
        CancelWork();
        hubCloud.Cancel();
        managersCloud.Cancel();
        ClearSudo();
        ClearKey();
    }

    /// <summary>
    /// Each Cancel detaches the slot's current run before cancelling it, so that run's later SetIf
    /// calls return false and write nothing.
    /// </summary>
    private void CancelWork()
    {
        vpsWork.Cancel();
        installWork.Cancel();
        joinWork.Cancel();
    }

    private int Epoch { get { lock (gate) return epoch; } }

    /// <summary>
    /// Called whenever the owner store changes. Set already ends with HandOverIfDue, so the else
    /// branch calls it directly and the handover check runs in both branches. Delivery of a waiting
    /// error-reports answer is started without awaiting once the fleet offers "error_reports".
    /// </summary>
    internal void OwnerChanged()
    {
        MobileSnapshot? fleet = FleetNow();
        bool answers = fleet is not null;
        // HubAnswers is written only when it flips, which avoids raising Changed on every owner
        // event.
        if (State.HubAnswers != answers) Set(s => s with { HubAnswers = answers });
        else HandOverIfDue();
        if (fleet?.Offers("error_reports") == true && settings.Choices.Get("firstRunErrorReportsWaiting") is not null)
            _ = DeliverReportsAsync();
    }

    /// <summary>
    /// The change function runs under the gate and its result becomes the new state. It should only
    /// build a new snapshot, because Go's function also writes a kept choice while the lock is
    /// held. Changed and the handover check run after the lock is released.
    /// </summary>
    private void Set(Func<SetupState, SetupState> change)
    {
        SetupState next;
        lock (gate) { state = change(state); next = state; }
        Changed?.Invoke(this, next);
        // HandOverIfDue no-ops unless the page is Installing with the list
        // done and the owner's service up, so checking on every change is
        // what makes the handover happen the moment it is due.
        HandOverIfDue();
    }

    // A worker reports only while its own run still owns its slot; a result
    // that lost the race with a newer run is dropped, never written over it.
    private bool SetIf(WorkSlot slot, CancellationTokenSource run, Func<SetupState, SetupState> change)
    {
        SetupState next;
        lock (gate)
        {
            if (!slot.Owns(run)) return false;
            state = change(state);
            next = state;
        }
        Changed?.Invoke(this, next);
        HandOverIfDue();
        return true;
    }

    /// <summary>
    /// The VPS page's form of SetIf. Every write from a VPS run goes through it.
    /// </summary>
    private bool SetVps(CancellationTokenSource run, Func<SetupState, SetupState> change) =>
        SetIf(vpsWork, run, change);

    /// <summary>
    /// An injected calls object wins. Without one, reads are built over the owner store.
    /// </summary>
    private OwnerReads.ICalls Calls() => settings.Calls ?? OwnerReads.Of(settings.Owner);

    /// <summary>
    /// An injected fleet reader wins, otherwise the owner's current fleet snapshot is used. A null
    /// result is what sets HubAnswers false and holds back joins and the handover.
    /// </summary>
    private MobileSnapshot? FleetNow() => settings.Fleet is { } fleet ? fleet() : settings.Owner.State.Fleet;

    // The kept vocabulary is send/none.
    private static bool? Answer(string? word) => word switch { "send" => true, "none" => false, _ => null };

    /// <summary>
    /// Converts the kept policy place into ServerCheck's type. It is null until MakeKeyAsync has
    /// kept a place for a made key.
    /// </summary>
    private ServerCheck.PolicyPlace? Policy()
    {
        PolicyPlace? kept = PolicyPlace.FromKept(settings.Choices.Get("tailscalePolicyPlace"));
        return kept is null ? null : new ServerCheck.PolicyPlace(kept.Address, kept.Tool);
    }

    // The app's own key: the public half is not secret; the private half is
    // read, used and zeroed here inside one call.
    private string AppPublicLine()
    {
        // When the box already holds the private key, only the public line is derived from it. The
        // bytes read back are zeroed in the finally even if PublicLine throws.
        byte[]? kept = settings.Box.Read("app-ssh-key");
        if (kept is not null)
        {
            try { return AppSshKey.PublicLine(kept); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(kept); }
        }
        // With no stored key, a new pair is made and its private half is stored under the same
        // name, so later calls reuse it. The private bytes are zeroed even if the write throws.
        AppSshKey.Made made = AppSshKey.Make();
        try
        {
            settings.Box.Write("app-ssh-key", made.PrivateKey);
            return made.PublicLine;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(made.PrivateKey); }
    }

    /// <summary>
    /// One step sets the page and clears Failure. TokenOf changes only when the target is Token and
    /// a provider is given, otherwise it keeps its old value. Reaching Installing sets Began, and
    /// nothing in Go clears it again.
    /// </summary>
    private void Go(SetupPage page, CloudProvider? provider = null) =>
        Set(s =>
        {
            SetupState next = s with { Page = page, TokenOf = page == SetupPage.Token ? provider ?? s.TokenOf : s.TokenOf, Failure = null };
            if (page == SetupPage.Installing) next = next with { Began = true };
            if (page == SetupPage.Welcome)
            {
                // Back to the first page is a new start: no choice stays.
                settings.Choices.Set("firstRunErrorReportsWaiting", null);
                // ManagerName, AiProvider and ServersStep stay in state, so the pages show the
                // earlier answers again. Only the confirmations are reset, and the waiting reports
                // word is dropped so it is not delivered.
                next = next with
                {
                    Named = false, ChoseAi = false, Shaped = false,
                    ManagersProvider = null, ManagersToken = null, ManagersRefusal = null,
                    ManagersFull = new HashSet<CloudProvider>(), ManagersMoreShown = false
                };
            }
            return next;
        });

    // Already connected ends the network page and goes on to whatever the
    // choice asked for.
    public void ReadPc(string? statusJson, bool installed = true)
    {
        // The installed argument is passed straight to PcNetwork.State. It defaults to true when
        // the caller does not say.
        PcNetwork.Standing standing = PcNetwork.State(statusJson, installed);
        Set(s => s with { Pc = standing, PcReady = standing.IsConnected,
            HoldsFleetKey = settings.Tailscale.IsHeld });
        // Only the Network page advances by itself. A status read on any other page just updates
        // the fields above.
        if (standing.IsConnected && State.Page == SetupPage.Network) Onwards();
    }

    public void SetUp()
    {
        // Ignored on every page but Welcome, so a repeated or late press cannot skip pages.
        if (State.Page == SetupPage.Welcome) Go(SetupPage.ErrorReports);
    }

    public void ChooseReports(bool send)
    {
        // Two keys are written: the lasting answer, which the constructor restores, and a waiting
        // copy that DeliverReportsAsync clears once the hub has taken it.
        string word = send ? "send" : "none";
        settings.Choices.Set("firstRunErrorReports", word);
        // The answer stays waiting until a server that can take it delivers it.
        settings.Choices.Set("firstRunErrorReportsWaiting", word);
        Set(s => s with { SendsReports = send });
        Go(SetupPage.Name);
    }

    /// <summary>
    /// Typing is not saved. ChooseName saves the name in its shown form only when it is usable.
    /// </summary>
    public void TypeName(string typed) => Set(s => s with { ManagerName = typed });

    public void ChooseName()
    {
        // A name that ManagerName.AgentName cannot turn into an agent name keeps the user on the
        // Name page without any message from this method.
        if (ManagerName.AgentName(State.ManagerName) is null) return;
        settings.Choices.Set("firstRunManagerName", ManagerName.Shown(State.ManagerName));
        Set(s => s with { Named = true });
        Go(SetupPage.AiProvider);
    }

    public void ChooseAi(string provider)
    {
        // Any word outside AiChoices is ignored, so neither the saved choice nor state changes.
        if (!AiChoices.Contains(provider)) return;
        settings.Choices.Set("firstRunAIProvider", provider);
        Set(s => s with { AiProvider = provider, ChoseAi = true });
        Go(SetupPage.Servers);
    }

    /// <summary>
    /// The slider position is saved only when ChooseServers confirms it.
    /// </summary>
    public void MoveSlider(ServersStep step) => Set(s => s with { ServersStep = step });

    public void ChooseServers()
    {
        // The servers step is saved, then Shaped is set, which ShowsBuild and the install plan
        // use. Choose may still send the user to the Network or Key page before Cloud.
        settings.Choices.Set("firstRunServersStep", ServersSteps.Raw(State.ServersStep));
        Set(s => s with { Shaped = true });
        Choose(SetupPage.Cloud);
    }

    /// <summary>
    /// Gates a forward move. The network is checked first, then the fleet key. Each gate remembers
    /// the wanted page and provider in After and AfterProvider so that Onwards can resume. For
    /// example, choosing provider P while the PC is offline stores After=Token and AfterProvider=P
    /// and shows Network. A later ReadPc that sees the PC connected calls Onwards, which checks the
    /// key, goes to Token with P and opens P's listing.
    /// </summary>
    private void Choose(SetupPage way, CloudProvider? provider = null)
    {
        SetupState s = State;
        // `is false` matches only a known false. A PcReady that is still unknown (null) does not
        // block the move.
        if (s.PcReady is false)
        {
            Set(x => x with { After = way, AfterProvider = provider });
            Go(SetupPage.Network);
            return;
        }
        if (!settings.Tailscale.IsHeld || s.FleetKeyEnded)
        {
            // HoldsFleetKey is cleared here so that a key that has ended no longer shows as held
            // while the Key page asks for a new one.
            Set(x => x with { After = way, AfterProvider = provider, HoldsFleetKey = false });
            Go(SetupPage.Key);
            return;
        }
        Go(way, provider);
        // OpensChoice runs after Go, because it reads the page and TokenOf that Go has just
        // written.
        if (way == SetupPage.Token) OpensChoice();
    }

    /// <summary>
    /// Resumes what Choose deferred, re-checking only the fleet key, since the network gate has
    /// just passed. With no After recorded it falls back to Cloud. After itself is not cleared.
    /// </summary>
    private void Onwards()
    {
        SetupState s = State;
        if (s.After is not { } way) { Go(SetupPage.Cloud); return; }
        if (!settings.Tailscale.IsHeld || s.FleetKeyEnded)
        {
            Go(SetupPage.Key);
            return;
        }
        Go(way, s.AfterProvider);
        if (way == SetupPage.Token) OpensChoice();
    }

    public void PressConnect()
    {
        // Only the Network sub-view changes, and any earlier network failure text is cleared so a
        // new attempt starts clean.
        Set(s => s with { Network = s.Network with { Pressed = true, Failure = null } });
    }

    public void NetworkStopped(string words) =>
        Set(s => s with { Network = s.Network with { Failure = words } });

    // Makes the network's fleet client from the pasted key; on the Key page a key that is ready
    // goes on to what it was asked for, on the install page it offers Install again.
    public async Task SendKeyAsync(string key)
    {
        // The Busy test here is only a quick early exit. The binding test is inside the Set
        // function, under the gate.
        string trimmed = key.Trim();
        if (trimmed.Length == 0 || State.Key.Busy) return;
        bool took = false;
        int at;
        // The epoch is captured before the key is sent, so a Start again while the call is out can
        // be detected when it returns.
        lock (gate) at = epoch;
        // While one key is in use, no second is taken.
        Set(s =>
        {
            // Two sends racing past the early test both reach this point, but the gate lets only
            // the first set Busy and `took`. The second returns without sending.
            if (s.Key.Busy) return s;
            took = true;
            return s with { Key = new KeyView(true, null, null, null) };
        });
        if (!took) return;
        KeyView done = await MakeKeyAsync(settings.Tailscale, settings.Choices, trimmed).ConfigureAwait(false);
        // A Start again or a Dispose since the key was sent drops its result.
        lock (gate) if (disposed || epoch != at) return;
        // FleetKeyEnded is cleared only when a key was actually made. A failed or cancelled
        // attempt leaves an ended key flagged.
        Set(s => s with
        {
            Key = done,
            HoldsFleetKey = settings.Tailscale.IsHeld,
            FleetKeyEnded = s.FleetKeyEnded && !done.Made
        });
        // A made key moves on only from the Key page. On the install page the view just changes,
        // and the user can press Install again.
        if (done.Made && State.Page == SetupPage.Key) Onwards();
    }

    // Makes the fleet client from a trimmed key and keeps its policy place, for the Key page here and
    // the manager setup's server step (AgentServerStep); returns the key view it ends on.
    internal static async Task<KeyView> MakeKeyAsync(IFleetNet net, ISetupChoices choices, string trimmed,
                                                     CancellationToken cancel = default)
    {
        try
        {
            FleetKeySetup setup = await net.MakeFleetClientAsync(trimmed, cancel).ConfigureAwait(false);
            // The policy place is kept only when a key was made; Policy() reads it back.
            if (setup is { KeyMade: true, Place: { } place }) choices.Set("tailscalePolicyPlace", place.Kept);
            return new KeyView(false, null, setup.LinesToAdd, setup.Asks, setup.KeyMade && setup.LinesToAdd is null);
        }
        catch (OperationCanceledException) { return KeyView.Start; }
        catch (Exception error) { return new KeyView(false, error.Message, null, null); }
    }

    /// <summary>
    /// Goes through Choose, so the network and key gates still apply before the Token page opens.
    /// </summary>
    public void ChooseProvider(CloudProvider provider) => Choose(SetupPage.Token, provider);

    // Put other servers back on offer: cancel the open reading and ask again.
    public void ChooseOtherVps()
    {
        // ResetVps cancels any running check and zeroes held secrets before the Vps page is
        // chosen, so no result from the previous server can land on the new one.
        ResetVps();
        Choose(SetupPage.Vps);
    }

    // Entering the provider page with a token already kept opens its listing.
    private void OpensChoice()
    {
        // Runs only on the Token page with a provider chosen, while the hub step is still at its
        // Token stage and a token for that provider is already kept. OpenAsync is not awaited. Its
        // progress comes back through hubCloud.Changed.
        SetupState s = State;
        if (s.Page != SetupPage.Token || s.TokenOf is not { } provider) return;
        if (hubCloud.Now.Stage == CloudStep.Stage.Token && hubCloud.Holds(provider))
            hubCloud.OpenAsync(provider, CloudServerUse.Hub, true);
    }

    public Task SendTokenAsync(string token)
    {
        // With no provider chosen, nothing is sent and a completed task is returned.
        if (State.TokenOf is not { } provider) return Task.CompletedTask;
        // The hub's token is sent with CloudServerUse.Hub. Its answer arrives as a
        // hubCloud.Changed event, not through the returned task's result.
        return hubCloud.SendTokenAsync(provider, token, CloudServerUse.Hub, true);
    }

    /// <summary>
    /// The choice is handed to the hub's cloud step. Its new view comes back through
    /// hubCloud.Changed and the constructor's handler.
    /// </summary>
    public void ChooseOffer(CloudOffer offer) => hubCloud.Choose(offer);

    public void ChooseManagersOffer(CloudOffer offer) => managersCloud.Choose(offer);

    /// <summary>
    /// The id is passed on unchanged. MakeFleet later asks hubCloud.UseChosen whether the chosen
    /// server should be checked as a VPS.
    /// </summary>
    public void ChooseExisting(string id) => hubCloud.ChooseExisting(id);

    /// <summary>
    /// The cloud step decides whether another project can be asked for, and the result is returned
    /// unchanged.
    /// </summary>
    public bool AskAnotherProject() => hubCloud.AskAnotherProject();

    // The second fleet server's listing opens once the hub's token is taken,
    // on its own provider or else on the hub's.
    private void OpensManagersChoice()
    {
        SetupState s = State;
        if (!s.MakesManagersServer || s.Page != SetupPage.Token
            || s.TokenOf is not { } hubs
            || hubCloud.Now is not { Stage: CloudStep.Stage.Choosing, TokenTaken: true }) return;
        // A null ManagersProvider means "same as the hub". ManagersAt and HubAt store that null
        // whenever the two providers match.
        CloudProvider provider = s.ManagersProvider ?? hubs;
        CloudStep.View managers = managersCloud.Now;
        if (managers.Stage == CloudStep.Stage.Token)
        {
            if (!managersCloud.Busy && managersCloud.Holds(provider))
                managersCloud.OpenAsync(provider, CloudServerUse.Agent, false);
        }
        else if (managers.Stage == CloudStep.Stage.Choosing
            && managers.Provider != provider)
        {
            // The provider changed: the earlier listing is set aside.
            managersCloud.Cancel();
            if (managersCloud.Holds(provider))
                managersCloud.OpenAsync(provider, CloudServerUse.Agent, false);
        }
    }

    // The second fleet server's own token answered; an account that stopped
    // at its token asks for it again.
    private void ManagersTokenTaken()
    {
        CloudStep.View managers = managersCloud.Now;
        if (managers.TokenTaken && State.ManagersToken is not null)
            Set(s => s with { ManagersToken = null });
        if (managers.Stopped == CloudStep.Stage.Token && State.ManagersProvider is { } own
            && managers.Provider == own && !managers.TokenTaken)
            Set(s => s with { ManagersToken = own });
    }

    // The hub's own provider, chosen on the provider page.
    public void HubAt(CloudProvider provider)
    {
        if (State.ManagersProvider == provider)
            Set(s => s with { ManagersProvider = null });
        hubCloud.Cancel();
        if (State.ManagersProvider is null && managersCloud.Now.Stage == CloudStep.Stage.Choosing
            && managersCloud.Now.Provider != provider)
            managersCloud.Cancel();
        Choose(SetupPage.Token, provider);
        OpensManagersChoice();
    }

    // The second fleet server's provider: a token kept there opens its
    // listing, else its token is asked for.
    public void ManagersAt(CloudProvider provider)
    {
        // Ignored until the hub has a provider and the second step is at its Token or Choosing
        // stage, so a running make or join is never interrupted.
        if (hubCloud.Now.Provider is not { } hubs || managersCloud.Now.Stage is not (CloudStep.Stage.Token or CloudStep.Stage.Choosing)) return;
        // Picking the hub's own provider is stored as null, for example hub A and pick A gives
        // null, while pick B gives B. The step is then cancelled and either opens B's listing from
        // a kept token or asks for B's token.
        Set(s => s with { ManagersProvider = provider == hubs ? null : provider });
        managersCloud.Cancel();
        if (managersCloud.Holds(provider)) managersCloud.OpenAsync(provider, CloudServerUse.Agent, false);
        else Set(s => s with { ManagersToken = provider });
    }

    public Task SendManagersTokenAsync(string token)
    {
        // With no token asked for, nothing is sent and a completed task is returned.
        if (State.ManagersToken is not { } provider) return Task.CompletedTask;
        return managersCloud.SendTokenAsync(provider, token, CloudServerUse.Agent, false);
    }

    /// <summary>
    /// Only a display flag. MakeFleet, StartInstall and Go to Welcome reset it to false.
    /// </summary>
    public void ShowManagersMore() => Set(s => s with { ManagersMoreShown = true });

    /// <summary>
    /// A server the user chose from the account goes through the normal VPS check at its address,
    /// and true is returned. Otherwise refusals from the second server are cleared and a new hub
    /// server is made. Once that server can be reached, HubBuilt is set, the install starts without
    /// a sudo password, and, when a second server was wanted and a hub address follows from the
    /// host, the second server is made for that hub.
    /// </summary>
    public bool MakeFleet()
    {
        // A server of the account that was chosen is checked at its address like any other VPS.
        if (hubCloud.UseChosen(InstallJob.Hub, new HashSet<string>(), null) is CloudStep.UseAction.CheckVps chosen)
        {
            ChooseOtherVps();
            _ = CheckVpsAsync(chosen.Address);
            return true;
        }
        // MakesManagersServer is read once before making, so the callback acts on the choice as it
        // stood when the fleet was asked for.
        bool managers = State.MakesManagersServer;
        Set(s => s with { ManagersRefusal = null, ManagersFull = new HashSet<CloudProvider>(), ManagersMoreShown = false });
        return hubCloud.MakeNew(null, null, target =>
        {
            Set(s => s with { HubBuilt = true });
            StartInstall(target, null);
            if (managers && StartAgain.HubAddress(target.Host) is { } hub)
                MakeManagersServer(hub);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// future is the hub address the second server will join, and it is saved as ManagersHub. A
    /// server that already has an address only has its build records pointed at this hub. Otherwise
    /// a new server is made on the second step's provider. Its name and id are recorded as soon as
    /// known, and its address once reachable.
    /// </summary>
    private void MakeManagersServer(string future)
    {
        Set(s => s with { ManagersHub = future });
        if (State.ManagersServer is { Address: not null } made)
        {
            KeepManagersServer(made, future);
            return;
        }
        if (managersCloud.Now.Provider is not { } provider) return;
        managersCloud.MakeNew(future,
            (name, id) => Set(s => s with { ManagersServer = new MadeServer(name, null, id, provider) }),
            target =>
            {
                Set(s => s with { ManagersServer = s.ManagersServer is null ? null : s.ManagersServer with { Address = target.Host } });
                SetupState now = State;
                // The hub address can change while the server is being made. When ManagersHub no
                // longer equals the address this make began with, the new server's records are
                // pointed at the newer hub before joining.
                if (now.ManagersHub is { } hub && now.ManagersServer is { } server && hub != future)
                    KeepManagersServer(server, hub);
                // The join starts from here and from Claimed. Whichever of the two happens last
                // finds both the hub claimed and the address known.
                StartManagersJoin();
                return Task.CompletedTask;
            });
    }

    /// <summary>
    /// Records are matched on both server id and provider word, because ids from different
    /// providers could be equal. A server with no id yet is left alone.
    /// </summary>
    private void KeepManagersServer(MadeServer made, string hub)
    {
        string? id = made.Id;
        if (id is null) return;
        foreach (BuildRecord build in settings.Records.Builds.All()
            .Where(r => r.ServerId == id && r.Provider == CloudProviders.Raw(made.Provider)))
            settings.Records.Builds.Update(build.Id, r => r with { Hub = hub });
    }

    public void MakeManagersServerAgain()
    {
        // Runs only when a hub address is known, an offer is still chosen on the second step, and
        // that step is not busy.
        if (State.ManagersHub is not { } hub
            || managersCloud.Now is not { Stage: CloudStep.Stage.Choosing, Offer: not null }
            || managersCloud.Busy) return;
        Set(s => s with { ManagersRefusal = null });
        MakeManagersServer(hub);
    }

    // A make the account refused: its words show, and an account that is
    // full moves the choice on to the next provider that holds a token.
    private void ManagersRefused()
    {
        SetupState s = State;
        CloudStep.View managers = managersCloud.Now;
        bool stoppedMaking = s.Page == SetupPage.Installing && s.MakesManagersServer
            && s.ManagersServer is not { Address: not null } && s.ManagersServer?.Id is null
            && managers.Stopped == CloudStep.Stage.Making && managers.Stage == CloudStep.Stage.Choosing;
        if (!stoppedMaking || managers.Failure is not { } words || managers.Provider is not { } provider
            || s.ManagersRefusal == words) return;
        // A full account adds its provider to the set. The set is copied, so the snapshot already
        // in state is not changed.
        IReadOnlySet<CloudProvider> full = managers.AccountFull
            ? new HashSet<CloudProvider>(s.ManagersFull) { provider }
            : s.ManagersFull;
        Set(x => x with { ManagersRefusal = words, ManagersFull = full });
        if (managers.AccountFull)
        {
            // FirstOrDefault falls back to the enum's default when no provider qualifies. The next
            // line tests that result again, so the fallback is used only if it is itself neither
            // full nor missing a token.
            CloudProvider next = CloudProviders.All.FirstOrDefault(p => !full.Contains(p) && settings.Cloud(p).IsHeld);
            if (!full.Contains(next) && settings.Cloud(next).IsHeld) ManagersAt(next);
        }
    }

    /// <summary>
    /// True while the second server is being made or joined, or while its choice is still open on a
    /// provider not already known to be full. An open token ask stops the full test from applying.
    /// This holds back the handover and keeps the build view on screen.
    /// </summary>
    public bool ManagersHolds
    {
        get
        {
            SetupState s = State;
            CloudStep.View managers = managersCloud.Now;
            bool building = managers.Stage is CloudStep.Stage.Making or CloudStep.Stage.Joining;
            bool full = s.ManagersToken is null && managers.Provider is { } shown && s.ManagersFull.Contains(shown);
            return building || ManagersChoiceOpen && !full;
        }
    }

    // The second fleet server's own choice is still being waited on.
    public bool ManagersChoiceOpen
    {
        get
        {
            SetupState s = State;
            CloudStep.View managers = managersCloud.Now;
            if (!s.MakesManagersServer || s.ManagersServer is { Address: not null }) return false;
            bool stoppedMaking = s.Page == SetupPage.Installing && s.ManagersServer?.Id is null
                && managers.Stopped == CloudStep.Stage.Making && managers.Stage == CloudStep.Stage.Choosing;
            if (s.ManagersRefusal is null && !stoppedMaking) return false;
            if (managers.Offer is not null || s.ManagersToken is not null) return true;
            return managers.Stage == CloudStep.Stage.Choosing && managers.Stopped != CloudStep.Stage.Choosing;
        }
    }

    // The VPS page starts over: its run is cancelled and any sudo password
    // or key it held is cleared.
    private void ResetVps()
    {
        vpsWork.Cancel();
        ClearSudo();
        ClearKey();
        Set(s => s with { Vps = VpsView.Start });
    }

    // The private key read from its file, held in memory only, and its
    // passphrase; zeroed by the next VPS, by leaving the page, and after the
    // key authenticates.
    private byte[]? ownerKey;
    /// <summary>
    /// Guarded by the gate. A non-null array is owned by the store until ClearKey zeroes it.
    /// </summary>
    private char[]? ownerPassphrase;
    /// <summary>
    /// True when either the key or its passphrase is still held. GivePasswordAsync uses it to send
    /// a sudo password back through the key path.
    /// </summary>
    internal bool HoldsOwnerKey { get { lock (gate) return ownerKey is not null || ownerPassphrase is not null; } }

    /// <summary>
    /// The arrays are swapped out under the gate and zeroed outside it. State is written only when
    /// the view still shows key fields, or when a held key was in use while sudo was asked, so an
    /// idle call raises no Changed.
    /// </summary>
    private void ClearKey()
    {
        byte[]? key;
        char[]? passphrase;
        lock (gate) { key = ownerKey; passphrase = ownerPassphrase; ownerKey = null; ownerPassphrase = null; }
        bool heldKey = key is not null || passphrase is not null;
        if (key is not null) CryptographicOperations.ZeroMemory(key);
        if (passphrase is not null) Array.Clear(passphrase);
        if ((State.Vps?.KeyName is not null || State.Vps?.KeyAsksPassphrase == true)
            || (heldKey && State.Vps?.AsksSudo == true))
            Set(s => s with { Vps = WithoutKey(s.Vps, heldKey) });
    }

    /// <summary>
    /// Key fields are always cleared. When a held key was dropped while sudo was asked, the view
    /// falls back. For example, a keys-only server goes to Stopped with the keys-only message, and
    /// any other server goes back to asking for the SSH password.
    /// </summary>
    internal static VpsView WithoutKey(VpsView vps, bool heldKey)
    {
        vps = vps with { KeyName = null, KeyAsksPassphrase = false };
        if (!heldKey || !vps.AsksSudo) return vps;
        return vps.KeysOnly
            ? vps with { Phase = VpsPhase.Stopped, Need = null, Why = ServerCheck.KeysOnly(vps.Host) }
            : vps with { Phase = VpsPhase.Password, Need = ServerCheck.PasswordNeed.Ssh, Why = null };
    }

    // The key file's bytes, and whether that file opens on its own. Nothing
    // is written; the bytes leave memory as soon as they are spent.
    public async Task ChooseKey(byte[] file, string name)
    {
        VpsView? old = State.Vps;
        if (old is not { TakesKey: true } || old.Target is not { } target || file.Length > 65536 || vpsWork.Begin() is not { } run)
        {
            CryptographicOperations.ZeroMemory(file);
            return;
        }
        CancellationToken cancel = run.Token;
        try
        {
            // Any key held from an earlier choice is zeroed before the new file is read.
            ClearKey();
            OwnerKeyCheck check = await Task.Run(() => OwnerKeyFile.Check(file, null), cancel).ConfigureAwait(false);
            if (check == OwnerKeyCheck.NotAKey)
            {
                CryptographicOperations.ZeroMemory(file);
                SetVps(run, s => s with { Vps = s.Vps with { KeyName = null, KeyAsksPassphrase = false,
                    KeyWarning = "This app cannot read that file as an SSH private key." } });
                return;
            }
            lock (gate)
            {
                // Throwing here sends a run that lost its slot to the cancel handler, which zeroes
                // the file instead of storing it.
                if (!vpsWork.Owns(run)) throw new OperationCanceledException(cancel);
                ownerKey = file;
            }
            SetVps(run, s => s with { Vps = s.Vps with { KeyName = name, KeyAsksPassphrase = check != OwnerKeyCheck.Usable,
                KeyWarning = null } });
            // An unencrypted key signs with no passphrase to offer.
            if (check == OwnerKeyCheck.Usable) await AddWithKeyAsync(run, target, sudo: null).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { CryptographicOperations.ZeroMemory(file); if (vpsWork.Owns(run)) ClearKey(); }
        catch { CryptographicOperations.ZeroMemory(file); Failed(run, target); }
        finally { vpsWork.End(run); }
    }

    // The passphrase offered for the read key (held over only what it needs, then zeroed).
    public async Task GiveKeyPassphrase(char[] passphrase)
    {
        byte[]? key;
        lock (gate) key = ownerKey;
        if (key is null || State.Vps is not { KeyAsksPassphrase: true, TakesKey: true } old || old.Target is not { } target
            || passphrase.Length == 0 || vpsWork.Begin() is not { } run)
        {
            Array.Clear(passphrase);
            return;
        }
        CancellationToken cancel = run.Token;
        bool taken = false;
        try
        {
            OwnerKeyCheck check = await Task.Run(() => OwnerKeyFile.Check(key, passphrase), cancel).ConfigureAwait(false);
            if (check != OwnerKeyCheck.Usable)
            {
                bool notAKey = check == OwnerKeyCheck.NotAKey;
                if (notAKey) ClearKey();
                SetVps(run, s => s with { Vps = s.Vps with { KeyWarning = notAKey
                    ? "This app cannot read that file as an SSH private key."
                    : "That passphrase does not open this key." } });
                return;
            }
            lock (gate)
            {
                // A reference comparison: a key chosen again while the check ran replaces
                // ownerKey, and this passphrase belongs to the old array.
                if (!vpsWork.Owns(run) || ownerKey != key) throw new OperationCanceledException(cancel);
                ownerPassphrase = passphrase;
                taken = true;
            }
            SetVps(run, s => s with { Vps = s.Vps with { KeyWarning = null } });
            await AddWithKeyAsync(run, target, sudo: null).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { if (vpsWork.Owns(run)) ClearKey(); }
        catch { Failed(run, target); }
        finally { if (!taken) Array.Clear(passphrase); vpsWork.End(run); }
    }

    // Done with a key: zero it now.
    public void ForgetKey()
    {
        ClearKey();
        Set(s => s with { Vps = s.Vps with { KeyWarning = null } });
    }

    // Reads the VPS with the private key held in this process only, clears
    // the held key once the attempt is spent, and on a correct key goes on to
    // read the server.
    private async Task AddWithKeyAsync(CancellationTokenSource run, InstallTarget target, char[]? sudo)
    {
        CancellationToken cancel = run.Token;
        PasswordOnce.Outcome outcome;
        byte[]? file;
        char[]? passphrase;
        lock (gate)
        {
            // With no key held, the call ends, and a sudo password passed in is zeroed first.
            if (ownerKey is null) { if (sudo is not null) Array.Clear(sudo); return; }
            file = (byte[])ownerKey.Clone();
            passphrase = ownerPassphrase is null ? null : (char[])ownerPassphrase.Clone();
        }
        SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Checking, KeyWarning = null } });
        try { outcome = await PasswordOnce.KeyAsync(settings.Remote, target, new RemoteLogin.KeyOnce(file, passphrase), sudo, AppPublicLine(), cancel).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(file); if (passphrase is not null) Array.Clear(passphrase); }
        switch (outcome)
        {
            case PasswordOnce.Outcome.Refused refused:
                if (sudo is null && target.User != "root" && refused.Says == ServerCheck.NotRoot(target.User))
                { SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Password, Need = ServerCheck.PasswordNeed.Sudo, Why = null } }); return; }
                ClearKey();
                SetVps(run, s => s with { Vps = s.Vps.KeysOnly
                    ? s.Vps with { Phase = VpsPhase.Stopped, KeyWarning = refused.Says }
                    : s.Vps with { Phase = VpsPhase.Password, Need = ServerCheck.PasswordNeed.Ssh, Why = null, KeyWarning = refused.Says } });
                return;
            case PasswordOnce.Outcome.Ready ready:
                ClearKey();
                if (ready.KeepsPassword && sudo is not null)
                    lock (gate) { if (vpsWork.Owns(run)) { sudoPassword = sudo; sudo = null; } }
                if (sudo is not null && ready.KeepsPassword) Array.Clear(sudo);
                SetVps(run, s => s with { Vps = s.Vps with { HoldsSudo = HoldsSudo(), KeysOnly = false } });
                await ReadVpsAsync(run, target).ConfigureAwait(false);
                return;
        }
    }

    /// <summary>
    /// Swapped out under the gate and zeroed outside it. Each caller that reaches a held password
    /// zeroes it.
    /// </summary>
    private void ClearSudo()
    {
        char[]? password;
        lock (gate) { password = sudoPassword; sudoPassword = null; }
        if (password is not null) Array.Clear(password);
    }

    /// <summary>
    /// Blank input or a VPS run already in progress is ignored. The address is parsed and any held
    /// key dropped. A target with a parse problem stops at once, and anything else is read from the
    /// server.
    /// </summary>
    public async Task CheckVpsAsync(string address)
    {
        string typed = address.Trim();
        if (typed.Length == 0 || vpsWork.Begin() is not { } run) return;
        try
        {
            InstallTarget target = Target(typed);
            ClearKey();
            SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Checking, Address = typed, Target = target, Why = null, KeysOnly = false, KeyWarning = null } });
            if (target.Problem is { } problem)
            {
                SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Stopped, Why = problem } });
                return;
            }
            await ReadVpsAsync(run, target).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch { Failed(run, State.Vps.Target); }
        finally { vpsWork.End(run); }
    }

    // user@host, host:port and [host]:port; root on port 22 when not given.
    internal static InstallTarget Target(string typed)
    {
        string user = "root";
        string host = typed;
        int at = host.LastIndexOf('@');
        if (at > 0)
        {
            user = host.Substring(0, at);
            host = host.Substring(at + 1);
        }
        int port = 22;
        if (host.StartsWith('['))
        {
            int close = host.IndexOf(']');
            if (close == host.Length - 1) host = host.Substring(1, close - 1);
            else if (close > 0 && host[close + 1] == ':' && int.TryParse(host.Substring(close + 2), out int bracketPort))
            {
                port = bracketPort;
                host = host.Substring(1, close - 1);
            }
        }
        else if (host.Count(c => c == ':') == 1 && int.TryParse(host.Substring(host.IndexOf(':') + 1), out int colonPort))
        {
            port = colonPort;
            host = host.Substring(0, host.IndexOf(':'));
        }
        string plain = host.Trim('[', ']');
        // The fourth argument is true for any user other than root. PortGivenFor records the host
        // the port belongs to.
        return new InstallTarget(plain, user, port, user != "root") { PortGivenFor = plain };
    }

    /// <summary>
    /// The app key is made, if missing, before the first check, which logs in with it. The loop
    /// repeats only for Wait verdicts, pausing 15 seconds between reads. Every other verdict writes
    /// its phase and returns. A ready server also drops any owner key, since it is no longer
    /// needed.
    /// </summary>
    private async Task ReadVpsAsync(CancellationTokenSource run, InstallTarget target)
    {
        CancellationToken cancel = run.Token;
        AppPublicLine();
        while (!cancel.IsCancellationRequested)
        {
            ServerCheck.Result result = await ServerCheck.RunAsync(settings.Remote, target, InstallJob.Hub, new RemoteLogin.AppKey(),
                HoldsSudo(), State.Pc?.Tailnet, true, Policy(), cancel).ConfigureAwait(false);
            switch (result.Verdict)
            {
                case ServerCheck.Verdict.Ready ready:
                    ClearKey();
                    SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Ready, Summary = ready.Summary, Changes = ready.Changes, Why = null } });
                    return;
                case ServerCheck.Verdict.NeedsPassword needs:
                    SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Password, Need = needs.Need, Why = null, KeysOnly = false } });
                    return;
                case ServerCheck.Verdict.KeysOnly keysOnly:
                    SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Stopped, Why = keysOnly.Says, KeysOnly = true } });
                    return;
                case ServerCheck.Verdict.Stop stop:
                    SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Stopped, Why = stop.Says, KeysOnly = false } });
                    return;
                case ServerCheck.Verdict.Wait wait:
                    SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Waiting, Why = wait.Says, KeysOnly = false } });
                    await settings.Pause(TimeSpan.FromSeconds(15), cancel).ConfigureAwait(false);
                    break;
            }
        }
    }

    /// <summary>
    /// Only whether a password is held is read. The array itself stays under the gate.
    /// </summary>
    private bool HoldsSudo() { lock (gate) return sudoPassword is not null; }

    /// <summary>
    /// Accepted only in the Password phase with a need and a target, a non-empty password and a
    /// free VPS slot, otherwise the array is zeroed. A sudo ask while an owner key is held goes
    /// back through the key path with this password as sudo. An SSH password first drops any key. A
    /// success that keeps the password holds it as sudo for the install.
    /// </summary>
    public async Task GivePasswordAsync(char[] password)
    {
        SetupState now = State;
        if (now.Vps is not { Phase: VpsPhase.Password, Need: { } need, Target: { } target }
            || password.Length == 0 || vpsWork.Begin() is not { } run)
        {
            Array.Clear(password);
            return;
        }
        CancellationToken cancel = run.Token;
        try
        {
            if (now.Vps.AsksSudo && HoldsOwnerKey)
            {
                char[] sudo = password;
                // The array has been handed to AddWithKeyAsync, which zeroes or keeps it. The
                // empty array here keeps the finally from zeroing it.
                password = Array.Empty<char>();
                await AddWithKeyAsync(run, target, sudo).ConfigureAwait(false);
                return;
            }
            if (need == ServerCheck.PasswordNeed.Ssh) ClearKey();
            SetVps(run, x => x with { Vps = x.Vps with { Phase = VpsPhase.Checking, KeyWarning = null } });
            PasswordOnce.Outcome outcome = await PasswordOnce.RunAsync(settings.Remote, target, need, password, AppPublicLine(), cancel).ConfigureAwait(false);
            if (outcome is PasswordOnce.Outcome.Refused refused)
            {
                SetVps(run, x => x with { Vps = x.Vps with { Phase = VpsPhase.Stopped, Why = refused.Says,
                    KeysOnly = refused.Says == ServerCheck.KeysOnly(target.Host) } });
                return;
            }
            if (outcome is PasswordOnce.Outcome.Ready { KeepsPassword: true })
                lock (gate) { if (vpsWork.Owns(run)) { sudoPassword = password; password = Array.Empty<char>(); } }
            SetVps(run, x => x with { Vps = x.Vps with { HoldsSudo = HoldsSudo() } });
            await ReadVpsAsync(run, target).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch { Failed(run, target); }
        finally
        {
            if (password.Length != 0) Array.Clear(password);
            vpsWork.End(run);
        }
    }

    /// <summary>
    /// With no target there is nothing to read again, so the whole view is reset. Otherwise the
    /// same target is read afresh, unless a VPS run is already active.
    /// </summary>
    public async Task VpsAgainAsync()
    {
        InstallTarget? target = State.Vps.Target;
        if (target is null)
        {
            ResetVps();
            return;
        }
        if (vpsWork.Begin() is not { } run) return;
        try
        {
            SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Checking, Why = null } });
            await ReadVpsAsync(run, target).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch { Failed(run, target); }
        finally { vpsWork.End(run); }
    }

    /// <summary>
    /// Does nothing for a run that no longer owns the slot. Otherwise the key is dropped and the
    /// host is shown as unreached, using the run's target or else the host already in the view.
    /// </summary>
    private void Failed(CancellationTokenSource run, InstallTarget? target)
    {
        if (!vpsWork.Owns(run)) return;
        ClearKey();
        string host = target?.Host ?? State.Vps.Host;
        SetVps(run, s => s with { Vps = s.Vps with { Phase = VpsPhase.Stopped, Why = ServerCheck.Unreached(host), KeysOnly = false, KeyWarning = null } });
    }

    /// <summary>
    /// Accepted only when the view is Ready with a target. The held sudo password moves into the
    /// install, and the field is nulled under the gate so it is handed over once. HubBuilt false
    /// marks a server the user brought rather than one made in a cloud account.
    /// </summary>
    public void InstallVps()
    {
        if (State.Vps is not { Phase: VpsPhase.Ready, Target: { } target }) return;
        char[]? sudo;
        lock (gate) { sudo = sudoPassword; sudoPassword = null; }
        Set(s => s with { HubBuilt = false });
        StartInstall(target, sudo);
    }

    /// <summary>
    /// Accepted only on the Installing page, after a failure, with nothing running and a target
    /// remembered by the last StartInstall. The sudo password was spent by the first run, so none
    /// is passed.
    /// </summary>
    public void InstallAgain()
    {
        SetupState s = State;
        InstallTarget? target;
        lock (gate) target = installed;
        if (s.Page != SetupPage.Installing || s.Install.Running || s.Install.Failure is null || target is null) return;
        StartInstall(target, null);
    }

    /// <summary>
    /// Lets the user accept a checklist that did not pass. It is accepted only after the install
    /// finished, the hub answers, and no handover or earlier request exists. Setting OpenAsked runs
    /// HandOverIfDue through Set, which may then hand over.
    /// </summary>
    public void OpenApp()
    {
        SetupState s = State;
        if (s.Page != SetupPage.Installing || s.Install.Running || s.Install.Checklist is null || s.Install.Passed
            || !s.HubAnswers || s.HandedOver || s.OpenAsked) return;
        Set(x => x with { OpenAsked = true });
    }

    /// <summary>
    /// An injected installer factory wins. Otherwise the default installer is built for the hub
    /// with the kept policy place.
    /// </summary>
    private Installer MakeInstaller(InstallPlan plan, string? authKey, char[]? sudo) =>
        settings.Installer?.Invoke(plan, authKey, sudo)
        ?? Installer.For(plan, settings.Hub, settings.Box, authKey, sudo, true, Policy());

    /// <summary>
    /// A second install while one runs is dropped, and its sudo password zeroed. The begun run and
    /// the target are stored under the same lock, so InstallAgain cannot see one without the other.
    /// The view is reset, keeping a join that is still running, and the install runs on the thread
    /// pool without being awaited.
    /// </summary>
    private void StartInstall(InstallTarget target, char[]? sudo)
    {
        CancellationTokenSource source;
        lock (gate)
        {
            if (installWork.Begin() is not { } begun)
            {
                if (sudo is not null) Array.Clear(sudo);
                return;
            }
            source = begun;
            installed = target;
        }
        Set(s => s with
        {
            ManagersRefusal = null,
            ManagersFull = new HashSet<CloudProvider>(),
            ManagersMoreShown = false,
            OpenAsked = false,
            Install = new InstallView(true, Array.Empty<InstallProgress>(), Array.Empty<string>(), settings.Now(),
                null, null, null, false, null, null, null, null),
            ManagerInstall = s.ManagerInstall.Running ? s.ManagerInstall : InstallView.None
        });
        Go(SetupPage.Installing);
        _ = Task.Run(() => RunHubInstallAsync(target, sudo, source));
    }

    /// <summary>
    /// The state snapshot is taken once, so every retry uses the same name, servers step and AI
    /// choice. A fresh auth key is asked for on each try. The sudo password goes to the first
    /// installer only and the local is then nulled, so retries run without it; usedSudo remembers
    /// it was given. The log record is written only when it changes and while this run owns the
    /// slot.
    /// </summary>
    private async Task RunHubInstallAsync(InstallTarget target, char[]? sudo, CancellationTokenSource run)
    {
        CancellationToken cancel = run.Token;
        SetupState s = State;
        InstallLog log = new(InstallKind.Hub, null, target.Host, settings.Records.Installs.Launch, settings.Now());

        bool SetRun(Func<SetupState, SetupState> change) => SetIf(installWork, run, change);
        void Keep()
        {
            if (installWork.Owns(run)) settings.Records.Installs.Write(log.Record);
        }

        Keep();
        int tries = 0;
        bool usedSudo = sudo is not null;
        try
        {
            while (true)
            {
                tries++;
                string? authKey = null;
                FleetKeyException? keyRefused = null;
                try
                {
                    if (settings.Tailscale.IsHeld)
                        authKey = await settings.Tailscale.AuthKeyAsync("hub", TailscaleApi.KeyLifeSeconds, cancel).ConfigureAwait(false);
                }
                catch (FleetKeyException error) { keyRefused = error; }
                InstallPlan plan = InstallPlan.Hub(target, "https://github.com/valberix/valberix.git", authKey,
                    s.HubName, s.OneServer, s.Shaped ? s.ServersStep : null, s.ChosenAi);
                // The plan's redactions are given to the log before any progress is noted, so the
                // secrets they cover stay out of the written record.
                log.Hide(plan.Redactions);
                SetRun(x => x with { Install = x.Install with { Planned = plan.Steps.Select(p => p.Id).ToList() } });
                Installer installer = MakeInstaller(plan, authKey, sudo);
                sudo = null;
                InstallRetry.FailedStep failed = new();
                try
                {
                    if (keyRefused is not null) throw keyRefused;
                    VerifyChecklist checklist = await installer.RunAsync(settings.Remote, progress =>
                    {
                        failed.Note(progress);
                        if (log.Note(progress.Step, Recorded(progress.State), settings.Now())) Keep();
                        SetRun(x => x with { Install = x.Install.Reported(progress, settings.Now()) });
                        // A finished "claim" step with a claimed hub address starts the owner
                        // connection, the second server's join and report delivery in Claimed.
                        if (progress is { Step: "claim", State: ProgressState.Done } && installer.ClaimedHub is { } hub)
                            Claimed(run, hub, log, Keep);
                    }, cancel).ConfigureAwait(false);
                    if (log.Done(settings.Now())) Keep();
                    KeepConnection(installer.Reached, "@hub", installer.ClaimedHub);
                    SetRun(x => x with { Install = x.Install with { Running = false, Checklist = checklist } });
                    return;
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // InstallRetry decides from the failure, the failed step, the tries so far and
                    // whether sudo was used. A null decision ends the run: the failure words are
                    // shown, FleetKeyEnded turns on if the key had ended, and the Key view resets
                    // so a new key can be sent.
                    InstallRetry.Stopped stopped = InstallRetry.StoppedBy(error, keyRefused is not null, authKey is null);
                    InstallRetry? retry = InstallRetry.Decision(stopped.Stop, stopped.Cause, InstallJob.Hub, failed.Value, tries,
                        stopped.NeedsNetworkKey, usedSudo);
                    if (retry is null)
                    {
                        string words = error is InstallError plain ? plain.Plain(target.Host) : error.Message;
                        if (log.Stop(stopped.Stop, InstallRecord.WordsOf(error, target.Host), stopped.Cause, stopped.NeedsNetworkKey, settings.Now()))
                            Keep();
                        SetRun(x => x with
                        {
                            Install = x.Install with { Running = false, Failure = words, NeedsNetworkKey = stopped.NeedsNetworkKey, NetworkFailure = keyRefused?.Message },
                            FleetKeyEnded = x.FleetKeyEnded || keyRefused is { Failure: FleetKeyFailure.FleetKeyEnded },
                            Key = KeyView.Start
                        });
                        return;
                    }
                    if (log.Retry(stopped.Stop, stopped.Cause)) Keep();
                    // The wait pauses 15 seconds per wait and stops early on cancellation. The
                    // cancellation check after it keeps a cancelled run from starting another try.
                    await InstallRetry.WaitAsync(retry.Waits,
                        () => settings.Pause(TimeSpan.FromSeconds(15), cancel),
                        () => Task.FromResult(false),
                        () => cancel.IsCancellationRequested).ConfigureAwait(false);
                    cancel.ThrowIfCancellationRequested();
                    // The finished steps are cleared so the next try's progress starts from an
                    // empty list.
                    SetRun(x => x with { Install = x.Install with { Steps = Array.Empty<InstallProgress>() } });
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled run logs the cancel and marks the view stopped, but only while it still
            // owns the slot. A newer run's view is left alone.
            if (log.Cancel(settings.Now())) Keep();
            SetRun(x => x with { Install = x.Install with { Running = false } });
        }
        finally
        {
            // Zeroes the password only when it was never handed to an installer, for example when
            // the run was cancelled before the first plan was made.
            if (sudo is not null) Array.Clear(sudo);
            installWork.End(run);
        }
    }

    /// <summary>
    /// Every progress state other than Done and Failed is recorded as Running.
    /// </summary>
    private static RecordStepState Recorded(ProgressState state) => state switch
    {
        ProgressState.Done => RecordStepState.Done,
        ProgressState.Failed => RecordStepState.Failed,
        _ => RecordStepState.Running
    };

    // The hub is claimed: the owner connects to it, the second server joins
    // and the waiting error-reports answer is delivered.
    private void Claimed(CancellationTokenSource run, Uri hub, InstallLog log, Action keep)
    {
        string address = hub.ToString();
        if (log.Place(address, null, null)) keep();
        if (!SetIf(installWork, run, s => s with { Install = s.Install with { ClaimedHub = address } })) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await (settings.ConnectOwner?.Invoke(hub) ?? settings.Owner.ConnectOwnerAsync(hub)).ConfigureAwait(false);
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException) { }
            StartManagersJoin();
            await DeliverReportsAsync().ConfigureAwait(false);
        });
    }

    // Delivers the waiting error-reports answer once, to a hub that offers
    // it; a failed delivery waits a minute before the next try.
    internal async Task<bool> DeliverReportsAsync()
    {
        if (Answer(settings.Choices.Get("firstRunErrorReportsWaiting")) is null
            || FleetNow()?.Offers("error_reports") != true) return false;
        if (Interlocked.CompareExchange(ref reportsDelivering, 1, 0) != 0) return false;
        try
        {
            if (Answer(settings.Choices.Get("firstRunErrorReportsWaiting")) is not { } send
                || settings.Now() < reportsNotBefore) return false;
            try
            {
                // A new Guid is sent with each attempt, and CancellationToken.None means neither
                // Dispose nor Start again stops a post already under way.
                OwnerAnswer<ErrorReportsReceipt> answer = await Calls().PostAsync<ErrorReportsAsk, ErrorReportsReceipt>("ui/error-reports",
                    new ErrorReportsAsk(send), SetupJson.Default.ErrorReportsAsk, SetupJson.Default.ErrorReportsReceipt,
                    Guid.NewGuid(), CancellationToken.None).ConfigureAwait(false);
                if (answer.Value is null)
                {
                    reportsNotBefore = settings.Now() + TimeSpan.FromSeconds(60);
                    return false;
                }
            }
            catch (Exception error) when (error is HubException or InvalidOperationException or JsonException)
            {
                reportsNotBefore = settings.Now() + TimeSpan.FromSeconds(60);
                return false;
            }
            reportsNotBefore = DateTimeOffset.MinValue;
            if (Answer(settings.Choices.Get("firstRunErrorReportsWaiting")) == send)
                settings.Choices.Set("firstRunErrorReportsWaiting", null);
            return true;
        }
        finally { Interlocked.Exchange(ref reportsDelivering, 0); }
    }

    /// <summary>
    /// Needs a second server that is wanted and has an address, and a claimed hub. Also needs a
    /// join that is neither running nor finished, and a free join slot. The join runs on the thread
    /// pool without being awaited.
    /// </summary>
    private void StartManagersJoin()
    {
        SetupState s = State;
        if (!s.MakesManagersServer || s.Install.ClaimedHub is null || s.ManagersServer?.Address is null) return;
        if (s.ManagerInstall.Running || s.ManagerInstall.Checklist is not null || joinWork.Begin() is not { } source) return;
        _ = Task.Run(() => RunJoinAsync(source));
    }

    /// <summary>
    /// Polls up to JoinReads times, pausing JoinReadEvery between polls, until the fleet answers.
    /// It stops at once on either install's failure, a handover, or leaving the Installing page.
    /// The join uses root on port 22. When the polls run out it ends without a failure. The finally
    /// then checks the handover again, since JoinWorks is now false.
    /// </summary>
    private async Task RunJoinAsync(CancellationTokenSource run)
    {
        CancellationToken cancel = run.Token;
        try
        {
            for (int read = 0; read < settings.JoinReads; read++)
            {
                if (read > 0) await settings.Pause(settings.JoinReadEvery, cancel).ConfigureAwait(false);
                SetupState s = State;
                if (s.Install.Failure is not null || s.ManagerInstall.Failure is not null || s.HandedOver
                    || s.Page != SetupPage.Installing) return;
                if (s.ManagersServer is { Address: { } address } made && FleetNow() is not null)
                {
                    await JoinAsync(run, new InstallTarget(address, "root", 22, false), made.Name, s.Install.ClaimedHub).ConfigureAwait(false);
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            joinWork.End(run);
            HandOverIfDue();
        }
    }

    /// <summary>
    /// Asks the hub for a join code and fails with NoJoinLine when the line or code is missing.
    /// Only when the join line carries tags is a refused auth key absorbed; the join then runs
    /// without one, and an ended key is marked. Other key refusals fall through to the catch below.
    /// The installer is built directly with JoinClock, without the injected factory.
    /// </summary>
    private async Task JoinAsync(CancellationTokenSource run, InstallTarget target, string name, string? hub)
    {
        CancellationToken cancel = run.Token;
        InstallLog log = new(InstallKind.Join, hub, target.Host, settings.Records.Installs.Launch, settings.Now());

        bool SetJoin(Func<SetupState, SetupState> change) => SetIf(joinWork, run, change);
        void Keep()
        {
            if (joinWork.Owns(run)) settings.Records.Installs.Write(log.Record);
        }

        SetJoin(s => s with
        {
            ManagerInstall = new InstallView(true, Array.Empty<InstallProgress>(), Array.Empty<string>(), settings.Now(),
                null, null, null, false, name, hub, null, null)
        });
        Keep();
        try
        {
            JoinCode? join = (await OwnerReads.JoinCodeAsync(Calls(), null, cancel).ConfigureAwait(false)).Value;
            if (join is not { Line: { } line, Code: { } code }) throw InstallError.CannotStart(NoJoinLine);
            string? authKey = null;
            try
            {
                if (settings.Tailscale.IsHeld)
                    authKey = await settings.Tailscale.AuthKeyAsync(target.Host, TailscaleApi.KeyLifeSeconds, cancel).ConfigureAwait(false);
            }
            catch (FleetKeyException error) when (NetworkSignIn.Tags(line).Count > 0)
            {
                if (error.Failure == FleetKeyFailure.FleetKeyEnded) SetJoin(s => s with { FleetKeyEnded = true });
            }
            InstallPlan plan = InstallPlan.Join(target, line, code, authKey);
            log.Hide(plan.Redactions);
            SetJoin(s => s with { ManagerInstall = s.ManagerInstall with { Planned = plan.Steps.Select(p => p.Id).ToList() } });
            Installer installer = new(plan, authKey, null, null, null, settings.JoinClock, null, true, null);
            VerifyChecklist checklist = await installer.RunAsync(settings.Remote, progress =>
            {
                if (log.Note(progress.Step, Recorded(progress.State), settings.Now())) Keep();
                SetJoin(s => s with { ManagerInstall = s.ManagerInstall.Reported(progress, settings.Now()) });
            }, cancel).ConfigureAwait(false);
            if (log.Done(settings.Now())) Keep();
            // The connection is remembered under the server's name only when the hub text parses
            // as an absolute URI.
            KeepConnection(installer.Reached, name, Uri.TryCreate(hub, UriKind.Absolute, out Uri? hubUri) ? hubUri : null);
            SetJoin(s => s with { ManagerInstall = s.ManagerInstall with { Running = false, Checklist = checklist } });
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            FleetKeyException? keyRefused = error as FleetKeyException;
            InstallRetry.Stopped stopped = InstallRetry.StoppedBy(error, keyRefused is not null, true);
            if (log.Stop(stopped.Stop, InstallRecord.WordsOf(error, target.Host), stopped.Cause, stopped.NeedsNetworkKey, settings.Now()))
                Keep();
            SetJoin(s => s with
            {
                ManagerInstall = s.ManagerInstall with
                {
                    Running = false,
                    Failure = error is InstallError plain ? plain.Plain(target.Host) : error.Message,
                    NeedsNetworkKey = stopped.NeedsNetworkKey,
                    NetworkFailure = keyRefused?.Message
                },
                FleetKeyEnded = s.FleetKeyEnded || keyRefused is { Failure: FleetKeyFailure.FleetKeyEnded }
            });
        }
    }

    /// <summary>
    /// With no hub there is nothing to remember. A failure to remember is swallowed, except
    /// out-of-memory, so a finished install is not shown as failed.
    /// </summary>
    private void KeepConnection(InstallTarget reached, string machine, Uri? hub)
    {
        if (hub is null) return;
        try { settings.Records.Connections.Remember(reached, machine, hub); }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    public void ForgetServer(IEnumerable<string> addresses)
    {
        // Host keys are forgotten on port 22 only, the port used for servers made in a cloud
        // account.
        foreach (string address in addresses) settings.HostKeys.Forget(address, 22);
    }

    // One run at a time per slot: a second Begin while one is running gets
    // nothing and is dropped, never waited.
    private sealed class WorkSlot(object gate)
    {
        private readonly object gate = gate;
        private CancellationTokenSource? current;

        public bool Busy { get { lock (gate) return current is not null; } }

        /// <summary>
        /// Returns a fresh source owned by the caller, or null while another run holds the slot.
        /// The caller must call End with it in a finally.
        /// </summary>
        public CancellationTokenSource? Begin()
        {
            lock (gate)
            {
                if (current is not null) return null;
                return current = new CancellationTokenSource();
            }
        }

        public bool Owns(CancellationTokenSource run) { lock (gate) return ReferenceEquals(current, run); }

        /// <summary>
        /// Frees the slot only if this run still holds it, since Cancel may already have detached
        /// it, and always disposes the source.
        /// </summary>
        public void End(CancellationTokenSource run)
        {
            lock (gate) if (ReferenceEquals(current, run)) current = null;
            run.Dispose();
        }

        /// <summary>
        /// The run is detached before it is cancelled, so a new Begin can start at once.
        /// ObjectDisposedException is ignored because the run may already have ended and disposed
        /// its source.
        /// </summary>
        public void Cancel()
        {
            CancellationTokenSource? run;
            lock (gate) { run = current; current = null; }
            try { run?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    // The sudo password kept for the install, handed to it once and then gone.
    private char[]? sudoPassword;

    /// <summary>
    /// Written only by Start again here, which resets it to false under the gate with the handover.
    /// </summary>
    private bool signsIn;

    // The install that just ran, kept only so its own failure can say
    // 'Install again' without the user typing it back in.
    private InstallTarget? installed;

    // Guards the setup mark; Start again ends marks while it clears.
    private readonly object markGate = new();
    /// <summary>
    /// True while Start again clears. KeepClaimedMark writes nothing then, so the old hub's mark
    /// cannot come back.
    /// </summary>
    private bool marksEnded;
    /// <summary>
    /// Holds provider|id keys of servers Start again deleted in this process, guarded by locking
    /// the set itself.
    /// </summary>
    private readonly HashSet<string> deletedHere = new(StringComparer.Ordinal);
    private readonly EventHandler<StoreChange> ownerChanged;

    // Hands the window over, once. Guarded by gate.
    private Handover? handover;

    // Set while a handover task runs, so only one runs at a time.
    private int handing;

    public Handover? HandedOver { get { lock (gate) return handover; } }

    private bool JoinWorks => joinWork.Busy;

    /// <summary>
    /// The claimed mark is refreshed first, whether or not the handover is due. The handover needs
    /// the Installing page and a finished hub install with a checklist that passed, or the user's
    /// open request. The second server must be settled and the fleet must answer. Only one
    /// FinishAsync runs at a time, and it gets the epoch taken here, which FinishAsync can compare
    /// against a Start again.
    /// </summary>
    private void HandOverIfDue()
    {
        KeepClaimedMark();
        SetupState s = State;
        if (s.HandedOver || s.Page != SetupPage.Installing
            || s.Install.Running || s.Install.Checklist is null
            || !s.Install.Passed && !s.OpenAsked) return;
        // The second fleet server's make and join still need to land before
        // the window closes.
        if (s.ManagerInstall.Running || JoinWorks || ManagersHolds
            || FleetNow() is null) return;
        if (Interlocked.Exchange(ref handing, 1) == 1) return;
        int at = Epoch;
        _ = Task.Run(async () =>
        {
            try { await FinishAsync(at).ConfigureAwait(false); }
            finally { Interlocked.Exchange(ref handing, 0); }
        });
    }

    internal void Recheck() => HandOverIfDue();

    // Keeps the mark of the claimed hub's manager; the mark is idempotent.
    private void KeepClaimedMark()
    {
        SetupState s = State;
        if (s.HandedOver || s.Install.ClaimedHub is not { } claimed
            || !Uri.TryCreate(claimed, UriKind.Absolute, out Uri? hub)
            || FleetNow() is not { } fleet
            || fleet.Agents.FirstOrDefault(a => a.Role == "manager") is not { } manager) return;
        string? joined = JoinedHere(s);
        ManagerSetupMark mark = new(hub, fleet.Db, manager.Name, s.ChosenAi, joined,
            MadeHere(s, joined));
        // Only a mark of the owner's current hub is kept.
        Uri? current = settings.Owner.State.Hub;
        // When the owner has no current hub the mark is still kept. When it has one, only a mark
        // of that hub is kept.
        if (current is not null && !mark.IsOf(current)) return;
        lock (markGate) if (!marksEnded) mark.KeepChanged(settings.Choices);
    }

    /// <summary>
    /// A join counts only when it finished against the same hub address that was claimed. Its name
    /// comes from the join view, or else from the made server.
    /// </summary>
    private static string? JoinedHere(SetupState s)
    {
        if (s.ManagerInstall.Checklist is null
            || s.ManagerInstall.JoinHub != s.Install.ClaimedHub) return null;
        return s.ManagerInstall.Server ?? s.ManagersServer?.Name;
    }

    /// <summary>
    /// A second server that was made with an address but never joined is reported as made here,
    /// with its address and the flag false.
    /// </summary>
    private static FirstRunServer? MadeHere(SetupState s, string? joined)
    {
        if (joined is not null || s.ManagersServer is not { Address: { } addr } made) return null;
        return new FirstRunServer(made.Name, addr, false);
    }

    /// <summary>
    /// Uses the current epoch, so the handover it runs is not taken as stale.
    /// </summary>
    internal Task FinishAsync() => FinishAsync(Epoch);

    /// <summary>
    /// True while work is visibly under way, and Back refuses then. On the Token page that means a
    /// cloud build. On Installing it means a running install or join, or a held second server while
    /// the build is shown. An open token ask for the second server with the build shown counts as
    /// not running, so Back can withdraw that ask.
    /// </summary>
    public bool Runs
    {
        get
        {
            SetupState s = State;
            if (s.Page == SetupPage.Token && s.CloudBuilds) return true;
            if (s.Page != SetupPage.Installing) return false;
            if (s.ManagersToken is not null && ShowsBuild) return false;
            return s.Install.Running || s.ManagerInstall.Running || ManagersHolds && ShowsBuild;
        }
    }

    /// <summary>
    /// Only after the servers step was confirmed, on the Installing page. Not while a hub failure,
    /// a network-key need or a sign-in is shown. It is shown while the hub installs, and afterwards
    /// while the second server is still running or held.
    /// </summary>
    public bool ShowsBuild
    {
        get
        {
            SetupState s = State;
            if (!s.Shaped || s.Page != SetupPage.Installing) return false;
            return s.Install.Failure is null && !s.Install.NeedsNetworkKey
                && s.Install.NetworkSignIn is null && s.ManagerInstall.NetworkSignIn is null
                && (s.Install.Running || (s.ManagerInstall.Running || ManagersHolds) && s.Install.Checklist is not null);
        }
    }

    /// <summary>
    /// Refused on Welcome or while Runs. Each page goes to the one before it. From Network or Key
    /// the target depends on what was deferred: with Named set and After equal to Cloud it goes to
    /// Servers, otherwise to Cloud. Token and Installing first withdraw an open token ask for the
    /// second server and stay on the page.
    /// </summary>
    public void Back()
    {
        SetupState s = State;
        if (s.Page == SetupPage.Welcome || Runs) return;
        switch (s.Page)
        {
            case SetupPage.ErrorReports:
                Go(SetupPage.Welcome);
                return;
            case SetupPage.Name:
                Go(SetupPage.ErrorReports);
                return;
            case SetupPage.AiProvider:
                Go(SetupPage.Name);
                return;
            case SetupPage.Servers:
                Go(SetupPage.AiProvider);
                return;
            case SetupPage.Network:
            case SetupPage.Key:
                Go(!s.Named || s.After != SetupPage.Cloud ? SetupPage.Cloud : SetupPage.Servers);
                return;
            case SetupPage.Token:
                if (s.ManagersToken is not null)
                {
                    Set(x => x with { ManagersToken = null, ManagersProvider = null });
                    managersCloud.Cancel();
                    OpensManagersChoice();
                    return;
                }
                hubCloud.Cancel();
                if (managersCloud.Now.Stage == CloudStep.Stage.Choosing) managersCloud.Cancel();
                Set(x => x with { ManagersProvider = null });
                Go(SetupPage.Cloud);
                return;
            case SetupPage.Vps:
                ResetVps();
                Go(SetupPage.Cloud);
                return;
            case SetupPage.Installing:
                if (s.ManagersToken is not null && ShowsBuild)
                {
                    Set(x => x with { ManagersToken = null, ManagersProvider = null });
                    managersCloud.Cancel();
                    // After a withdrawn token ask, the second server follows the hub's provider
                    // again, and its listing reopens when a token for it is kept.
                    if (hubCloud.Now.Provider is { } hubs && managersCloud.Holds(hubs))
                        managersCloud.OpenAsync(hubs, CloudServerUse.Agent, false);
                    return;
                }
                // Leaving Installing clears the hub's view but keeps a join that is still running.
                // The second step is cancelled only if its make had stopped, and the VPS page is
                // reset before Cloud.
                Set(x => x with
                {
                    Install = InstallView.None,
                    ManagerInstall = x.ManagerInstall.Running ? x.ManagerInstall : InstallView.None,
                    ManagersToken = null,
                    ManagersProvider = null,
                    ManagersRefusal = null,
                    OpenAsked = false
                });
                if (managersCloud.Now is { Stage: CloudStep.Stage.Choosing, Stopped: CloudStep.Stage.Making })
                    managersCloud.Cancel();
                // The hub's step is set aside too, so the provider chosen next asks for its token.
                hubCloud.Cancel();
                ResetVps();
                Go(SetupPage.Cloud);
                return;
            case SetupPage.Cloud:
                Go(s.Named ? SetupPage.Servers : SetupPage.Welcome);
                return;
        }
    }

    /// <summary>
    /// Gathers evidence for Start again. For each provider with builds for this hub and a kept
    /// token, the account's servers are listed, and listing errors skip that provider. The fleet's
    /// devices are read if a key is held. The PC's own addresses, name and online addresses come
    /// from the status. A build can count as alive only when the devices were read.
    /// </summary>
    public async Task<StartAgain.Plan> StartAgainPlanAsync(string hub, CancellationToken cancel = default)
    {
        IReadOnlyList<BuildRecord> builds = settings.Records.Builds.All();
        Dictionary<CloudProvider, IReadOnlyList<CloudExisting>> listed = new();
        foreach (CloudProvider provider in builds.Where(b => b.Hub == hub)
            .Select(b => CloudProviders.FromRaw(b.Provider)).OfType<CloudProvider>().Distinct())
        {
            ICloud cloud = settings.Cloud(provider);
            if (!cloud.IsHeld) continue;
            try { listed[provider] = await cloud.ServersAsync(cancel).ConfigureAwait(false); }
            catch (CloudException) { }
        }
        IReadOnlyList<FleetDevice>? devices = null;
        try
        {
            if (settings.Tailscale.IsHeld)
                devices = await settings.Tailscale.DevicesAsync(cancel).ConfigureAwait(false);
        }
        catch (FleetKeyException) { }
        string? status = await settings.Status(cancel).ConfigureAwait(false);
        IReadOnlySet<string> own = StartAgain.OwnAddresses(status);
        string? name = status is null ? null : PcNetwork.OwnName(status);
        IReadOnlySet<string> online = StartAgain.OnlineAddresses(status);
        IReadOnlyList<BuildRecord> rivals = StartAgain.Rivals(hub, builds);
        StartAgain.Proven proven = StartAgain.ProvenFor(hub, builds, listed,
            build => devices is not null && StartAgain.IsAlive(build, devices, online, own, name, rivals));
        return StartAgain.Plan.Of(hub, proven, devices, own, name);
    }

    /// <summary>
    /// Resumes from the given steps, or else starts from the plan's. The store-bound work object
    /// carries out each step against the plan's hub.
    /// </summary>
    public Task<IReadOnlyList<StartAgain.Step>> StartAgainRunAsync(StartAgain.Plan plan, IReadOnlyList<StartAgain.Step>? steps = null,
        Action<IReadOnlyList<StartAgain.Step>>? tell = null, CancellationToken cancel = default) =>
        StartAgain.RunAsync(steps ?? plan.Steps(), plan.Builds, plan.Rivals, new StartAgainWork(this, plan.Hub), tell, cancel);

    /// <summary>
    /// Handed out through HandedOver. Made carries a second server that was made here, if any.
    /// </summary>
    public sealed record Handover(string Manager, string? Provider, string? Joined, bool SignInAsked, MadeServer? Made = null);

    /// <summary>
    /// Carries out Start again's steps for one hub through the store's settings, and keeps the
    /// store's record of what it deleted.
    /// </summary>
    private sealed class StartAgainWork(SetupStore store, string hub) : StartAgain.IWork
    {
        private readonly SetupStore store = store;
        private readonly string hub = hub;

        private SetupSettings S => store.settings;

        public Task<CloudDeletion> DeleteServerAsync(StartAgain.Server server, Action accepted, CancellationToken cancel) =>
            S.Cloud(server.Provider).DeleteAsync(server.ServerId, accepted, cancel);

        public Task DeleteFirewallsAsync(CloudProvider provider, string name, IReadOnlySet<string> deleted, CancellationToken cancel) =>
            S.Cloud(provider).DeleteFirewallsAsync(name, deleted, cancel);

        /// <summary>
        /// Passes the app's public line, which AppPublicLine creates and stores first if no key is
        /// held yet.
        /// </summary>
        public Task DeleteKeyAsync(CloudProvider provider, CancellationToken cancel) =>
            S.Cloud(provider).DeleteKeyAsync(store.AppPublicLine(), cancel);

        public Task<IReadOnlyList<FleetDevice>> DevicesAsync(CancellationToken cancel) => S.Tailscale.DevicesAsync(cancel);

        public Task DeleteDeviceAsync(string id, CancellationToken cancel) => S.Tailscale.DeleteDeviceAsync(id, cancel);

        public async Task<(IReadOnlySet<string>, string?)> ThisPcAsync(CancellationToken cancel)
        {
            string? status = await S.Status(cancel).ConfigureAwait(false);
            return (StartAgain.OwnAddresses(status), status is null ? null : PcNetwork.OwnName(status));
        }

        public async Task<IReadOnlySet<string>> OnlineAsync(CancellationToken cancel) =>
            StartAgain.OnlineAddresses(await S.Status(cancel).ConfigureAwait(false));

        /// <summary>
        /// The key joins the provider word and server id with "|", so the same id under two
        /// providers stays distinct.
        /// </summary>
        public void NoteDeleted(CloudProvider provider, string id)
        {
            lock (store.deletedHere) store.deletedHere.Add(CloudProviders.Raw(provider) + "|" + id);
        }

        public void ForgetDeleted(CloudProvider provider, string id)
        {
            lock (store.deletedHere) store.deletedHere.Remove(CloudProviders.Raw(provider) + "|" + id);
        }

        public bool DeletedBefore(CloudProvider provider, string id)
        {
            lock (store.deletedHere) return store.deletedHere.Contains(CloudProviders.Raw(provider) + "|" + id);
        }

        /// <summary>
        /// Marks are ended and the epoch is raised first, so in-flight key results and handovers
        /// are dropped and no mark is written again. Running work is cancelled and every host key
        /// forgotten. Build and install records, connections, pins (only when the hub server was
        /// deleted), choices, the mark and notes tied to this hub are removed. Secrets are zeroed,
        /// the owner forgets the hub, and state starts fresh.
        /// </summary>
        public async Task ClearAppAsync(bool hubServerDeleted, CancellationToken cancel)
        {
            lock (store.markGate)
            {
                store.marksEnded = true;
                lock (store.gate) store.epoch++;
            }
            store.CancelWork();
            S.HostKeys.ForgetAll();
            S.Records.Builds.Remove(r => r.Hub == hub);
            S.Records.Installs.Remove(r => r.Hub == hub);
            if (Uri.TryCreate(hub, UriKind.Absolute, out Uri? ended))
            {
                // A failure here is logged with only the exception's type name and HResult, and
                // Start again carries on.
                await Task.Run(() =>
                {
                    try
                    {
                        S.Records.Connections.Forget(ended);
                        if (hubServerDeleted) S.Records.Pins.Forget(ended);
                    }
                    catch (Exception error) when (error is not OutOfMemoryException)
                    {
                        try { S.Records.Log?.Invoke($"Start again kept the old hub's connections or pins ({error.GetType().Name} 0x{error.HResult:X8})"); }
                        catch (Exception) { }
                    }
                }, CancellationToken.None).ConfigureAwait(true);
            }
            S.Choices.Set("firstRunErrorReportsWaiting", null);
            S.Choices.Set("firstRunErrorReports", null);
            // The mark is forgotten only when it belongs to this hub, so a mark of some other hub
            // survives.
            lock (store.markGate)
            {
                store.marksEnded = true;
                if (ManagerSetupMark.Read(S.Choices) is { } mark
                    && Uri.TryCreate(hub, UriKind.Absolute, out Uri? marked) && mark.IsOf(marked))
                    ManagerSetupMark.Forget(S.Choices);
            }
            if (Uri.TryCreate(hub, UriKind.Absolute, out Uri? spelled))
                AgentSpellingNotes.ForgetHub(S.Choices, spelled);
            lock (store.gate)
            {
                store.handover = null;
                store.signsIn = false;
                store.installed = null;
            }
            ManagerSetup.ForgetRunNotes();
            store.hubCloud.Cancel();
            store.managersCloud.Cancel();
            store.ClearSudo();
            store.ClearKey();
            if (Uri.TryCreate(hub, UriKind.Absolute, out Uri? gone))
            {
                if (S.ForgetHub is { } forget) forget(gone, hubServerDeleted);
                else S.Owner.ForgetOwnedHub(gone, hubServerDeleted);
            }
            // The fresh state keeps only the fleet-key flag and the two cloud views.
            store.Set(_ => new SetupState
            {
                HoldsFleetKey = S.Tailscale.IsHeld,
                Cloud = store.hubCloud.Now,
                ManagersCloud = store.managersCloud.Now
            });
            // Marks reopen only after the fresh state is written. The handover check that this Set
            // runs therefore sees no claimed hub while marks are still ended.
            lock (store.markGate) store.marksEnded = false;
        }
    }
}
