/*
 * Draws two pieces of the first-run setup flow: a horizontal step tracker and the page where the
 * user picks how many servers to run. StepProgress.Show takes a SetupProgress, collapses when it
 * is null, and rebuilds its row of dots and labels only when the current index or the step names
 * change. FleetServersPage builds its column once in the constructor. Each Show call then refills
 * the slider and fact text from the SetupScreen's controls and redraws the server boxes from
 * SetupState, but only when the servers step or the shown manager name changes. Slider moves and
 * Continue both report to host.Store.
 */
using Valberix.Setup.FirstRun;
using static Valberix.Setup.FirstRun.ServersSketch;
using Valberix.Setup.Install;
using Valberix.Windows.Marks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace Valberix.Windows.Pages.FirstRun;

internal sealed class StepProgress : StackPanel
{
    /// <summary>
    /// Last progress drawn, compared in Show so an unchanged progress keeps the existing children.
    /// </summary>
    private SetupProgress? shown;

    public StepProgress()
    {
        Orientation = Orientation.Horizontal;
        IsHitTestVisible = false;
    }

    public void Show(SetupProgress? progress)
    {
        if (progress is null)
        {
            Visibility = Visibility.Collapsed;
            // Clearing this makes the next non-null progress rebuild, even if it equals the one
            // drawn before collapsing.
            shown = null;
            return;
        }

        Visibility = Visibility.Visible;
        if (shown is not null
            && shown.Current == progress.Current
            && shown.Names.SequenceEqual(progress.Names)) return;
        shown = progress;
        Children.Clear();

        var names = progress.Names;
        var current = progress.Current;
        // Every column gets the widest measured name plus 16, at least 92: a widest name of 80
        // gives 96, one of 60 gives 92, and no names gives 92.
        var width = Math.Max(92, Math.Ceiling(names.Select(Measure).DefaultIfEmpty(0).Max() + 16));
        var pale = Look.Brush(global::Windows.UI.Color.FromArgb(217, 230, 230, 230));
        var line = Look.Brush(global::Windows.UI.Color.FromArgb(76, 153, 153, 153));

        // Each step is a column: a two-column track with connector halves on either side of its
        // dot, above its label.
        for (var indexOfStep = 0; indexOfStep < names.Count; indexOfStep++)
        {
            var track = new Grid { Height = 18 };
            track.ColumnDefinitions.Add(new());
            track.ColumnDefinitions.Add(new());

            // The left half exists from the second step on and the right half on all but the last;
            // a half is pale once the step it leads to is reached. With current 2, step 1's right
            // half and step 2's left half are pale, and step 2's right half is dim.
            if (indexOfStep > 0)
                track.Children.Add(new Rectangle { Height = 2, Fill = indexOfStep <= current ? pale : line });
            if (indexOfStep < names.Count - 1)
            {
                var segment = new Rectangle { Height = 2, Fill = indexOfStep + 1 <= current ? pale : line };
                Grid.SetColumn(segment, 1);
                track.Children.Add(segment);
            }
            if (indexOfStep == current)
            {
                var halo = new Ellipse { Width = 18, Height = 18, Fill = Look.Brush(global::Windows.UI.Color.FromArgb(64, 48, 209, 88)) };
                Grid.SetColumnSpan(halo, 2);
                track.Children.Add(halo);
            }
            // Finished steps use the text color, the current step is green, and later steps are
            // faint gray.
            var dot = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = indexOfStep < current ? Look.Text : indexOfStep == current ? Look.Green : Look.Brush(global::Windows.UI.Color.FromArgb(89, 153, 153, 153)),
            };
            Grid.SetColumnSpan(dot, 2);
            track.Children.Add(dot);

            var name = Look.Words(names[indexOfStep], 15, 20, indexOfStep <= current ? Look.Text : Look.Muted);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            Children.Add(new StackPanel { Width = width, Spacing = 8, Children = { track, name } });
        }

        // When current is at or past the step count, an empty name is passed as the current step.
        AutomationProperties.SetName(this, SetupViewWords.Progress(current, names.Count, current < names.Count ? names[current] : ""));
    }

    private static double Measure(string words)
    {
        // Uses the same sizes as the real labels and measures with no limits, so the result is the
        // label's natural width.
        var text = Look.Words(words, 15, 20, null);
        text.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        return text.DesiredSize.Width;
    }
}

