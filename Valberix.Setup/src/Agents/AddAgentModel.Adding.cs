using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Agents;
using Valberix.Owner.Reads;
using Valberix.Owner.Servers;

namespace Valberix.Setup.Agents;

public sealed partial class AddAgentModel
{
    /// <summary>The view of what the model holds now. Callers hold gate, except the constructor.</summary>
    private AddAgentView BuildViewLocked()
    {
        var features = FeaturesLocked();
        var handingOff = press.IsHandingOff;
        var key = KeyLocked();
        var selected = SelectedLocked();
        var listed = servers?.Servers ?? [];
        var open = listed.Where(AgentSetupFlow.IsFree).ToList();
        var page = otherPages.Count > 0 ? otherPages[^1] : null;
        return new AddAgentView
        {
            Mode = ModeLocked(features, handingOff),
            Name = name,
            Key = key,
            Spelling = key.Length == 0 ? "" : SpellingLocked(key) ?? "",
            NameProblem = key.Length == 0 ? "" : ServerRules.NameProblem(key, ExistingAgentsLocked()) ?? "",
            Problem = key.Length == 0 ? "" : ProblemLocked() ?? "",
            Choice = choice,
            Runtime = choice?.RuntimeName ?? runtime,
            Role = role,
            ReportsTo = reportsTo ?? "",
            Server = server ?? "",
            Given = given,
            StartsOn = startsOn ?? "",
            OnAccount = choice?.IsAccount == true,
            Alone = selected is { Agents.Count: 0 },
            OffersOtherModels = features.Contains("model_accounts"),
            CanWrite = settings.CanWrite?.Invoke() ?? true,
            Selected = selected,
            OpenServers = open,
            // A server handed in by the caller is the one offered, whether or not it is free.
            OfferedServers = given && selected is not null ? [selected] : open,
            Servers = servers,
            Team = team,
            Receipt = receipt,
            Job = job,
            JobProgress = BuildJobProgressLocked(),
            Running = RunningLocked(),
            Busy = busy,
            CheckingModel = modelCheck is not null,
            HandingOff = handingOff,
            Press = press,
            Error = error ?? "",
            GenerationChanged = generationChanged,
            OtherPage = page,
            OtherPages = otherPages.ToList(),
            KeyVariable = otherKey?.Variable ?? "",
            SavedKeyProvider = otherKey?.SecretReference is null ? null : otherKey.Provider,
            HasSavedKey = otherKey?.SecretReference is not null,
            Address = address,
            CheckedAddress = checkedAddress ?? "",
            ModelName = modelName,
            OtherLine = otherLine ?? "",
            IsDisposed = disposed,
        };
    }

    /// <summary>
    /// Adds the named agent to the chosen server on a plan's runtime. <paramref name="ownPress"/> is a call made
    /// on its own rather than from a press already begun, so it checks and takes the press itself.
    /// </summary>
    private async Task<bool> StartPlanCoreAsync(string planRuntime, bool ownPress, CancellationToken cancel)
    {
        return await AddCoreAsync(ownPress, cancel, async (target, agent, team, token) =>
        {
            var answer = await OwnerReads.AddAgentAsync(settings.Calls, target, team.Sha256, agent, planRuntime,
                role, reportsTo, cancel: token).ConfigureAwait(false);
            return answer.Value;
        }).ConfigureAwait(false) == AddAccountOutcomeKind.Added;
    }

    /// <summary>
    /// Adds the named agent on an account of <paramref name="provider"/>: the account is saved to the team first (with
    /// the key saved in the vault, the model and the server address chosen on the pages), then the agent is added on
    /// it. A refusal of the account is told on the page it came from.
    /// </summary>
    private async Task<AddAccountOutcome> StartAccountCoreAsync(ModelProvider provider, bool ownPress,
        CancellationToken cancel)
    {
        string? refusedOnPage = null;
        var kind = await AddCoreAsync(ownPress, cancel, async (target, agent, team, token) =>
        {
            string account;
            SavedAccountState? saved;
            ModelAccountWrite entry;
            lock (gate)
            {
                saved = otherAccount is { } kept && kept.Provider == provider ? kept : null;
                var secret = otherKey is { } k && k.Provider == provider ? k.SecretReference : null;
                var model = ModelProviderCatalog.AccountModel(provider, modelName);
                entry = provider == ModelProvider.Own
                    ? ModelAccountWrite.ForServer(checkedAddress ?? address, secret, model)
                    : ModelAccountWrite.ForProvider(provider, secret, null, model);
            }
            if (saved is null)
            {
                account = provider.AccountId(agent, AccountKeysOf(team));
                try
                {
                    var written = await modelAccounts.SaveAsync(team.Sha256, account, entry, cancel: token)
                        .ConfigureAwait(false);
                    if (written.Value is null) return null;
                }
                catch (HubException refused) when (refused.Kind == HubErrorKind.Refusal && !refused.IsGenerationChanged)
                {
                    refusedOnPage = RefusalWords(refused);
                    throw new OperationCanceledException();
                }
                lock (gate) otherAccount = new SavedAccountState(provider, account);
                // The team moved with the account: the add goes against its new revision.
                team = (await OwnerReads.TeamAsync(settings.Calls, token).ConfigureAwait(false)).Value;
                if (team is null) return null;
            }
            else account = saved.Id;
            var answer = await OwnerReads.AddAgentOnAccountAsync(settings.Calls, target, team.Sha256, agent, account,
                role, cancel: token).ConfigureAwait(false);
            return answer.Value;
        }, () => refusedOnPage is not null).ConfigureAwait(false);
        return refusedOnPage is { } line ? AddAccountOutcome.RefusedOnPage(line)
            : kind switch
            {
                AddAccountOutcomeKind.Added => AddAccountOutcome.Added,
                AddAccountOutcomeKind.GenerationChanged => AddAccountOutcome.GenerationChanged,
                _ => AddAccountOutcome.RefusedHere,
            };
    }

