/*
 * Shows a single confirmation pill whose icon, text and spoken names come from an
 * AnswerBadgeModel, and animates it in, out, and through text changes. Show is the only entry
 * point: a model makes the pill visible, fading and rising it in when it was hidden or leaving,
 * while null fades it out and collapses it once the fade completes. The shown field is also what
 * the Undo handler reads, so Undone reports whichever model is current at the moment of the click.
 * With reduceMotion set, each change applies at once without a storyboard.
 */
namespace Valberix.Windows.Pages {
using Fleet = Valberix.Windows.Fleet;
using Marks = Valberix.Windows.Marks;
using Valberix.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;

/// <summary>One confirmation pill. Check means the answer was sent; a clock
/// means it is queued. One badge shows at a
/// time (spec section 6), and it carries an Undo link.</summary>
internal sealed class AnswerBadgeView : Grid {

    public const double CapsuleHeight = 28;

    private readonly Border capsule;
    private readonly TextBlock words = Look.Words("", 12, 16, Look.Text, false, false);
    private readonly FrameworkElement check;
    private readonly FrameworkElement clock;
    private readonly TranslateTransform rise = new();
    private readonly Button undo;
    /// <summary>
    /// Holds the running entry or exit storyboard so Stop can halt it before another starts; text
    /// fades use wordsMotion instead, so they never cancel an entry.
    /// </summary>
    private Storyboard? motion;
    private AnswerBadgeModel? shown;
    /// <summary>
    /// True only between the start of a fade-out and its completion callback; Show clears it when a
    /// new model arrives, which makes the pending callback return without collapsing the pill.
    /// </summary>
    private bool leaving;
    private Storyboard? wordsMotion;

    public AnswerBadgeView() {
        check = Marks.Icons.Of(Marks.Icons.Check, Look.Text, 12);
        check.VerticalAlignment = VerticalAlignment.Center;
        check.Margin = new Thickness(0, 0, 5, 0);
        AutomationProperties.SetAccessibilityView(check, AccessibilityView.Raw);
        clock = Marks.Icons.Of(Marks.Icons.Clock, Look.Text, 12);
        clock.VerticalAlignment = VerticalAlignment.Center;
        clock.Margin = new Thickness(0, 0, 5, 0);
        AutomationProperties.SetAccessibilityView(clock, AccessibilityView.Raw);
        words.MaxLines = 1;
        words.TextTrimming = TextTrimming.CharacterEllipsis;
        words.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAccessibilityView(words, AccessibilityView.Raw);
        undo = RequestCardView.LinkPress("Undo", 12, 16);
        ((TextBlock)undo.Content).FontWeight = FontWeights.Medium;
        undo.Margin = new Thickness(8, 0, 0, 0);
        // The handler reads shown at click time, so once Show(null) has started a fade the
        // still-visible link raises nothing.
        undo.Click += (_, _) => {
            if (shown is { } d) Undone?.Invoke(d);
        };
        AutomationProperties.SetAutomationId(undo, "AnswerBadgeUndo");

        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Check and clock share column 0; Show toggles their Visibility from the model's flags
        // instead of swapping children.
        row.Children.Add(check);
        row.Children.Add(clock);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        Grid.SetColumn(undo, 2);
        row.Children.Add(undo);

        capsule = new Border {
            Background = Lifted,
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(11, 5, 11, 5),
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        capsule.RenderTransform = rise;
        AutomationProperties.SetAutomationId(capsule, "AnswerBadge");
        Children.Add(capsule);
        // Starts collapsed, so nothing is laid out or announced until the first Show with a model.
        Visibility = Visibility.Collapsed;
    }

    /// <summary>The Undo link (spec section 6.3).</summary>
    public Button UndoButton => undo;

    /// <summary>Raised when the user undoes the answer shown at the time.</summary>
    public event Action<AnswerBadgeModel>? Undone;

    /// <summary>Whether the badge is on screen or fading off it.</summary>
    public bool Shows => shown is not null;

    public void Show(AnswerBadgeModel? next, bool reduceMotion) {
        AnswerBadgeModel? previous = shown;
        shown = next;

        if (next is null) {
            // A hide with nothing shown, or with a fade already running, is a no-op, so repeated
            // hides never restart the fade.
            if (previous is null || leaving) return;
            Stop();
            if (reduceMotion) {
                Visibility = Visibility.Collapsed;
                return;
            }
            leaving = true;
            // Opacity goes from 1 to 0 over 0.12 seconds, and Visibility collapses only in the
            // completion callback, so the pill stays hit-testable during the fade.
            motion = Board(Part(capsule, "Opacity", 1, 0, 0.12));
            UiQueue.OnCompleted(motion, () => {
                if (!leaving) return;
                leaving = false;
                Visibility = Visibility.Collapsed;
            });
            motion.Begin();
            return;
        }

        check.Visibility = next.Check ? Visibility.Visible : Visibility.Collapsed;
        clock.Visibility = next.Clock ? Visibility.Visible : Visibility.Collapsed;
        words.Text = next.Words;
        // The visible words can run out when the pill is narrow; the
        // announcement still says the whole thing.
        AutomationProperties.SetName(capsule, next.Spoken);
        AutomationProperties.SetName(undo, next.UndoWords);

        // Re-entry covers three cases: nothing was shown, a fade-out was cut short, or the view
        // was collapsed. The pill then fades from 0 to 1 while rising from 8 units low, both over
        // 0.18 seconds.
        if (previous is null || leaving || Visibility == Visibility.Collapsed) {
            Stop();
            leaving = false;
            Visibility = Visibility.Visible;
            if (reduceMotion) return;
            motion = Board(Part(capsule, "Opacity", 0, 1, 0.18), Part(rise, "Y", 8, 0, 0.18));
            motion.Begin();
            return;
        }
        // When one model replaces another with the same Words, icons and automation names still
        // update, but nothing animates.
        if (reduceMotion || previous.Words == next.Words) return;
        // Same pill, new words: the words settle in place (spec section 6.2).
        wordsMotion?.Stop();
        // Only the text fades, from 0 to 1 over 0.15 seconds; stopping the previous text fade
        // first keeps two storyboards from driving the same Opacity.
        wordsMotion = Board(Part(words, "Opacity", 0, 1, 0.15));
        wordsMotion.Begin();
    }

    private void Stop() {
        motion?.Stop();
        motion = null;
    }

    /// <summary>
    /// Groups the timelines into one storyboard so they begin and stop together.
    /// </summary>
    private static Storyboard Board(params Timeline[] parts) {
        Storyboard board = new();
        foreach (Timeline part in parts) board.Children.Add(part);
        return board;
    }

    /// <summary>
    /// Builds a cubic ease-out animation; property is a path string such as "Opacity" or "Y",
    /// resolved against target when the storyboard begins.
    /// </summary>
    private static DoubleAnimation Part(DependencyObject target, string property, double from,
        double to, double seconds) {
        DoubleAnimation animation = new() {
            From = from,
            To = to,
            Duration = TimeSpan.FromSeconds(seconds),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        return animation;
    }

    // The badge sits on a lifted background #2E2E2E with a one-pixel
    // border (spec section 2.2).
    private static readonly SolidColorBrush Lifted = Look.Brush(Look.Rgb(0x2E, 0x2E, 0x2E));
    private static readonly SolidColorBrush Edge = Look.Brush(Look.White(0.12));
}
}
