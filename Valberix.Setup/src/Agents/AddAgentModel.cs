/*
 * Holds the state behind adding an agent and turns it into an AddAgentView that it raises through
 * Changed. That state covers a typed name, a chosen plan or model account, a target server, and,
 * once the add is sent, its receipt and the hub's job record. Most mutators take the gate lock and
 * do nothing once disposed or while a start or key save is running. They then change fields and
 * call Publish outside gate; Publish rebuilds the view and invokes handlers under notifyGate.
 * Asynchronous work links the caller's token with the lifetime source through EnterOpLocked and
 * ExitOp, so Dispose cancels it all, and lifetime is disposed only after the last operation exits.
 * The other-model pages form a stack in otherPages that ends by setting an account choice, and hub
 * reads fail soft, leaving earlier readings in place.
 */
using System.Linq;
using System.Text.Json;
using System.Threading;
using Valberix.Core;
using Valberix.Owner.Agents;
using Valberix.Owner.Reads;
using Valberix.Owner.Servers;
using Valberix.Owner.Vault;

namespace Valberix.Setup.Agents;

public sealed partial class AddAgentModel : IDisposable
{
    /// <summary>
    /// The two runtime strings listed as plan choices.
    /// </summary>
    public static readonly IReadOnlyList<string> PlanChoices = ["claude", "codex"];

    /// <summary>Lower case and trimmed.</summary>
    public static string NormalizeKey(string typed) => (typed ?? "").Trim().ToLowerInvariant();

    /// <summary>The first suggested name nobody has.</summary>
    public static string FreeName(IReadOnlyCollection<string> taken)
    {
        // A collection that is already a read-only set is used as is, keeping its own comparer;
        // anything else is copied into an ordinal, case-sensitive set.
        var set = taken as IReadOnlySet<string> ?? new HashSet<string>(taken, StringComparer.Ordinal);
        foreach (var n in SuggestedNames)
            if (!set.Contains(n)) return n;
        // Reached only when every suggested name is taken; the suffix comes from the size of the
        // whole set, so with 25 taken names the result is "agent-26".
        return $"agent-{set.Count + 1}";
    }

    /// <summary>
    /// Lines for a hub call that gave no usable answer; SaveKeyAsync shows NoAnswerTryAgain for a
    /// HubException that is neither a generation change nor a refusal.
    /// </summary>
    public const string NoAnswerLookAtServer = "The hub has not answered. Look at the server's page before you try again.";
    public const string NoAnswerTryAgain = "The hub has not answered. Try again.";

    private readonly AddAgentSettings settings;
    private readonly ModelAccountsClient modelAccounts;
    /// <summary>
    /// Guards every mutable field below. Publish takes notifyGate first and then gate, and the
    /// methods here release gate before they publish.
    /// </summary>
    private readonly object gate = new();
    private readonly object notifyGate = new();
    /// <summary>
    /// Cancelled by Dispose and linked into each async operation's token; it is disposed only after
    /// disposal once inFlightOps reaches zero, so no linked source outlives it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Key buffers of saves still awaiting the hub, kept so Dispose can zero them while a save
    /// runs.
    /// </summary>
    private readonly List<char[]> activeSecrets = [];
    private bool disposed;
    private bool lifetimeDisposed;
    /// <summary>
    /// Counts operations entered through EnterOpLocked. Dispose counts itself while it cancels, so
    /// an operation exiting during Cancel cannot dispose lifetime under it.
    /// </summary>
    private int inFlightOps;
    private string name = "", runtime = "codex", role = "worker";
    /// <summary>
    /// server is the chosen target; startsOn holds a server requested through GoOn until
    /// TakeStartsOnAsync settles it.
    /// </summary>
    private string server, startsOn;
    /// <summary>
    /// True when the server came from the caller rather than the user's pick; it decides whether
    /// UnchooseLocked clears server and whether a failed start drops the choice.
    /// </summary>
    private bool given;
    /// <summary>
    /// None, Adding or HandedOff; Adding, like busy, blocks most edits through PressGoesLocked.
    /// </summary>
    private AddAgentPress press = AddAgentPress.None;
    private AddAgentChoice choice;
    private string reportsTo;
    private ServerList servers;
    private TeamReading team;
    /// <summary>
    /// receipt is set once an add is sent; job is taken from the server list by FollowLocked only
    /// when its id matches the receipt.
    /// </summary>
    private ServerAgentReceipt receipt;
    private ServerJob job;
    private bool busy;
    private string error;
    /// <summary>
    /// Set when the hub refuses a key save because its generation changed; edits that start over
    /// clear it.
    /// </summary>
    private bool generationChanged;
    /// <summary>
    /// The provider key being set up: its variable name and, once saved or noted, its vault
    /// reference and the agent key it was recorded under.
    /// </summary>
    private SavedKeyState otherKey;
    private SavedAccountState otherAccount;
    /// <summary>
    /// Stack of other-model pages with the page on screen last; a non-empty stack with no choice
    /// selects the OtherModels mode.
    /// </summary>
    private readonly List<OtherModelsPage> otherPages = [];
    /// <summary>
    /// address is the typed text; checkedAddress is its normalized form once
    /// ModelServerAddress.Check accepts it.
    /// </summary>
    private string address = "", checkedAddress;
    private string modelName = "", otherLine;
    /// <summary>
    /// Page and id of a running seller-model check; the id lets a finishing check tell whether it
    /// is still current after pages changed.
    /// </summary>
    private (OtherModelsPage Page, Guid Id)? modelCheck;
    private AddAgentView view;

