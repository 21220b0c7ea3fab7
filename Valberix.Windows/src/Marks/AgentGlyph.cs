/*
 * Draws a square agent glyph from a MarkLook and can animate parts of it through the composition
 * layer. The glyph is either a grey dashed outline, or a gradient-filled outline that holds a
 * nested orbit grid, which in turn holds the core shape. Changes to Mark or Side rebuild that
 * tree. Update then compares the mark, the load state and the system animation setting, and starts
 * or stops motion. Move starts one composition animation per move of the mark's look, and Stop
 * cancels them, either snapping or easing back to rest. A generation counter, bumped on every
 * start and stop, lets delayed callbacks tell that their run was superseded.
 */
using System.Numerics;
using Windows.UI.ViewManagement;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.Foundation;
using Windows.UI;
using Valberix.Core;
using Valberix.Windows.Fleet;
using Math = System.Math;

namespace Valberix.Windows.Marks;

public sealed class AgentGlyph : Grid
{
    public MarkLook? Mark
    {
        get => (MarkLook?)GetValue(MarkProperty);
        set => SetValue(MarkProperty, value);
    }

    public double Side
    {
        get => (double)GetValue(SideProperty);
        set => SetValue(SideProperty, value);
    }

    /// <summary>
    /// Nesting is figure, then orbit, then core, so rotating the figure carries everything and
    /// rotating the orbit carries the core. All three are null until Build succeeds; for dashed
    /// marks, orbit and core exist but are never added to the tree.
    /// </summary>
    private Grid? figure, orbit, core;
    private bool moving;
    /// <summary>
    /// Incremented by each Move and each Stop; a run remembers its value to detect that it is
    /// stale.
    /// </summary>
    private long generation;

    public AgentGlyph()
    {
        IsHitTestVisible = false;
        // The static UISettings holds this handler, so it is subscribed only while the control is
        // in the tree and removed on Unloaded.
        Loaded += (_, _) => { Settings.AnimationsEnabledChanged += AnimationsChanged; Update(); };
        Unloaded += (_, _) => { Settings.AnimationsEnabledChanged -= AnimationsChanged; Stop(false); };
    }

    private void MarkChanged(MarkLook? old)
    {
        var now = Mark;

        // Only Moves changed: keep the figure and just start or stop its motion.
        if (old is not null && now is not null && old with { Moves = now.Moves } == now && figure is not null)
        {
            Update();
            return;
        }

        Build();
    }

    /// <summary>
    /// Dashed marks never animate, even when Moves is set.
    /// </summary>
    private bool ShouldMove =>
        Mark is { Moves: true, Dashed: false } && IsLoaded && Settings.AnimationsEnabled;

    private void AnimationsChanged(UISettings sender, UISettingsAnimationsEnabledChangedEventArgs args)
    {
        // Update touches UI and composition state, so it is posted to this element's queue; with
        // no queue, the change is dropped.
        var queue = DispatcherQueue;
        if (queue is null)
        {
            return;
        }

        UiQueue.Enqueue(queue, Update);
    }

    public static readonly DependencyProperty MarkProperty = DependencyProperty.Register(
        nameof(Mark), typeof(MarkLook), typeof(AgentGlyph),
        new PropertyMetadata(null, (d, e) => ((AgentGlyph)d).MarkChanged((MarkLook?)e.OldValue)));

    public static readonly DependencyProperty SideProperty = DependencyProperty.Register(
        nameof(Side), typeof(double), typeof(AgentGlyph), new PropertyMetadata(28d, (d, _) => ((AgentGlyph)d).Build()));

    private static readonly UISettings Settings = new();

    private static readonly TimeSpan Tween = TimeSpan.FromSeconds(0.25);

