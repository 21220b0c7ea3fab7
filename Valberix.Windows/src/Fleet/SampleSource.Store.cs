/*
 * Runs the sample fleet on the same interfaces as the real one. The constructor builds an owner
 * store over the sample folder, relays its events, makes a vault for the chosen scenario and an
 * owner key for the run, joins them in one VaultSigning, and starts a hub connect without waiting
 * for it. Most public members forward to the store unchanged. Key forms and model key grants go
 * through the vault, the vault pins and the signing instead. DisposeAsync disposes the owner key,
 * then awaits the store's disposal.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;

namespace Valberix.Windows.Fleet;

/// <summary>
/// The sample's fleet (VALBERIX_SAMPLE=1): an owner store of its own, in a sample folder with a key
/// held in memory, reading the hub that VALBERIX_HUB names when one is named; the key screens take
/// their vault from <see cref="SampleVault"/>, whose scenario VALBERIX_SAMPLE_STATE picks
/// ("key-fits", "key-saving", "key-failed"), and sign with an owner key made for the run.
/// </summary>
public sealed partial class SampleSource
{
    /// <summary>The variable name of the one stored key in the "key-fits" scenario.</summary>
    private const string KeyVariable = "OPENAI_API_KEY";

    /// <summary>The sample vault's fleet.</summary>
    private const string SampleFleetId = "sample-fleet";

    /// <summary>The sample vault's central recipient: an age X25519 public key, whose private half nobody keeps.</summary>
    private const string SampleVaultKey = "age1lryreyuzzl0h4f0j8pl3hugs7fjcrjxwl9juxuh9scm0l0fef46su34jwa";

    /// <summary>
    /// Built again on each read from AppFolders.Root. The store, the vault pins and the grant clock
    /// all keep their files under it.
    /// </summary>
    private static string Folder => Path.Combine(AppFolders.Root, "sample");

    private readonly OwnerStore store;
    private readonly SampleVault vault;
    private readonly SoftwareOwnerKey ownerKey;
    private readonly VaultSigning signing;
    /// <summary>
    /// A field initializer, so the pins file object exists before the constructor body runs.
    /// </summary>
    private readonly CentralVaultPinsFile pins = new(Path.Combine(Folder, "vault-pins.json"));

    public SampleSource()
    {
        store = new OwnerStore(new StoreSettings { Folder = Folder, Keys = new MemoryKeyStore(), ClientLabel = "valberix-windows/1" });
        // Each store change is passed on with a Stopwatch timestamp taken when it is relayed, not
        // when the store made it.
        store.Changed += (_, change) => Changed?.Invoke(this, new FleetChange(change.After, Stopwatch.GetTimestamp()));
        store.Notified += (_, due) => Notified?.Invoke(this, due);
        // An unset scenario variable reaches the vault as an empty string rather than null.
        vault = new SampleVault(this, Proofs.Variable("VALBERIX_SAMPLE_STATE") ?? "");
        // This ECDsa only supplies a fresh scalar and point. The using disposes it once
        // SoftwareOwnerKey has imported them into an ECDsa of its own.
        using (var made = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            var parameters = made.ExportParameters(true);
            // D is taken with the null-forgiving operator, since ExportParameters(true) on a key
            // with a private half fills it.
            ownerKey = SoftwareOwnerKey.Import(parameters.D!, OwnerKeys.Point(parameters));
            // Clears the exported scalar buffer. Import copies the scalar with ToArray, so the
            // owner key keeps working after this.
            CryptographicOperations.ZeroMemory(parameters.D!);
        }
        // The key resolver ignores its argument and returns the same run key for every request.
        // Grant counters go to a file in the sample folder.
        signing = new VaultSigning(vault, _ => ownerKey, new GrantClockFile(Path.Combine(Folder, "grant-clock.json")));
        // The constructor returns without waiting for the connect. The store opens its saved state
        // on its own, so nothing here hangs on the hub.
        _ = StartAsync();
    }

    /// <summary>Reads the hub the proofs name, if any; the store opens its saved state by itself.</summary>
    private async Task StartAsync()
    {
        // Only a set, non-empty variable leads to a connect. The message ConnectAsync returns is
        // dropped.
        if (Proofs.Variable("VALBERIX_HUB") is { Length: > 0 } address) await store.ConnectAsync(address);
    }

    public StoreState State => store.State;
    public event EventHandler<FleetChange>? Changed;
    public event EventHandler<IReadOnlyList<Notice>>? Notified;

    public KeyFormShelf Shelf { get; } = new();
    public KeyClarifyDrafts Drafts { get; } = new();

    /// <summary>
    /// Each call builds a new form that shares the one vault, pins file and signing. Names are
    /// labeled through the store state at the moment the form asks.
    /// </summary>
    public SecretForm Make(SecretPreset preset) =>
        new(preset, vault, pins, signing, looksLikeKey: KeyInText.Contains,
            label: name => store.State.Names.Label(name), say: store.SayAsync);

    /// <summary>
    /// The agent's label is read once, when the grant starts, and passed in with the agent's own
    /// name.
    /// </summary>
    public Task<bool> GrantReadAsync(ModelAccount account, string agent, CancellationToken cancel = default) =>
        ModelKeyGrant.GiveAsync(vault, signing, account, agent, store.State.Names.Label(agent), cancel);

    public void SetFront(bool front) => store.SetFront(front);
    public void ObservePage(PageKind page) => store.ObservePage(page);
    public void ObserveBoard(ActivityPeriod period, string? agent, int count, bool endedOpen) =>
        store.ObserveBoard(period, agent, count, endedOpen);
    public void ObserveNeeds(long? chosen, int count) => store.ObserveNeeds(chosen, count);
    public void ShowChatItems(string agent, int count) => store.ShowChatItems(agent, count);
    public void OpenChat(string? agent) => store.OpenChat(agent);
    public void OpenTask(long? task) => store.OpenTask(task);
    public long SetDraft(string agent, string text) => store.SetDraft(agent, text);
    public long SetGuidanceDraft(long task, string text) => store.SetGuidanceDraft(task, text);
    public void AddQuote(string composer, ChatQuote quote) => store.AddQuote(composer, quote);
    public void UpdateQuote(string composer, Guid id, string reply) => store.UpdateQuote(composer, id, reply);
    public void RemoveQuote(string composer, Guid id) => store.RemoveQuote(composer, id);
    public Task<string?> SendMessageAsync(string agent) => store.SendMessageAsync(agent);
    public void SetAnswerDraft(long need, string text) => store.SetAnswerDraft(need, text);
    public Task<string?> AnswerAsync(long need) => store.AnswerAsync(need);
    public Task<string?> TickAsync(long need, IReadOnlyCollection<int> choices) => store.TickAsync(need, choices);
    public void Press(long need, int choice) => store.Press(need, choice);
    public void Reply(long need, string words) => store.Reply(need, words);
    public string? Hold(long need, CardAnswer answer, Page place) => store.Hold(need, answer, place);
    /// <summary>
    /// The sample always holds answers with the local screen context.
    /// </summary>
    public bool HoldLater(long need, double until, Page place) => store.HoldLater(need, until, place, ScreenContext.Local);
    public void Undo(long need) => store.Undo(need);
    public HeldAnswer? UndoOnAPage() => store.UndoOnAPage();
    public void PressQuestion(long need, int question, int choice, Page place) => store.PressQuestion(need, question, choice, place);
    public void BackTo(long need, int question) => store.BackTo(need, question);
    public void TicksShown(long need, long number) => store.TicksShown(need, number);
    public Task<string?> ControlAsync(long task, TaskControl action) => store.ControlAsync(task, action);
    public Task<string?> GuideAsync(long task, string? text = null) => store.GuideAsync(task, text);
    public bool OpenClarify(long need) => store.OpenClarify(need);
    public void SetClarifyDraft(long need, string text) => store.SetClarifyDraft(need, text);
    public Task<string?> TalkAsync(long need) => store.TalkAsync(need);
    public void KeepKey(string box) => store.KeepKey(box);
    public Task RefreshAsync() => store.RefreshAsync();
    public Task RetryAsync(Guid request) => store.RetryAsync(request);
    public void DiscardRefused(Guid request) => store.DiscardRefused(request);
    public Task<string?> AddFileAsync(string composer, string name, byte[] bytes, string? mime) =>
        store.AddFileAsync(composer, name, bytes, mime);
    public Task<string?> UploadAsync(string composer, Guid file) => store.UploadAsync(composer, file);
    public void RemoveFile(string composer, Guid file) => store.RemoveFile(composer, file);
    public Task<byte[]?> FileAsync(MessageAttachment file) => store.FileAsync(file);
    public Task ListOutputsAsync() => store.ListOutputsAsync();
    public Task ViewOutputAsync(ArtifactFile file) => store.ViewOutputAsync(file);
    public void CloseOutputs() => store.CloseOutputs();
    public Task ReadDeviceAsync() => store.ReadDeviceAsync();
    public Task<string?> ConnectAsync(string address) => store.ConnectAsync(address);
    public Task<string?> EnrollAsync(string code) => store.EnrollAsync(code);
    public string? ForgetKey() => store.ForgetKey();

    /// <summary>
    /// The owner key is released before the store finishes disposing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        ownerKey.Dispose();
        await store.DisposeAsync();
    }
}
