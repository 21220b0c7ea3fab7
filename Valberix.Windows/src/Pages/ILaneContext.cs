/*
 * Valberix for Windows — what the lane may open.
 *
 * WHAT
 *   A lane card, or an owner need by its number.
 */

using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Valberix.Core;

namespace Valberix.Windows.Pages
{
    internal interface ILaneContext
    {
        void Open(LaneCard card);
        /// <summary>
        /// A need is opened by its number alone; no card is required.
        /// </summary>
        void OpenNeed(long need);
    }
}
