/*
 * Runs the add-server flow in two branches. One goes through CloudStep for a provider's servers
 * and offers; the other checks an own VPS by address and accepts a password or an owner SSH key
 * for it. Every change is applied to one immutable AddServerView under the shared `gate` lock and
 * rebuilt by BuildView, and Changed is raised after the lock is released. VPS work runs through a
 * single WorkSlot, so a replaced job's writes are dropped, and at most one join runs at a time:
 * Join starts JoinAsync, which retries through InstallRetry and then hands the server over for
 * placement or finishes standalone. Sudo password, owner key and passphrase buffers pass from
 * caller to field to installer and are zeroed wherever they are dropped. Dispose cancels the
 * shared token, closes the slot and stops all further view writes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Remote;
using Valberix.Setup.Agents;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;
using Valberix.Setup.Network;

namespace Valberix.Setup.Servers;

// The model behind the server page's Add button: choose a cloud provider or an own VPS, check the
// login, join the machine to the network and hand the new server over to the hub.
public sealed partial class AddServerModel : IDisposable
{
    /// <summary>
    /// Key in settings.Choices for the network policy place: the constructor and Policy read it,
    /// and SendKeyAsync writes it when a fleet key is made.
    /// </summary>
    private const string PolicyChoice = "tailscalePolicyPlace";

    private readonly AddServerSettings settings;
    /// <summary>
    /// Hub key string from ChoiceStoreFiles, passed to CloudStep.MakeNew, the install log and the
    /// install view.
    /// </summary>
    private readonly string hub;
    private readonly MadeServers madeServers;
    private readonly InstallEnds installEnds;
    private readonly CloudStep cloud;
    /// <summary>
    /// Token of `life`, cancelled only by Dispose; joins, hub reads and key submissions link to it,
    /// so closing the model stops them.
    /// </summary>
    private readonly CancellationToken ends;
    /// <summary>
    /// The one lock for `view` and every mutable field below; WorkSlot gets the same object, so a
    /// slot ownership check and the view write it guards happen atomically.
    /// </summary>
    private readonly object gate = new();
    private readonly CancellationTokenSource life = new();
    // One running VPS job at a time; a replaced or cancelled job can no longer write the view.
    private readonly WorkSlot vpsWork;

    /// <summary>
    /// 0 while open, 1 after Dispose; read with Volatile for quick exits outside the lock and
    /// checked again inside it before any write.
    /// </summary>
    private int closed;
    private IReadOnlyList<PcNetwork.Device> devices = [];
    private AddServerView view;
    private ServerList servers;
    private IReadOnlyList<PcNetwork.Device> live;
    /// <summary>
    /// Tailnet name cached by ReadVpsAsync after the first status read that returns a non-empty
    /// name; while it stays null, each VPS check tries the status read again.
    /// </summary>
    private string tailnet;
    /// <summary>
    /// Snapshot of the servers this machine noted as made for this hub; refreshed by ChooseProvider
    /// and by MakeServerAsync's naming callback.
    /// </summary>
    private IReadOnlyDictionary<string, string> madeKept;
    /// <summary>
    /// Snapshot of recorded install ends for this hub; refreshed by ChooseProvider and RememberEnd
    /// and fed into BuildView's finished set.
    /// </summary>
    private IReadOnlyDictionary<string, string> ended;
    /// <summary>
    /// Generation counter for key submissions. SendKeyAsync takes ++keyRun as its run, and
    /// ChooseProvider, ChooseOtherVps, Back and Dispose bump it, so a submission that finishes
    /// after any of these finds keyRun != run and leaves the view alone.
    /// </summary>
    private int keyRun;
    /// <summary>
    /// Listing number the automatic pick last fired for, or that a manual choice claimed. Starting
    /// at -1 lets listing 0 still get its one pick.
    /// </summary>
    private int suggestedListing = -1;
    /// <summary>
    /// Listing number that last started a fleet refresh from OnCloudChanged, so each listing in the
    /// Choosing stage with an offer refreshes once.
    /// </summary>
    private int refreshedListing = -1;
    /// <summary>
    /// True from Join's start until its background JoinAsync task ends in any way; Join refuses a
    /// second join while it is set.
    /// </summary>
    private bool joins;
    /// <summary>
    /// Latched when the cloud step or AuthKeyAsync reports the network key ended; cleared only by a
    /// ready key in SendKeyAsync. While set, ChooseProvider and MakeServerAsync ask for a key
    /// first.
    /// </summary>
    private bool keyEnded;
    /// <summary>
    /// Arguments of the latest join, without its sudo password, kept so JoinAgain can repeat a
    /// failed join; cleared by Back and at the end of a hand-over.
    /// </summary>
    private (InstallTarget Target, string Name, bool BuiltByProvider)? joined;
    private (CloudProvider Provider, string Id, string Name)? reusedServer;

    // Secrets held in memory only, and zeroed when they are let go.
    private char[] sudoPassword;
    private byte[] ownerKey;
    private char[] ownerPassphrase;

    /// <summary>
    /// Stores for made servers and install ends default to the folder of the connections record, or
    /// the app folder when that path has no folder part.
    /// </summary>
    public AddServerModel(AddServerSettings settings)
    {
        this.settings = settings;
        hub = ChoiceStoreFiles.HubKey(settings.Hub);
        var directory = Path.GetDirectoryName(settings.Records.Connections.Path) ?? AppContext.BaseDirectory;
        madeServers = settings.MadeServers ?? new MadeServers(directory, settings.Records.Log);
        installEnds = settings.InstallEnds ?? new InstallEnds(directory, settings.Records.Log);
        ends = life.Token;
        // The slot shares `gate`, so Owns checks and view writes made under the model's lock see
        // the same slot state.
        vpsWork = new WorkSlot(gate);
        madeKept = madeServers.Kept(settings.Hub);
        ended = installEnds.Ended(settings.Hub);
        // AppPublicLine is passed as a method group, not called, so the app key is read or created
        // only when it is used.
        cloud = new CloudStep(new CloudDeps(
            settings.Cloud, settings.Tailscale, settings.Status, AppPublicLine, settings.Records.Builds, settings.Now, settings.Pause,
            PolicyPlace.FromKept(settings.Choices.Get(PolicyChoice))));
        // The first view already goes through BuildView, so rows and Known match the initial cloud
        // state.
        view = BuildView(new AddServerView
        {
            Cloud = cloud.Now,
            Placing = settings.PlaceServer != null,
            PlacingAgent = settings.PlacingAgent,
        });
        // Subscribed last, after `view` exists, because OnCloudChanged reads and rebuilds it.
        cloud.Changed += OnCloudChanged;
    }

    // Raised for every view change, on whatever thread made it.
    public event Action Changed;

    /// <summary>
    /// A snapshot only: callers read it without the lock, so methods that act on it check the same
    /// conditions again under `gate` before changing anything.
    /// </summary>
    public AddServerView Now { get { lock (gate) return view; } }

    public bool HoldsProviderToken(CloudProvider provider) => cloud.Holds(provider);

    /// <summary>
    /// True while either an owner key file or its passphrase buffer is held.
    /// </summary>
    internal bool HoldsOwnerKey { get { lock (gate) return ownerKey != null || ownerPassphrase != null; } }

    internal bool HoldsSudoPassword { get { lock (gate) return sudoPassword != null; } }

    internal (CloudProvider Provider, string Id, string Name)? ReusedServer { get { lock (gate) return reusedServer; } }

    private bool Placing => settings.PlaceServer != null;

    private bool KeyEnded { get { lock (gate) return keyEnded; } }

    // The network policy place the owner chose, when one is kept.
    private ServerCheck.PolicyPlace Policy()
    {
        // Read from the stored choice on each call, so a place saved by SendKeyAsync applies to
        // the next check or install; null when nothing is stored.
        var place = PolicyPlace.FromKept(settings.Choices.Get(PolicyChoice));
        return place == null ? null : new ServerCheck.PolicyPlace(place.Address, place.Tool);
    }

    // The app's own public SSH key line; the private key is made and saved on first use.
    private string AppPublicLine()
    {
        // Existing seed path: the stored private seed is zeroed as soon as the public line is
        // derived, even when derivation throws.
        var seed = settings.Box.Read("app-ssh-key");
        string line;
        if (seed != null)
        {
            try { line = AppSshKey.PublicLine(seed); }
            finally { CryptographicOperations.ZeroMemory(seed); }
        }
        else
        {
            // Save, then derive: a refused save never hands back a key this machine will not remember.
            var made = AppSshKey.Make();
            try
            {
                // If Write throws, `line` is never assigned and the exception reaches the caller,
                // while the finally still zeroes the fresh private key.
                settings.Box.Write("app-ssh-key", made.PrivateKey);
                line = made.PublicLine;
            }
            finally { CryptographicOperations.ZeroMemory(made.PrivateKey); }
        }
        return line;
    }

    /// <summary>
    /// Raised outside `gate` and only while open, so handlers run without the model's lock held and
    /// never see a closed model.
    /// </summary>
    private void NotifyChanged() { if (Volatile.Read(ref closed) == 0) Changed?.Invoke(); }

    /// <summary>
    /// Copies the cloud step's state into the view. AsksKey stays true once set, and an ended key
    /// latches keyEnded.
    /// </summary>
    private void OnCloudChanged()
    {
        var text = cloud.Now;
        (string Id, int Listing) take;
        var notify = false;
        lock (gate)
        {
            if (closed != 0) return;
            if (text.KeyEnded) keyEnded = true;
            view = BuildView(view with { Cloud = text, AsksKey = view.AsksKey || text.KeyEnded });
            // The automatic pick and the refresh decision are both made under the lock, but their
            // calls run after it is released.
            take = TryTakeAutoSuggestLocked();
            if (text != null && text.Stage == CloudStep.Stage.Choosing && text.Offer != null &&
                refreshedListing != text.Listing)
            {
                refreshedListing = text.Listing;
                notify = true;
            }
        }
        // Fire and forget; RefreshFleetSafeAsync swallows its failures, so the discarded task
        // never faults.
        if (notify) _ = RefreshFleetSafeAsync();
        // When an automatic pick was taken, it is handed to the cloud step instead of raising
        // Changed here.
        if (take.Id != null) cloud.ChooseExisting(take.Id, take.Listing);
        else NotifyChanged();
    }

    private async Task RefreshFleetSafeAsync()
    {
        // Every exception except OutOfMemoryException is swallowed, including cancellation from
        // Dispose.
        try { await RefreshFleetAsync(cancel: ends).ConfigureAwait(false); }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    /// <summary>
    /// General view update: apply `change` under the lock, rebuild the derived parts, and then
    /// either take the automatic pick or notify. After close it does nothing.
    /// </summary>
    private void Set(Func<AddServerView, AddServerView> change)
    {
        (string Id, int Listing) take;
        lock (gate)
        {
            if (closed != 0) return;
            view = BuildView(change(view));
            take = TryTakeAutoSuggestLocked();
        }
        if (take.Id != null) cloud.ChooseExisting(take.Id, take.Listing);
        else NotifyChanged();
    }

    // Writes only while the given VPS job still owns the slot.
    private bool SetVps(CancellationTokenSource run, Func<AddServerView, AddServerView> change)
    {
        // The closed and ownership checks and the write share one lock hold, so a job cancelled by
        // ResetVps or Close cannot write between the check and the write.
        lock (gate)
        {
            if (closed != 0 || !vpsWork.Owns(run)) return false;
            view = BuildView(change(view));
        }
        NotifyChanged();
        return true;
    }

    /// <summary>
    /// Recomputes Servers, Devices, Known and ExistingRows from the current fields for any basis,
    /// so each change to servers, madeKept, ended or the cloud listing must pass through here. It
    /// reads fields without locking; callers hold `gate`, or are still in the constructor.
    /// </summary>
    private AddServerView BuildView(AddServerView basis)
    {
        var servers = this.servers;
        var devices = this.devices;
        var live = this.live;
        // Known is computed only when settings.Fresh() holds and a server list exists; the hub
        // host is passed only for an absolute hub URI.
        var known = settings.Fresh() && servers != null
            ? FleetKnown.Of(servers.Servers, settings.Hub.IsAbsoluteUri ? settings.Hub.DnsSafeHost : null, live)
            : null;
        var names = FleetNames(servers);
        // A null server list counts as empty when finding installs that have finished.
        var done = InstallEnds.Finished(servers?.Servers ?? [], ended, settings.HubInstallEnd);
        var made = MadeNames(basis.Cloud.Existing, madeKept);
        // One row per existing cloud server, in the cloud step's order, with its unfit reason, its
        // reuse match against the fleet, and whether it is the chosen id.
        var rows = new List<AddServerExistingRow>(basis.Cloud.Existing.Count);
        foreach (var item in basis.Cloud.Existing)
            rows.Add(new AddServerExistingRow(
                item, item.Unfit(InstallJob.Join, names, known),
                item.Reuse(InstallJob.Join, servers?.Servers, devices, done, made, Placing), basis.Cloud.Chosen == item.Id));
        return basis with { Servers = servers, Devices = devices, Known = known, ExistingRows = rows };
    }

    // The one automatic pick allowed per listing: the first reusable row, while nothing is chosen yet.
    private (string Id, int Listing) TryTakeAutoSuggestLocked()
    {
        // Must run under `gate`. For example, listing 3 with rows [A with no reuse, B with reuse]
        // and nothing chosen returns (B, 3) and sets suggestedListing to 3; any later change on
        // listing 3 returns (null, 0), even if the choice is cleared.
        if (!Placing || view.Cloud.Stage != CloudStep.Stage.Choosing || view.Cloud.Chosen != null ||
            view.Cloud.Existing.Count == 0 || suggestedListing == view.Cloud.Listing)
            return (null, 0);
        var id = view.ExistingRows.FirstOrDefault(row => row.Reuse != null)?.Server.Id;
        // When no row is reusable, the listing is not marked, so a server list arriving later can
        // still make the one pick for the same listing.
        if (id == null) return (null, 0);
        suggestedListing = view.Cloud.Listing;
        return (id, view.Cloud.Listing);
    }

    /// <summary>
    /// Lower-cased with the invariant culture into an ordinal set, so "Web1" and "web1" count as
    /// one name; a null list gives an empty set.
    /// </summary>
    private static HashSet<string> FleetNames(ServerList list)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        if (list != null) foreach (var server in list.Servers) names.Add(server.Name.ToLowerInvariant());
        return names;
    }

    // Names of cloud servers this machine made that the hub has no build object for yet.
    private HashSet<string> MadeNames(IReadOnlyList<CloudExisting> existing, IReadOnlyDictionary<string, string> kept)
    {
        // Returns early when either input is empty, so the build records are only read when a
        // match is possible; names are lower-cased to match FleetNames.
        var names = new HashSet<string>(StringComparer.Ordinal);
        if (existing.Count == 0 || kept.Count == 0) return names;
        var objects = MadeServers.HubsOwn(settings.Hub, settings.Records.Builds.All());
        foreach (var item in existing)
            if (MadeServers.Holds(item, kept) && !objects.Contains(item.Id)) names.Add(item.Name.ToLowerInvariant());
        return names;
    }

    /// <summary>
    /// Takes a hub server list from outside; rebuilds rows and may take the automatic pick, like
    /// Set.
    /// </summary>
    public void SetServers(ServerList list)
    {
        (string Id, int Listing) take;
        lock (gate)
        {
            if (closed != 0) return;
            servers = list;
            view = BuildView(view);
            take = TryTakeAutoSuggestLocked();
        }
        if (take.Id != null) cloud.ChooseExisting(take.Id, take.Listing);
        else NotifyChanged();
    }

    /// <summary>
    /// ResetVps and cloud.Cancel run before the lock because they take the lock and raise changes
    /// themselves; the running check is then repeated under `gate`.
    /// </summary>
    public void ChooseProvider(CloudProvider provider)
    {
        if (Volatile.Read(ref closed) != 0 || Now.Runs) return;
        ResetVps();
        cloud.Cancel();
        // A key is asked for when no fleet client is held or the held key has ended; KeyEnded
        // takes `gate` itself, so it is read before the lock.
        var asksKey = !settings.Tailscale.IsHeld || KeyEnded;
        lock (gate)
        {
            if (closed != 0 || view.Runs) return;
            keyRun++;
            reusedServer = null;
            // Made and ended snapshots are read again, so rows for the new provider reflect
            // records written since the last choice.
            madeKept = madeServers.Kept(settings.Hub);
            ended = installEnds.Ended(settings.Hub);
            view = BuildView(view with
            {
                Provider = provider,
                VpsOpen = false,
                AsksKey = asksKey,
                Key = KeyView.Start,
                Install = InstallView.None,
                Installed = false,
                InstalledServer = null,
                BuiltByProvider = false,
            });
        }
        NotifyChanged();
        // Without a key question the provider opens at once; otherwise SendKeyAsync reopens it
        // once a ready key arrives.
        if (!asksKey) OpenProvider(provider);
    }

    private void OpenProvider(CloudProvider provider)
    {
        // Opens only when the cloud step already holds a token for the provider; the returned task
        // is not awaited.
        if (Volatile.Read(ref closed) == 0 && cloud.Holds(provider))
            cloud.OpenAsync(provider, CloudServerUse.Agent, true);
    }

    // Makes the network's fleet client from the pasted key, then picks up where the key was asked for.
    public async Task SendKeyAsync(string token, CancellationToken cancel = default)
    {
        // Blank input is ignored. Beyond that, a key is taken only while the view asks for one, no
        // key is busy and nothing runs.
        var trimmed = token.Trim();
        if (trimmed.Length == 0) return;
        AddServerView before;
        int run;
        lock (gate)
        {
            if (closed != 0 || view is not { AsksKey: true, Key: { Busy: false }, Runs: false }) return;
            before = view;
            run = ++keyRun;
            view = BuildView(view with { Key = new KeyView(true, null, null, null, false) });
        }
        // If a Changed handler throws, the Busy key state is rolled back (unless superseded)
        // before the exception goes on, so the form does not stay busy.
        try { NotifyChanged(); }
        catch
        {
            lock (gate)
            {
                if (closed == 0 && keyRun == run) view = BuildView(view with { Key = KeyView.Start });
            }
            throw;
        }
        // Cancelled by the caller or by Dispose, whichever comes first.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ends, cancel);
        try
        {
            var setup = await settings.Tailscale.MakeFleetClientAsync(trimmed, stop.Token).ConfigureAwait(false);
            // The policy place is stored only when a key was actually made.
            if (setup.KeyMade) settings.Choices.Set(PolicyChoice, setup.Place.Kept);
            // Ready means a key was made and no lines remain for the owner to add; the lines and
            // questions, when present, go into KeyView instead.
            var ready = setup.KeyMade && setup.LinesToAdd == null;
            CloudProvider? reopen = null;
            var rejoin = false;
            lock (gate)
            {
                // Cleared before the staleness check, so a working key is remembered even when
                // this submission's view update is dropped.
                if (ready) keyEnded = false;
                if (closed != 0 || keyRun != run) return;
                view = BuildView(view with { Key = new KeyView(false, null, setup.LinesToAdd, setup.Asks, ready), AsksKey = !ready });
                if (ready)
                {
                    // After a ready key, a failed install is retried through JoinAgain; otherwise
                    // the provider reopens if the same provider is still chosen.
                    if (before.Install.Failure != null) rejoin = true;
                    else if (before.Provider is { } provider && view.Provider == provider) reopen = provider;
                }
            }
            NotifyChanged();
            if (rejoin) JoinAgain();
            else if (reopen.HasValue) OpenProvider(reopen.Value);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Any other failure shows its message in the key view, unless a newer run or Dispose
            // took over.
            lock (gate)
            {
                if (closed != 0 || keyRun != run) return;
                view = BuildView(view with { Key = new KeyView(false, error.Message, null, null, false) });
            }
            NotifyChanged();
        }
        catch (OperationCanceledException)
        {
            lock (gate)
            {
                // Cancellation puts the key view back to its start state, unless superseded.
                if (closed != 0 || keyRun != run) return;
                view = BuildView(view with { Key = KeyView.Start });
            }
            NotifyChanged();
        }
    }

    public Task SendTokenAsync(string token)
    {
        // Forwarded only when a provider is chosen and no key question, VPS form or run is open;
        // otherwise a completed task is returned.
        var open = Volatile.Read(ref closed) == 0 ? Now : null;
        return open is { Runs: false, AsksKey: false, VpsOpen: false } && open.Provider is { } provider
            ? cloud.SendTokenAsync(provider, token, CloudServerUse.Agent, true)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Asks the cloud step only when the model is open and the view allows another project.
    /// </summary>
    public bool AskAnotherProject() => Volatile.Read(ref closed) == 0 && Now.CanAskAnotherProject &&
        cloud.AskAnotherProject();

    public void ChooseOffer(CloudOffer offer)
    {
        if (Volatile.Read(ref closed) != 0) return;
        cloud.Choose(offer);
    }

    /// <summary>
    /// Refused while anything runs; the check is repeated under `gate` before claiming the listing.
    /// </summary>
    public void ChooseExisting(string id)
    {
        if (Volatile.Read(ref closed) != 0 || Now.Runs) return;
        lock (gate)
        {
            if (closed != 0 || view.Runs) return;
            // A manual choice takes the place of the automatic one for this listing.
            suggestedListing = cloud.Now.Listing;
        }
        cloud.ChooseExisting(id);
    }

    // Reads the hub's server list, with one refresh of the hub session in between when it was missing.
    private async Task<HubCheck> AskHubAsync(CancellationToken cancel)
    {
        // At most two reads. For example, attempt 0 gets HTTP 409 Conflict, so the list is
        // missing, Refresh runs, and attempt 1 returns Ok with the list. Without Refresh, or when
        // attempt 1 is still missing, the result is NoHub.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (!settings.SameHub() || cancel.IsCancellationRequested) return new HubCheck.NoHub();
            var missing = false;
            // Catch order matters: caller cancellation gives NoHub, Conflict counts as missing,
            // and any other hub, state, JSON or timeout-style cancellation error gives Silent with
            // words for the owner.
            try
            {
                var answer = await OwnerReads.ServersAsync(settings.Calls, cancel).ConfigureAwait(false);
                if (answer.Value != null) return new HubCheck.Ok(answer.Value);
                missing = true;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return new HubCheck.NoHub(); }
            catch (HubException error) when (error.Kind == HubErrorKind.Refusal && error.Status == (int)HttpStatusCode.Conflict)
            { missing = true; }
            catch (Exception error) when (error is HubException or InvalidOperationException or JsonException or OperationCanceledException)
            { return new HubCheck.Silent(HubWords.Of(error, settings.Hub)); }
            // A refresh is tried only after the first attempt, only for a missing list, and only
            // when a Refresh delegate is set.
            if (!missing || attempt != 0 || settings.Refresh == null) return new HubCheck.NoHub();
            try { await settings.Refresh(cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return new HubCheck.NoHub(); }
            catch (Exception error) when (error is HubException or InvalidOperationException or JsonException or OperationCanceledException)
            { return new HubCheck.Silent(HubWords.Of(error, settings.Hub)); }
        }
        return new HubCheck.NoHub();
    }

    // Makes a new cloud server from the chosen offer, or reuses a fitting existing one the hub now shows.
    public async Task<bool> MakeServerAsync(CancellationToken cancel = default)
    {
        // Returns true only from cloud.MakeNew. Key questions, hub failures, a changed cloud state
        // and reuse of an existing server all return false.
        string madeName = null;
        var asked = false;
        CloudProvider provider;
        CloudOffer offer;
        int listing;
        bool hadServers;
        lock (gate)
        {
            // Requires an idle view with a chosen provider, and a cloud step in the Choosing stage
            // with an offer and no existing server chosen.
            if (closed != 0 || view is not { Runs: false, AsksKey: false, VpsOpen: false, Provider: { } chosen } ||
                view.Cloud is not { Stage: CloudStep.Stage.Choosing, Chosen: null, Offer: { } chosenOffer } text)
                return false;
            provider = chosen;
            offer = chosenOffer;
            listing = text.Listing;
            // An ended network key turns this call into a key question; nothing is made.
            if (keyEnded)
            {
                view = BuildView(view with { AsksKey = true, Key = KeyView.Start });
                asked = true;
                hadServers = false;
            }
            else
            {
                // Remembers whether a server list existed before this call; only a list arriving
                // for the first time here allows an automatic reuse below.
                hadServers = view.Servers != null;
                view = BuildView(view with { AsksHub = true });
            }
        }
        if (asked)
        {
            NotifyChanged();
            return false;
        }
        // If a Changed handler throws, AsksHub is rolled back before the exception goes on.
        try { NotifyChanged(); }
        catch
        {
            lock (gate)
            {
                if (closed == 0) view = BuildView(view with { AsksHub = false });
            }
            throw;
        }
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ends, cancel);
        var token = stop.Token;
        try
        {
            // The cloud step is stopped with no words before the hub read; a silent hub failure
            // below stops it again with the hub's words.
            cloud.Stop(null);
            var check = await AskHubAsync(token).ConfigureAwait(false);
            if (check is HubCheck.NoHub) return false;
            if (check is HubCheck.Silent silent)
            {
                if (!token.IsCancellationRequested && Volatile.Read(ref closed) == 0) cloud.Stop(silent.Words);
                return false;
            }
            if (check is not HubCheck.Ok ok) return false;
            string reuse = null;
            lock (gate)
            {
                if (closed != 0) return false;
                servers = ok.List;
                view = BuildView(view);
                // On a first list while placing, the first reusable row is taken instead of making
                // a new server.
                if (!hadServers && Placing) reuse = view.ExistingRows.FirstOrDefault(row => row.Reuse != null)?.Server.Id;
            }
            // After the await the cloud step must still be on the same listing, provider and offer
            // with nothing chosen; otherwise the owner moved on and nothing is made.
            if (token.IsCancellationRequested || !settings.SameHub() || Volatile.Read(ref closed) != 0) return false;
            var now = cloud.Now;
            if (now is not { Stage: CloudStep.Stage.Choosing, Chosen: null } || now.Listing != listing ||
                now.Provider != provider || now.Offer != offer)
                return false;
            if (reuse != null)
            {
                // Claims the listing so the automatic pick will not fire again for it.
                lock (gate) suggestedListing = listing;
                cloud.ChooseExisting(reuse, listing);
                return false;
            }
            // The first callback records the new server's name and id and refreshes madeKept; the
            // second starts the join with builtByProvider true, using the name captured by the
            // first.
            return cloud.MakeNew(hub,
                (name, id) =>
                {
                    madeName = name;
                    madeServers.Note(name, id, settings.Hub);
                    var kept = madeServers.Kept(settings.Hub);
                    lock (gate)
                    {
                        if (closed == 0)
                        {
                            madeKept = kept;
                            view = BuildView(view);
                        }
                    }
                },
                target =>
                {
                    if (settings.SameHub() && !ends.IsCancellationRequested && Volatile.Read(ref closed) == 0)
                        Join(target, madeName, null, true);
                    return Task.CompletedTask;
                },
                listing, provider, offer);
        }
        finally
        {
            // Runs on every exit, including the early returns, so AsksHub never stays set.
            Set(v => v with { AsksHub = false });
        }
    }

    public void ChooseOtherVps()
    {
        // Opens the own-VPS form, and leaves any cloud or key state; cancelling the cloud step and
        // resetting the VPS both happen before the lock.
        if (Volatile.Read(ref closed) != 0 || Now.Runs) return;
        cloud.Cancel();
        ResetVps();
        lock (gate)
        {
            if (closed != 0 || view.Runs) return;
            keyRun++;
            reusedServer = null;
        }
        Set(v => v with
        {
            Provider = null,
            VpsOpen = true,
            AsksKey = false,
            Key = KeyView.Start,
            Install = InstallView.None,
            Installed = false,
            InstalledServer = null,
            BuiltByProvider = false,
        });
    }

    private void ResetVps()
    {
        // Cancelling the slot also drops its current job, so that job's later SetVps calls return
        // false; held secrets are then zeroed and the VPS view starts over.
        vpsWork.Cancel();
        ClearSudo();
        ClearKey();
        Set(change => change with { Vps = VpsView.Start });
    }

    private void ClearSudo()
    {
        // Swaps the buffer out under the lock and zeroes it outside, so no other path can still
        // see it once it is being cleared.
        char[] held;
        lock (gate) { held = sudoPassword; sudoPassword = null; }
        if (held != null) Array.Clear(held);
    }

    private void ClearKey(bool notify = true)
    {
        // The key and passphrase buffers are taken out together and zeroed; with notify false
        // (Dispose) the view is not touched.
        byte[] entered;
        char[] passphrase;
        lock (gate) { entered = ownerKey; passphrase = ownerPassphrase; ownerKey = null; ownerPassphrase = null; }
        var heldKey = entered is not null || passphrase is not null;
        if (entered != null) CryptographicOperations.ZeroMemory(entered);
        if (passphrase != null) Array.Clear(passphrase);
        if (!notify || Volatile.Read(ref closed) != 0) return;
        var vps = Now.Vps;
        var keyShown = vps != null && (vps.KeyName != null || vps.KeyAsksPassphrase);
        // The view is only rewritten when a key is shown, or when a held key had led to a sudo
        // question; heldKey tells WithoutKey which case applies.
        if (keyShown || (heldKey && vps?.AsksSudo == true))
            Set(v => v with { Vps = SetupStore.WithoutKey(v.Vps, heldKey) });
    }

    public async Task CheckVpsAsync(string address)
    {
        // Blank addresses, a closed model or a VPS form that is not open are ignored; Begin
        // returns null while another VPS job holds the slot, so a second check is dropped.
        var typed = address.Trim();
        if (typed.Length == 0 || Volatile.Read(ref closed) != 0 || Now is not { Runs: false, VpsOpen: true }) return;
        var run = vpsWork.Begin();
        if (run == null) return;
        try
        {
            // Parses the address into a target; held key and sudo password are dropped because
            // they belonged to the earlier address.
            var target = SetupStore.Target(typed);
            ClearKey();
            ClearSudo();
            SetVps(run, change => change with { Vps = change.Vps with
            {
                Phase = VpsPhase.Checking, Address = typed, Target = target, Why = null, Summary = null, Changes = null,
                HoldsSudo = false, KeysOnly = false, KeyWarning = null,
            } });
            var problem = target.Problem;
            // A target with a parse problem stops the form at once with that reason, without any
            // network check.
            if (problem != null)
            {
                SetVps(run, change => change with { Vps = change.Vps with { Phase = VpsPhase.Stopped, Why = problem } });
                return;
            }
            await ReadVpsAsync(run, target).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { VpsFailed(run, Now.Vps.Target); }
        finally { vpsWork.End(run); }
    }

    // Checks the server until it gives a verdict other than "wait", or the job is cancelled.
    private async Task ReadVpsAsync(CancellationTokenSource run, InstallTarget target)
    {
        // Called for its effect: the app's SSH key exists before the server check needs its public
        // line.
        var cancel = run.Token;
        AppPublicLine();
        string knownTailnet;
        lock (gate) knownTailnet = tailnet;
        if (knownTailnet == null)
        {
            // Tailnet lookup failures other than cancellation are swallowed, and the check then
            // runs with a null tailnet.
            try
            {
                var status = await settings.Status(cancel).ConfigureAwait(false);
                knownTailnet = PcNetwork.State(status, true).Tailnet;
                if (!string.IsNullOrEmpty(knownTailnet)) lock (gate) tailnet = knownTailnet;
            }
            catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException) { }
        }
        // Only Wait loops, after pausing VpsWaitEvery; every other verdict writes its phase and
        // returns. Each pass reads HoldsSudoPassword and Policy afresh.
        while (!cancel.IsCancellationRequested)
        {
            var result = await ServerCheck.RunAsync(settings.Remote, target, InstallJob.Join, new RemoteLogin.AppKey(),
                HoldsSudoPassword, knownTailnet, false, Policy(), cancel).ConfigureAwait(false);
            switch (result.Verdict)
            {
                case ServerCheck.Verdict.Ready ready:
                    // A ready server no longer needs the owner's key, so it is dropped.
                    ClearKey();
                    SetVps(run, change => change with { Vps = change.Vps with
                        { Phase = VpsPhase.Ready, Summary = ready.Summary, Changes = ready.Changes, Why = null } });
                    return;
                case ServerCheck.Verdict.NeedsPassword needs:
                    SetVps(run, change => change with { Vps = change.Vps with
                        { Phase = VpsPhase.Password, Need = needs.Need, Why = null, KeysOnly = false } });
                    return;
                case ServerCheck.Verdict.KeysOnly keysOnly:
                    SetVps(run, change => change with { Vps = change.Vps with
                        { Phase = VpsPhase.Stopped, Why = keysOnly.Says, KeysOnly = true } });
                    return;
                case ServerCheck.Verdict.Stop stopped:
                    SetVps(run, change => change with { Vps = change.Vps with
                        { Phase = VpsPhase.Stopped, Why = stopped.Says, KeysOnly = false } });
                    return;
                case ServerCheck.Verdict.Wait wait:
                    SetVps(run, change => change with { Vps = change.Vps with
                        { Phase = VpsPhase.Waiting, Why = wait.Says, KeysOnly = false } });
                    await settings.Pause(settings.VpsWaitEvery, cancel).ConfigureAwait(false);
                    break;
            }
        }
    }

    public async Task GivePasswordAsync(char[] password)
    {
        InstallTarget target;
        CancellationTokenSource run;
        var open = Now;
        // The password buffer is owned from here: every early return zeroes it, and later paths
        // either move it or clear it in the finally.
        if (Volatile.Read(ref closed) != 0 || open.Runs || !open.VpsOpen ||
            open.Vps is not { Phase: VpsPhase.Password, Need: { } need, Target: { } vpsTarget } || password.Length == 0)
        { Array.Clear(password); return; }
        target = vpsTarget;
        run = vpsWork.Begin();
        if (run == null) { Array.Clear(password); return; }
        var cancel = run.Token;
        try
        {
            // With a held key, the password only answers sudo for the key's login.
            if (open.Vps.AsksSudo && HoldsOwnerKey)
            {
                // The buffer moves into AddWithKeyAsync, which zeroes it or keeps it as the sudo
                // password; the local becomes empty so the finally has nothing to clear.
                var sudo = password;
                password = [];
                await AddWithKeyAsync(run, target, sudo).ConfigureAwait(false);
                return;
            }
            // A password supersedes a rejected SSH key; a sudo prompt keeps the key.
            if (need == ServerCheck.PasswordNeed.Ssh) ClearKey();
            // A password for SSH replaces a rejected key; for a sudo question the key is kept.
            SetVps(run, change => change with { Vps = change.Vps with { Phase = VpsPhase.Checking, KeyWarning = null } });
            var result = await PasswordOnce.RunAsync(settings.Remote, target, need, password, AppPublicLine(), cancel).ConfigureAwait(false);
            if (result is PasswordOnce.Outcome.Refused refused)
            {
                SetVps(run, change => change with { Vps = change.Vps with
                    { Phase = VpsPhase.Stopped, Why = refused.Says, KeysOnly = refused.Says == ServerCheck.KeysOnly(target.Host) } });
                return;
            }
            // A kept password moves into sudoPassword only while this job owns the slot; otherwise
            // it stays local and is zeroed in the finally.
            if (result is PasswordOnce.Outcome.Ready ready && ready.KeepsPassword)
                lock (gate)
                {
                    if (vpsWork.Owns(run))
                    {
                        if (sudoPassword != null) Array.Clear(sudoPassword);
                        sudoPassword = password;
                        password = [];
                    }
                }
            SetVps(run, change => change with { Vps = change.Vps with { HoldsSudo = HoldsSudoPassword } });
            await ReadVpsAsync(run, target).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { VpsFailed(run, target); }
        finally
        {
            if (password.Length != 0) Array.Clear(password);
            vpsWork.End(run);
        }
    }

    public async Task ChooseKeyAsync(byte[] file, string name)
    {
        InstallTarget target;
        CancellationTokenSource run;
        // Files over 64 KiB (65536 bytes) are rejected unread; every rejected or abandoned file
        // buffer is zeroed.
        if (Volatile.Read(ref closed) != 0 || Now is not { Runs: false, VpsOpen: true } open ||
            open.Vps is not { TakesKey: true, Target: { } vpsTarget } || file.Length > 65536)
        { CryptographicOperations.ZeroMemory(file); return; }
        target = vpsTarget;
        run = vpsWork.Begin();
        if (run == null) { CryptographicOperations.ZeroMemory(file); return; }
        var cancel = run.Token;
        try
        {
            ClearKey();
            // The key check runs on the thread pool with no passphrase, so it tells unreadable
            // files from usable or locked keys.
            var check = await Task.Run(() => OwnerKeyFile.Check(file, null), cancel).ConfigureAwait(false);
            if (check == OwnerKeyCheck.NotAKey)
            { CryptographicOperations.ZeroMemory(file); SetVps(run, change => change with
                { Vps = change.Vps with { KeyName = null, KeyAsksPassphrase = false, KeyWarning = "This app cannot read that file as an SSH private key." } }); return; }
            lock (gate)
            {
                // A replaced job throws cancellation, landing in the catch that zeroes the file.
                if (!vpsWork.Owns(run)) throw new OperationCanceledException(cancel);
                // The caller's buffer itself becomes the held key; it is not copied.
                ownerKey = file;
            }
            SetVps(run, change => change with { Vps = change.Vps with
                { KeyName = name, KeyAsksPassphrase = check != OwnerKeyCheck.Usable, KeyWarning = null } });
            // A usable key logs in at once; otherwise KeyAsksPassphrase shows and
            // GiveKeyPassphraseAsync continues.
            if (check == OwnerKeyCheck.Usable) await AddWithKeyAsync(run, target, null).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { CryptographicOperations.ZeroMemory(file); if (vpsWork.Owns(run)) ClearKey(); }
        catch (Exception) { CryptographicOperations.ZeroMemory(file); VpsFailed(run, target); }
        finally { vpsWork.End(run); }
    }

    public async Task GiveKeyPassphraseAsync(char[] passphrase)
    {
        byte[] key;
        // Snapshot of the held key, compared again by reference after the check to detect a key
        // replaced or cleared meanwhile.
        lock (gate) key = ownerKey;
        if (Volatile.Read(ref closed) != 0 || key == null ||
            Now is not { Runs: false, VpsOpen: true } open || open.Vps is not { KeyAsksPassphrase: true, TakesKey: true, Target: { } vpsTarget } || passphrase.Length == 0)
        { Array.Clear(passphrase); return; }
        var target = vpsTarget;
        var run = vpsWork.Begin();
        if (run == null) { Array.Clear(passphrase); return; }
        var cancel = run.Token;
        var taken = false;
        try
        {
            var check = await Task.Run(() => OwnerKeyFile.Check(key, passphrase), cancel).ConfigureAwait(false);
            // A wrong passphrase keeps the key for another try; only a file that cannot be read as
            // a key is dropped.
            if (check != OwnerKeyCheck.Usable)
            {
                var notAKey = check == OwnerKeyCheck.NotAKey;
                if (notAKey) ClearKey();
                SetVps(run, change => change with { Vps = change.Vps with { KeyWarning = notAKey
                    ? "This app cannot read that file as an SSH private key."
                    : "That passphrase does not open this key." } });
                return;
            }
            lock (gate)
            {
                // Proceeds only if this job still owns the slot and the same key array is still
                // held.
                if (!vpsWork.Owns(run) || !ReferenceEquals(ownerKey, key)) throw new OperationCanceledException(cancel);
                if (ownerPassphrase != null) Array.Clear(ownerPassphrase);
                ownerPassphrase = passphrase;
                taken = true;
            }
            SetVps(run, change => change with { Vps = change.Vps with { KeyWarning = null } });
            await AddWithKeyAsync(run, target, null).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { if (vpsWork.Owns(run)) ClearKey(); }
        catch (Exception) { VpsFailed(run, target); }
        finally
        {
            // Ownership moved only on the guarded line above; otherwise the caller's buffer is still ours.
            if (!taken) Array.Clear(passphrase);
            vpsWork.End(run);
        }
    }

    public void ForgetKey()
    {
        if (Volatile.Read(ref closed) != 0) return;
        ClearKey();
        Set(change => change with { Vps = change.Vps with { KeyWarning = null } });
    }

    // Logs in once with the owner's key (and sudo password, when given) to put the app's key on the server.
    private async Task AddWithKeyAsync(CancellationTokenSource run, InstallTarget target, char[] sudo)
    {
        // Key and passphrase are cloned under the lock, so ClearKey elsewhere can zero the held
        // buffers while this login works on its own copies, which the finally zeroes.
        var cancel = run.Token;
        byte[] file = null;
        char[] passphrase = null;
        try
        {
            lock (gate)
            {
                if (!vpsWork.Owns(run) || ownerKey == null) return;
                file = (byte[])ownerKey.Clone();
                passphrase = ownerPassphrase == null ? null : (char[])ownerPassphrase.Clone();
            }
            SetVps(run, change => change with { Vps = change.Vps with { Phase = VpsPhase.Checking, KeyWarning = null } });
            var result = await PasswordOnce.KeyAsync(settings.Remote, target, new RemoteLogin.KeyOnce(file, passphrase), sudo, AppPublicLine(), cancel).ConfigureAwait(false);
            switch (result)
            {
                case PasswordOnce.Outcome.Refused refused:
                    // A non-root login refused only for lacking root keeps the key and asks for a
                    // sudo password; any other refusal drops the key.
                    if (sudo == null && target.User != "root" && refused.Says == ServerCheck.NotRoot(target.User))
                        SetVps(run, change => change with { Vps = change.Vps with
                            { Phase = VpsPhase.Password, Need = ServerCheck.PasswordNeed.Sudo, Why = null } });
                    else
                    {
                        ClearKey();
                        // On a keys-only server the form stops with the refusal; otherwise it asks
                        // for the SSH password and shows the refusal as a key warning.
                        SetVps(run, change => change with { Vps = change.Vps.KeysOnly
                            ? change.Vps with { Phase = VpsPhase.Stopped, KeyWarning = refused.Says }
                            : change.Vps with { Phase = VpsPhase.Password, Need = ServerCheck.PasswordNeed.Ssh, Why = null, KeyWarning = refused.Says } });
                    }
                    break;
                case PasswordOnce.Outcome.Ready ready:
                    // A kept sudo password moves into sudoPassword only while this job owns the
                    // slot; setting the local to null keeps the finally from zeroing it.
                    if (ready.KeepsPassword && sudo != null)
                        lock (gate)
                        {
                            if (vpsWork.Owns(run)) { if (sudoPassword != null) Array.Clear(sudoPassword); sudoPassword = sudo; sudo = null; }
                        }
                    ClearKey();
                    SetVps(run, change => change with { Vps = change.Vps with { HoldsSudo = HoldsSudoPassword, KeysOnly = false } });
                    // After the app key is placed, the server is checked again from the start.
                    await ReadVpsAsync(run, target).ConfigureAwait(false);
                    break;
            }
        }
        finally
        {
            if (file != null) CryptographicOperations.ZeroMemory(file);
            if (passphrase != null) Array.Clear(passphrase);
            if (sudo != null) Array.Clear(sudo);
        }
    }

    public async Task VpsAgainAsync()
    {
        // Without a stored target there is nothing to check again, so the form resets.
        if (Volatile.Read(ref closed) != 0 || Now is not { Runs: false, VpsOpen: true } open) return;
        var target = open.Vps.Target;
        if (target == null)
        {
            ResetVps();
            return;
        }
        var run = vpsWork.Begin();
        if (run == null) return;
        try
        {
            SetVps(run, change => change with { Vps = change.Vps with { Phase = VpsPhase.Checking, Why = null } });
            await ReadVpsAsync(run, target).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { VpsFailed(run, target); }
        finally { vpsWork.End(run); }
    }

    private void VpsFailed(CancellationTokenSource run, InstallTarget target)
    {
        // Only the owning job may mark a failure; a superseded job's error is ignored.
        if (!vpsWork.Owns(run)) return;
        ClearKey();
        // Takes the host from the target when given, else from the current VPS view.
        var host = target?.Host ?? Now.Vps.Host;
        SetVps(run, change => change with
        {
            Vps = change.Vps with { Phase = VpsPhase.Stopped, Why = ServerCheck.Unreached(host), KeysOnly = false, KeyWarning = null },
        });
    }

    // Starts the install on a VPS that checked ready, handing the held sudo password to the join.
    public bool InstallVps()
    {
        // The sudo password moves out of its field under the lock; from then on this method or
        // Join owns it.
        InstallTarget target;
        char[] sudo;
        lock (gate)
        {
            if (closed != 0 || view.Runs || !view.VpsOpen || view.Vps is not { Phase: VpsPhase.Ready, Target: { } ready })
                return false;
            target = ready;
            sudo = sudoPassword;
            sudoPassword = null;
        }
        var handed = false;
        try
        {
            ClearKey();
            Set(v => v with { VpsOpen = false, Vps = VpsView.Start });
            // Join takes ownership of sudo even when it refuses, zeroing it itself, so the buffer
            // is marked handed as soon as Join returns.
            var started = Join(target, null, sudo, false);
            handed = true;
            return started;
        }
        finally
        {
            // Only reached when something before Join throws; the password is then zeroed here.
            if (!handed && sudo != null) Array.Clear(sudo);
        }
    }

    public bool Join(InstallTarget target, string name = null, char[] sudo = null, bool builtByProvider = false)
    {
        // A single join at a time: refused while one runs, after close or after cancellation,
        // zeroing any sudo buffer it was given.
        lock (gate)
        {
            if (joins || closed != 0 || ends.IsCancellationRequested)
            {
                if (sudo != null) Array.Clear(sudo);
                return false;
            }
            joins = true;
            joined = (target, name, builtByProvider);
        }
        var started = false;
        try
        {
            // The install view starts running, with no steps and the current time; the key
            // question and VPS form are closed.
            Set(v => v with
            {
                Install = new InstallView(true, Array.Empty<InstallProgress>(), Array.Empty<string>(), settings.Now(),
                    null, null, null, false, name, hub, null, null),
                BuiltByProvider = builtByProvider,
                HandsOver = false,
                Installed = false,
                InstalledServer = null,
                AsksKey = false,
                VpsOpen = false,
            });
            // Moving sudo into the task's local means the finally does not zero a buffer the join
            // still needs.
            var taskSudo = sudo;
            sudo = null;
            started = true;
            _ = Task.Run(async () =>
            {
                try { await JoinAsync(target, name, taskSudo).ConfigureAwait(false); }
                finally { lock (gate) joins = false; }
            });
            return true;
        }
        finally
        {
            // Only when Set threw: secrets are zeroed, the join flag is released and the install
            // view is cleared before the exception goes on.
            if (!started)
            {
                if (sudo != null) Array.Clear(sudo);
                lock (gate)
                {
                    joins = false;
                    if (closed == 0) view = BuildView(view with { Install = InstallView.None, HandsOver = false, BuiltByProvider = false });
                }
            }
        }
    }

    public bool JoinAgain()
    {
        (InstallTarget Target, string Name, bool BuiltByProvider)? last;
        lock (gate) last = joined;
        // Repeats only a stopped install with a failure; the earlier sudo password is not kept, so
        // the repeat runs without one.
        if (Now.Install is { Running: false, Failure: not null } && last is { } again)
            return Join(again.Target, again.Name, null, again.BuiltByProvider);
        return false;
    }

    private async Task JoinAsync(InstallTarget target, string name, char[] sudo)
    {
        // The install log is written at the start and again each time one of its methods reports a
        // change.
        var log = new InstallLog(InstallKind.Join, hub, target.Host, settings.Records.Installs.Launch, settings.Now());
        void WriteLog() => settings.Records.Installs.Write(log.Record);
        WriteLog();
        var usedSudo = sudo != null;
        JoinCode code = null;
        var freshCode = false;
        VerifyChecklist checklist = null;
        var reached = target;
        try
        {
            for (var tries = 1; ; tries++)
            {
                string authKey = null;
                FleetKeyException keyRefused = null;
                var failed = new InstallRetry.FailedStep();
                try
                {
                    // Each try first checks that the hub is unchanged and the model is live;
                    // otherwise the log is cancelled and the install view cleared.
                    if (!settings.SameHub() || ends.IsCancellationRequested || Volatile.Read(ref closed) != 0)
                    {
                        if (log.Cancel(settings.Now())) WriteLog();
                        Set(v => v with { Install = InstallView.None, HandsOver = false, BuiltByProvider = false });
                        return;
                    }
                    AppPublicLine();
                    // The join code is reused unless a retry asked for a fresh one or it no longer
                    // keeps against now in seconds. For example, 12,345,678 ms becomes 12,345.678
                    // s for KeepsCode.
                    if (freshCode || code == null ||
                        !InstallRetry.KeepsCode(code.ExpiresAt, settings.Now().ToUnixTimeMilliseconds() / 1000d))
                    {
                        freshCode = false;
                        code = null;
                        var fresh = (await OwnerReads.JoinCodeAsync(settings.Calls, null, ends).ConfigureAwait(false)).Value;
                        if (fresh == null || fresh.Line == null || fresh.Code == null)
                            throw InstallError.CannotStart("The hub gave no join line. Try again.");
                        code = fresh;
                    }
                    try
                    {
                        // An auth key is asked for only when a fleet client is held; when none is,
                        // authKey stays null and the plan goes on without it.
                        if (settings.Tailscale.IsHeld)
                            authKey = await settings.Tailscale.AuthKeyAsync(target.Host, TailscaleApi.KeyLifeSeconds, ends).ConfigureAwait(false);
                    }
                    catch (FleetKeyException error)
                    {
                        if (error.Failure == FleetKeyFailure.FleetKeyEnded) lock (gate) keyEnded = true;
                        // A join line without network tags cannot go on without a key of its own.
                        if (NetworkSignIn.Tags(code.Line).Count == 0)
                        {
                            keyRefused = error;
                            throw;
                        }
                    }
                    var plan = InstallPlan.Join(target, code.Line, code.Code, authKey);
                    // The plan's redactions are hidden from the log before any step is noted.
                    log.Hide(plan.Redactions);
                    Set(v => v with { Install = v.Install with { Planned = plan.Steps.Select(step => step.Id).ToList() } });
                    var installer = new Installer(plan, authKey, sudo, null, null, settings.JoinClock, null, false, Policy());
                    // The first installer takes the sudo buffer; later tries run without it, and
                    // usedSudo tells the retry decision one was given.
                    sudo = null;
                    checklist = await installer.RunAsync(settings.Remote, progress =>
                    {
                        // Tracks the last step seen, so the retry decision knows where the try
                        // failed.
                        failed.Note(progress);
                        if (log.Note(progress.Step, Recorded(progress.State), settings.Now())) WriteLog();
                        Set(v => v with { Install = v.Install.Reported(progress, settings.Now()) });
                    }, ends).ConfigureAwait(false);
                    // The installer may have reached the server at another target than the one
                    // given; that reached target is used from here on.
                    reached = installer.Reached;
                    if (log.Done(settings.Now())) WriteLog();
                    break;
                }
                catch (OperationCanceledException) when (ends.IsCancellationRequested)
                {
                    // Only cancellation from Dispose ends the join quietly here; other
                    // cancellations go to the general catch and read as an unreached host.
                    if (log.Cancel(settings.Now())) WriteLog();
                    Set(v => v with { Install = InstallView.None, HandsOver = false, BuiltByProvider = false });
                    return;
                }
                catch (Exception error)
                {
                    // A null retry ends the join: the log stops, the owner sees plain words, and a
                    // needed network key reopens the key question.
                    var stopped = InstallRetry.StoppedBy(error, keyRefused != null, authKey == null);
                    var retry = InstallRetry.Decision(stopped.Stop, stopped.Cause, InstallJob.Join, failed.Value, tries,
                        stopped.NeedsNetworkKey, usedSudo);
                    if (retry == null)
                    {
                        if (log.Stop(stopped.Stop, InstallRecord.WordsOf(error, target.Host), stopped.Cause, stopped.NeedsNetworkKey, settings.Now()))
                            WriteLog();
                        var words = error is InstallError install ? install.Plain(target.Host)
                            : error is OperationCanceledException ? ServerCheck.Unreached(target.Host)
                            : error.Message;
                        Set(v => v with
                        {
                            Install = v.Install with
                            {
                                Running = false, Failure = words, NeedsNetworkKey = stopped.NeedsNetworkKey,
                                NetworkFailure = keyRefused?.Message,
                            },
                            AsksKey = stopped.NeedsNetworkKey,
                            Key = KeyView.Start,
                        });
                        return;
                    }
                    // A retry may force a fresh join code, clears the shown steps, and waits as
                    // InstallRetry directs, pausing 15 s and probing the hub between waits.
                    freshCode = retry.FreshCode;
                    if (log.Retry(stopped.Stop, stopped.Cause)) WriteLog();
                    Set(v => v with { Install = v.Install with { Steps = Array.Empty<InstallProgress>() } });
                    try
                    {
                        await InstallRetry.WaitAsync(retry.Waits,
                            () => settings.Pause(TimeSpan.FromSeconds(15), ends),
                            HubAnswersAsync,
                            () => ends.IsCancellationRequested).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ends.IsCancellationRequested) { }
                }
            }
        }
        finally
        {
            if (sudo != null) Array.Clear(sudo);
        }
        // Nothing follows once the model closed or its token was cancelled during the install.
        if (Volatile.Read(ref closed) != 0 || ends.IsCancellationRequested) return;
        if (Placing)
        {
            Set(v => v with { Install = v.Install with { Running = false, Checklist = checklist }, HandsOver = true });
            // A name is known only for a server the cloud step made; own-VPS joins from InstallVps
            // pass null and get their name in HandOverAsync.
            if (name != null)
            {
                RememberEnd(reached, name);
                settings.NoteJoined?.Invoke(name);
            }
            await HandOverAsync(code, name, reached).ConfigureAwait(false);
        }
        else
        {
            // Without a placing step the join finishes through FinishStandaloneAsync with the
            // reached target and checklist.
            await FinishStandaloneAsync(code, name, reached, checklist).ConfigureAwait(false);
        }
    }

    private async Task<bool> HubAnswersAsync()
    {
        // True when the hub replied, or failed with anything but NoAnswer; state and JSON errors
        // give false, and other errors propagate to the retry wait.
        try
        {
            await OwnerReads.ServersAsync(settings.Calls, ends).ConfigureAwait(false);
            return true;
        }
        catch (HubException error) { return error.Kind != HubErrorKind.NoAnswer; }
        catch (Exception error) when (error is InvalidOperationException or JsonException) { return false; }
    }

    // Waits for the hub to list the joined server as free, then places it.
    private async Task HandOverAsync(JoinCode code, string name, InstallTarget reached)
    {
        // Up to HandOverReads reads, pausing HandOverEvery before each after the first; each list
        // refreshes the view and stops the loop once the resolved server shows as free.
        try
        {
            var server = name;
            for (var read = 0; read < settings.HandOverReads; read++)
            {
                if (read > 0) await settings.Pause(settings.HandOverEvery, ends).ConfigureAwait(false);
                if (!settings.SameHub() || ends.IsCancellationRequested) return;
                ServerList list = null;
                try { list = (await OwnerReads.ServersAsync(settings.Calls, ends).ConfigureAwait(false)).Value; }
                catch (Exception error) when (error is HubException or InvalidOperationException or JsonException) { }
                if (list != null)
                {
                    lock (gate)
                    {
                        servers = list;
                        view = BuildView(view);
                    }
                    server = ResolveServerName(list, code, reached, server);
                    if (server != null)
                    {
                        var entry = list.Servers.FirstOrDefault(s => s.Name == server);
                        if (entry != null && AgentSetupFlow.IsFree(entry)) break;
                    }
                }
            }
            // Even when the server never showed as free, a resolved name is remembered and handed
            // to PlaceServer.
            if (server != null)
            {
                RememberEnd(reached, server);
                // NoteJoined is raised again only when the resolved name differs from the one
                // already noted in JoinAsync.
                if (server != name) settings.NoteJoined?.Invoke(server);
                if (settings.SameHub() && !ends.IsCancellationRequested && settings.PlaceServer is { } place)
                    await place(server, ends).ConfigureAwait(false);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        finally
        {
            // Whatever happened, the join and reuse records are cleared and the flow returns to
            // its start.
            lock (gate)
            {
                joined = null;
                reusedServer = null;
            }
            cloud.Cancel();
            Set(v => v with { HandsOver = false, Install = InstallView.None, Provider = null, VpsOpen = false, BuiltByProvider = false });
        }
    }

    private static string ResolveServerName(ServerList list, JoinCode code, InstallTarget reached, string fallback)
    {
        // Priority: the hub's joined server for this same join code, then for an unnamed join the
        // server listed at the reached host, then the given name.
        if (list.Join is { State: "joined", Server: { } joinedServer } join && join.IsOf(code.Name, code.Kind, code.ExpiresAt))
            return joinedServer;
        if (fallback == null && list.Servers.FirstOrDefault(s => s.Address == reached.Host) is { } found)
            return found.Name;
        return fallback;
    }

    private void RememberEnd(InstallTarget reached, string server)
    {
        // The two stores are written independently, so a failure in one does not skip the other;
        // ended is refreshed from the first.
        try
        {
            installEnds.Note(server, reached.Host, settings.Hub);
            var now = installEnds.Ended(settings.Hub);
            lock (gate) ended = now;
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        try
        {
            settings.Records.Connections.Remember(reached, server, settings.Hub);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Any state other than Done or Failed is logged as Running.
    /// </summary>
    private static RecordStepState Recorded(ProgressState state) => state switch
    {
        ProgressState.Done => RecordStepState.Done,
        ProgressState.Failed => RecordStepState.Failed,
        _ => RecordStepState.Running,
    };

    public bool Back()
    {
        lock (gate)
        {
            // Refused while anything runs or from the default phase, where there is nothing to go
            // back from.
            if (closed != 0 || view.Runs || view.Phase == default) return false;
            keyRun++;
            joined = null;
            reusedServer = null;
        }
        ResetVps();
        cloud.Cancel();
        Set(v => v with
        {
            Provider = null,
            VpsOpen = false,
            Vps = VpsView.Start,
            AsksKey = false,
            Key = KeyView.Start,
            Install = InstallView.None,
            Installed = false,
            InstalledServer = null,
            BuiltByProvider = false,
        });
        return true;
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Exchange makes Dispose run once; bumping keyRun under the lock makes any pending key
            // submission stale.
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            keyRun++;
        }
        // Unsubscribed before the cloud step is cancelled, so its final change cannot write the
        // view.
        cloud.Changed -= OnCloudChanged;
        life.Cancel();
        vpsWork.Close();
        cloud.Cancel();
        ClearSudo();
        // Held secrets are zeroed without touching the view or raising Changed.
        ClearKey(false);
        life.Dispose();
    }

    // One job slot under the model's lock; a closed slot starts nothing new.
    private sealed class WorkSlot
    {
        private readonly object gate;
        private CancellationTokenSource current;
        private bool closed;

        public WorkSlot(object gate)
        {
            this.gate = gate;
        }

        /// <summary>
        /// Returns null while closed or while another run holds the slot; the caller must pass the
        /// returned source to End.
        /// </summary>
        public CancellationTokenSource Begin()
        {
            lock (gate)
            {
                if (closed || current != null) return null;
                return current = new CancellationTokenSource();
            }
        }

        public bool Owns(CancellationTokenSource run)
        {
            lock (gate) return !closed && ReferenceEquals(current, run);
        }

        /// <summary>
        /// Frees the slot only if this run still holds it, but always disposes the run.
        /// </summary>
        public void End(CancellationTokenSource run)
        {
            lock (gate)
            {
                if (ReferenceEquals(current, run)) current = null;
            }
            run.Dispose();
        }

        /// <summary>
        /// Takes the current run out under the lock and cancels it outside, so a new job can start
        /// while the old one winds down; the old one then fails Owns. ObjectDisposedException is
        /// caught because End may already have disposed that source.
        /// </summary>
        public void Cancel()
        {
            CancellationTokenSource running;
            lock (gate)
            {
                running = current;
                current = null;
            }
            try { running?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Like Cancel, and also refuses every later Begin.
        /// </summary>
        public void Close()
        {
            CancellationTokenSource running;
            lock (gate)
            {
                closed = true;
                running = current;
                current = null;
            }
            try { running?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Result of AskHubAsync; the private constructor means only the three nested records can
    /// derive from it.
    /// </summary>
    private abstract record HubCheck
    {
        private HubCheck() { }

        public sealed record Ok(ServerList List) : HubCheck;

        public sealed record Silent(string Words) : HubCheck;

        public sealed record NoHub : HubCheck;
    }
}
