using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valberix.Windows.Pages;

/// <summary>A view with the status band over it and, where given, the pending bar under the band.</summary>
internal static class Banded
{
    public static Grid Wrap(FrameworkElement view, LineBand band, PendingBarView? bar = null)
    {
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
        };
        grid.Children.Add(band);
        if (bar is not null)
        {
            Grid.SetRow(bar, 1);
            grid.Children.Add(bar);
        }
        Grid.SetRow(view, 2);
        grid.Children.Add(view);
        return grid;
    }
}
