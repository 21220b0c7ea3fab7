/*
 * Valberix for Windows — what the keys screen needs from the fleet.
 *
 * WHAT
 *   Makes the forms that take a key, holds their shelf and drafts, and
 *   grants an agent read access to a model account.
 */

using Windows.UI;
using Windows.ApplicationModel.DataTransfer;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;

namespace Valberix.Windows.Fleet
{
    /// <summary>
    /// SampleSource implements this, which lets the key screens run against canned answers without
    /// a server.
    /// </summary>
    internal interface IKeyForms
    {
        SecretForm Make(SecretPreset preset);
        KeyFormShelf Shelf { get; }
        KeyClarifyDrafts Drafts { get; }
        Task<bool> GrantReadAsync(ModelAccount account, string agent, CancellationToken cancel = default);
    }
}