    /// <summary>Asks the hub to run the failed add's job again on the same server, with the agent and runtime it had.</summary>
    private async Task<bool> RetryAsync(string target, ServerJob failedJob, CancellationToken cancel)
    {
        ServerAgentReceipt? before;
        lock (gate) before = receipt;
        if (before?.Agent is not { } agent || (failedJob.Runtime ?? before.Runtime) is not { } again) return false;
        var added = await AddCoreAsync(true, cancel, async (_, _, team, token) =>
        {
            var answer = await OwnerReads.AddAgentAsync(settings.Calls, target, team.Sha256, agent, again, role,
                reportsTo, cancel: token).ConfigureAwait(false);
            return answer.Value;
        }, retry: true).ConfigureAwait(false);
        return added == AddAccountOutcomeKind.Added;
    }

    /// <summary>
    /// One add: the press and the checks of the name and server, a fresh read of the team, the hub's add, and the
    /// receipt kept so the job can be followed. Refusals are the model's error line; a moved generation is flagged.
    /// </summary>
    private async Task<AddAccountOutcomeKind> AddCoreAsync(bool ownPress, CancellationToken cancel,
        Func<string, string, TeamReading, CancellationToken, Task<ServerAgentReceipt?>> add,
        Func<bool>? toldOnPage = null, bool retry = false)
    {
        string target, agent, spelling;
        CancellationTokenSource linked;
        lock (gate)
        {
            if (disposed || busy || ownPress && press.Kind == AddAgentPressKind.Adding) return AddAccountOutcomeKind.RefusedHere;
            if (server is null) { error = "Choose a server."; view = BuildViewLocked(); return AddAccountOutcomeKind.RefusedHere; }
            agent = retry && receipt?.Agent is { } earlier ? earlier : KeyLocked();
            if (!retry && ProblemLocked() is { } problem) { error = problem; view = BuildViewLocked(); return AddAccountOutcomeKind.RefusedHere; }
            target = server;
            spelling = SpellingLocked(agent);
            linked = EnterOpLocked(cancel);
            busy = true;
            error = null;
            generationChanged = false;
            if (retry) { receipt = null; job = null; }
        }
        try
        {
            Publish();
            var team = (await OwnerReads.TeamAsync(settings.Calls, linked.Token).ConfigureAwait(false)).Value;
            var got = team is null ? null : await add(target, agent, team, linked.Token).ConfigureAwait(false);
            if (got is null)
            {
                SetGenerationChanged();
                return AddAccountOutcomeKind.GenerationChanged;
            }
            lock (gate)
            {
                if (disposed) return AddAccountOutcomeKind.RefusedHere;
                receipt = got;
                job = null;
                FollowLocked();
            }
            NoteSpellingSafe(agent, spelling);
            return AddAccountOutcomeKind.Added;
        }
        catch (OperationCanceledException) when (toldOnPage?.Invoke() == true) { return AddAccountOutcomeKind.RefusedOnPage; }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) when (IsDisposed) { return AddAccountOutcomeKind.RefusedHere; }
        catch (HubException changed) when (changed.IsGenerationChanged)
        {
            SetGenerationChanged();
            return AddAccountOutcomeKind.GenerationChanged;
        }
        catch (HubException refused) when (refused.Kind == HubErrorKind.Refusal)
        {
            SetError(RefusalWords(refused));
            return AddAccountOutcomeKind.RefusedHere;
        }
        catch (Exception failure) when (failure is HubException or InvalidOperationException or JsonException)
        {
            SetError(retry ? NoAnswerLookAtServer : NoAnswerTryAgain);
            return AddAccountOutcomeKind.RefusedHere;
        }
        catch (ArgumentException)
        {
            SetError("Valberix cannot add an agent of that name there.");
            return AddAccountOutcomeKind.RefusedHere;
        }
        finally
        {
            ExitOp(linked);
            EndBusy();
        }
    }
}
