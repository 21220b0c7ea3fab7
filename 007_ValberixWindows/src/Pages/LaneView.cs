/*
 * Valberix for Windows — the lane.
 *
 * WHAT
 *   The kinds of row the transcript draws, who owns the scroll position,
 *   and what Enter does in the composer.
 */

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.UI;
using Valberix.Core;

namespace Valberix.Windows.Pages
{
    // What Enter does in the composer (EnterDoes) is built in ChatPage.ComposerKeys.cs.

    /// <summary>One kind of transcript row.</summary>
    internal enum RowKind
    {
        /// <summary>
        /// Kinds take the values 0 to 18 by position. Add new kinds at the end if any code keeps
        /// the number, because inserting one shifts every kind after it.
        /// </summary>
        Stamp,
        Own,
        Reply,
        Request,
        Waiting,
        Who,
        Earlier,
        Rule,
        Check,
        Detail,
        OutputFile,
        OutputBox,
        Fold,
        Step,
        Line,
        Guidance,
        Plan,
        EarlierActivity,
        ChildHead,
    }

    /// <summary>Whether the lane keeps the scroll position or the reader has taken it.</summary>
    internal enum ScrollHand { Own, Taken }
}
