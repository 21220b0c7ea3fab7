/*
 * Buttons with a hand pointer cursor; MarkPress is a small round one that switches its background
 * between a translucent white fill and a transparent brush as the pointer enters and leaves.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Valberix.Windows.Pages;

/// A button with the hand cursor over it.
internal class HandButton : Button
{
    public HandButton()
    {
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
    }
}

/// A small round mark button, filled white at 0.16 while the pointer is over it.
internal sealed class MarkPress : HandButton
{
    private static readonly SolidColorBrush Fill = Look.Brush(Look.White(0.16));
    private static readonly SolidColorBrush Clear = new(global::Windows.UI.Color.FromArgb(0, 0, 0, 0));

    public MarkPress()
    {
        Style = (Style)Application.Current.Resources["ChipKeyStyle"];
        Width = Height = 18;
        // With -3 on every side, the 18 by 18 button takes only a 12 by 12 layout slot.
        Margin = new Thickness(-3);
        // A radius of 9 is half of 18, so the button draws as a circle.
        CornerRadius = new CornerRadius(9);
        VerticalAlignment = VerticalAlignment.Center;
        Background = Clear;
        PointerEntered += (_, _) => Background = Fill;
        PointerExited += (_, _) => Background = Clear;
        // Cancel and capture loss also clear the fill, so it does not stay lit when PointerExited
        // never arrives.
        PointerCanceled += (_, _) => Background = Clear;
        PointerCaptureLost += (_, _) => Background = Clear;
    }
}
