using System.Text.RegularExpressions;
using Valberix.Core;

namespace Valberix.Owner.Agents;

/// <summary>
/// The typed calls of the agent profile contract, over <c>OwnerStore.OwnerGetAsync</c> and
/// <c>OwnerPostAsync</c>: every call stays inside the database this store already read, and a
/// different one answers <see cref="OwnerAnswer{T}.GenerationChanged"/> of its own accord.
/// </summary>
public sealed partial class ProfilesClient
{
    /// <summary>The most text a profiles answer carries.</summary>
    public const int ProfilesLimit = 2 * 1024 * 1024;

    /// <summary>The most text a notes answer carries.</summary>
    public const int NotesLimit = 1024 * 1024;

    /// <summary>The most text a memory answer carries.</summary>
    public const int MemoryLimit = 4 * 1024 * 1024;

    /// <summary>The most text a triggers answer carries.</summary>
    public const int TriggersLimit = 2 * 1024 * 1024;

    /// <summary>The most text a settings answer carries.</summary>
    public const int SettingsLimit = 1024 * 1024 ;

    /// <summary>The download seam this client reads through. <see cref="StoreCalls"/> over an <see cref="OwnerStore"/>.</summary>
    private readonly IProfilesCalls calls;

    private ProfilesClient(IProfilesCalls calls) => this.calls = calls;

    /// <summary>The contract of the hub this store already read.</summary>
    public static ProfilesClient On(OwnerStore store) => new(new StoreCalls(store));

    /// <summary>A seam of the downloads, for the tests that pin the client's own reading.</summary>
    public static ProfilesClient On(IProfilesCalls calls) => new(calls);

    /// <summary>
    /// <c>GET /ui/profiles</c> in the database this PC last read the hub in.
    /// </summary>
    public Task<OwnerAnswer<ProfileList>> ProfilesAsync(CancellationToken ct = default) =>
        ProfilesAsync(CurrentDatabase(), ct);

    /// <summary>
    /// <c>GET /ui/profiles</c> in a named generation. Given another generation than the one the
    /// store read, it answers <see cref="OwnerAnswer{T}.GenerationChanged"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">No generation of the hub is read yet.</exception>
    public async Task<OwnerAnswer<ProfileList>> ProfilesAsync(string db, CancellationToken ct = default)
    {
        // An empty name is refused here. Matching it against the store's own generation happens in
        // StoreCalls, which answers GenerationChanged without sending any request.
        RequireDatabase(db);
        var answer = await calls.GetAsync("ui/profiles", db, ProfilesJson.Default.ProfileList,
            ProfilesLimit, ct).ConfigureAwait(false);
        // The list is checked against the generation it was asked in. An answer with no value,
        // such as GenerationChanged, skips the check.
        answer.Value?.Validate(db);
        return answer;
    }

    /// <summary>
    /// <c>POST /ui/profiles/{agent}</c>: one rule's sections sent to the hub against the
    /// <c>sha256</c> the desk read of the rule. An answer that is not the save of this request
    /// throws <see cref="HubException.InvalidResponse"/>.
    /// </summary>
    public async Task<OwnerAnswer<ProfileReceipt>> SaveProfileAsync(
        string agent, string baseSha256, ProfileInput input,
        Guid? requestId = null, CancellationToken ct = default)
    {
        // The name is joined into the route as it is, so only this shape keeps it to a single path
        // segment of [a-z0-9_-].
        if (!IsAgentName(agent)) throw new ArgumentException("the agent name is of no valid shape", nameof(agent));
        if (!IsSha256(baseSha256)) throw new ArgumentException("base_sha256 must be a 64-character lowercase hex digest", nameof(baseSha256));
        if (input is null || !input.IsValid) throw new ArgumentException("the profile input breaks a hub rule", nameof(input));
        // The id travels with the request and must come back in the receipt, which lets a reply to
        // some other request be caught.
        var id = requestId ?? Guid.NewGuid();
        var route = "ui/profiles/" + agent;
        var answer = await calls.PostAsync(route, new ProfileSaveAsk(baseSha256, input.Sections),
            ProfilesJson.Default.ProfileSaveAsk, ProfilesJson.Default.ProfileReceipt, id, ct).ConfigureAwait(false);
        var receipt = answer.Value;
        // A receipt must name this agent and this id. An answer with no value passes through
        // unchecked.
        if (receipt is not null && !receipt.Matches(agent, id))
        {
            throw HubException.InvalidResponse("POST /" + route,
                "the answer is not the profile save of this request");
        }
        return answer;
    }

