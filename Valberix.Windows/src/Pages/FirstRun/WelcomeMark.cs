/*
 * Draws one mark as a fixed-size grid: a gradient-filled outline under a canvas that holds a faint
 * ring and a bright dot for the eyes. The constructor parses the outline from a path string,
 * scales it from a 100-unit box to the side, and can add a turn about the centre. Eyes moves ring
 * and dot, and Pose sets the whole mark's size, opacity and outline angle each frame.
 */
using Valberix.Core;
using Valberix.Windows.Marks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// One mark in the opening picture, drawn so it can move: the outline can turn, the whole mark
/// can grow and fade, and the eyes can look down.
/// </summary>
internal sealed class WelcomeMark : Grid {
    private readonly Ellipse ring;
    private readonly Ellipse dot;
    /// <summary>
    /// Centre of the eyes as shares of the side, from WelcomePlan.DotOf.
    /// </summary>
    private readonly (double x, double y) at;
    private readonly double side;
    private readonly ScaleTransform grow;
    private readonly RotateTransform turn;

    public WelcomeMark(GlyphKind kind, int tone, double side, bool manager, bool turns) {
        this.side = side;
        Width = Height = side;
        IsHitTestVisible = false;
        var (from, to) = WelcomePlan.Tones[tone];
        // Gradient from corner to corner, at this size.
        var brush = new LinearGradientBrush {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new(0.08 * side, 0.08 * side),
            EndPoint = new(0.92 * side, 0.92 * side)
        };
        brush.GradientStops.Add(new() { Color = AgentGlyph.ToColor(from, 1), Offset = 0 });
        brush.GradientStops.Add(new() { Color = AgentGlyph.ToColor(to, 1), Offset = 1 });
        var outline = (Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(
            typeof(Geometry), "F1 " + GlyphPaths.Outline(kind));
        turn = new RotateTransform { CenterX = side / 2, CenterY = side / 2 };
        // The outline is scaled by side/100, so a mark of side 56 draws it at 0.56; at 100 no
        // scale is needed.
        Transform? scale = side == 100
            ? null
            : new ScaleTransform { ScaleX = side / 100, ScaleY = side / 100 };
        // Scale comes first so the turn's centre at side/2 is the middle of the scaled outline.
        // Without turns, the angle set by Pose leaves the outline still.
        outline.Transform = turns
            ? scale is null ? turn : new TransformGroup { Children = { scale, turn } }
            : scale;
        Children.Add(new Path { Width = side, Height = side, Data = outline, Fill = brush });
        var (centre, dot) = WelcomePlan.DotOf(manager);
        at = centre;
        // The ring is 1.75 times the dot's diameter.
        ring = new() { Width = side * dot * 1.75, Height = side * dot * 1.75, Fill = Look.Brush(Look.White(0.2)) };
        this.dot = new() { Width = side * dot, Height = side * dot, Fill = Look.Brush(Look.White(0.94)) };
        var dots = new Canvas { Width = side, Height = side };
        dots.Children.Add(ring);
        dots.Children.Add(this.dot);
        Children.Add(dots);
        Eyes(0);
        // Grows about the centre, so the mark scales in place.
        grow = new ScaleTransform { CenterX = side / 2, CenterY = side / 2 };
        RenderTransform = grow;
    }

    /// <summary>Moves the eyes down by this share of the side.</summary>
    public void Eyes(double down) {
        var x = side * at.x;
        // Example: side 56, at.y 0.4 and down 0.06 give y = 56 × 0.46 = 25.76.
        var y = side * (at.y + down);
        Canvas.SetLeft(ring, x - ring.Width / 2);
        Canvas.SetTop(ring, y - ring.Height / 2);
        Canvas.SetLeft(dot, x - dot.Width / 2);
        Canvas.SetTop(dot, y - dot.Height / 2);
    }

    public void Pose(WelcomePlan.Pose pose) {
        grow.ScaleX = grow.ScaleY = pose.Scale;
        Opacity = pose.Opacity;
        turn.Angle = pose.Angle;
    }
}
