using System.Diagnostics;
using System.Net.Http;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;
using Valberix.Remote;
using Valberix.Setup.Agents;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Network;
using Valberix.Setup.RootJobs;
using Valberix.Setup.Install;
using Valberix.Install;
using System.IO;

namespace Valberix.Windows.Fleet;

public sealed partial class StoreSource : IFleetSource, IAsyncDisposable, IKeyForms
{
    private readonly OwnerStore store;
    private readonly ISecretBox? box;
    private readonly PcTailscale? tailscale;
    private SetupStore? firstRun;
    private SshRemote? sshRemote;
    private AgentServerSettings? serverSettings;
    private FileChoices? choices;
    private ManagerSetup? managerSetup;
    private readonly List<ManagerSetup> renamedSetups = new();
    private AgentSignIn? signIns;
    private Func<CloudProvider, ICloud>? clouds;
    private bool fromProofs;
    private RootRounds? rounds;
    private StoreKeyForms? keyForms;

    private StoreSource(OwnerStore store, ISecretBox? box = null, PcTailscale? tailscale = null)
    {
        this.store = store;
        this.box = box;
        this.tailscale = tailscale;
        // Each store change is passed on with a Stopwatch timestamp taken here, so listeners can
        // order changes by when they were forwarded.
        store.Changed += (_, change) => Changed?.Invoke(this, new FleetChange(change.After, Stopwatch.GetTimestamp()));
        store.Notified += (_, due) => Notified?.Invoke(this, due);
        // Manager placing and agent spellings are only wired up when there is a secret box; the
        // proof-only source has none and skips them.
        if (box is not null)
        {
            var placing = new ManagerPlacing(OwnerReads.Of(store), Choices());
            // Fire-and-forget: the task is discarded, so a slow or failing note never holds up the
            // store's Changed event.
            store.Changed += (_, change) => _ = placing.NoteAsync(change.After, DateTimeOffset.UtcNow);
            var spellings = new AgentSpellingSender(OwnerReads.Of(store), Choices(), store.RefreshAsync);
            store.Changed += (_, change) => _ = spellings.NoteAsync(change.After, DateTimeOffset.UtcNow);
        }
        // Runs at construction; without a box it returns at once.
        StartRootRounds();
    }

    public static StoreSource Create()
    {
        var box = new FileSecretBox(AppFolders.Keys, new UserKeyProtection("Valberix for Windows: secret box"));
        var tailscale = PcTailscale.Create();
        return new StoreSource(new OwnerStore(new StoreSettings
        {
            Folder = AppFolders.Store,
            Keys = new FileKeyStore(AppFolders.KeyFile, new UserKeyProtection()),
            ClientLabel = $"valberix-windows/1/{AppFolders.InstallationId()}",
            Tailscale = tailscale,
            Box = box,
            Can = Valberix.Windows.Navigation.Routes.Can,
            Welcome = true,
            LeftOut = line => InstallFolder.ForUser().Log("app", line),
        }), box, tailscale);
    }

    internal PcTailscale? Tailscale => tailscale;

    // First run's setup: what the empty-fleet screens read.
    internal SetupStore? FirstRun()
    {
        // Built once and then reused. Without a secret box or a Tailscale reader this stays null
        // on every call.
        if (firstRun is not null || box is not { } secrets || tailscale is not { } pc) return firstRun;
        var remoteKnowns = new HostKeys(AppFolders.Setup);
        var providers = Providers();
        // HoldsToken reports false until this line has run, because clouds is null before then.
        clouds = provider => CloudServers.For(provider, providers, secrets); // clouds come up lazily
        // The key is read from the box on each use, not captured here.
        sshRemote = new SshRemote(remoteKnowns, () => secrets.Read("app-ssh-key"));
        var settings = new SetupSettings
        {
            Owner = store,
            Box = secrets,
            Remote = sshRemote,
            HostKeys = remoteKnowns,
            Records = new SetupRecords(AppFolders.Setup, log: line => InstallFolder.ForUser().Log("setup", line)),
            Tailscale = new FleetNet(new TailscaleApi(Providers(), secrets)),
            Cloud = clouds,
            Status = cancel => pc.ReadAsync(cancel),
            Choices = Choices(),
        };
        // The manager setup's server step joins servers over the same remote, records and clouds.
        serverSettings = new AgentServerSettings { Box = secrets, Remote = sshRemote, Records = settings.Records,
            Tailscale = settings.Tailscale, Cloud = clouds, Status = settings.Status };
        firstRun = new SetupStore(settings);
        return firstRun;
    }