    /// <summary>
    /// Saves one section edit, rebasing it up to three times on the hub's current rule when the
    /// hub answers a 409 because the rule changed in the meantime.
    /// </summary>
    /// <param name="edit">One rule's text of one section, read and watched by the desk.</param>
    /// <param name="deleting">The section is deleted where its text is ignored.</param>
    /// <param name="catalog">The hub's Output-section catalog, for the edit's keys.</param>
    public async Task<ProfileSaveOutcome> SaveSectionEditWithRebaseAsync(
        ProfileSectionEdit edit, bool deleting = false,
        IReadOnlySet<string>? catalog = null, CancellationToken ct = default)
    {
        // These checks come before the loop because every attempt puts edit.Agent into the route
        // and sends edit.BaseSha256.
        ArgumentNullException.ThrowIfNull(edit);
        if (!IsAgentName(edit.Agent))
        {
            throw new ArgumentException("the agent name is of no valid shape", nameof(edit));
        }
        if (!IsSha256(edit.BaseSha256))
        {
            throw new ArgumentException(
                "base_sha256 must be a 64-character lowercase hex digest", nameof(edit));
        }

        // This holds the hub's words from the latest 409, so if the loop runs out the owner sees
        // why the last attempt failed.
        var lastWords = "Not saved.";
        // There are at most three sends. Only a 409 whose rebase comes back Unchanged goes round
        // again.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Asked anew each round, because a rebase may have moved the edit's text or base since
            // the last check.
            var problem = edit.Problem(deleting, catalog);
            if (problem is not null)
            {
                return ProfileSaveOutcome.Refused(problem);
            }

            // The copy records what was actually sent, so Update pairs the hub's new sha with that
            // text even if the edit changes during the await.
            var sent = edit.Clone();
            var input = edit.Input(deleting);
            try
            {
                // No request id is passed, so each attempt carries a fresh one.
                var answer = await SaveProfileAsync(edit.Agent, edit.BaseSha256, input, ct: ct)
                    .ConfigureAwait(false);
                // A different generation ends the save without a rebase, because rules read there
                // belong to another database.
                if (answer.IsGenerationChanged)
                {
                    return ProfileSaveOutcome.GenerationChanged();
                }

                var receipt = answer.Value;
                // After a delete there is no text left to track, so the edit keeps its old base.
                if (!deleting)
                {
                    edit.Update(sent, receipt.Sha256);
                }

                return ProfileSaveOutcome.Saved(receipt);
            }
            catch (HubException error) when (error.IsGenerationChanged)
            {
                return ProfileSaveOutcome.GenerationChanged();
            }
            catch (HubException error)
                when (error.Kind == HubErrorKind.Refusal && error.Status == 409)
            {
                lastWords = error.HubWords ?? error.Message;
                // The rebase reads whatever generation the store holds now. None read yet is
                // reported as a generation change.
                var database = calls.Database;
                if (string.IsNullOrEmpty(database))
                    return ProfileSaveOutcome.GenerationChanged();
                OwnerAnswer<ProfileList> loaded;
                try
                {
                    loaded = await ProfilesAsync(database, ct).ConfigureAwait(false);
                }
                catch (HubException error2) when (error2.IsGenerationChanged)
                {
                    return ProfileSaveOutcome.GenerationChanged();
                }
                catch (HubException error2)
                    when (error2.Kind is HubErrorKind.NoAnswer or HubErrorKind.TransitionGate)
                {
                    return ProfileSaveOutcome.Waiting(error2.Message);
                }
                catch (HubException)
                {
                    // Any other failed reload reports the conflict with the 409's words.
                    return ProfileSaveOutcome.ChangedMeanwhile(lastWords);
                }
                if (loaded.IsGenerationChanged)
                    return ProfileSaveOutcome.GenerationChanged();
                var current = loaded.Value?.Of(edit.Agent);
                // If the agent is missing or its sha still equals the base, there is nothing new
                // to rebase onto, and resending the same base would only repeat the 409.
                if (current is null || current.Sha256 == edit.BaseSha256)
                    return ProfileSaveOutcome.ChangedMeanwhile(lastWords);
                // Unchanged means this edit's section was untouched elsewhere. The edit now
                // carries the newer base, and the loop sends again.
                switch (edit.Rebase(current))
                {
                    case ProfileRebase.Unchanged:
                        {
                            break;
                        }
                    case ProfileRebase.Gone:
                        // For a delete, a rule already removed is the wanted result, reported as
                        // saved with no receipt.
                        return deleting
                                ? ProfileSaveOutcome.Saved(null)
                                : ProfileSaveOutcome.Gone("Another change removed this rule, so this text was not saved.");
                    case ProfileRebase.SectionChanged:
                        // An edit with nothing of its own left to save counts as saved. Otherwise
                        // the owner gets the current rule to choose from.
                        if (!deleting && !edit.IsChanged)
                            return ProfileSaveOutcome.Saved(null);
                        return ProfileSaveOutcome.ChangedElsewhere(current, lastWords);
                }
            }
            catch (HubException error)
            {
                return ProfileSaveOutcome.FromException(error);
            }
        }

