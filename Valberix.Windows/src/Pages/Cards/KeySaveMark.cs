/*
 * Shows the save state of a key in a square two units wider than the requested point size. While
 * unsaved, a partial ring spins through a composition animation. Once saved, a muted check
 * replaces it, and a white check on top can fade out. The nullable saved field and the turning
 * flag are shared by Show, Turn and Rest. Loaded starts the spin and Unloaded stops it, since Turn
 * does nothing before the control is loaded.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation;
using Windows.Foundation;
using Windows.UI.ViewManagement;
using Valberix.Windows.Marks;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Valberix.Windows.Pages.Cards;

/// <summary>
/// A small mark for where a key's save stands: a turning ring while saving, then a check, with a
/// white check over it that fades out shortly after.
/// </summary>
internal sealed class KeySaveMark : Grid
{
    /// <summary>
    /// White is the delay and Quieting the length, in seconds, of the white check's fade in Show.
    /// </summary>
    public const double White = 0.31, Quieting = 0.3;
    private static readonly UISettings Settings = new();
    private readonly double side;
    private readonly Path ring;
    private readonly FrameworkElement check, whiteCheck;
    /// <summary>
    /// Null until the first Show, so the constructor's Show(false, false) always gets past the
    /// equality check.
    /// </summary>
    private bool? saved;
    private bool turning;

    public static TimeSpan Settles => TimeSpan.FromMilliseconds(670);

    public KeySaveMark(double point = 14)
    {
        // At the default point of 14, side is 16, stroke is 1.25 and radius is (14.75 - 1.25) / 2
        // = 6.75, centred at 8.
        side = point + 2; Width = Height = side; IsHitTestVisible = false;
        var stroke = 1.25 * point / 14;
        var radius = (14.75 * point / 14 - stroke) / 2;
        var c = side / 2;
        double a = -2.0106192982974678;  // -115.2 degrees, in radians
        // The short counterclockwise arc runs from the right of the centre round to -115.2
        // degrees, leaving a gap in the ring that makes the spin visible.
        PathFigure figure = new() { StartPoint = new Point(c + radius, c), IsClosed = false };
        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(c + radius * Math.Cos(a), c + radius * Math.Sin(a)),
            Size = new Size(radius, radius),
            SweepDirection = SweepDirection.Counterclockwise,
            IsLargeArc = false
        });
        ring = new Path
        {
            Data = new PathGeometry { Figures = { figure } },
            Stroke = Look.Muted, StrokeThickness = stroke,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        };
        check = Icons.Of(Icons.CheckCircle20, Look.Muted, point);
        whiteCheck = Icons.Of(Icons.CheckCircle20, Look.Brush(Look.White(1)), point);
        foreach (var f in new FrameworkElement[] { check, whiteCheck })
        { f.HorizontalAlignment = HorizontalAlignment.Center; f.VerticalAlignment = VerticalAlignment.Center; }
        Children.Add(ring); Children.Add(check); Children.Add(whiteCheck);
        // Turn refuses to start until IsLoaded, so the spin begins here; Unloaded stops it.
        Loaded += (_, _) => Turn(); Unloaded += (_, _) => Rest();
        Show(false, false);
    }

    /// <summary>The white check shows once when a save lands and then fades; with animations off
    /// it is not shown.</summary>
    public void Show(bool isSaved, bool draws)
    {
        // Repeating the same state returns at once, so a running fade is not restarted.
        if (saved == isSaved) return; saved = isSaved;
        var say = isSaved ? "Saved" : "Saving…";
        ToolTipService.SetToolTip(this, say);
        AutomationProperties.SetName(this, say);
        ring.Visibility = isSaved ? Visibility.Collapsed : Visibility.Visible;
        check.Visibility = isSaved ? Visibility.Visible : Visibility.Collapsed;
        whiteCheck.Visibility = isSaved && draws ? Visibility.Visible : Visibility.Collapsed;
        whiteCheck.Opacity = 1;
        // Saving stops the spin; going back to unsaved starts it again.
        if (isSaved) Rest(); else Turn();
        if (!isSaved || !draws) return;
        // Without animations, the white check is hidden at once rather than left at full opacity.
        if (!Settings.AnimationsEnabled) { whiteCheck.Visibility = Visibility.Collapsed; return; }
        var visual = ElementCompositionPreview.GetElementVisual(whiteCheck);
        var fade = visual.Compositor.CreateScalarKeyFrameAnimation();
        fade.InsertKeyFrame(0, 1);
        fade.InsertKeyFrame(1, 0);
        // The fade holds for 0.31 s, then runs 0.3 s, so the white check is gone about 0.61 s
        // after the save.
        fade.DelayTime = TimeSpan.FromSeconds(White);
        fade.Duration = TimeSpan.FromSeconds(Quieting);
        visual.StartAnimation(nameof(Visual.Opacity), fade);
    }

    private void Turn()
    {
        // Skips if already spinning, saved, or not yet loaded.
        if (turning || saved == true || !IsLoaded) return;
        if (!Settings.AnimationsEnabled)
        {
            // Recomputes the constructor's stroke and radius from side - 2, then replaces the arc
            // with a full circle, since a still gap would look broken.
            var stroke = 1.25 * (side - 2) / 14;
            var r = (14.75 * (side - 2) / 14 - stroke) / 2;
            ring.Data = new EllipseGeometry { Center = new Point(side / 2, side / 2), RadiusX = r, RadiusY = r };
            return;
        }
        var visual = ElementCompositionPreview.GetElementVisual(ring);
        // Rotation is about the visual's origin unless centred, so the ring would swing around its
        // top-left corner.
        visual.CenterPoint = new System.Numerics.Vector3((float)(side / 2), (float)(side / 2), 0);
        var compositor = visual.Compositor;
        var spin = compositor.CreateScalarKeyFrameAnimation();
        spin.InsertKeyFrame(0, 0);
        // A linear -360 degrees every 0.9 s gives a steady counterclockwise spin.
        spin.InsertKeyFrame(1, -360, compositor.CreateLinearEasingFunction());
        spin.Duration = TimeSpan.FromSeconds(0.9);
        spin.IterationBehavior = AnimationIterationBehavior.Forever;
        visual.StartAnimation(nameof(Visual.RotationAngleInDegrees), spin);
        // Set only when the animation really started, so Rest does nothing after the static-circle
        // path.
        turning = true;
    }

    private void Rest()
    {
        if (!turning) return;
        turning = false;
        var visual = ElementCompositionPreview.GetElementVisual(ring);
        visual.StopAnimation(nameof(Visual.RotationAngleInDegrees));
        // Resets the angle so the ring rests in its starting position and the next spin starts
        // from zero.
        visual.RotationAngleInDegrees = 0;
    }
}
