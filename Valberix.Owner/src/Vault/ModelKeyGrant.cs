/*
 * Gives an agent read access to a model account's stored key. It signs the grant for the
 * provider's key site, then records a Read grant in the vault, and returns whether both steps
 * succeeded.
 */
using Valberix.Owner.Reads;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valberix.Owner.Vault;

public static class ModelKeyGrant
{
    public static async Task<bool> GiveAsync(IVaultCalls calls, VaultSigning signing, ModelAccount account,
        string agent, string agentLabel, CancellationToken cancel = default)
    {
        var site = ModelProviders.KeySite(account.Provider);
        // If the provider has no key site or the account holds no secret, it returns false without
        // calling anything.
        if (site.Length == 0 || account.Secret is not { } reference)
        {
            return false;
        }

        try
        {
            // Signing runs before the vault grant, so if the grant fails after signing the method
            // still returns false.
            await signing.ModelGrantAsync(reference, agent, agentLabel, site, cancel).ConfigureAwait(false);
            await VaultRoutes.GrantAsync(calls, reference, agent, SecretGrant.Read,
                Guid.NewGuid(), cancel).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            return false;
        }
    }
}
