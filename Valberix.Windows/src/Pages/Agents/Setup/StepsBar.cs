/*
 * Draws a thin bar with one equal column per step name. Each column holds a grey track with a
 * green overlay stacked on top of it. Show fills the tracks before the running index, makes the
 * running overlay visible and gives the bar a spoken name. Unless reduced motion is asked for, it
 * also pulses that overlay with a storyboard. Show calls Rest first, so only one pulse ever runs
 * at a time.
 */
using Valberix.Setup.Agents;
using Valberix.Windows.Fleet;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using GridLength = Microsoft.UI.Xaml.GridLength;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;

namespace Valberix.Windows.Pages.Agents.Setup;

/// <summary>One slot per step, the finished ones lit.</summary>
internal sealed class StepsBar : Grid
{
    private const double Thickness = 4;
    private const double Gap = 6;
    private const double BarWidth = 240;

    private static readonly Brush Track = Look.Brush(Look.White(0.1));
    private static readonly Brush Done = Look.Brush(global::Windows.UI.Color.FromArgb((byte)Math.Round(158.1), 230, 230, 230));

    private readonly IReadOnlyList<string> steps;
    private readonly List<Border> parts = [];
    private readonly List<Border> breaths = [];
    private Storyboard? breath;
    /// <summary>
    /// Both start null. Because reduced is never null, the first Show always draws.
    /// </summary>
    private int? shownPart;
    private bool? shownReduced;

    public StepsBar(IReadOnlyList<string> steps)
    {
        this.steps = steps;
        Width = BarWidth;
        Height = Thickness;
        ColumnSpacing = Gap;
        HorizontalAlignment = HorizontalAlignment.Center;
        // The three are a progress display, not something to steer with: they are
        // not buttons and say nothing a reader could act on.
        IsHitTestVisible = false;
        AutomationProperties.SetAutomationId(this, "agent-setup-bar");

        // The columns take the default star width, so three steps get (240 − 2 × 6) / 3 = 76 each.
        for (var i = 0; i < steps.Count; i++)
        {
            ColumnDefinitions.Add(new ColumnDefinition());
            var part = new Border
            {
                CornerRadius = new CornerRadius(Gap / 3),
                Background = Track,
            };
            var breath = new Border
            {
                CornerRadius = new CornerRadius(Gap / 3),
                Background = Look.Green,
                Opacity = 0,
            };
            Grid.SetColumn(part, i);
            Grid.SetColumn(breath, i);
            Children.Add(part);
            Children.Add(breath);
            parts.Add(part);
            breaths.Add(breath);
        }
    }

    /// <summary>Lights the steps before <paramref name="running"/> and lets the running one breathe.</summary>
    public void Show(int? running, bool reduced)
    {
        // Repeating the same index and flag does nothing, so a running pulse is not restarted from
        // the top.
        if (shownPart == running && shownReduced == reduced) { return; }
        shownPart = running;
        shownReduced = reduced;
        Rest();
        for (var i = 0; i < parts.Count; i++)
        {
            // With running 2, tracks 0 and 1 are filled and the rest stay grey. With null, every
            // track stays grey.
            parts[i].Background = running is { } r && i < r ? Done : Track;
            breaths[i].Opacity = running == i ? 1 : 0;
        }
        // With running 1 of three steps, the name reads "Step 2 of 3: " followed by that step's
        // name. Null or an index past the end clears the name.
        AutomationProperties.SetName(this, running is { } n && n < steps.Count
            ? $"Step {n + 1} of {steps.Count}: {steps[n]}."
            : "");
        // With reduced motion, the running overlay is left at a steady full opacity.
        if (running is { } on && on >= 0 && on < breaths.Count && !reduced)
        {
            // It fades from 1 to .3 in 0.9 s and back again, a 1.8 s cycle repeated until stopped.
            var animation = new DoubleAnimation
            {
                From = 1, To = .3,
                Duration = TimeSpan.FromSeconds(.9),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            Storyboard.SetTarget(animation, breaths[on]);
            Storyboard.SetTargetProperty(animation, "Opacity");
            breath = new Storyboard { Children = { animation } };
            breath.Begin();
        }
    }

    /// <summary>Holds the bar still.</summary>
    public void Rest()
    {
        // Stopping the storyboard drops the animated value, so the overlay falls back to the
        // opacity Show set directly.
        breath?.Stop();
        breath = null;
    }
}
