/*
 * Valberix for Windows — the work log's folds and lines.
 *
 * WHAT
 *   Which mark a fold wears, and how a line row looks: an error, an
 *   activity error, offline, cut short, or waiting.
 */

using Windows.Foundation;
using Windows.UI;
using Valberix.Core;

namespace Valberix.Windows.Pages
{
    /// <summary>Which chevron a fold wears, by what called the steps.</summary>
    internal enum FoldMark { Steps, Read, Search, Edit, Execute, Fetch, Other, Hand, Thought, Child, Plan }

    /// <summary>How a line row looks.</summary>
    internal enum LineLook { Error, ActivityError, Offline, Cut, Waiting, Narrow }
}
