namespace Valberix.Owner.Agents;

using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

using Valberix.Core;
using Valberix.Owner.Reads;

/// <summary>
/// The owner's calls that CHANGE the team at the ui/ routes of the central
/// hub. Every change is ONE optimistically concurrent request: the read
/// returns the sha256 of the team, the save sends that sha256 back as its
/// base, and the hub either applies the change or answers a conflict.
/// <para>
/// Every request carries a FRESH request id and every answer is checked
/// against it. A PARSEABLE answer that contradicts what was sent is a
/// broken answer of the hub, not a business state.
/// </para>
/// <para>
/// A conflicting save (409, team_changed) is re-read before it is sent
/// again; a changed generation ends the work at once and the owner
/// re-reads.
/// </para>
/// </summary>
public sealed class AgentsClient
{
    /// <summary>
    /// The only route to the hub; every read and save of this client goes through it, and its
    /// Database names the generation the checks compare against.
    /// </summary>
    private IAgentsCalls calls;

    /// <summary>The byte limit of a move-targets answer.</summary>
    public const int MoveTargetsLimit = 256 * 1024;

    /// <summary>A client over the given owner calls.</summary>
    public AgentsClient(IAgentsCalls calls)
    {
        this.calls = calls;
    }

    /// <summary>A client over the ui routes behind one store today.</summary>
    public static AgentsClient On(OwnerStore store) => new(new StoreCalls(store));

    /// <summary>READ the sha256 and the lines of the LIVE generation.</summary>
    public async Task<OwnerAnswer<TeamReading>> TeamAsync(CancellationToken cancel = default)
    {
        var database = RequireDatabase();
        // A team reading is capped at 1048576 bytes, which is 1 MiB, four times the move-targets
        // limit.
        var answer = await calls.GetAsync("ui/team", AgentsJson.Default.TeamReading, null, 1048576, cancel).ConfigureAwait(false);
        // A parseable reading that Problem faults against the loaded database is a broken answer
        // and is thrown, never returned as a reading; an answer without a value passes through
        // untouched.
        if (answer.Value is { } reading && reading.Problem(database) is { } fault)
        {
            throw HubException.InvalidResponse("GET /ui/team", fault);
        }
        return answer;
    }

    /// <summary>SAVE the whole reporting lines at the base they were read at.</summary>
    public async Task<OwnerAnswer<TeamLinesReceipt>> SaveLinesAsync(
        TeamLinesInput input,
        string baseSha256,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        if (!input.IsValid || !AgentPatterns.IsSha(baseSha256))
        {
            throw new ArgumentException("the reporting lines or base SHA-256 is of no valid shape");
        }

        // A caller-given id is reused as is; otherwise every call gets a fresh one, and the
        // receipt must echo exactly this id.
        var id = requestId ?? Guid.NewGuid();
        var answer = await calls.PostAsync(
            "ui/team/lines",
            new TeamLinesAsk(baseSha256, input.Lines),
            AgentsJson.Default.TeamLinesAsk,
            AgentsJson.Default.TeamLinesReceipt,
            id,
            cancel).ConfigureAwait(false);
        // Only an answer that carries a value is checked; an answer without one, such as a changed
        // generation, is returned for the caller to handle.
        if (answer.Value is { } receipt && (!Same(receipt.RequestId, id) || !receipt.Matches(input)))
        {
            // A parseable answer that contradicts what was sent is a broken
            // answer; proceeding would mislabel the confirmation.
            throw HubException.InvalidResponse("POST /ui/team/lines", "the answer is not the lines save of this request");
        }
        return answer;
    }