    // The owner's answers about the firsts this PC takes: the manager and the sign-ins.
    private FileChoices Choices() =>
        choices ??= new FileChoices(Path.Combine(AppFolders.Setup, "choices.json"));

    // The hub manager's setup, kept across the renames of that manager.
    internal ManagerSetup? ManagerSetup()
    {
        if (box is null) return null;
        // Null when the current state and choices show no hub and database to set up.
        var mine = ManagerSetupMark.Shown(store.State, Choices());
        if (mine is null) return null; // no hub/db to set up for
        var ready = managerSetup;
        // Reused only while both the hub/db pair and the agent still match.
        if (ready is not null && ready.Mark.IsOf(mine.Hub, mine.Db) && ready.Mark.Agent == mine.Agent)
            return ready;
        if (ready is not null)
        {
            // Same hub/db but another agent counts as a rename, so the old setup is kept in
            // renamedSetups. A setup for a different hub/db is disposed, and any exception it
            // throws is dropped.
            if (ready.Mark.IsOf(mine.Hub, mine.Db)) renamedSetups.Add(ready);
            else Dropping(ready.Dispose);
        }
        return managerSetup = new ManagerSetup(new ManagerSetupSettings
        {
            Calls = OwnerReads.Of(store),
            Fleet = () => store.State.Fleet,
            Hub = () => store.State.Hub,
            Choices = Choices(),
            Refresh = store.RefreshAsync,
            Fresh = ManagerSetupSettings.InFront(() => store.State, () => DateTimeOffset.UtcNow),
            CanWrite = () => store.State.CanWrite(DateTimeOffset.UtcNow),
            GrantKey = KeyForms.GrantReadAsync,
            Server = FirstRun() is null ? null : serverSettings,
        }, mine);
    }

    // The name recorded at the mark and not yet renamed, or cleared at a later one.
    internal (string Agent, string Name)? TakeRename(StoreState next) => ManagerSetupMark.TakeRename(next, Choices());

    // The machine that one of the agents runs on and its own key for asking, opened on its first asking screen.
    internal ManagerSetup? AgentSetupOf(string agent)
    {
        if (box is null) return null;
        var signIn = signIns;
        // The sign-in object is created once and subscribed once, so repeated calls don't stack
        // handlers.
        if (signIn is null)
        {
            signIn = signIns = new AgentSignIn(new AgentSignInSettings
            {
                Calls = OwnerReads.Of(store),
                State = () => store.State,
                Choices = Choices(),
                Refresh = store.RefreshAsync,
                GrantKey = KeyForms.GrantReadAsync,
            });
            store.Changed += (_, change) => signIn.Note(change.After);
            // A sign-in change is re-raised as a fleet change carrying the store's current state.
            signIn.Changed += (_, _) => Changed?.Invoke(this, new FleetChange(store.State, Stopwatch.GetTimestamp()));
            // Seeded now so it doesn't wait for the next store change.
            signIn.Note(store.State);
        }
        return signIn.Of(store.State, agent, DateTimeOffset.UtcNow);
    }

    // Whether a token of that cloud was already handed in this run.
    internal bool HoldsToken(CloudProvider provider) => clouds?.Invoke(provider).IsHeld == true;

    /// <summary>
    /// Each call makes a new handler, so cloud servers and the Tailscale API in FirstRun each get
    /// their own.
    /// </summary>
    private static HttpMessageHandler Providers() => ProviderHandler.Create();

    // Proof-only fleet source.
    public static StoreSource? FromProofs()
    {
        var hub = Proofs.Variable("VALBERIX_HUB");
        // A null or empty hub variable means there is no proof source at all.
        if (string.IsNullOrEmpty(hub)) return null;
        var folder = Proofs.Variable("VALBERIX_STORE") ?? AppFolders.Store;
        // No box or Tailscale is given, so placing, root rounds, first-run setup and key grants
        // stay off.
        var source = new StoreSource(new OwnerStore(new StoreSettings { Folder = folder, Keys = new MemoryKeyStore(), ClientLabel = "valberix-windows/1" }));
        source.fromProofs = true;
        return source;
    }

    // Current fleet state after any background load/change.
    public StoreState State => store.State;

    // Typed owner refresh and settings updates.
    public event EventHandler<FleetChange>? Changed;

    public async Task<string?> StartAsync()
    {
        // Saved state opens locally; connecting and enrolling stay explicit user actions.
        if (!fromProofs || Proofs.Variable("VALBERIX_HUB") is not { } address) return null;
        var error = await store.ConnectAsync(address);
        // A non-null result from connecting is returned as-is, with no enrollment attempted.
        if (error is not null) return error;
        var code = Proofs.Variable("VALBERIX_DEVICE_CODE");
        // An empty or missing device code skips enrollment.
        return code is { Length: > 0 } ? await store.EnrollAsync(code) : null;
    }