    private void Build()
    {
        // Stopping without easing first clears `moving` and resets the old visuals before they are
        // discarded.
        Stop(false);
        Children.Clear();
        figure = orbit = core = null;

        var side = Side;
        // The size is applied even when nothing is drawn, so the glyph keeps its layout slot.
        Width = Height = side;

        var mark = Mark;
        if (mark is null || side <= 0)
        {
            return;
        }

        figure = Square(side);
        orbit = Square(side);
        core = Square(side);

        if (mark.Dashed)
        {
            var (width, dash, gap, inset) = MarkLook.Dash(side);
            // Art is authored in a 100-unit box, so with side 28 and inset 2 the ink is 24 and the
            // scale is 0.24.
            var ink = side - 2 * inset;
            // StrokeDashArray is measured in multiples of the stroke thickness, hence dash and gap
            // are divided by width; a dash of 4 at width 2 becomes 2.
            figure.Children.Add(new Path
            {
                Data = Geometry(GlyphPaths.Outline(mark.Kind), new CompositeTransform
                {
                    ScaleX = ink / 100, ScaleY = ink / 100, TranslateX = inset, TranslateY = inset,
                }),
                Stroke = new SolidColorBrush(Color.FromArgb(255, 153, 153, 153)),
                StrokeThickness = width,
                StrokeDashArray = new DoubleCollection { dash / width, gap / width },
            });
        }
        else
        {
            // Absolute mapping runs the gradient diagonally from the top-left to the bottom-right
            // corner in pixels.
            var fill = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new(0, 0),
                EndPoint = new(side, side),
            };
            fill.GradientStops.Add(new GradientStop { Color = ToColor(mark.Light, 1), Offset = 0 });
            fill.GradientStops.Add(new GradientStop { Color = ToColor(mark.Deep, 1), Offset = 1 });

            figure.Children.Add(new Path
            {
                Data = Geometry(GlyphPaths.Outline(mark.Kind), Scaled(side)),
                Fill = fill,
            });

            core.Children.Add(new Path
            {
                Data = Geometry(GlyphPaths.Core(mark.Kind), Scaled(side)),
                Fill = new SolidColorBrush(ToColor(mark.CoreFill, mark.CoreOpacity)),
            });

            orbit.Children.Add(core);
            figure.Children.Add(orbit);
        }