        // Reached only after three 409s whose rebases each came back Unchanged.
        return ProfileSaveOutcome.ChangedMeanwhile(lastWords);
    }

    /// <summary>
    /// <c>GET /ui/memory/{agent}</c> in the database this PC last read the hub in.
    /// </summary>
    public Task<OwnerAnswer<AgentMemory>> MemoryAsync(string agent, CancellationToken ct = default) =>
        MemoryAsync(CurrentDatabase(), agent, ct);

    /// <summary>
    /// <c>GET /ui/memory/{agent}</c>: one agent's memory entries in a named generation.
    /// </summary>
    public async Task<OwnerAnswer<AgentMemory>> MemoryAsync(string db, string agent, CancellationToken ct = default)
    {
        RequireDatabase(db);
        if (!IsAgentName(agent)) throw new ArgumentException("the agent name is of no valid shape", nameof(agent));
        var answer = await calls.GetAsync("ui/memory/" + agent, db,
            ProfilesJson.Default.AgentMemory, MemoryLimit, ct).ConfigureAwait(false);
        answer.Value?.Validate(db, agent);
        return answer;
    }

    /// <summary>
    /// <c>GET /ui/notes/{agent}</c> in the database this PC last read the hub in.
    /// </summary>
    public Task<OwnerAnswer<AgentNotes>> NotesAsync(string agent, CancellationToken ct = default) =>
        NotesAsync(CurrentDatabase(), agent, ct);

    /// <summary>
    /// <c>GET /ui/notes/{agent}</c>: the agent's present notes in a named generation.
    /// </summary>
    public async Task<OwnerAnswer<AgentNotes>> NotesAsync(string db, string agent, CancellationToken ct = default)
    {
        RequireDatabase(db);
        if (!IsAgentName(agent)) throw new ArgumentException("the agent name is of no valid shape", nameof(agent));
        var answer = await calls.GetAsync("ui/notes/" + agent, db,
            ProfilesJson.Default.AgentNotes, NotesLimit, ct).ConfigureAwait(false);
        answer.Value?.Validate(db, agent);
        return answer;
    }

    /// <summary>
    /// <c>GET /ui/triggers</c> in the database this PC last read the hub in.
    /// </summary>
    public Task<OwnerAnswer<TriggerList>> TriggersAsync(CancellationToken ct = default) =>
        TriggersAsync(CurrentDatabase(), ct);

    /// <summary>
    /// <c>GET /ui/triggers</c>: the trigger definitions in a named generation.
    /// </summary>
    public async Task<OwnerAnswer<TriggerList>> TriggersAsync(string db, CancellationToken ct = default)
    {
        RequireDatabase(db);
        var answer = await calls.GetAsync("ui/triggers", db,
            ProfilesJson.Default.TriggerList, TriggersLimit, ct).ConfigureAwait(false);
        answer.Value?.Validate(db);
        return answer;
    }

    /// <summary>
    /// <c>GET /ui/settings</c> in the database this PC last read the hub in.
    /// </summary>
    public Task<OwnerAnswer<DefaultModelsPage>> SettingsAsync(CancellationToken ct = default) =>
        SettingsAsync(CurrentDatabase(), ct);

    /// <summary>
    /// <c>GET /ui/settings</c>: every runtime with its default model in a named generation.
    /// </summary>
    public async Task<OwnerAnswer<DefaultModelsPage>> SettingsAsync(string db, CancellationToken ct = default)
    {
        RequireDatabase(db);
        var answer = await calls.GetAsync("ui/settings", db,
            ProfilesJson.Default.DefaultModelsPage, SettingsLimit, ct).ConfigureAwait(false);
        answer.Value?.Validate(db);
        return answer;
    }

    /// <summary>One runtime's setting, the floor of <see cref="SaveDefaultModelsAsync(IReadOnlyDictionary{string, ModelDefaultSetting}, Guid?, CancellationToken)"/>.</summary>
    public Task<OwnerAnswer<SettingsReceipt>> SaveDefaultModelAsync(
        string runtime, ModelDefaultSetting value,
        Guid? requestId = null, CancellationToken ct = default) =>
        SaveDefaultModelsAsync(new Dictionary<string, ModelDefaultSetting> { [runtime] = value }, requestId, ct);

    /// <summary>
    /// <c>POST /ui/settings</c>: sends this Client's default model of every runtime named, in one
    /// request. An answer that is not the settings receipt of this request throws
    /// <see cref="HubException.InvalidResponse"/>.
    /// </summary>
    public async Task<OwnerAnswer<SettingsReceipt>> SaveDefaultModelsAsync(
        IReadOnlyDictionary<string, ModelDefaultSetting> defaults,
        Guid? requestId = null, CancellationToken ct = default)
    {
        // An empty map is refused before any request is made.
        if (defaults is null || defaults.Count == 0)
        {
            throw new ArgumentException("defaults must name at least one runtime", nameof(defaults));
        }

        var body = new Dictionary<string, RuntimeDefaultModelFact>(defaults.Count, StringComparer.Ordinal);
        foreach (var (runtime, value) in defaults)
        {
            if (!IsRuntimeName(runtime))
            {
                throw new ArgumentException($"invalid runtime name '{runtime}'", nameof(defaults));
            }

            if (value is null || !value.IsValid)
            {
                throw new ArgumentException($"invalid default model setting for '{runtime}'", nameof(defaults));
            }
            // An empty setting is sent as the fact's own absence.
            body[runtime] = new RuntimeDefaultModelFact(value.IsEmpty ? null : value);
        }

        var id = requestId ?? Guid.NewGuid();

        // The receipt is this request's answer or none: its echoed id, the Client it names, and
        // the names it changed.
        var answer = await calls.PostAsync("ui/settings", new DefaultModelsSaveAsk(body),
            ProfilesJson.Default.DefaultModelsSaveAsk, ProfilesJson.Default.SettingsReceipt, id, ct)
            .ConfigureAwait(false);
        var receipt = answer.Value;
        // The id is echoed in "D" form, e.g. 36 characters with hyphens. It is compared ignoring
        // case, so an upper-case echo still matches.
        if (receipt is not null && (!receipt.Ok
            || !string.Equals(receipt.RequestId, id.ToString("D"), StringComparison.OrdinalIgnoreCase)
            || receipt.Client.Length <= 0 || !receipt.Changed.All(c => c is not null)))
        {
            throw HubException.InvalidResponse("POST /ui/settings",
                "the answer is not the settings receipt of this request");
        }
        return answer;
    }

    /// <summary>The generation an argument-less call is read in, or the error that refuses it.</summary>
    private string CurrentDatabase() =>
        calls.Database ?? throw new InvalidOperationException(
            "no generation of the hub is read yet");

    /// <summary>
    /// Only emptiness is checked here. Whether the generation is current is decided by StoreCalls.
    /// </summary>
    private static void RequireDatabase(string db)
    { if (string.IsNullOrEmpty(db)) throw new ArgumentException("database must not be empty", nameof(db)); }

    /// <summary>Whether a name has the agent-name shape: a lowercase letter, then at most 63
    /// lowercase letters, digits, '_' or '-'.</summary>
    private static bool IsAgentName(string name) => !string.IsNullOrEmpty(name) && AgentNameShape().IsMatch(name);

    /// <summary>Whether a name has the runtime-name shape: a lowercase letter, then at most 31
    /// lowercase letters, digits, '_' or '-'.</summary>
    private static bool IsRuntimeName(string name) => !string.IsNullOrEmpty(name) && RuntimeNameShape().IsMatch(name);

    /// <summary>A lowercase SHA-256 hex digest.</summary>
    private static bool IsSha256(string? hash) => !string.IsNullOrEmpty(hash) && ShaShape().IsMatch(hash);

    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails, unlike with $. Lengths run
    /// from 1 to 64 characters.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_-]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex AgentNameShape();

    /// <summary>
    /// Lengths run from 1 to 32 characters.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_-]{0,31}\z", RegexOptions.CultureInvariant)]
    private static partial Regex RuntimeNameShape();

    /// <summary>
    /// Exactly 64 lowercase hex digits. An upper-case digest is refused.
    /// </summary>
    [GeneratedRegex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ShaShape();

    /// <summary>The contract's read and write calls over an <see cref="OwnerStore"/>.</summary>
    private sealed class StoreCalls(OwnerStore store) : IProfilesCalls
    {
        /// <summary>
        /// The generation this PC last read the hub in, the one every argument-less call goes to;
        /// <c>null</c> before the first read.
        /// </summary>
        public string? Database => store.State.Fleet?.Db;

        public Task<OwnerAnswer<T>> GetAsync<T>(
            string route, string database, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type,
            int limit, CancellationToken ct) where T : class
        {
            var call = store.Call() ?? throw new InvalidOperationException(
                "this PC is not the owner's computer of a hub that it read");
            // An ordinal comparison: any difference, even in case, answers GenerationChanged
            // without a request. This keeps every read inside one generation.
            if (!string.Equals(call.Database, database, StringComparison.Ordinal))
            {
                return Task.FromResult(OwnerAnswer<T>.GenerationChanged);
            }

            return store.OwnerGetAsync(call, route, type, null, limit, ct);
        }

        public Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(
            string route, TBody body, System.Text.Json.Serialization.Metadata.JsonTypeInfo<TBody> bodyType,
            System.Text.Json.Serialization.Metadata.JsonTypeInfo<TAnswer> answerType,
            Guid? requestId, CancellationToken ct) where TAnswer : class =>
            store.OwnerPostAsync(route, body, bodyType, answerType, requestId, ct);
    }
}