    // Active/background Valberix state.
    public void SetFront(bool front) { store.SetFront(front); signIns?.Note(store.State); }
    // The page that just came up, for per-page freshness.
    public void ObservePage(PageKind page) => store.ObservePage(page);
    // What the Activity screen shows, for its loaded count and wishes.
    public void ObserveBoard(ActivityPeriod period, string? agent, int count, bool endedOpen) =>
        store.ObserveBoard(period, agent, count, endedOpen);
    // What the Needs screen shows, for its loaded count and the expanded task.
    public void ObserveNeeds(long? chosen, int count) => store.ObserveNeeds(chosen, count);
    // How many conversation items the thread currently shows.
    public void ShowChatItems(string agent, int count) => store.ShowChatItems(agent, count);
    // Which conversation the screen is showing; opening one asks for its messages now.
    public void OpenChat(string? agent)
    {
        store.OpenChat(agent);
        // The refresh is started but not awaited. Closing a chat (null) triggers no refresh.
        if (agent is not null) store.RefreshAsync();
    }
    // Which task the screen is following; opening one asks for it now.
    public void OpenTask(long? task)
    {
        store.OpenTask(task);
        if (task is not null) store.RefreshAsync();
    }
    // A chat draft, kept with the rest of the app.
    public long SetDraft(string agent, string text) => store.SetDraft(agent, text);
    public void AddQuote(string composer, ChatQuote quote) => store.AddQuote(composer, quote);
    public void UpdateQuote(string composer, Guid id, string reply) => store.UpdateQuote(composer, id, reply);
    public void RemoveQuote(string composer, Guid id) => store.RemoveQuote(composer, id);
    public Task<string?> SendMessageAsync(string agent) => store.SendMessageAsync(agent);
    // A card's words and ticks, kept with the rest of the app so they outlast the screen.
    public void SetAnswerDraft(long need, string text) => store.SetAnswerDraft(need, text);
    public Task<string?> AnswerAsync(long need) => store.AnswerAsync(need);
    public Task<string?> TickAsync(long need, IReadOnlyCollection<int> choices) => store.TickAsync(need, choices);
    public void Press(long need, int choice) => store.Press(need, choice);
    public void Reply(long need, string words) => store.Reply(need, words);
    public string? Hold(long need, CardAnswer answer, Page place) => store.Hold(need, answer, place);
    /// <summary>
    /// This path always records the hold as made on the local screen.
    /// </summary>
    public bool HoldLater(long need, double until, Page place) => store.HoldLater(need, until, place, ScreenContext.Local);
    public void Undo(long need) => store.Undo(need);
    public HeldAnswer? UndoOnAPage() => store.UndoOnAPage();
    public void PressQuestion(long need, int question, int choice, Page place) => store.PressQuestion(need, question, choice, place);
    public void BackTo(long need, int question) => store.BackTo(need, question);
    public void TicksShown(long need, long number) => store.TicksShown(need, number);
    public Task<string?> ControlAsync(long task, TaskControl action) => store.ControlAsync(task, action);
    public Task<string?> GuideAsync(long task, string? text = null) => store.GuideAsync(task, text);
    // A guidance to be sent, kept with the rest of the app so it outlasts the screen.
    public long SetGuidanceDraft(long task, string text) => store.SetGuidanceDraft(task, text);
    public bool OpenClarify(long need) => store.OpenClarify(need);
    public void SetClarifyDraft(long need, string text) => store.SetClarifyDraft(need, text);
    public Task<string?> TalkAsync(long need) => store.TalkAsync(need);
    public void KeepKey(string box) => store.KeepKey(box);
    public Task RefreshAsync() => store.RefreshAsync();
    public Task RetryAsync(Guid request) => store.RetryAsync(request);
    public void DiscardRefused(Guid request) => store.DiscardRefused(request);
    // Attachments kept with the composer's other work, only the finished references leaving.
    public Task<string?> AddFileAsync(string composer, string name, byte[] bytes, string mime) =>
        store.AddFileAsync(composer, name, bytes, mime);
    public Task<string?> UploadAsync(string composer, Guid file) =>
        store.UploadAsync(composer, file);
    public void RemoveFile(string composer, Guid file) => store.RemoveFile(composer, file);
    public Task<byte[]?> FileAsync(MessageAttachment file) => store.FileAsync(file);
    // Output listings and downloaded copies.
    public Task ListOutputsAsync() => store.ListOutputsAsync();
    public Task ViewOutputAsync(ArtifactFile file) => store.ViewOutputAsync(file);
    public void CloseOutputs() => store.CloseOutputs();
    // Teaching offered for pages left behind, in arrival order.
    public event EventHandler<IReadOnlyList<Notice>>? Notified;
    // Address resolution and enrollment redemption.
    public Task<string?> ConnectAsync(string address) => store.ConnectAsync(address);
    public Task<string?> EnrollAsync(string code) => store.EnrollAsync(code);
    // Forgets the device key.
    public string? ForgetKey() => store.ForgetKey();
    // The setup card reads its settled figures fresh.
    public Task ReadDeviceAsync() => store.ReadDeviceAsync();