    /// <summary>
    /// SecretReference and AgentKey stay null while the key is only picked and not yet saved or
    /// noted.
    /// </summary>
    private sealed record SavedKeyState(
        ModelProvider Provider, string Variable, string SecretReference, string AgentKey = null);

    private sealed record SavedAccountState(ModelProvider Provider, string Id);

    /// <summary>Fires when the view changes.</summary>
    public event EventHandler<AddAgentView> Changed;

    public AddAgentModel(AddAgentSettings settings)
    {
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        if (settings.Calls is null)
            throw new ArgumentException("Calls must not be null.", nameof(settings));
        // AccountCalls is used when given; otherwise account posts go through settings.Calls via
        // OwnerAccountsCalls.
        modelAccounts = new ModelAccountsClient(settings.AccountCalls ?? new OwnerAccountsCalls(settings.Calls));
        // Built directly rather than published, since no handler can be attached yet.
        view = BuildViewLocked();
    }

    /// <summary>
    /// Returns the last built snapshot, which changes only when a method rebuilds it.
    /// </summary>
    public AddAgentView View { get { lock (gate) return view; } }

    public bool IsDisposed { get { lock (gate) return disposed; } }

    public void Dispose()
    {
        var release = false;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // Counting Dispose as an operation keeps ExitOp from disposing lifetime while the
            // Cancel below runs.
            inFlightOps++;
            busy = false;
            press = AddAgentPress.None;
            modelCheck = null;
            // Zeroes buffers of saves still waiting; SaveKeyAsync clears its own buffer again in
            // its finally.
            foreach (var secret in activeSecrets)
                Array.Clear(secret);
            activeSecrets.Clear();
            // Rebuilt here because Publish returns early once disposed.
            view = BuildViewLocked();
        }