internal sealed class FleetServersPage : IStepView
{
    private readonly StepHost host;
    private readonly StepColumn column = new(StepLook.CardsWidth);
    private readonly TextBlock headline = StepLook.Words("", null, 17, 22, true);
    private readonly ServersSlider slider;
    private readonly StackPanel boxes = new() { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock risk = StepLook.Words("", Look.Muted, 13, 19);

    // Rebuild the boxes only when the step or the shown name changes.
    private (ServersStep Step, string Shown)? drawn;

    public FleetServersPage(StepHost host)
    {
        this.host = host;

        column.Mark = StepLook.Tile(StepMarks.Server(22, null, 1), 48, 12.5);
        column.Controls.Spacing = 16;

        // Every slider move goes straight to the store with the chosen step; ReduceMotion is
        // passed as a method, not a value.
        slider = new ServersSlider(step => host.Store.MoveSlider(step), host.ReduceMotion) { Margin = new(0, 6, 0, 0) };
        column.Controls.Children.Add(slider);

        // Keeps the card at least 42 high even when the risk text is empty.
        risk.MinHeight = 42;
        column.Controls.Children.Add(new Border
        {
            Background = Look.SurfaceBrush,
            BorderBrush = Look.CardEdge,
            BorderThickness = new(1),
            CornerRadius = new(8),
            Padding = new(20, 20, 20, 12),
            Child = new StackPanel { Spacing = 16, Children = { headline, boxes, risk } },
        });

        var continueButton = StepControls.Primary("Continue", "first-run-servers-continue");
        // The button's click ignores the bool that Enter returns.
        continueButton.Click += (_, _) => Enter();
        column.Controls.Children.Add(continueButton);
    }

    public FrameworkElement View => column;

    public void Show(SetupState state, SetupScreen screen)
    {
        column.Show(screen.Title, screen.Waits, screen.Detail, host.ReduceMotion());

        // The two end labels, then a word under each stop: one card a stop, in order.
        var stops = screen.Controls.Where(c => c.Kind == SetupControlKind.Card).Select(c => c.Words).ToList();
        // All three control ids must be on the screen, since First throws when none match.
        slider.Show(screen.Controls.First(c => c.Id == "first-run-servers-lower").Words,
            screen.Controls.First(c => c.Id == "first-run-servers-more").Words, stops, state.ServersStep);

        var fact = screen.Controls.First(c => c.Id == "first-run-servers-fact");
        headline.Text = fact.Words;
        // A null line shows as empty text.
        risk.Text = fact.Line ?? "";

        var shown = ManagerName.Shown(state.ManagerName);
        // Same step and same shown name means the boxes already match, so they are kept.
        if (drawn is (var drewStep, var drewShown) && drewStep == state.ServersStep && drewShown == shown) return;
        drawn = (state.ServersStep, shown);

        boxes.Children.Clear();
        // Falls back to "manager" when AgentName gives null.
        var agent = ManagerName.AgentName(state.ManagerName) ?? "manager";
        // One box per layout that ServersSketch.Servers returns for this step.
        foreach (var layout in ServersSketch.Servers(state.ServersStep))
            boxes.Children.Add(Box(layout, agent, shown));
    }

    public bool Enter() { host.Store.ChooseServers(); return true; }

    /// <summary>
    /// Builds one server card: the server-kind mark above a row of 64-wide cells, each holding an
    /// icon and a label for one part.
    /// </summary>
    private static Border Box(IReadOnlyList<Part> parts, string agentName, string shown)
    {
        var kind = StepMarks.ServerKind();
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var part in parts)
        {
            // Any part other than Hub or Manager gets the ring mark and the label "Agent"; only
            // Part.Next is muted.
            var image = part switch
            {
                Part.Hub => (FrameworkElement)ProductMark.Hub(36),
                Part.Manager => StepLook.AgentMark(agentName, 36),
                _ => StepMarks.NextRing(36),
            };
            image.HorizontalAlignment = HorizontalAlignment.Center;
            var name = Look.Words(part == Part.Hub ? "Hub"
                : part == Part.Manager ? shown
                : "Agent",
                13, 18, part == Part.Next ? Look.Muted : Look.Text, true);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            line.Children.Add(new StackPanel { Width = 64, Spacing = 7, Children = { image, name } });
        }

        var box = new Border
        {
            Padding = new(10, 10, 10, 12),
            CornerRadius = new(6),
            Background = Look.Brush(Look.White(0.05)),
            BorderBrush = Look.Brush(Look.White(0.10)),
            BorderThickness = new(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel { Spacing = 10, Children = { kind, line } },
        };
        // Every box gets the same accessible name, whatever its parts.
        AutomationProperties.SetName(box, "A server");
        return box;
    }
}
