using Valberix.Core.Members;
using Microsoft.UI.Xaml;

namespace Valberix.Windows.Pages.Members;

/// <summary>A screen in member mode.</summary>
internal interface IMemberPage
{
    FrameworkElement View { get; }

    /// <summary>New state of the shared links.</summary>
    void Show(SharedLinksSnapshot snapshot);

    /// <summary>
    /// These defaults let a page that holds nothing and needs no detaching, such as the offer page,
    /// leave them out.
    /// </summary>
    bool Holds => false;

    void Detach() { }
}