        // Runs outside gate because Cancel invokes registered callbacks synchronously on this
        // thread.
        try { lifetime.Cancel(); }
        catch (ObjectDisposedException) { }
        lock (gate)
        {
            inFlightOps--;
            // If an operation is still in flight, its ExitOp disposes lifetime instead.
            if (inFlightOps == 0 && !lifetimeDisposed)
            {
                lifetimeDisposed = true;
                release = true;
            }
        }
        // Clearing handlers under notifyGate lets a Publish already invoking them finish first,
        // and none run afterwards.
        lock (notifyGate)
            Changed = null;
        if (release)
            lifetime.Dispose();
    }

    /// <summary>Put a server name in front, leave the rest alone.</summary>
    public void Prepare(string serverName, IReadOnlyCollection<string> listed = null)
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            // A finished hand-off is cleared so the page opens fresh.
            if (press.Kind == AddAgentPressKind.HandedOff) press = AddAgentPress.None;
            // A receipt for an agent that the caller's list no longer holds is dropped together
            // with the whole add.
            if (receipt is not null && listed is not null && !listed.Contains(receipt.Agent))
                ForgetLocked();
            // A job that reached done or canceled is forgotten through ResetLocked; a failed job
            // is kept, which RetryAsync requires.
            var settled = job?.State is "done" or "canceled";
            if (settled) ResetLocked();
            // Only an add not yet sent takes the new server; with a receipt the progress stays on
            // screen.
            if (receipt is null)
            {
                server = serverName;
                given = serverName is not null;
                choice = null;
                startsOn = null;
                error = null;
                generationChanged = false;
                // A typed name already among the listed agents is emptied.
                if (listed is not null && listed.Contains(KeyLocked()))
                    name = "";
                LeaveOtherLocked();
            }
        }
        Publish();
    }

    /// <summary>Use the next server.</summary>
    public void GoOn(string serverName, IReadOnlyCollection<string> listed = null)
    {
        var finished = false;
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            // With an add already sent, or nothing chosen yet, there is nothing to carry forward,
            // so this falls back to Prepare.
            finished = receipt is not null || choice is null;
            if (!finished)
            {
                server = serverName;
                given = true;
                error = null;
                generationChanged = false;
                // Recorded so TakeStartsOnAsync can later confirm the server exists and is still
                // selected.
                startsOn = serverName;
            }
        }
        if (finished) { Prepare(serverName, listed); return; }
        Publish();
    }

    /// <summary>Start over from a finished add.</summary>
    public void Reset()
    {
        lock (gate)
        {
            // Refused while a sent add's job is open or not yet matched, so progress of a running
            // job is kept.
            if (disposed || RunningLocked() || PressGoesLocked()) return;
            ForgetLocked();
        }
        Publish();
    }

    public void SetName(string typed)
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            name = typed ?? "";
            error = null;
        }
        Publish();
    }

    /// <summary>Fill in the next free name.</summary>
    public void SuggestName(IReadOnlyCollection<string> extraTaken = null)
    {
        lock (gate)
        {
            // Never overwrites a typed name and does nothing once an add is sent; unlike most
            // setters it does not check for a running press.
            if (disposed || name.Length > 0 || receipt is not null) return;
            SuggestNameLocked(extraTaken);
        }
        Publish();
    }

    public void Choose(AddAgentChoice chosen)
    {
        ArgumentNullException.ThrowIfNull(chosen);
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            choice = chosen; error = null;
        }
        Publish();
    }

    /// <summary>
    /// Any runtime string is accepted; PlanChoices is not consulted here.
    /// </summary>
    public void ChoosePlan(string planRuntime) => Choose(new AddAgentChoice.Plan(planRuntime));

    public void Unchoose()
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            UnchooseLocked();
        }
        Publish();
    }

    public void SelectServer(string serverName)
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            server = serverName; error = null;
        }
        Publish();
    }

    public bool BeginPress(bool handsOff)
    {
        lock (gate)
        {
            // Returns false while a start or key save is running, so a second click does not start
            // a second add.
            if (disposed || PressGoesLocked()) return false;
            press = AddAgentPress.Adding(handsOff);
        }
        Publish();
        return true;
    }

    public void EndPress(bool handedOff)
    {
        lock (gate)
        {
            // Only ends an Adding press; HandedOff stays until PageWent, Prepare or a reset clears
            // it.
            if (disposed || press.Kind != AddAgentPressKind.Adding) return;
            press = handedOff ? AddAgentPress.HandedOff : AddAgentPress.None;
        }
        Publish();
    }

    public void PageWent()
    {
        lock (gate)
        {
            if (disposed || press.Kind != AddAgentPressKind.HandedOff) return;
            press = AddAgentPress.None;
        }
        Publish();
    }

    public void OpenOtherModels() => OpenOtherPage(OtherModelsPage.Choices);
    public void OpenSellers() => OpenOtherPage(OtherModelsPage.Sellers);
    public void OpenAddress()
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            // Each visit to the address page starts with an empty model name.
            modelName = "";
            otherPages.Add(OtherModelsPage.Address);
            otherLine = null;
            modelCheck = null;
        }
        Publish();
    }
    public void OpenKey(ModelProvider provider)
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            OpenKeyLocked(provider);
        }
        Publish();
    }

    public void BackOtherModels()
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            // Pops one page; with an empty stack it only clears the line and any check.
            if (otherPages.Count > 0) otherPages.RemoveAt(otherPages.Count - 1);
            otherLine = null;
            modelCheck = null;
        }
        Publish();
    }

    public void LeaveOtherModels()
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            LeaveOtherLocked();
        }
        Publish();
    }

    public void SetAddress(string typed)
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            address = typed ?? "";
            // A refusal line from an earlier check goes away as soon as the address is edited.
            otherLine = null;
        }
        Publish();
    }

    public void SetModelName(string typed)
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            modelName = typed ?? "";
            otherLine = null;
        }
        Publish();
    }

    /// <summary>Check the address. A loopback one on a hub with nothing on it becomes that server's account.</summary>
    public bool SubmitAddress()
    {
        bool accepted = false;
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return false;
            var checked_ = ModelServerAddress.Check(address);
            // A refusal without its own words falls back to the generic sentence for the address
            // field.
            if (!checked_.IsSuccess ||
                checked_.Address is not { } normalized)
                otherLine = checked_.Refusal?.Words ?? ModelAccountRefusal.Sentence("address");
            else
            {
                checkedAddress = normalized;
                otherLine = null;
                var host = ModelServerAddress.Host(normalized);
                // A loopback host counts as this machine's server only when no server was given,
                // or the given server is known and has no agents; a local address on a fresh hub
                // becomes an Own account choice directly.
                bool mine = host is not null && ModelServerAddress.IsLoopback(host) &&
                    (!given || SelectedLocked() is { Agents.Count: 0 });
                if (mine)
                {
                    // That account needs no key, so any key state is dropped.
                    otherKey = null;
                    choice = new AddAgentChoice.Account(ModelProvider.Own);
                    error = null;
                }
                else OpenKeyLocked(ModelProvider.Own);
                accepted = true;
            }
        }
        Publish();
        return accepted;
    }

    /// <summary>Record a saved key and continue.</summary>
    public bool NoteSavedKey(string secretReference, ModelProvider provider)
    {
        // A string that is not a vault reference is refused before the lock, with no state change.
        if (!VaultIds.IsReference(secretReference)) return false;
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return false;
            // The variable already picked for this provider is reused; otherwise a fresh one is
            // chosen that avoids the taken variables.
            var variable = otherKey is { Provider: var p } && p == provider ? otherKey.Variable
                : ModelProviderCatalog.Variable(provider, KeyLocked(), TakenVariablesLocked());
            otherKey = new(provider, variable, secretReference, KeyLocked());
            otherLine = null;
            // Advances only when this provider's key page is on top; otherwise the key is just
            // recorded.
            if (otherPages.Count > 0 && otherPages[^1] == OtherModelsPage.Key(provider))
                AdvanceAfterKeyLocked(provider);
        }
        Publish();
        return true;
    }

    /// <summary>Continue after a provider’s saved key already exists.</summary>
    public bool ContinueWithSavedKey()
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return false;
            // Needs the top page to be a key page, and otherKey to hold a saved reference for that
            // same provider.
            if (otherPages.Count == 0 ||
                otherPages[^1] is not { Kind: OtherModelsPageKind.Key, Provider: { } provider } ||
                otherKey is not { } || otherKey.Provider != provider ||
                otherKey.SecretReference is null)
                return false;
            otherLine = null;
            AdvanceAfterKeyLocked(provider);
        }
        Publish();
        return true;
    }

    /// <summary>Store a pasted key.</summary>
    public async Task<bool> SaveKeyAsync(char[] apiKey, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(apiKey);
        CancellationTokenSource linked = null;
        bool registeredSecret = false;
        bool startedBusy = false;
        try
        {
            // Filled under the lock and used after it is released.
            ModelProvider provider = 0;
            string variable = "";
            Func<AddAgentKeySaveRequest, CancellationToken, Task<AddAgentKeySaveResult>> save;
            bool refused = false;
            lock (gate)
            {
                if (disposed || PressGoesLocked()) return false;
                if (otherPages.Count == 0 ||
                    otherPages[^1] is not { Kind: OtherModelsPageKind.Key, Provider: { } typedProvider })
                    return false;
                save = settings.SaveKey;
                // An empty or all-whitespace key is refused without calling save.
                if (apiKey.Length == 0 || apiKey.All(char.IsWhiteSpace))
                {
                    otherLine = "Give the key.";
                    refused = true;
                }
                else if (save is null)
                {
                    otherLine = "Valberix cannot save this key now.";
                    refused = true;
                }
                else
                {
                    // Entered only on the path that calls save, so the finally exits exactly one
                    // operation.
                    linked = EnterOpLocked(cancel);
                    provider = typedProvider;
                    // The variable is picked once per provider and held in otherKey with no
                    // reference until the save returns.
                    if (otherKey is null || otherKey.Provider != provider)
                        otherKey = new(provider, ModelProviderCatalog.Variable(provider, KeyLocked(), TakenVariablesLocked()), null);
                    variable = otherKey.Variable;
                    otherLine = null;
                    generationChanged = false;
                    // busy blocks other edits through PressGoesLocked while the save runs.
                    busy = true;
                    startedBusy = true;
                    // Registering the buffer lets Dispose zero it mid-save.
                    activeSecrets.Add(apiKey);
                    registeredSecret = true;
                }
            }
            if (refused) { Publish(); return false; }
            // If a handler throws, busy is rolled back and startedBusy cleared so the finally does
            // not publish again.
            try { Publish(); }
            catch
            {
                RollbackBusyAfterPublishThrow();
                startedBusy = false;
                throw;
            }
            var request = new AddAgentKeySaveRequest(
                provider, variable, ModelProviders.KeySite(provider), apiKey);
            AddAgentKeySaveResult saved;
            // A caller cancel propagates; a cancel caused by Dispose returns false quietly; a
            // generation change raises the flag; a hub refusal shows its words on the key page;
            // any other hub failure shows NoAnswerTryAgain.
            try { saved = await save(request, linked.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) when (IsDisposed) { return false; }
            catch (HubException refusedByHub) when (refusedByHub.IsGenerationChanged)
            { SetGenerationChanged(); return false; }
            catch (HubException refusedByHub) when (refusedByHub.Kind == HubErrorKind.Refusal)
            {
                lock (gate)
                {
                    if (disposed) return false;
                    otherLine = ModelProviderCatalog.AccountRefusalWords(refusedByHub) ?? refusedByHub.HubWords ?? refusedByHub.Message;
                }
                return false;
            }
            catch (HubException) { lock (gate) { if (!disposed) otherLine = NoAnswerTryAgain; } return false; }

            lock (gate)
            {
                if (disposed) return false;
                // A null result, or one not marked saved, keeps the page open with the result's
                // error or a default line.
                if (saved is not { IsSaved: true })
                {
                    otherLine = saved?.Error ?? "The key was not saved.";
                    return false;
                }
                otherKey = new(provider, variable, saved.Reference, KeyLocked());
                otherLine = null;
                if (otherPages.Count > 0 && otherPages[^1] == OtherModelsPage.Key(provider))
                    AdvanceAfterKeyLocked(provider);
                return true;
            }
        }
        finally
        {
            // Runs on every path, including early refusals and exceptions, so the pasted key is
            // always unregistered and zeroed before returning.
            if (registeredSecret)
                lock (gate) activeSecrets.Remove(apiKey);
            Array.Clear(apiKey);
            if (linked is not null) ExitOp(linked);
            if (startedBusy) EndBusy();
        }
    }

    /// <summary>Check a seller’s model against its listing. No listing accepts it; a listing without it refuses it.</summary>
    public async Task<bool> SubmitModelAsync(CancellationToken cancel = default)
    {
        ModelProvider provider = 0;
        string sellerName = "";
        var currentPage = OtherModelsPage.Choices;
        var checkId = Guid.Empty;
        CancellationTokenSource linked = null;
        bool startedCheck = false;
        bool refused = false;
        try
        {
            lock (gate)
            {
                // Refused while another check runs, so only one listing read is under way at a
                // time.
                if (disposed || PressGoesLocked() || modelCheck is not null) return false;
                if (otherPages.Count == 0 ||
                    otherPages[^1] is not { Kind: OtherModelsPageKind.Model, Provider: { } listed } typedPage)
                    return false;
                var model = modelName;
                // A blank model name returns false without a message.
                if (string.IsNullOrWhiteSpace(model)) return false;
                provider = listed;
                sellerName = SellerModels.SellerName(model, provider);
                // A model the catalog does not know is refused locally, before any read.
                if (ModelProviderCatalog.AccountModel(provider, model) is null)
                {
                    otherLine = ModelAccountWords.NoSuchModel(sellerName, provider);
                    refused = true;
                }
                else
                {
                    linked = EnterOpLocked(cancel);
                    currentPage = typedPage;
                    // A fresh id marks this check; opening or leaving a page clears modelCheck and
                    // makes this one stale.
                    checkId = Guid.NewGuid();
                    modelCheck = (currentPage, checkId);
                    otherLine = null;
                    startedCheck = true;
                }
            }
            if (refused) { Publish(); return false; }
            try { Publish(); }
            catch
            {
                // A handler throw clears this check, if still current, before rethrowing.
                lock (gate)
                {
                    if (modelCheck is { } typedPage && typedPage.Id == checkId) modelCheck = null;
                    view = BuildViewLocked();
                }
                startedCheck = false;
                throw;
            }
            IReadOnlySet<string> models;
            try
            {
                var read = settings.ReadSellerModels;
                // settings.ReadSellerModels replaces the HTTP read when set.
                models = read is null
                    ? await SellerModels.ReadAsync(provider, settings.SellerHttp, linked.Token).ConfigureAwait(false)
                    : await read(provider, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) when (IsDisposed) { return false; }

            bool accepted = false;
            lock (gate)
            {
                // A check cleared or replaced meanwhile returns false without touching the line.
                if (disposed || modelCheck is not { } typedCurrent || typedCurrent.Id != checkId) return false;
                var sameScreen = otherPages.Count > 0 && otherPages[^1] == currentPage;
                modelCheck = null;
                // If the user left the page during the read, the result is dropped.
                if (!sameScreen) { view = BuildViewLocked(); return false; }
                if (models is not null && !models.Contains(sellerName))
                    otherLine = ModelAccountWords.NoSuchModel(sellerName, provider);
                else
                {
                    choice = new AddAgentChoice.Account(provider);
                    error = null;
                    otherLine = null;
                    accepted = true;
                }
            }
            Publish();
            return accepted;
        }
        finally
        {
            if (linked is not null) ExitOp(linked);
            // Clears a check still marked as this one, as happens when the read throws something
            // other than a handled cancel, so the page is not left waiting.
            if (startedCheck)
            {
                bool mine = false;
                lock (gate)
                    if (!disposed && modelCheck is { } typedCheck && typedCheck.Id == checkId)
                    {
                        modelCheck = null;
                        view = BuildViewLocked();
                        mine = true;
                    }
                if (mine) Publish();
            }
        }
    }

    /// <summary>Adopt the fresh servers and team.</summary>
    public async Task ReadAsync(CancellationToken cancel = default)
    {
        CancellationTokenSource linked;
        lock (gate)
        {
            if (disposed) return;
            linked = EnterOpLocked(cancel);
        }
        // A caller cancel rethrows; a cancel that comes from Dispose ends quietly.
        try
        {
            var token = linked.Token;
            // Both reads start before either is awaited, so they run side by side; each yields
            // null on a hub or parse failure instead of throwing.
            var serversTask = ReadServersSafeAsync(token);
            var teamTask = ReadTeamSafeAsync(token);
            await Task.WhenAll(serversTask, teamTask).ConfigureAwait(false);
            var readServers = await serversTask.ConfigureAwait(false);
            var readTeam = await teamTask.ConfigureAwait(false);
            lock (gate)
            {
                if (disposed) return;
                // A failed read keeps the previous servers or team.
                if (readServers is not null)
                {
                    servers = readServers;
                    // Picks up the job record for a sent add from the fresh list.
                    FollowLocked();
                }
                if (readTeam is not null) team = readTeam;
                // A name is suggested only when none is typed and no add is sent.
                if (name.Length == 0 && receipt is null) SuggestNameLocked();
            }
            Publish();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) when (IsDisposed) { return; }
        finally { ExitOp(linked); }
    }

    /// <summary>Take the server we were asked for. True when it is still the chosen one.</summary>
    public async Task<bool> TakeStartsOnAsync(CancellationToken cancel = default)
    {
        string target;
        bool unknown;
        lock (gate)
        {
            if (disposed || startsOn is null) return false;
            target = startsOn;
            // An unknown target triggers one fresh read before deciding.
            unknown = servers is null || !servers.Servers.Any(s => s.Name == target);
        }
        if (unknown)
            await ReadAsync(cancel).ConfigureAwait(false);
        if (cancel.IsCancellationRequested)
            return false;
        bool taken;
        lock (gate)
        {
            // If GoOn asked for a different server meanwhile, that newer request stands.
            if (disposed || startsOn != target) return false;
            startsOn = null;
            // True only when no add is sent, a choice exists and the target is still the selected
            // server.
            taken = receipt is null && choice is not null && server == target;
        }
        Publish();
        return taken;
    }

    public Task<bool> PlaceAsync(string serverName, CancellationToken cancel = default) => StartCoreAsync(serverName, cancel);
    public Task<bool> StartAsync(CancellationToken cancel = default) => StartCoreAsync(null, cancel);
    private async Task<bool> StartCoreAsync(string overrideServer, CancellationToken cancel)
    {
        AddAgentChoice chosen;
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return false;
            chosen = choice;
            if (chosen is null) return false;
            // PlaceAsync's server replaces the selected one before the start.
            if (overrideServer is not null) { server = overrideServer; error = null; }
            // Set before gate is released, so concurrent presses are refused from here on.
            press = AddAgentPress.Adding(settings.HandsOffToSetup);
        }
        // Only a hand-off publishes the Adding state up front; a handler throw rolls back the
        // choice and press before rethrowing.
        if (settings.HandsOffToSetup)
            try { Publish(); }
            catch
            {
                lock (gate)
                {
                    if (!disposed)
                    {
                        if (receipt is null && given) choice = null;
                        if (press.Kind == AddAgentPressKind.Adding) press = AddAgentPress.None;
                        view = BuildViewLocked();
                    }
                }
                throw;
            }
        bool added = false;
        try
        {
            if (chosen is AddAgentChoice.Plan plan) added = await StartPlanCoreAsync(plan.Runtime, false, cancel).ConfigureAwait(false);
            else if (chosen is AddAgentChoice.Account account)
            {
                var outcome = await StartAccountCoreAsync(account.Provider, false, cancel).ConfigureAwait(false);
                added = outcome.Kind == AddAccountOutcomeKind.Added;
                // An account refused on its page puts the refusal on the other-models line and
                // drops the choice, so the view leaves the server step.
                if (!added && outcome.Kind == AddAccountOutcomeKind.RefusedOnPage)
                    lock (gate) { if (!disposed) { otherLine = outcome.Line; UnchooseLocked(); } }
            }
            return added;
        }
        finally
        {
            lock (gate)
            {
                if (!disposed)
                {
                    // A failed start on a given server drops the choice; a server the user picked
                    // keeps it.
                    if (!added && receipt is null && given) choice = null;
                    if (press.Kind == AddAgentPressKind.Adding)
                        press = added && settings.HandsOffToSetup ? AddAgentPress.HandedOff : AddAgentPress.None;
                    view = BuildViewLocked();
                }
            }
            Publish();
        }
    }

    public Task<bool> StartPlanAsync(string chosenRuntime, CancellationToken cancel = default) =>
        StartPlanCoreAsync(chosenRuntime, true, cancel);

    public Task<AddAccountOutcome> StartAccountAsync(ModelProvider provider, CancellationToken cancel = default) =>
        StartAccountCoreAsync(provider, true, cancel);

    /// <summary>Try the last add again with the same request.</summary>
    public Task<bool> RetryAsync(CancellationToken cancel = default)
    {
        string target;
        ServerJob failedJob;
        lock (gate)
        {
            // Only a sent add whose job failed can be retried; the receipt's server and the failed
            // job are passed on.
            if (disposed || receipt is null || job?.State != "failed")
                return Task.FromResult(false);
            target = receipt.Server;
            failedJob = job;
        }
        return RetryAsync(target, failedJob, cancel);
    }

    /// <summary>Read until the job stops.</summary>
    public async Task WatchJobAsync(CancellationToken cancel = default)
    {
        CancellationTokenSource linked;
        lock (gate)
        {
            if (disposed || receipt is null) return;
            linked = EnterOpLocked(cancel);
        }
        try
        {
            var token = linked.Token;
            // Polls the server list, pausing two seconds through settings.Pause, until the job
            // closes, the receipt is forgotten or the token is cancelled.
            while (!token.IsCancellationRequested)
            {
            var read = await ReadServersSafeAsync(token).ConfigureAwait(false);
            bool finished;
            bool watching;
            lock (gate)
            {
                if (disposed) return;
                // If Reset or Prepare forgot the add meanwhile, watching stops after this publish.
                watching = receipt is not null;
                if (read is not null) { servers = read; FollowLocked(); }
                // A job not yet matched is not finished; only a matched, closed job ends the loop.
                finished = job is { IsOpen: false };
            }
            Publish();
            if (!watching) return;
            // A closed job triggers one refresh before returning.
            if (finished) { await RefreshSafeAsync(token).ConfigureAwait(false); return; }
            await settings.Pause(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
        }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) when (IsDisposed) { return; }
        finally { ExitOp(linked); }
    }

    private void OpenOtherPage(OtherModelsPage page)
    {
        lock (gate)
        {
            if (disposed || PressGoesLocked()) return;
            // Clearing modelCheck makes any running seller check stale.
            otherPages.Add(page);
            otherLine = null;
            modelCheck = null;
        }
        Publish();
    }

    private void OpenKeyLocked(ModelProvider provider)
    {
        var sameProvider = otherKey is not null && otherKey.Provider == provider;
        // A saved key for the same provider is kept; otherwise fresh state with a newly picked
        // variable replaces it.
        if (!sameProvider || otherKey!.SecretReference is null)
            otherKey = new(provider, ModelProviderCatalog.Variable(provider, KeyLocked(), TakenVariablesLocked()), null, null);
        // Switching to another provider clears the model name; the Own provider keeps it.
        if (!sameProvider && provider != ModelProvider.Own) modelName = "";
        otherPages.Add(OtherModelsPage.Key(provider));
        otherLine = null;
        modelCheck = null;
    }

    private void AdvanceAfterKeyLocked(ModelProvider provider)
    {
        // A provider selling many makers' models gets a model page next, pushed once; any other
        // provider, or a call made from that model page, sets the account choice.
        if (ModelProviderCatalog.SellsManyMakers(provider) &&
            (otherPages.Count == 0 || otherPages[^1] != OtherModelsPage.Model(provider)))
        {
            otherPages.Add(OtherModelsPage.Model(provider));
            modelCheck = null;
            return;
        }
        choice = new AddAgentChoice.Account(provider);
        error = null;
    }

    private void UnchooseLocked()
    {
        choice = null;
        error = null;
        // A given server stays; a picked one is cleared with the choice.
        if (!given) server = null;
    }

    private void ResetLocked()
    {
        // Forgets only when no job is running and no start or save is under way.
        if (!RunningLocked() && !PressGoesLocked())
            ForgetLocked();
    }

    private void ForgetLocked()
    {
        // Returns every field of the flow, other-model pages included, to its starting value;
        // server and team readings are kept.
        press = AddAgentPress.None;
        receipt = null;
        job = null;
        error = null;
        generationChanged = false;
        name = "";
        server = null; given = false;
        choice = null;
        startsOn = null;
        role = "worker";
        reportsTo = null;
        LeaveOtherLocked();
    }

    private void LeaveOtherLocked()
    {
        otherPages.Clear();
        otherKey = null;
        otherAccount = null;
        address = "";
        checkedAddress = null;
        modelName = "";
        otherLine = null;
        modelCheck = null;
    }

    private void SuggestNameLocked(IReadOnlyCollection<string> extraTaken = null)
    {
        // Names from the team reading, the listed agents and the caller's extras all count as
        // taken; comparison is ordinal, so "Juno" does not block "juno".
        var taken = new HashSet<string>(StringComparer.Ordinal);
        if (team is not null)
            foreach (var taught in team.Lines)
                taken.Add(taught.Agent);
        var listed = settings.ListedAgents?.Invoke();
        if (listed is not null)
            foreach (var listedName in listed)
                taken.Add(listedName);
        if (extraTaken is not null)
            foreach (var name in extraTaken)
                taken.Add(name);
        // With "juno" and "iris" taken, FreeName gives "otto", which AgentBook capitalizes before
        // it is stored.
        name = AgentBook.Capitalized(FreeName(taken));
    }

    /// <summary>Point at the add once the hub knows about it.</summary>
    private void FollowLocked()
    {
        var current = receipt;
        if (current is null) return;
        var entry = servers?.Servers.FirstOrDefault(s => s.Name == current.Server);
        var recorded = entry?.Job;
        // A job on that server with another id belongs to a different add and is ignored.
        if (recorded is not null && recorded.Id == current.Job)
            job = recorded;
    }

    /// <summary>
    /// Running when an add is sent and its job is unmatched or still open.
    /// </summary>
    private bool RunningLocked() => receipt is not null && (job is null || job.IsOpen);

    /// <summary>
    /// busy covers a key save; Adding covers a start.
    /// </summary>
    private bool PressGoesLocked() => busy || press.Kind == AddAgentPressKind.Adding;

    private string KeyLocked() => NormalizeKey(name);

    /// <summary>
    /// Null when no server is chosen or the current list does not hold it.
    /// </summary>
    private ServerEntry SelectedLocked()
    {
        if (server is { } target)
            return servers?.Servers.FirstOrDefault(s => s.Name == target);
        return null;
    }

    /// <summary>
    /// Without a Features callback, or when it returns null, all three default features are on.
    /// </summary>
    private IReadOnlyList<string> FeaturesLocked() => settings.Features?.Invoke() ?? DefaultFeatures;

    private static readonly IReadOnlyList<string> DefaultFeatures =
    [
        "servers",
        "model_accounts",
        "agent_spelling",
    ];

    private string SpellingLocked(string agentKey) =>
        AgentBook.Spelling(name, agentKey, FeaturesLocked().Contains("agent_spelling"));

    private IReadOnlyCollection<string> ExistingAgentsLocked()
    {
        // A team reading, once present, takes precedence over the listed agents.
        if (team is not null)
            return team.Lines.Select(l => l.Agent).ToList();
        return settings.ListedAgents?.Invoke() ?? [];
    }

    private string ProblemLocked() =>
        ServerRules.AgentProblem(KeyLocked(), SelectedLocked(), ExistingAgentsLocked());

    /// <summary>
    /// An empty set when no callback is supplied.
    /// </summary>
    private IReadOnlySet<string> TakenVariablesLocked() =>
        settings.TakenKeyVariables?.Invoke() ?? new HashSet<string>(StringComparer.Ordinal);

    private static HashSet<string> AccountKeysOf(TeamReading snapshot)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Only an object-valued Accounts element yields keys, its property names; any other shape
        // gives an empty set.
        if (snapshot.Accounts is { } accounts && accounts.ValueKind == JsonValueKind.Object)
            foreach (var account in accounts.EnumerateObject())
                keys.Add(account.Name);
        return keys;
    }

    /// <summary>
    /// Prefers catalog wording, then the hub's words, then the exception message.
    /// </summary>
    private static string RefusalWords(HubException refused) =>
        ModelProviderCatalog.AccountRefusalWords(refused) ?? refused.HubWords ?? refused.Message;

    /// <summary>Link one owner operation's token with disposal.</summary>
    private CancellationTokenSource EnterOpLocked(CancellationToken cancel)
    {
        // The caller holds gate and must pair this with ExitOp; the counter is what delays
        // disposing lifetime.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, lifetime.Token);
        inFlightOps++;
        return linked;
    }

    private void ExitOp(CancellationTokenSource linked)
    {
        // The linked source is disposed first; the last exit after Dispose disposes lifetime,
        // outside the lock.
        linked.Dispose();
        bool release = false;
        lock (gate)
        {
            inFlightOps--;
            if (disposed && inFlightOps == 0 && !lifetimeDisposed)
            {
                lifetimeDisposed = true;
                release = true;
            }
        }
        if (release) lifetime.Dispose();
    }

    private void SetError(string words)
    {
        lock (gate) { if (!disposed) error = words; }
    }

    private void SetGenerationChanged()
    {
        lock (gate) { if (!disposed) generationChanged = true; }
    }

    private void RollbackBusyAfterPublishThrow()
    {
        lock (gate)
        {
            // Clears busy without checking disposed and without publishing, since publishing is
            // what just threw.
            busy = false;
            view = BuildViewLocked();
        }
    }

    private void EndBusy(bool publish = true)
    {
        lock (gate)
        {
            // After Dispose nothing is changed or published.
            if (disposed) return;
            busy = false;
            view = BuildViewLocked();
        }
        if (publish) Publish();
    }

    private void Publish()
    {
        // Serialize handlers; disposal removes them before callback state disposes.
        lock (notifyGate)
        {
            AddAgentView snapshot;
            lock (gate)
            {
                if (disposed) return;
                // Handlers run with gate released but notifyGate held; Monitor locks are
                // reentrant, so a handler calling another method on the same thread can publish
                // again.
                snapshot = view = BuildViewLocked();
            }
            Changed?.Invoke(this, snapshot);
        }
    }

    /// <summary>Owner reads fail soft: every read is independent.</summary>
    private async Task<ServerList> ReadServersSafeAsync(CancellationToken token)
    {
        // Cancellation propagates, and so do exceptions outside the listed types; hub,
        // invalid-operation and JSON errors become null, so callers keep the old list.
        try { return (await OwnerReads.ServersAsync(settings.Calls, token).ConfigureAwait(false)).Value; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or JsonException)
        { return null; }
    }

    private async Task<TeamReading> ReadTeamSafeAsync(CancellationToken token)
    {
        // Follows the same failure rules as ReadServersSafeAsync.
        try { return (await OwnerReads.TeamAsync(settings.Calls, token).ConfigureAwait(false)).Value; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is HubException or InvalidOperationException or JsonException)
        { return null; }
    }

    /// <summary>Keep the book’s spelling after the owner write.</summary>
    private void NoteSpellingSafe(string agentKey, string agentSpelling)
    {
        // Nothing happens without a spelling or a NoteSpelling callback.
        if (agentSpelling is null || settings.NoteSpelling is not { } note) return;
        try { note(agentKey, agentSpelling); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The add already reached the hub; a book that would not write again is not undone for that.
        }
    }

    private async Task RefreshSafeAsync(CancellationToken token)
    {
        if (settings.Refresh is not { } refresh) return;
        // The refresh callback takes no token; a cancel is rethrown only when this operation's
        // token was cancelled.
        try { await refresh().ConfigureAwait(false); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The write already happened; a refresh that fails is not undone for that.
        }
    }

    private AddAgentMode ModeLocked(IReadOnlyList<string> features, bool handingOff)
    {
        // Checks run in order and the first match wins: with a receipt, Progress shows unless a
        // hand-off is under way, and open pages with no choice win over Adding.
        if (!features.Contains("servers")) return AddAgentMode.Unsupported;
        if (receipt is not null && !handingOff) return AddAgentMode.Progress;
        if (choice is null && otherPages.Count > 0) return AddAgentMode.OtherModels;
        if (busy || handingOff) return AddAgentMode.Adding;
        if (choice is not null) return AddAgentMode.Servers;
        return AddAgentMode.Naming;
    }

    private AddAgentJobProgress BuildJobProgressLocked()
    {
        // Null until an add is sent and its job has been matched.
        if (receipt is null || job is null) return null;
        var book = settings.Book?.Invoke() ?? AgentBook.Empty;
        var mac = servers?.Servers.FirstOrDefault(s => s.Name == receipt.Server)?.IsMac == true;
        // The job's provider label, when present, wins over a name derived from its runtime.
        var provider = job.ProviderLabelText is { } label
            ? ServerRules.ProviderLabel(label)
            : ServerRules.ProviderName(job.Runtime ?? "");
        var agent = job.Agent is { } agentKey ? book.Label(agentKey) : "The agent";
        var server = receipt.Server;
        string headline;
        // The headline follows the job kind, prepare or remove, with any other kind read as an
        // install, and its state; an install in state failed reads "The install of … stopped".
        if (job.Kind == "prepare")
            headline = job.State switch
            {
                "done" => $"{provider} is ready on {server}",
                "failed" => $"The preparation of {provider} stopped",
                _ => $"Preparing {provider} on {server}",
            };
        else if (job.Kind == "remove")
            headline = job.State switch
            {
                "done" => $"{agent} is removed from {server}",
                "failed" => $"The removal of {agent} stopped",
                _ => $"Removing {agent} from {server}",
            };
        else
            headline = job.State switch
            {
                "done" => $"{agent} is installed on {server}",
                "failed" => $"The install of {agent} stopped",
                _ => $"Installing {agent} on {server}",
            };
        return new AddAgentJobProgress(
            headline,
            ServerRules.JobWords(job, book),
            provider,
            ServerRules.Steps(job, mac),
            job.Step,
            job.State,
            job.IsOpen,
            job.State == "failed",
            job.State == "done");
    }

    /// <summary>
    /// Tried in this order by FreeName, and the first free one wins.
    /// </summary>
    public static readonly IReadOnlyList<string> SuggestedNames = ["juno", "iris", "otto", "remy", "sage",
        "luna", "milo", "ezra", "nora", "theo",
        "vera", "kai", "lena", "orion", "ada",
        "felix", "hugo", "ines", "elio", "maya"];

    /// <summary>
    /// Adapts the owner calls to the accounts client's interface by forwarding each post unchanged.
    /// </summary>
    private sealed class OwnerAccountsCalls(OwnerReads.ICalls inner) : IModelAccountsCalls
    {
        public Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(
            string route, TBody body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<TBody> bodyType,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TAnswer> answerType, Guid? requestId,
            CancellationToken cancel) where TAnswer : class =>
            inner.PostAsync(route, body, bodyType, answerType, requestId, cancel);
    }
}
