/*
 * Valberix for Windows — the first-run steps' modes.
 *
 * WHAT
 *   Which code a token step works with, and which state the install
 *   step is in.
 */

using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Owner.Vault;
using Valberix.Setup;
using Windows.ApplicationModel.DataTransfer;

namespace Valberix.Windows.Pages.FirstRun
{
    /// <summary>One state of the install step.</summary>
    internal enum InstallMode { ManagersToken, Build, Network, Stop, Approve, Checks, Wait }

    /// <summary>Which code arrived.</summary>
    internal enum TokenMode
    {
        /// <summary>
        /// Members take the values 0 to 4 by position, so reordering them changes any number that
        /// is saved or compared.
        /// </summary>
        Token,
        ManagersToken,
        Fleet,
        List,
        Build,
    }
}