    /// <summary>SAVE the settings of ONE agent at the base they were read at;
    /// a missing <c>can</c> says the agent keeps its current set.</summary>
    public async Task<OwnerAnswer<TeamSettingsReceipt>> SaveSettingsAsync(
        string agent,
        AgentSettingsInput input,
        string baseSha256,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // All three shapes are checked before any send, so a bad argument never reaches the hub.
        if (!AgentPatterns.IsAgent(agent) || !input.IsValid || !AgentPatterns.IsSha(baseSha256))
        {
            throw new ArgumentException("the agent, settings or base SHA-256 is of no valid shape");
        }

        // ONE strict shape: the request carries ONLY writable keys.
        var normalized = input.Normalized;
        // The settings, identity, activation, vault, login-create and runtime saves all post to
        // this same route and tell themselves apart by the body they send.
        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent;
        var answer = await calls.PostAsync(
            route,
            new AgentSettingsAsk(baseSha256, normalized.Model, normalized.Effort, normalized.Can, normalized.Screen),
            AgentsJson.Default.AgentSettingsAsk,
            AgentsJson.Default.TeamSettingsReceipt,
            id,
            cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!Same(receipt.RequestId, id) || !receipt.MatchesSettings(agent, normalized)))
        {
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the settings save of this request");
        }
        return answer;
    }

    /// <summary>
    /// SAVE a whole settings EDIT for ONE agent. The team is re-read, the
    /// edit's shared rules build the request against that reading, and a
    /// conflicting save is read and rebuilt again, at most three times in
    /// all. A conflict against an unmoved team returns the hub's words, a
    /// field that moved elsewhere since the last send ends ChangedElsewhere,
    /// and a changed generation ends the work. The edit's own problems are
    /// decided without any network (<see cref="SettingProblemException"/>).
    /// </summary>
    public async Task<SettingSaveOutcome> SaveEditAsync(
        string agent,
        AgentSettingEdit edit,
        IReadOnlyList<string> fallbackCan,
        bool allowsLeads = true,
        AgentBook? book = null,
        CancellationToken cancel = default)
    {
        if (!AgentPatterns.IsAgent(agent))
        {
            throw new ArgumentException("the agent is of no valid shape", nameof(agent));
        }

        // The base and line of the last send; null until one is sent.
        (string Sha256, TeamLine Line)? sent = null;
        // These words are returned only if no conflict words were ever heard, for example when a
        // built request matched neither known kind and the team then did not move.
        var words = "Not saved.";
        // Three attempts allow at most three reads and three sends; every attempt starts from a
        // fresh read, never from the previous one.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            OwnerAnswer<TeamReading> answer;
            try
            {
                // Only HubException is caught here; an InvalidOperationException from a missing
                // generation leaves this method unchanged.
                answer = await TeamAsync(cancel).ConfigureAwait(false);
            }
            catch (HubException problem) when (problem.IsGenerationChanged)
            {
                return new SettingSaveOutcome(SettingSaveOutcomeKind.GenerationChanged, null);
            }
            catch (HubException problem)
            {
                // A refused or absent read is the hub's own words; the caller
                // renders them VERBATIM and no save is made.
                return new SettingSaveOutcome(
                    SettingSaveOutcomeKind.Refused,
                    problem.HubWords ?? problem.Message);
            }
            if (answer.IsGenerationChanged)
            {
                return new SettingSaveOutcome(SettingSaveOutcomeKind.GenerationChanged, null);
            }
            // A read that did not report a changed generation is expected to carry a value.
            var reading = answer.Value!;
            if (reading.LineOf(agent) is not { } current)
            {
                return new SettingSaveOutcome(
                    SettingSaveOutcomeKind.Refused,
                    (book ?? AgentBook.Empty).Label(agent) + " is not in the team now.");
            }
            // A conflict while the team did not move since the last send is
            // the hub's own refusal; its words are returned.
            if (sent is { } state && reading.Sha256 == state.Sha256)
            {
                return new SettingSaveOutcome(SettingSaveOutcomeKind.Refused, words);
            }
            // An edit the current line already holds counts as saved with no send, even on the
            // first attempt and even if another writer made it.
            if (edit.IsSaved(current, fallbackCan))
            {
                return new SettingSaveOutcome(SettingSaveOutcomeKind.Saved, null);
            }
            // A field the edit holds that moved elsewhere since the last send
            // is never silently overwritten.
            if (sent is { } base_ && AgentSettingEdit.Changed(edit.Target, base_.Line, current))
            {
                return new SettingSaveOutcome(SettingSaveOutcomeKind.ChangedElsewhere, null);
            }

            AgentSettingRequest request;
            try
            {
                // The request is rebuilt against this reading each time, so its base is the
                // freshly read sha256 and never an older one.
                request = edit.BuildRequest(agent, reading, fallbackCan, allowsLeads, book);
            }
            catch (SettingProblemException problem)
            {
                return new SettingSaveOutcome(SettingSaveOutcomeKind.Refused, problem.Words);
            }

            // The hub's own conflict answer is remembered and re-read; any
            // other refusal ends the work with the hub's words.
            sent = (reading.Sha256, current);
            try
            {
                switch (request)
                {
                    case AgentSettingRequest.Lines lines:
                        // No request id is passed, so every attempt carries a fresh one.
                        var lineAnswer = await SaveLinesAsync(lines.Input, lines.BaseSha256, cancel: cancel).ConfigureAwait(false);
                        if (lineAnswer.IsGenerationChanged)
                        {
                            return new SettingSaveOutcome(SettingSaveOutcomeKind.GenerationChanged, null);
                        }
                        // A lines save places its receipt fourth and leaves the settings receipt
                        // null.
                        return new SettingSaveOutcome(SettingSaveOutcomeKind.Saved, null, null, lineAnswer.Value);
                    case AgentSettingRequest.Settings settings:
                        var settingsAnswer = await SaveSettingsAsync(settings.Agent, settings.Input, settings.BaseSha256, cancel: cancel).ConfigureAwait(false);
                        if (settingsAnswer.IsGenerationChanged)
                        {
                            return new SettingSaveOutcome(SettingSaveOutcomeKind.GenerationChanged, null);
                        }
                        // A settings save places its receipt third and leaves the lines receipt
                        // null.
                        return new SettingSaveOutcome(SettingSaveOutcomeKind.Saved, null, settingsAnswer.Value, null);
                    default:
                        // An unmatched request kind is not sent; sent is already set, so if the
                        // team did not move the next attempt ends Refused with the words held.
                        continue;
                }
            }
            catch (HubException problem) when (problem.IsGenerationChanged)
            {
                return new SettingSaveOutcome(SettingSaveOutcomeKind.GenerationChanged, null);
            }
            catch (HubException problem) when (problem.Kind == HubErrorKind.Refusal && problem.Status == 409)
            {
                // The hub's own conflict: heard, the read and the rebuild
                // above answer it. Never a refusal.
                words = problem.HubWords ?? problem.Message;
                continue;
            }
            catch (HubException problem)
            {
                return new SettingSaveOutcome(
                    SettingSaveOutcomeKind.Refused,
                    problem.HubWords ?? problem.Message);
            }
        }
        // Three conflicting attempts end here with the words of the last conflict heard.
        return new SettingSaveOutcome(SettingSaveOutcomeKind.Refused, words);
    }

    /// <summary>SAVE the identity facts of ONE agent — the team title, the
    /// own expertise tags and the account mapping — at the base they were
    /// read at. A missing <c>account</c> says the agent has no account line.</summary>
    public async Task<OwnerAnswer<TeamSettingsReceipt>> SaveIdentityAsync(
        string agent,
        AgentIdentityInput input,
        string baseSha256,
        IReadOnlySet<string>? knownAccounts = null,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // ONE strict shape: every field valid and within its own limit,
        // before any send — an invalid tag, an overlong title or an account
        // outside the known accounts is refused here.
        var normalized = input.Normalized;
        // A null title passes; otherwise a title may have at most 60 characters and no line break.
        // The && binds before the ||.
        var titleOk = normalized.Title is null
            || normalized.Title.Length <= 60 && !normalized.Title.Contains('\n');
        // At most 8 expertise tags, each of tag shape; an empty list passes.
        var tagsOk = normalized.Expertise.Count <= 8 && normalized.Expertise.All(AgentPatterns.IsTag);
        // Without known accounts only the entry-id shape is checked; with them the account must
        // also be one of the set.
        var accountOk = normalized.Account is null
            || AgentPatterns.IsEntryId(normalized.Account) && (knownAccounts is null || knownAccounts.Contains(normalized.Account));
        if (!AgentPatterns.IsAgent(agent) || !AgentPatterns.IsSha(baseSha256) || !titleOk || !tagsOk || !accountOk)
        {
            throw new ArgumentException("the agent, identity or base SHA-256 is of no valid shape");
        }

        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent;
        var answer = await calls.PostAsync(
            route,
            new AgentIdentityAsk(baseSha256, normalized.Title, normalized.Expertise, normalized.Account),
            AgentsJson.Default.AgentIdentityAsk,
            AgentsJson.Default.TeamSettingsReceipt,
            id,
            cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!Same(receipt.RequestId, id) || !receipt.MatchesIdentity(agent, normalized)))
        {
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the identity save of this request");
        }
        return answer;
    }

    /// <summary>SWITCH ONE agent active at the base its state was read at.</summary>
    public async Task<OwnerAnswer<TeamSettingsReceipt>> SetActiveAsync(
        string agent,
        bool active,
        string baseSha256,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        if (!AgentPatterns.IsAgent(agent) || !AgentPatterns.IsSha(baseSha256))
        {
            throw new ArgumentException("the agent or base SHA-256 is of no valid shape");
        }

        // Every single-field save takes a fresh id unless one is given; the rebase wrappers give
        // none, so their second send carries a new id.
        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent;
        var answer = await calls.PostAsync(
            route,
            new AgentActiveAsk(baseSha256, active),
            AgentsJson.Default.AgentActiveAsk,
            AgentsJson.Default.TeamSettingsReceipt,
            id,
            cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!Same(receipt.RequestId, id) || !receipt.MatchesActivation(agent, active)))
        {
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the activation of this request");
        }
        return answer;
    }

    /// <summary>The same save with the single-field rebase rule: at most ONE
    /// fresh re-read and ONE second send.</summary>
    public Task<OwnerAnswer<TeamSettingsReceipt>> SetActiveWithRebaseAsync(
        string agent,
        bool active,
        string baseSha256,
        CancellationToken cancel = default) =>
        RebaseSingleFieldAsync(baseSha256, (sha, ct) => SetActiveAsync(agent, active, sha, null, ct), cancel);

    /// <summary>SET the vault handling of ONE agent at the base its state
    /// was read at.</summary>
    public async Task<OwnerAnswer<TeamSettingsReceipt>> SetVaultAccessAsync(
        string agent,
        VaultAccess vault,
        string baseSha256,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // Enum.IsDefined refuses a value cast from an integer outside the declared members, so
        // only a named vault access is sent.
        if (!AgentPatterns.IsAgent(agent) || !AgentPatterns.IsSha(baseSha256) || !Enum.IsDefined(vault))
        {
            throw new ArgumentException("the agent, vault access or base SHA-256 is of no valid shape");
        }

        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent;
        var answer = await calls.PostAsync(
            route,
            new AgentVaultAsk(baseSha256, VaultAccessWords.Word(vault)),
            AgentsJson.Default.AgentVaultAsk,
            AgentsJson.Default.TeamSettingsReceipt,
            id,
            cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!Same(receipt.RequestId, id) || !receipt.MatchesVault(agent, vault)))
        {
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the vault access change of this request");
        }
        return answer;
    }

    /// <summary>The same save with the single-field rebase rule.</summary>
    public Task<OwnerAnswer<TeamSettingsReceipt>> SetVaultAccessWithRebaseAsync(
        string agent,
        VaultAccess vault,
        string baseSha256,
        CancellationToken cancel = default) =>
        RebaseSingleFieldAsync(baseSha256, (sha, ct) => SetVaultAccessAsync(agent, vault, sha, null, ct), cancel);

    /// <summary>SET the vault LOGIN-CREATE authorization of ONE agent at the
    /// base its state was read at.</summary>
    public async Task<OwnerAnswer<TeamSettingsReceipt>> SetLoginCreateAsync(
        string agent,
        bool allow,
        string baseSha256,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        if (!AgentPatterns.IsAgent(agent) || !AgentPatterns.IsSha(baseSha256))
        {
            throw new ArgumentException("the agent or base SHA-256 is of no valid shape");
        }

        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent;
        var answer = await calls.PostAsync(
            route,
            new AgentVaultCreateAsk(baseSha256, allow),
            AgentsJson.Default.AgentVaultCreateAsk,
            AgentsJson.Default.TeamSettingsReceipt,
            id,
            cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!Same(receipt.RequestId, id) || !receipt.MatchesVaultCreate(agent, allow)))
        {
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the login-create change of this request");
        }
        return answer;
    }

    /// <summary>The same save with the single-field rebase rule.</summary>
    public Task<OwnerAnswer<TeamSettingsReceipt>> SetLoginCreateWithRebaseAsync(
        string agent,
        bool allow,
        string baseSha256,
        CancellationToken cancel = default) =>
        RebaseSingleFieldAsync(baseSha256, (sha, ct) => SetLoginCreateAsync(agent, allow, sha, null, ct), cancel);

    /// <summary>SWITCH the runtime of ONE agent at the base its state was
    /// read at.</summary>
    public async Task<OwnerAnswer<TeamSettingsReceipt>> SwitchRuntimeAsync(
        string agent,
        string runtime,
        string baseSha256,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // The runtime must be one of RuntimeSwitch.Runtimes; the match is exact, so a differently
        // cased word is refused.
        if (!AgentPatterns.IsAgent(agent) || !AgentPatterns.IsSha(baseSha256) || !RuntimeSwitch.Runtimes.Contains(runtime))
        {
            throw new ArgumentException("the agent, runtime or base SHA-256 is of no valid shape");
        }

        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent;
        var answer = await calls.PostAsync(
            route,
            new AgentRuntimeAsk(baseSha256, runtime),
            AgentsJson.Default.AgentRuntimeAsk,
            AgentsJson.Default.TeamSettingsReceipt,
            id,
            cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!Same(receipt.RequestId, id) || !receipt.MatchesRuntime(agent, runtime)))
        {
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the runtime switch of this request");
        }
        return answer;
    }

    /// <summary>The same save with the single-field rebase rule.</summary>
    public Task<OwnerAnswer<TeamSettingsReceipt>> SwitchRuntimeWithRebaseAsync(
        string agent,
        string runtime,
        string baseSha256,
        CancellationToken cancel = default) =>
        RebaseSingleFieldAsync(baseSha256, (sha, ct) => SwitchRuntimeAsync(agent, runtime, sha, null, ct), cancel);

    /// <summary>READ the move targets of one agent against the loaded
    /// generation.</summary>
    public Task<OwnerAnswer<MoveTargets>> MoveTargetsAsync(string agent, CancellationToken cancel = default) =>
        MoveTargetsAsync(RequireDatabase(), agent, cancel);

    /// <summary>
    /// READ the move targets of one agent against an explicitly expected
    /// database. The expected database must be the client's current one,
    /// and the returned <c>db</c> and <c>agent</c> are checked against the
    /// caller's expectation once more, so an answer of another generation
    /// or agent is never returned.
    /// </summary>
    public async Task<OwnerAnswer<MoveTargets>> MoveTargetsAsync(string db, string agent, CancellationToken cancel = default)
    {
        // The placement-agent shape is required here, the same shape the move, rename and removal
        // routes require.
        if (string.IsNullOrWhiteSpace(db) || !AgentPatterns.IsPlacementAgent(agent))
        {
            throw new ArgumentException("the database or agent is of no valid shape");
        }
        // With no generation loaded the comparison is skipped, and the given db is then checked
        // only against the answer.
        if (calls.Database is { } current && current != db)
        {
            throw new ArgumentException("the database does not match the current hub generation", nameof(db));
        }

        // The same route serves the move itself as a POST.
        var route = "ui/team/agents/" + agent + "/move";
        var answer = await calls.GetAsync(
            route,
            AgentsJson.Default.MoveTargets,
            null,
            MoveTargetsLimit,
            cancel).ConfigureAwait(false);
        if (answer.Value is { } targets && (targets.Db != db || targets.Agent != agent))
        {
            // A parseable answer naming another generation or agent than
            // was asked is never this move.
            throw HubException.InvalidResponse("GET /" + route, "the move targets answer is of another agent or generation");
        }
        return answer;
    }

    /// <summary>
    /// MOVE ONE agent to a machine server at the base its state was read
    /// at; an explicit runtime must come back in the confirmation. A JOB id
    /// answers a moved agent; a hub-sharing move may instead answer a ROOT
    /// STEP. Another answer shape, or a server or agent other than was sent,
    /// is a broken answer of the hub.
    /// </summary>
    public async Task<OwnerAnswer<MenuMoveResult>> MoveAgentAsync(
        string agent,
        string server,
        string baseSha256,
        string? runtime = null,
        bool shareHub = false,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // The && binds before the ||, so the runtime is checked only when one is given; a null
        // runtime leaves the choice to the hub.
        if (!AgentPatterns.IsPlacementAgent(agent) || !ServerNames.IsMachine(server) || !AgentPatterns.IsSha(baseSha256) || runtime != null && !RuntimeSwitch.Runtimes.Contains(runtime))
        {
            throw new ArgumentException("the agent, server, base SHA-256 or runtime is of no valid shape");
        }

        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent + "/move";
        var answer = await calls.PostAsync(
            route,
            new AgentMoveAsk(baseSha256, server, runtime, shareHub ? true : null),
            AgentsJson.Default.AgentMoveAsk,
            AgentsJson.Default.JsonDocument,
            id,
            cancel).ConfigureAwait(false);
        // This answer is read as a raw document, so the generation change is handled here before
        // the document is used.
        if (answer.IsGenerationChanged)
        {
            return OwnerAnswer<MenuMoveResult>.GenerationChanged;
        }
        // The document is disposed when the method ends, on every return and every throw.
        using var document = answer.Value!;
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw HubException.InvalidResponse("POST /" + route, "the move answer is not an object");
        }
        try
        {
            // The two answer shapes are told apart by what they CARRY: a
            // moved job carries a numeric JOB id, the root step none.
            if (root.TryGetProperty("job", out var jobId) && jobId.ValueKind == JsonValueKind.Number)
            {
                var receipt = root.Deserialize(AgentsJson.Default.AgentMoveReceipt);
                // The runtime is compared only when one was sent, and the job id must be positive.
                if (receipt is null || !receipt.Ok || !Same(receipt.RequestId, id)
                    || receipt.Agent != agent || receipt.Server != server
                    || runtime != null && receipt.Runtime != runtime
                    || receipt.Job <= 0)
                {
                    throw HubException.InvalidResponse("POST /" + route, "the answer is not the move of this request");
                }
                return new OwnerAnswer<MenuMoveResult>(new MenuMoveResult.Moved(receipt));
            }
            // A root step is accepted only when a hub-sharing move was asked; a plain move without
            // a numeric job id is always a broken answer.
            if (shareHub)
            {
                // ROOT STEP: a hub-sharing move answered with the same
                // request id, agent and server, shared and a root step.
                var hub = root.Deserialize(AgentsJson.Default.HubShareReceipt);
                if (hub is not null && hub.Ok && Same(hub.RequestId, id) && hub.Agent == agent
                    && hub.Server == server && hub.HubShared && hub.RootStep)
                {
                    return new OwnerAnswer<MenuMoveResult>(new MenuMoveResult.RootStep(hub));
                }
            }
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the move of this request");
        }
        catch (JsonException problem)
        {
            throw HubException.InvalidResponse("POST /" + route, problem.Message, problem);
        }
    }

    /// <summary>
    /// RENAME ONE agent at the base its state was read at; the virtual
    /// owner and hub names are never a new name. A new spelling must match
    /// the name case-insensitively. The receipt confirms both the new name
    /// and the old one, and a server target answers the job's id.
    /// </summary>
    public async Task<OwnerAnswer<AgentRenameReceipt>> RenameAgentAsync(
        string agent,
        string name,
        string baseSha256,
        string? spelling = null,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // Only the new name is kept from being owner or hub; the agent being renamed is checked
        // just for its shape.
        if (!AgentPatterns.IsPlacementAgent(agent) || !AgentPatterns.IsPlacementAgent(name)
            || name == "owner" || name == "hub" || !AgentPatterns.IsSha(baseSha256))
        {
            throw new ArgumentException("the agent, new name or base SHA-256 is of no valid shape");
        }
        // The spelling may differ from the name only in letter case, so a name of abc allows the
        // spelling Abc but not abd.
        if (spelling != null && (!string.Equals(spelling, name, StringComparison.OrdinalIgnoreCase)
            || !AgentPatterns.IsSpelling(spelling)))
        {
            throw new ArgumentException("the spelling does not match the name", nameof(spelling));
        }
        // An unchanged name with a spelling is a spelling-only rename; an unchanged name without
        // one would change nothing.
        if (name == agent && spelling == null)
        {
            throw new ArgumentException("give a new name or a new spelling");
        }

        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent + "/rename";
        var answer = await calls.PostAsync(
            route,
            new AgentRenameAsk(baseSha256, name, spelling),
            AgentsJson.Default.AgentRenameAsk,
            AgentsJson.Default.AgentRenameReceipt,
            id,
            cancel).ConfigureAwait(false);
        // A server in the receipt needs a positive job id, and a receipt without a server must
        // carry no job; a null job fails the first rule, since is not > 0 is true for null.
        if (answer.Value is { } receipt && (!receipt.Ok || !Same(receipt.RequestId, id) || receipt.Name != name
            || receipt.OldName != agent || (receipt.Server != null && receipt.Job is not > 0)
            || (receipt.Server == null && receipt.Job != null)))
        {
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the rename of this request");
        }
        return answer;
    }

    /// <summary>
    /// REMOVE ONE agent at the base its state was read at. The receipt
    /// confirms the agent and, where a job was started, a valid job id.
    /// </summary>
    public async Task<OwnerAnswer<AgentRemovalReceipt>> RemoveAgentAsync(
        string agent,
        string baseSha256,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        if (!AgentPatterns.IsPlacementAgent(agent) || !AgentPatterns.IsSha(baseSha256))
        {
            throw new ArgumentException("the agent or base SHA-256 is of no valid shape");
        }

        var id = requestId ?? Guid.NewGuid();
        var route = "ui/team/agents/" + agent + "/remove";
        var answer = await calls.PostAsync(
            route,
            new AgentRemovalAsk(baseSha256),
            AgentsJson.Default.AgentRemovalAsk,
            AgentsJson.Default.AgentRemovalReceipt,
            id,
            cancel).ConfigureAwait(false);
        // A missing job passes, because is <= 0 is false for null; only a present job id of zero
        // or less fails.
        if (answer.Value is { } receipt && (!receipt.Ok || !Same(receipt.RequestId, id) || receipt.Agent != agent || receipt.Job is <= 0))
        {
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the removal of this request");
        }
        return answer;
    }

    /// <summary>
    /// PREPARE one machine server for an agent's runtime; the confirmation
    /// names the job id the owner watches.
    /// </summary>
    public async Task<OwnerAnswer<ServerPrepareReceipt>> PrepareRuntimeAsync(
        string server,
        string agent,
        string runtime,
        Guid? requestId = null,
        CancellationToken cancel = default)
    {
        // The virtual owner and hub names are refused, as they are as new names in a rename.
        if (!ServerNames.IsMachine(server) || !AgentPatterns.IsPlacementAgent(agent)
            || agent == "owner" || agent == "hub" || !RuntimeSwitch.Runtimes.Contains(runtime))
        {
            throw new ArgumentException("the server, agent or runtime is of no valid shape");
        }
        var id = requestId ?? Guid.NewGuid();
        var route = "ui/servers/" + server + "/prepare";
        var answer = await calls.PostAsync(
            route,
            new ServerPrepareAsk(agent, runtime),
            AgentsJson.Default.ServerPrepareAsk,
            AgentsJson.Default.ServerPrepareReceipt,
            id,
            cancel).ConfigureAwait(false);
        if (answer.Value is { } receipt && (!receipt.Ok || !Same(receipt.RequestId, id) || receipt.Agent != agent
            || receipt.Server != server || receipt.Runtime != runtime || receipt.Job <= 0))
        {
            throw HubException.InvalidResponse("POST /" + route, "the answer is not the prepare of this request");
        }
        return answer;
    }

    /// <summary>
    /// The single-field rebase rule: one fresh re-read and one re-send at
    /// most, and only when the hub answered a team_changed conflict and the
    /// refreshed team has a new sha256. A team that did not move rethrows
    /// the conflict, and a changed generation comes back WITHOUT a second
    /// send.
    /// </summary>
    private async Task<OwnerAnswer<TeamSettingsReceipt>> RebaseSingleFieldAsync(
        string baseSha256,
        Func<string, CancellationToken, Task<OwnerAnswer<TeamSettingsReceipt>>> send,
        CancellationToken cancel)
    {
        try
        {
            return await send(baseSha256, cancel).ConfigureAwait(false);
        }
        catch (HubException conflict) when (conflict.Kind == HubErrorKind.Refusal && conflict.Status == 409 && conflict.Code == "team_changed")
        {
            // A failure of this re-read leaves the catch block and reaches the caller in place of
            // the conflict.
            var now = await TeamAsync(cancel).ConfigureAwait(false);
            if (now.IsGenerationChanged)
            {
                // There is nothing to rebase ON; no second send.
                return OwnerAnswer<TeamSettingsReceipt>.GenerationChanged;
            }
            // An unchanged sha256 means a second send at the same base would meet the same
            // conflict.
            if (now.Value!.Sha256 == baseSha256)
            {
                // The team did not move: the conflict's own words reach the
                // caller unchanged.
                throw;
            }
            // The second send is the last one: a second conflict is not caught and reaches the
            // caller.
            return await send(now.Value.Sha256, cancel).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads need a loaded generation; before one is read this throws instead of sending.
    /// </summary>
    private string RequireDatabase() =>
        calls.Database ?? throw new InvalidOperationException("no generation of the hub is read yet");

    /// <summary>
    /// The D format gives the hyphenated 36-character form, as in
    /// xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx. Case is ignored, so an uppercase echo matches, and a
    /// null echo never matches.
    /// </summary>
    private static bool Same(string? said, Guid id) =>
        string.Equals(said, id.ToString("D"), StringComparison.OrdinalIgnoreCase);

    /// <summary>Today's calls behind the store.</summary>
    private sealed class StoreCalls(OwnerStore store) : IAgentsCalls
    {
        /// <summary>
        /// The database stays null until the store holds a fleet, and reads refuse to run until
        /// then.
        /// </summary>
        public string? Database => store.State.Fleet?.Db;

        public Task<OwnerAnswer<T>> GetAsync<T>(string route, JsonTypeInfo<T> type, IReadOnlyList<(string, string)>? query, int limit, CancellationToken cancel) where T : class =>
            store.OwnerGetAsync(route, type, query, limit, cancel);

        public Task<OwnerAnswer<TAnswer>> PostAsync<TBody, TAnswer>(string route, TBody body, JsonTypeInfo<TBody> bodyType, JsonTypeInfo<TAnswer> answerType, Guid? requestId, CancellationToken cancel) where TAnswer : class =>
            store.OwnerPostAsync(route, body, bodyType, answerType, requestId, cancel);
    }
}
