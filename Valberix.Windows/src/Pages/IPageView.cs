using Microsoft.UI.Xaml;
using Valberix.Core;

namespace Valberix.Windows.Pages;

/// <summary>
/// A page the window hosts: its view, shown anew with each store state. A page that draws its own
/// status band and pending bar hands them out; the window puts its own around the others.
/// </summary>
internal interface IPageView
{
    FrameworkElement View { get; }

    void Show(StoreState state, DateTimeOffset now, bool reducedMotion);

    /// <summary>The page's own status band, or null when the window's goes around it.</summary>
    LineBand? Band => null;

    /// <summary>The page's own pending bar, or null when the window's goes around it.</summary>
    PendingBarView? Bar => null;

    /// <summary>Lets go of what the page holds once it is left; a page holding nothing has nothing to do.</summary>
    void Detach() { }
}
