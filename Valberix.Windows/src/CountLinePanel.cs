using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Valberix.Windows;

/// <summary>
/// A two-cell strip: the second cell gets the width its measurement calls for,
/// and the first cell is laid out in what remains of the strip.
/// </summary>
public sealed class CountLinePanel : Panel
{
    protected override Size MeasureOverride(Size available)
    {
        if (Children.Count < 2) return new Size(0, 0);
        var count = Children[1];
        // The count is measured with unbounded width, so it always gets its full natural width and
        // the line takes what remains.
        count.Measure(new Size(double.PositiveInfinity, available.Height));
        var line = Children[0];
        // Max(0, …) keeps the line's width non-negative when the count is wider than the strip:
        // 200 wide with a 50 count leaves 150, and 40 wide leaves 0.
        line.Measure(new Size(System.Math.Max(0, available.Width - count.DesiredSize.Width), available.Height));
        var w = line.DesiredSize.Width + count.DesiredSize.Width;
        // An unbounded width returns the sum of both cells.
        return new Size(double.IsInfinity(available.Width) ? w : System.Math.Min(w, available.Width),
                        System.Math.Max(line.DesiredSize.Height, count.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        if (Children.Count < 2) return final;
        var line = Children[0];
        var count = Children[1];
        var lw = System.Math.Min(line.DesiredSize.Width, System.Math.Max(0, final.Width - count.DesiredSize.Width));
        line.Arrange(new Rect(0, 0, lw, final.Height));
        // The count sits right after the line, not at the strip's far end.
        count.Arrange(new Rect(lw, 0, count.DesiredSize.Width, final.Height));
        return final;
    }
}