        Children.Add(figure);
        Update();
    }

    private void Update()
    {
        // Acts only on transitions, so repeated calls never restart a running animation.
        if (ShouldMove && !moving)
        {
            Move();
        }
        else if (!ShouldMove && moving)
        {
            Stop(true);
        }
    }

    private void Move()
    {
        if (figure is null || orbit is null || core is null || Mark is not { } mark)
        {
            return;
        }

        moving = true;
        var mine = ++generation;
        var side = Side;
        // The anchor is a fraction of the side: an anchor of (0.5, 0.25) on a 28-wide glyph pivots
        // the core at (14, 7).
        var (trackX, trackY) = GlyphLook.CoreAnchor(mark.Kind);

        foreach (var move in mark.Look.Moves())
        {
            // Figure and Orbit spin about the centre; any other part is treated as the core.
            var (element, x, y) = move.Part switch
            {
                GlyphPart.Figure => (figure, side / 2, side / 2),
                GlyphPart.Orbit => (orbit, side / 2, side / 2),
                _ => (core, trackX * side, trackY * side),
            };

            // Explicit, not Visual.Size: the Path inside is Stretch="None" of its
            // own art box, so Size is ignored until something forces a layout.
            var visual = ElementCompositionPreview.GetElementVisual(element);
            visual.CenterPoint = new((float)x, (float)y, 0);
            Run(visual, move, mine);
        }
    }

    private void Run(Visual visual, GlyphMove move, long mine)
    {
        var c = visual.Compositor;
        var size = move.Property == GlyphProperty.Scale;
        var property = size ? "Scale" : "RotationAngleInDegrees";
        // Scale values pass through unchanged; rotation values are radians converted to degrees,
        // so π/2 becomes 90.
        float Angle(double v) => (float)(size ? v : v * 180 / Math.PI);

        KeyFrameAnimation Between(double from, double to, CompositionEasingFunction ease)
        {
            if (size)
            {
                var v = c.CreateVector3KeyFrameAnimation();
                // Scale grows X and Y together and keeps Z at 1.
                v.InsertKeyFrame(0, new(Angle(from), Angle(from), 1));
                v.InsertKeyFrame(1, new(Angle(to), Angle(to), 1), ease);
                return v;
            }

            var s = c.CreateScalarKeyFrameAnimation();
            s.InsertKeyFrame(0, Angle(from));
            s.InsertKeyFrame(1, Angle(to), ease);
            return s;
        }

        // Turning moves loop linearly in one direction so each cycle joins the next; other moves
        // ping-pong with ease-in-out.
        var hold = c.CreateLinearEasingFunction();
        var easeInOut = c.CreateCubicBezierEasingFunction(new(0.42f, 0), new(0.58f, 1));

        KeyFrameAnimation loop = Between(move.From, move.To, move.Turns ? hold : easeInOut);
        loop.Duration = TimeSpan.FromSeconds(move.Seconds);
        loop.IterationBehavior = AnimationIterationBehavior.Forever;
        if (!move.Turns)
        {
            loop.Direction = AnimationDirection.Alternate;
        }

        // When the rest pose is not `from`, ease there first; the loop only
        // starts once that has finished.
        if (move.Turns || move.Rest == move.From)
        {
            visual.StartAnimation(property, loop);
            return;
        }

        var settle = Between(move.Rest, move.From, easeInOut);
        settle.Duration = Tween;
        // The batch scopes only the settle animation, so its completion marks the moment the loop
        // may begin.
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        visual.StartAnimation(property, settle);
        batch.End();
        UiQueue.OnCompleted(batch, () => UiQueue.Enqueue(DispatcherQueue, () =>
        {
            // A Stop or a newer Move during the settle changes `generation`, so this stale loop is
            // not started.
            if (moving && generation == mine)
            {
                visual.StartAnimation(property, loop);
            }
        }));
    }

    private void Stop(bool eased)
    {
        if (!moving)
        {
            return;
        }

        moving = false;
        // The bump invalidates any settle callback still waiting to start its loop.
        generation++;

        foreach (var element in new UIElement?[] { figure, orbit, core })
        {
            if (element is null)
            {
                continue;
            }

            var visual = ElementCompositionPreview.GetElementVisual(element);

            // Starting a new animation on an occupied property is what fighting
            // animations are; removing the old one is not.
            visual.StopAnimation("RotationAngleInDegrees");
            // Both properties are cleared on every element, because any of them may have carried
            // either animation.
            visual.StopAnimation("Scale");

            if (!eased)
            {
                // Shutdown or reset: the glyph is being replaced, not settling.
                visual.RotationAngleInDegrees = 0;
                visual.Scale = new(1, 1, 1);
                continue;
            }

            // Ease back to rest from wherever the stopped animation left the visual.
            var c = visual.Compositor;
            // Control points (0,0) and (0.58,1) give an ease-out curve.
            var ease = c.CreateCubicBezierEasingFunction(new(0, 0), new(0.58f, 1));
            var angle = c.CreateScalarKeyFrameAnimation();
            // StartingValue makes the return begin from wherever the stopped animation left the
            // visual, so there is no jump.
            angle.InsertExpressionKeyFrame(0, "this.StartingValue");
            angle.InsertKeyFrame(1, 0, ease);
            angle.Duration = Tween;
            visual.StartAnimation("RotationAngleInDegrees", angle);

            var scale = c.CreateVector3KeyFrameAnimation();
            scale.InsertExpressionKeyFrame(0, "this.StartingValue");
            scale.InsertKeyFrame(1, Vector3.One, ease);
            scale.Duration = Tween;
            visual.StartAnimation("Scale", scale);
        }
    }

    /// <summary>
    /// Opacity and each channel are clamped to 0..1 and then scaled to a byte; 0.5 gives
    /// Math.Round(127.5), which is 128.
    /// </summary>
    public static Color ToColor(Rgb rgb, double opacity) => Color.FromArgb(
        (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), Byte(rgb.Red), Byte(rgb.Green), Byte(rgb.Blue));

    private static byte Byte(double part) => (byte)Math.Round(Math.Clamp(part, 0, 1) * 255);

    private static Grid Square(double s) => new() { Width = s, Height = s };

    /// Outlines are authored in a 100x100 space.
    private static ScaleTransform Scaled(double s) => new() { ScaleX = s / 100, ScaleY = s / 100 };

    private static Geometry Geometry(string data, Transform transform)
    {
        // The "F1 " prefix selects the Nonzero fill rule in path markup. The transform is attached
        // after parsing, so the data string stays in its 100-unit space.
        var geometry = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), "F1 " + data);
        geometry.Transform = transform;
        return geometry;
    }
}
