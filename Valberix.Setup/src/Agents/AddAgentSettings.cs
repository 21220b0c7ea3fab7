/*
 * Holds the services and callbacks an add-an-agent job draws on: Calls is required, and most other
 * members are nullable. GrantKeyWith builds a grant callback over a signed vault connection. It
 * sends accounts from a named provider through ModelKeyGrant and sends Own accounts through
 * SecretAccess.
 */
using System.Net.Http;

using Valberix.Core;
using Valberix.Owner.Agents;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;

using static Valberix.Owner.Reads.OwnerReads;

namespace Valberix.Setup.Agents;

/// <summary>Everything an add-an-agent job needs.</summary>
public sealed class AddAgentSettings
{
    public required ICalls Calls { get; init; }
    public IModelAccountsCalls? AccountCalls { get; init; }
    public Func<IReadOnlyList<string>>? Features { get; init; }
    public Func<bool>? CanWrite { get; init; }
    public bool HandsOffToSetup { get; init; }
    public Func<AddAgentKeySaveRequest, CancellationToken, Task<AddAgentKeySaveResult>>? SaveKey { get; init; }
    /// <summary>Gives one stored API-account value to the named agent.</summary>
    public Func<ModelAccount, string, string, CancellationToken, Task<bool>>? GrantKey { get; init; }
    /// <summary>Grants one stored model account's value to one agent through the signed local vault connection.</summary>
    public static Func<ModelAccount, string, string, CancellationToken, Task<bool>> GrantKeyWith(
        IVaultCalls vaultCalls, VaultSigning signing)
    {
        // Both arguments are checked when the callback is built, so a missing vault or signing
        // object fails at once rather than on the first grant.
        ArgumentNullException.ThrowIfNull(vaultCalls);
        ArgumentNullException.ThrowIfNull(signing);
        return async (account, agent, agentLabel, cancel) =>
        {
            var secret = account.Secret;
            // An account with no stored secret cannot be granted, so the callback returns false
            // without calling the vault.
            if (secret is null)
            {
                return false;
            }

            if (account.Provider != ModelProvider.Own)
            {
                // For providers other than Own, the bool from ModelKeyGrant is passed back
                // unchanged.
                return await ModelKeyGrant.GiveAsync(vaultCalls, signing, account, agent, agentLabel, cancel)
                    .ConfigureAwait(false);
            }

            try
            {
                // Own accounts get Use on their secret directly; the returned value is discarded
                // and success is reported as true.
                _ = await SecretAccess.ChangeAsync(vaultCalls, signing, secret, agent, agentLabel,
                        SecretGrant.Use, cancel).ConfigureAwait(false);
                return true;
            }
            catch (Exception exception) when (exception is not OperationCanceledException
                and not OutOfMemoryException)
            {
                // Any failure except cancellation or out-of-memory becomes false, so cancellation
                // still reaches the caller.
                return false;
            }
        };
    }
    /// <summary>Reads the models a provider's key reaches.</summary>
    public Func<ModelProvider, CancellationToken, Task<IReadOnlySet<string>>>? ReadSellerModels { get; init; }
    public HttpClient? SellerHttp { get; init; }
    /// <summary>The API-account names already taken in this install place.</summary>
    public Func<IReadOnlySet<string>>? TakenKeyVariables { get; init; }
    /// <summary>Agent folders already made here.</summary>
    public Func<IReadOnlyList<string>>? ListedAgents { get; init; }
    public Func<AgentBook>? Book { get; init; }
    public Action<string, string>? NoteSpelling { get; init; }
    public Func<Task>? Refresh { get; init; }
    /// <summary>
    /// Defaults to Task.Delay; init can supply another wait.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Pause { get; init; } = Task.Delay;
}