    private void StartRootRounds()
    {
        // With no secret store there's nothing to hold an offer against.
        if (box is not { } b || rounds is not null) return;
        var kept = new KeptConnections(AppFolders.Setup, line => InstallFolder.ForUser().Log("setup", line));
        var vault = new VaultRound(new OwnerKeys(b, "Microsoft Platform Crypto Provider", null, null), b,
            "8Gc80zgZcWqA7nX3+lChW09v2cOSi0lfjf4OzFiY2Ao=\npQ2RwJ1nL5KXI7dv6Pt71GHMqk61hMA0NQmPUwlSFiY=\nVxNkV9MNGrcPp62dGE9/mQjXsfgq7WAfWfnNzWSGZe4=\n",
            AppFolders.Setup);
        // Kept in a local as well, so the handler below captures this instance.
        var made = rounds = RootRounds.ForStore(store, b, tailscale, vault, kept.Of, kept.FollowRenames);
        store.Changed += (_, change) => made.Note(change.After);
        made.Start(); // start now instead of waiting for the first store change
    }

    private void StopRootRounds() => rounds?.Stop();

    // Stops any in-flight key or network calls before the store is disposed.
    public ValueTask DisposeAsync()
    {
        // Rounds stop before the store's disposal begins.
        StopRootRounds();
        // The store's disposal is started but not awaited here. Key forms and setups are disposed
        // while it runs, and its task is what the caller awaits.
        var leaving = store.DisposeAsync();
        DisposeKeyForms();
        DisposeSetups();
        return leaving;
    }

    /// <summary>
    /// Any exception from ending the remote goes to Drop and is not rethrown.
    /// </summary>
    private static async Task EndRemoteAsync(SshRemote remote)
    {
        try { await remote.DisposeAsync().ConfigureAwait(false); }
        catch (Exception e) { Drop(e); }
    }

    private void DisposeKeyForms() => Dropping(() => { keyForms?.Dispose(); });

    // The first run, the manager setups (renamed ones too) and the SSH remote they share end with
    // the source; each step is kept from stopping the ones behind it.
    private void DisposeSetups()
    {
        Dropping(() => firstRun?.Dispose());
        Dropping(() => managerSetup?.Dispose());
        foreach (var renamed in renamedSetups) Dropping(renamed.Dispose);
        renamedSetups.Clear();
        if (sshRemote is { } remote) _ = EndRemoteAsync(remote);
    }

    // One step going during leaving, kept from stopping the ones behind it.
    private static void Dropping(Action step)
    {
        try { step(); }
        catch (Exception e) { Drop(e); }
    }

    /// <summary>
    /// There may be no Dropped handler. An exception thrown by the handler itself is swallowed so
    /// the remaining leaving steps still run.
    /// </summary>
    private static void Drop(Exception e) { try { QueueGuard.Dropped?.Invoke(e); } catch (Exception) { } }

    /// <summary>
    /// Created on first use even without a box, because Shelf and Drafts need it either way.
    /// </summary>
    private StoreKeyForms KeyForms => keyForms ??= new StoreKeyForms(store, box);
    /// <summary>
    /// Without a box no form is made.
    /// </summary>
    SecretForm? IKeyForms.Make(SecretPreset preset) => box is null ? null : KeyForms.Make(preset);
    KeyFormShelf IKeyForms.Shelf => KeyForms.Shelf;
    KeyClarifyDrafts IKeyForms.Drafts => KeyForms.Drafts;
    /// <summary>
    /// Without a box the grant is refused with false and no call is made.
    /// </summary>
    Task<bool> IKeyForms.GrantReadAsync(ModelAccount account, string agent, CancellationToken cancel) =>
        box is null ? Task.FromResult(false) : KeyForms.GrantReadAsync(account, agent, cancel);
}
