/*
 * Builds and plays the welcome screen: a canvas where the manager mark is joined to each agent
 * mark by a curved line, with the heading, two choice cards and a link below. The constructor
 * samples each curve once and draws the finished frame. Show sets the text and, on its first call
 * only, replays the sequence from time 0 unless motion is reduced. Draw turns one time value into
 * line lengths, travelling dots, mark poses and the text fade, using lists kept in agent order.
 * Fit rescales the picture to the width and to the window height the text leaves, and hovering a
 * card eases every mark's eyes down.
 */
using Valberix.Core;
using Valberix.Windows.Marks;
using Valberix.Setup.FirstRun;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using static Valberix.Windows.Pages.FirstRun.StepLook;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// The first screen: the manager fans out to the team, the lines draw, the work comes back.
/// Under reduced motion it shows the finished frame.
/// </summary>
internal sealed class WelcomePage : IStepView {
    private readonly StepHost host;
    private readonly StackPanel column = new() { Width = StepLook.WelcomeWidth, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Grid teamRoom = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Canvas team = new();
    private readonly StackPanel words = new();
    private readonly TextBlock title = StepLook.Words("", null, 30, 36, heavy: true);
    private readonly TextBlock sentence = StepLook.Words("", Look.Muted, 15, 21);
    private readonly Grid way = new() { Width = 540, ColumnSpacing = 14, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Border wayRoom = new();
    /// <summary>
    /// lines, workDots and samples follow the order of WelcomePlan.Agents; marks holds the manager
    /// at 0 and agent i at i + 1.
    /// </summary>
    private readonly List<Path> lines = [];
    private readonly List<Ellipse> workDots = [];
    private readonly List<WelcomeMark> marks = [];
    /// <summary>
    /// Per line, the sampled points and the running arc length up to each point, filled once in the
    /// constructor.
    /// </summary>
    private readonly List<(global::Windows.Foundation.Point[] points, double[] lengths)> samples = [];
    private readonly Button addThisPc;
    private readonly Frames sequence;
    private readonly Frames looking;
    /// <summary>
    /// Current scale of the picture, compared in Fit to skip repeat work.
    /// </summary>
    private double scale = 1;
    /// <summary>
    /// Eye offset now, as a share of each mark's side; eyesFrom and eyesTo are the ends of the move
    /// in progress.
    /// </summary>
    private double eyes;
    private double eyesFrom;
    private double eyesTo;
    /// <summary>
    /// Set by the first Show, so later calls only change the text.
    /// </summary>
    private bool played;
    private XamlRoot? root;

    public WelcomePage(StepHost host) {
        this.host = host;
        title.FontFamily = Look.Display;
        AutomationProperties.SetHeadingLevel(title, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level1);
        team.Width = WelcomePlan.Width;
        team.Height = WelcomePlan.Height;
        foreach (var agent in WelcomePlan.Agents) {
            var (from, c1, c2, to) = WelcomePlan.Line(agent);
            samples.Add(Sample(from, c1, c2, to));
            var line = new Path { Stroke = Look.Brush(Look.White(0.22)), StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            lines.Add(line);
            // Lines are added before dots and marks, so both draw on top of them.
            team.Children.Add(line);
        }
        foreach (var _ in WelcomePlan.Agents) {
            var dot = new Ellipse { Width = 5, Height = 5, Fill = Look.Brush(global::Windows.UI.Color.FromArgb(255, 255, 255, 255)), Opacity = 0 };
            workDots.Add(dot);
            team.Children.Add(dot);
        }
        // The manager is made first, so it sits at marks[0], at full size 100 and with an outline
        // that never turns.
        var manager = new WelcomeMark(GlyphKind.Sparkle, 3, 100, manager: true, turns: false);
        Place(manager, WelcomePlan.ManagerAt);
        marks.Add(manager);
        team.Children.Add(manager);
        foreach (var agent in WelcomePlan.Agents) {
            var mark = new WelcomeMark(agent.Kind, agent.Tone, 56, manager: false, turns: agent.Move != WelcomePlan.Move.Holds);
            Place(mark, WelcomePlan.At(agent));
            marks.Add(mark);
            team.Children.Add(mark);
        }
        teamRoom.Children.Add(team);
        // Decoration only: kept out of the accessibility tree.
        AutomationProperties.SetAccessibilityView(teamRoom, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        column.Children.Add(teamRoom);
        var guide = Look.Brush(Look.Rgb(0xD0, 0xD0, 0xD0));
        way.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        way.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var here = Way(Valberix.Windows.Pages.Members.MemberLook.CodeBadge(18, guide), "Join with a code", "From your company", "first-run-join-with-a-code");
        here.Click += (_, _) => host.JoinWithACode();
        way.Children.Add(here);
        var there = Way(StepMarks.Chevrons(18, guide), "Set it up yourself", "Step by step in this app", "first-run-set-up");
        there.Click += (_, _) => host.Store.SetUp();
        Grid.SetColumn(there, 1);
        way.Children.Add(there);
        addThisPc = StepControls.Link("Add this PC", "first-run-add-this-pc");
        addThisPc.Margin = new Thickness(0, 20, 0, 0);
        addThisPc.Click += (_, _) => host.AddThisPc();
        wayRoom.Child = way;
        words.Children.Add(title);
        sentence.Margin = new Thickness(0, 10, 0, 0);
        words.Children.Add(sentence);
        words.Children.Add(wayRoom);
        words.Children.Add(addThisPc);
        column.Children.Add(words);
        // Each frame redraws at the elapsed time and returns false once it reaches
        // WelcomePlan.Ends.
        sequence = new(now => {
            Draw(now);
            return now < WelcomePlan.Ends;
        });
        looking = new(now => {
            // The eye move lasts 0.28; at now 0.14 part is 0.5 and eyes lies Curves.Look(0.5) of
            // the way from eyesFrom to eyesTo.
            var part = Math.Min(1, now / 0.28);
            eyes = eyesFrom + (eyesTo - eyesFrom) * Curves.Look(part);
            foreach (var mark in marks) mark.Eyes(eyes);
            return part < 1;
        });
        column.Loaded += (_, _) => {
            Fit();
            // The root check means repeated Loaded events add the Changed handler once; Unloaded
            // removes it.
            if (root is null && column.XamlRoot is { } r) { root = r; r.Changed += RootChanged; }
        };
        column.Unloaded += (_, _) => {
            if (root is not null) root.Changed -= RootChanged;
            root = null;
        };
        column.SizeChanged += (_, _) => Fit();
        // Starts on the finished frame, so the page is complete before Show.
        Draw(WelcomePlan.Ends);
    }

    public FrameworkElement View => column;

    /// <summary>One way on: a card with a small mark, a name and a line.</summary>
    private Button Way(FrameworkElement mark, string name, string line, string tag) {
        var face = new StackPanel {
            Padding = new Thickness(18),
            Children = {
                new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Background = Look.SurfaceBrush,
                    BorderBrush = Look.Brush(StepLook.TileEdge), BorderThickness = new Thickness(1),
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14), Child = mark },
                Look.Words(name, 15, 20, heavy: true), Look.Words(line, 15, 20, Look.Muted)
            }
        };
        var card = StepControls.Card(face, name, tag, 104);
        // Hover looks down by 0.06 of the side; leaving looks back up.
        card.PointerEntered += (_, _) => LookAt(0.06);
        card.PointerExited += (_, _) => LookAt(0);
        return card;
    }

    public void Show(SetupState state, SetupScreen screen) {
        // The heading always ends with a full stop; with no detail the sentence is collapsed.
        title.Text = screen.Title + ".";
        sentence.Text = screen.Detail ?? "";
        sentence.Visibility = screen.Detail is null ? Visibility.Collapsed : Visibility.Visible;
        if (played) return;
        played = true;
        // Reduced motion shows the finished frame and starts no sequence.
        if (host.ReduceMotion()) { Draw(WelcomePlan.Ends); return; }
        Draw(0);
        sequence.Start();
    }

    /// <summary>
    /// Stops both animations; played stays set, so coming back does not replay.
    /// </summary>
    public void Left() {
        sequence.Stop();
        looking.Stop();
    }

    private void LookAt(double to) {
        // Under reduced motion the eyes stay where they are.
        if (host.ReduceMotion()) return;
        // Starting from the current eyes, not the last target, keeps an interrupted move from
        // jumping.
        eyesFrom = eyes;
        eyesTo = to;
        looking.Start();
    }

    private void Draw(double t) {
        var done = t >= WelcomePlan.Ends;
        for (var i = 0; i < lines.Count; i++) {
            // At the end the exact Bezier replaces the sampled polyline; before it, only the grown
            // share is drawn.
            lines[i].Data = done
                ? Whole(WelcomePlan.Line(WelcomePlan.Agents[i]))
                : Trimmed(samples[i], WelcomePlan.Grown(i, t));
            var (arrived, shown) = WelcomePlan.Dot(i, t);
            // The work dots are hidden on the finished frame.
            workDots[i].Opacity = done ? 0 : shown;
            // With arrived at 0 or below, the dot is placed at the line's end.
            var at = PointAt(samples[i], arrived > 0 ? arrived : 1);
            // 2.5 is half the 5-pixel dot, so the dot is centred on the point.
            Canvas.SetLeft(workDots[i], at.X - 2.5);
            Canvas.SetTop(workDots[i], at.Y - 2.5);
        }
        marks[0].Pose(WelcomePlan.PoseAt(null, t));
        // Agent i's pose goes to marks[i + 1], past the manager.
        for (var i = 0; i < WelcomePlan.Agents.Count; i++) marks[i + 1].Pose(WelcomePlan.PoseAt(i, t));
        words.Opacity = WelcomePlan.Words(t);
    }

    private void RootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Fit();

    /// <summary>Scales the picture to the room left by the window and the words below it.</summary>
    private void Fit() {
        double? height = null;
        var above = 0.0;
        // Without a window, or with a zero height, height stays null and above stays 0.
        if (column.XamlRoot is { } window && window.Size.Height > 0) {
            // Measuring with unlimited height gives each text part its full desired height at this
            // width.
            words.Measure(new(column.ActualWidth > 0 ? column.ActualWidth : StepLook.WelcomeWidth, double.PositiveInfinity));
            height = window.Size.Height - 48 - 128;
            above = title.DesiredSize.Height + sentence.DesiredSize.Height + way.DesiredSize.Height + addThisPc.DesiredSize.Height;
        }
        var wanted = WelcomePlan.Scale(column.ActualWidth, height, above);
        // teamRoom.Width starts as NaN, and NaN > 0 is false, so the first call always applies a
        // scale.
        if (Math.Abs(wanted - scale) < 0.001 && teamRoom.Width > 0) return;
        scale = wanted;
        team.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
        // A render transform does not change layout, so teamRoom is sized by hand to the scaled
        // picture.
        teamRoom.Width = WelcomePlan.Width * scale;
        teamRoom.Height = WelcomePlan.Height * scale;
        // The gaps scale with the picture.
        words.Margin = new Thickness(0, 48 * scale + 2.5, 0, 0);
        // With scale 0.5 the margin above is 26.5 and this padding 13.5; the two 2.5 offsets
        // cancel in the total gap.
        wayRoom.Padding = new Thickness(0, 32 * scale - 2.5, 0, 0);
    }

    private static void Place(FrameworkElement mark, (double x, double y) at) {
        // Centres the element on the given point.
        Canvas.SetLeft(mark, at.x - mark.Width / 2);
        Canvas.SetTop(mark, at.y - mark.Height / 2);
    }

    /// <summary>The whole line, for the finished frame and for reduced motion.</summary>
    private static Geometry Whole(((double x, double y) from, (double x, double y) c1, (double x, double y) c2, (double x, double y) to) line) {
        // IsFilled is false, so only the stroke shows.
        var figure = new PathFigure { StartPoint = new(line.from.x, line.from.y), IsFilled = false };
        figure.Segments.Add(new BezierSegment { Point1 = new(line.c1.x, line.c1.y), Point2 = new(line.c2.x, line.c2.y), Point3 = new(line.to.x, line.to.y) });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>Many small pieces of the curve: enough for lookups by arc length to be right.</summary>
    private static (global::Windows.Foundation.Point[] points, double[] lengths) Sample((double x, double y) from, (double x, double y) c1, (double x, double y) c2, (double x, double y) to) {
        // 96 pieces give 97 points; lengths[0] stays 0 and lengths[^1] is the whole curve's
        // length.
        const int pieces = 96;
        var points = new global::Windows.Foundation.Point[pieces + 1];
        var lengths = new double[pieces + 1];
        for (var i = 0; i <= pieces; i++) {
            var u = i / (double)pieces;
            var w = 1 - u;
            // Cubic Bezier in Bernstein form at parameter u.
            var x = w * w * w * from.x + 3 * w * w * u * c1.x + 3 * w * u * u * c2.x + u * u * u * to.x;
            var y = w * w * w * from.y + 3 * w * w * u * c1.y + 3 * w * u * u * c2.y + u * u * u * to.y;
            points[i] = new(x, y);
            // Each chord is added to the running total; equal steps in u are not equal steps along
            // the curve, so PointAt and Trimmed search this table instead.
            if (i > 0) lengths[i] = lengths[i - 1] + Math.Sqrt(Math.Pow(x - points[i - 1].X, 2) + Math.Pow(y - points[i - 1].Y, 2));
        }
        return (points, lengths);
    }

    /// <summary>Where a share of the way along the curve lies, by arc length.</summary>
    private static global::Windows.Foundation.Point PointAt((global::Windows.Foundation.Point[] points, double[] lengths) line, double part) {
        // Example: part 0.5 on a curve of length 200 looks for 100 and interpolates inside the
        // first piece whose running length reaches it.
        var wanted = Math.Clamp(part, 0, 1) * line.lengths[^1];
        for (var i = 1; i < line.points.Length; i++) {
            if (line.lengths[i] < wanted) continue;
            var span = line.lengths[i] - line.lengths[i - 1];
            // A zero-length piece gives its start point instead of dividing by zero.
            var along = span <= 0 ? 0 : (wanted - line.lengths[i - 1]) / span;
            var a = line.points[i - 1];
            var b = line.points[i];
            return new(a.X + (b.X - a.X) * along, a.Y + (b.Y - a.Y) * along);
        }
        return line.points[^1];
    }

    /// <summary>The part of the line that has been traced so far.</summary>
    private static Geometry Trimmed((global::Windows.Foundation.Point[] points, double[] lengths) line, double part) {
        var geometry = new PathGeometry();
        // Nothing grown yet gives an empty geometry.
        if (part <= 0) return geometry;
        var figure = new PathFigure { StartPoint = line.points[0], IsFilled = false };
        var rest = new PolyLineSegment();
        var wanted = Math.Clamp(part, 0, 1) * line.lengths[^1];
        // Whole pieces up to the target keep their sample point; the piece the target cuts ends at
        // the point from PointAt, and the loop stops after it.
        for (var i = 1; i < line.points.Length && line.lengths[i - 1] < wanted; i++)
            rest.Points.Add(line.lengths[i] <= wanted ? line.points[i] : PointAt(line, part));
        figure.Segments.Add(rest);
        geometry.Figures.Add(figure);
        return geometry;
    }
}
