/*
 * Draws a stepped selector on a Canvas and reports each new pick through the choose callback,
 * without ever changing its own chosen step. Show is the only place that sets the step; it
 * rebuilds the dots and words when the word list changes and then places, slides or repaints the
 * knob. Pointer and key handlers move the knob, and the knob stays at the pointer while a press is
 * held. On release or capture loss, Settle slides the knob back to whichever step Show last
 * received, so a pick sticks only once the owner passes it back through Show.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Valberix.Setup;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;
using AutomationProperties = Microsoft.UI.Xaml.Automation.AutomationProperties;
using VirtualKey = Windows.System.VirtualKey;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// A stepped slider for servers, lowest cost on the left: two end labels,
/// a thin track with a small dot at each stop, a word under each stop and
/// the white knob over the current one.
/// </summary>
internal sealed class ServersSlider : UserControl
{
    /// <summary>
    /// Stops are spaced evenly by their index in this list, while the dots and words are built from
    /// the word list, so the two lists are expected to match in length.
    /// </summary>
    static readonly IReadOnlyList<ServersStep> Steps = ServersSteps.All;
    const double SliderHeight = 84;
    /// <summary>
    /// TrackY is the vertical centre shared by the track and the knob; dots and words are placed
    /// relative to CountsY.
    /// </summary>
    const double TrackY = 40;
    const double CountsY = 74;
    const double TrackHeight = 6;
    const double Dot = 10;
    const double KnobWidth = 46;
    const double KnobHeight = 28;
    readonly Grid root = new();
    readonly Action<ServersStep> choose;
    readonly Func<bool> reduceMotion;
    readonly Canvas canvas = new();
    readonly TextBlock lower = Look.Words("", 12, 16, Look.Muted, true);
    readonly TextBlock higher = Look.Words("", 12, 16, Look.Muted, true);
    readonly Rectangle track = new()
    {
        Height = TrackHeight,
        RadiusX = TrackHeight / 2,
        RadiusY = TrackHeight / 2,
        Fill = Look.Brush(Look.White(0.1)),
    };
    readonly Rectangle done = new()
    {
        Height = TrackHeight,
        RadiusX = TrackHeight / 2,
        RadiusY = TrackHeight / 2,
        Fill = Look.Brush(Look.White(0.34)),
    };
    readonly List<Ellipse> dots = [];
    readonly List<TextBlock> counts = [];
    readonly Grid knob = new() { Width = KnobWidth, Height = KnobHeight };
    readonly Border ring;
    readonly Frames slide;
    /// <summary>
    /// Starts empty, so the first Show with any words counts as a change and builds the stops.
    /// </summary>
    IReadOnlyList<string> words = [];
    ServersStep step = ServersStep.Two;
    /// <summary>
    /// NaN means the knob has never been placed, which makes Show run a full Layout and makes
    /// SlideTo jump instead of animating.
    /// </summary>
    double knobAt = double.NaN;
    double slideFrom;
    double slideTo;
    /// <summary>
    /// The knob's x while a press is held, or null otherwise; Layout prefers it over the chosen
    /// stop's position.
    /// </summary>
    double? held;
    /// <summary>
    /// The offset from the pointer to the knob centre during a press (0 when the press landed on
    /// the track); Moved ignores pointer moves while it is null.
    /// </summary>
    double? grab;

    /// <param name="choose">Called with a newly picked stop.</param>
    public ServersSlider(Action<ServersStep> choose, Func<bool> reduceMotion)
    {
        this.choose = choose;
        this.reduceMotion = reduceMotion;
        Height = SliderHeight;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        // A transparent brush rather than no brush, so empty parts of the control still receive
        // pointer input.
        root.Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0, 0, 0, 0));
        Content = root;
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);

        lower.HorizontalAlignment = HorizontalAlignment.Left;
        higher.HorizontalAlignment = HorizontalAlignment.Right;
        root.Children.Add(lower);
        root.Children.Add(higher);
        root.Children.Add(canvas);
        canvas.Children.Add(track);
        canvas.Children.Add(done);

        var mark = new Border
        {
            Width = KnobWidth,
            Height = KnobHeight,
            CornerRadius = new CornerRadius(KnobHeight / 2),
            Background = Look.Text,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    Chevron("\uE76B"),
                    Chevron("\uE76C"),
                },
            },
        };
        // Sits 4 pixels outside the knob on each side, with a corner radius of (28 + 8) / 2 = 18,
        // so it keeps the knob's pill shape.
        ring = new()
        {
            Margin = new Thickness(-4),
            CornerRadius = new CornerRadius((KnobHeight + 8) / 2),
            BorderBrush = Look.Link,
            BorderThickness = new Thickness(2.5),
            Visibility = Visibility.Collapsed,
        };
        knob.Children.Add(Shadows.Under(mark, Look.TextColor, 14f, 10f, 2f, 0.5f));
        knob.Children.Add(mark);
        knob.Children.Add(ring);

        // Progress is now / 0.18, capped at 1, and eased; the callback returns true only while
        // progress is still below 1.
        slide = new(now =>
        {
            var progress = Math.Min(1, now / 0.18);
            Place(slideFrom + (slideTo - slideFrom) * Curves.EaseOut(progress));
            return progress < 1;
        });

        SizeChanged += (_, _) => Layout();
        PointerPressed += Pressed;
        PointerMoved += Moved;
        // Releases capture first, then snaps back to the chosen stop.
        PointerReleased += (_, e) =>
        {
            ReleasePointerCapture(e.Pointer);
            Settle();
        };
        // If capture loss follows a release, Settle has already cleared held and grab, so this
        // second call does nothing.
        PointerCaptureLost += (_, _) => Settle();
        KeyDown += Key;
        // The ring shows only for keyboard focus, not for focus taken by a click.
        GotFocus += (_, _) => ring.Visibility = FocusState == FocusState.Keyboard ? Visibility.Visible : Visibility.Collapsed;
        LostFocus += (_, _) => ring.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(this, "Servers, from lower cost to more secure");
        AutomationProperties.SetAutomationId(this, "first-run-servers-slider");
    }

    static FontIcon Chevron(string glyph)
    {
        var icon = StepLook.Glyph(glyph, 9, Look.Brush(global::Windows.UI.Color.FromArgb(178, 25, 25, 25)));
        icon.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
        return icon;
    }

    /// <summary>Shows the end labels and the stops, with
    /// <paramref name="chosen"/> as the current one.</summary>
    public void Show(string lowerWords, string higherWords, IReadOnlyList<string> stepWords, ServersStep chosen)
    {
        lower.Text = lowerWords;
        higher.Text = higherWords;
        // Compares the words themselves, so passing an equal list again keeps the existing dots
        // and words.
        var changed = !words.SequenceEqual(stepWords);
        if (changed)
        {
            words = stepWords;
            foreach (var dot in dots)
            {
                canvas.Children.Remove(dot);
            }

            foreach (var count in counts)
            {
                canvas.Children.Remove(count);
            }

            dots.Clear();
            counts.Clear();
            for (var index = 0; index < words.Count; index++)
            {
                var dot = new Ellipse { Width = Dot, Height = Dot };
                dots.Add(dot);
                canvas.Children.Add(dot);
                var count = Look.Words(words[index], 13, 20, Look.Muted);
                counts.Add(count);
                canvas.Children.Add(count);
            }

            // Removing and re-adding the knob makes it the last child, so it draws above the new
            // dots and words.
            canvas.Children.Remove(knob);
            canvas.Children.Add(knob);
        }

        var previous = step;
        step = chosen;
        // When the chosen step's index is past the end of the word list, the status is set to an
        // empty string.
        AutomationProperties.SetItemStatus(this, Index(chosen) < words.Count ? words[Index(chosen)] : "");
        // The first placement or a rebuilt set of stops goes through Layout, which puts the knob
        // in place without sliding.
        if (changed || double.IsNaN(knobAt))
        {
            Layout();
            return;
        }

        // During a press the knob follows the pointer, so Show only repaints and leaves the knob
        // where it is.
        if (previous != chosen && held is null)
        {
            SlideTo(X(Index(chosen)));
            return;
        }

        Paint();
    }

    static int Index(ServersStep step)
    {
        for (var index = 0; index < Steps.Count; index++)
        {
            if (Steps[index] == step)
            {
                return index;
            }
        }

        // A step missing from Steps is treated as the first stop.
        return 0;
    }

    /// <summary>Half the wider of the first and last words, at least 30, so
    /// those words fit centred over the track's ends.</summary>
    double Inset
    {
        // Measures at size 15, the size Paint gives the current word. For example, end words 50
        // and 70 wide give 35, and any two words both under 60 wide give 30.
        get
        {
            double widest = 0;
            foreach (var word in new string?[] { words.FirstOrDefault(), words.LastOrDefault() })
            {
                if (word is null)
                {
                    continue;
                }

                var probe = Look.Words(word, 15, 20, null, true);
                probe.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                widest = Math.Max(widest, Math.Ceiling(probe.DesiredSize.Width));
            }

            return Math.Max(30, widest / 2);
        }
    }

    /// <summary>
    /// Kept at least 1 so that X, Nearest and Clamp still work when the control is narrower than
    /// the two insets.
    /// </summary>
    double TrackWidth => Math.Max(1, ActualWidth - (2 * Inset));

    /// <summary>
    /// With 5 steps, an inset of 30 and a track 400 wide, index 2 sits at 30 + 400 * 2 / 4 = 230.
    /// </summary>
    double X(int index) => Inset + (TrackWidth * index / Math.Max(1, Steps.Count - 1));

    ServersStep Nearest(double x)
    {
        // Inverts X and rounds: with the same numbers, x = 140 gives (110 / 400) * 4 = 1.1, which
        // rounds to stop 1; the clamp handles points past either end.
        var index = (int)Math.Round((x - Inset) / TrackWidth * (Steps.Count - 1));
        return Steps[Math.Clamp(index, 0, Steps.Count - 1)];
    }

    double Clamp(double x) => Math.Clamp(x, Inset, Inset + TrackWidth);

    void Layout()
    {
        // Skipped until the control has a width; SizeChanged calls Layout again once it does.
        if (ActualWidth <= 0)
        {
            return;
        }

        Canvas.SetLeft(track, Inset);
        Canvas.SetTop(track, TrackY - (TrackHeight / 2));
        track.Width = TrackWidth;
        Canvas.SetTop(done, TrackY - (TrackHeight / 2));
        Canvas.SetLeft(done, Inset);
        Place(held ?? X(Index(step)));
    }

    void SlideTo(double x)
    {
        if (reduceMotion() || double.IsNaN(knobAt))
        {
            slide.Stop();
            Place(x);
            return;
        }

        // Slides from the knob's current position, so an interrupted slide carries on from
        // wherever the knob is.
        slideFrom = knobAt;
        slideTo = x;
        slide.Start();
    }

    void Place(double x)
    {
        knobAt = x;
        Canvas.SetLeft(knob, x - (KnobWidth / 2));
        Canvas.SetTop(knob, TrackY - (KnobHeight / 2));
        // The filled part runs from the track start to the knob centre, and is at least
        // TrackHeight wide, so at the first stop it shows as a round dot.
        done.Width = Math.Max(TrackHeight, x - Inset);
        Paint();
    }

    void Paint()
    {
        var current = Index(step);
        for (var index = 0; index < dots.Count; index++)
        {
            var dotX = X(index);
            // Dots at or left of the knob are lit; the 0.5 margin keeps the dot under the knob lit
            // despite rounding.
            dots[index].Fill = Look.Brush(dotX <= knobAt + 0.5 ? Look.White(0.62) : Look.Rgb(107, 107, 107));
            Canvas.SetLeft(dots[index], dotX - (Dot / 2));
            // 74 − 39 = 35 is the dot's top, which puts its centre at 40, on TrackY.
            Canvas.SetTop(dots[index], CountsY - 39);
            var count = counts[index];
            count.FontSize = index == current ? 15 : 13;
            count.FontWeight = index == current ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
            count.Foreground = index == current ? Look.Text : Look.Muted;
            // Measured after the font change, so the word is centred using its new width.
            count.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(count, dotX - (count.DesiredSize.Width / 2));
            Canvas.SetTop(count, CountsY - 10);
        }
    }

    void Pressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        Focus(FocusState.Pointer);
        CapturePointer(e.Pointer);
        var position = e.GetCurrentPoint(this).Position.X;
        // A press within half the knob's width of its centre counts as grabbing the knob.
        var onKnob = Math.Abs(position - knobAt) <= KnobWidth / 2;
        // Keeping the offset stops the knob from jumping under the pointer when grabbed; a press
        // on the track uses 0, so the knob centres on the pointer.
        grab = onKnob ? knobAt - position : 0;
        var x = Clamp(onKnob ? knobAt : position);
        held = x;
        if (onKnob)
        {
            Place(x);
        }
        else
        {
            SlideTo(x);
        }

        // Reports the nearest stop at once, but the knob stays at the held point until the press
        // ends.
        Choose(Nearest(x));
        e.Handled = true;
    }

    void Moved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (grab is not { } offset)
        {
            return;
        }

        var x = Clamp(e.GetCurrentPoint(this).Position.X + offset);
        held = x;
        // Stops any slide started by the press so it does not fight the pointer.
        slide.Stop();
        Place(x);
        Choose(Nearest(x));
    }

    void Settle()
    {
        if ((held ?? grab) is null)
        {
            return;
        }

        held = null;
        grab = null;
        // Returns to the step Show last set, which is the new pick only if the owner has already
        // called Show with it.
        SlideTo(X(Index(step)));
    }

    void Key(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        var current = Index(step);
        // At either end, or for any other key, the event is left unhandled so it can go on to
        // other handlers.
        if (e.Key == VirtualKey.Left && current > 0)
        {
            Choose(Steps[current - 1]);
        }
        else if (e.Key == VirtualKey.Right && current < Steps.Count - 1)
        {
            Choose(Steps[current + 1]);
        }
        else
        {
            return;
        }

        // Arrow keys show the ring even when focus came from a pointer.
        ring.Visibility = Visibility.Visible;
        e.Handled = true;
    }

    void Choose(ServersStep next)
    {
        // Moving within the range of the current stop fires no callback; because step changes only
        // in Show, moving to a new stop repeats the callback until Show is called.
        if (next == step)
        {
            return;
        }

        choose(next);
    }
}
