using Valberix.Core;
using Valberix.Core.Members;
using Valberix.Windows.Marks;
using Valberix.Windows.Pages.FirstRun;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Valberix.Windows.Pages.Members;

/// <summary>
/// What a person sees when somebody sends them a link: one step at a time, centred on a scrolling page,
/// with a way back.
/// </summary>
internal sealed class MemberJoinFrame : Grid
{
    private readonly Grid room = new();
    private readonly ScrollViewer scroll;
    private readonly Button back;

    public event Action? Back;

    public MemberJoinFrame()
    {
        Background = Look.CanvasBrush;

        scroll = new ScrollViewer
        {
            Content = room,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Tab moves straight to the step's own controls rather than stopping on the scroller.
        scroll.IsTabStop = false;
        // The room is never shorter than the visible area, so a short step sits in the middle of
        // the window. A taller step makes the page scroll instead.
        scroll.SizeChanged += (_, e) => room.MinHeight = e.NewSize.Height;
        Children.Add(scroll);

        back = new Button
        {
            Style = StepControls.Plain,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(22, 20, 0, 0),
            Padding = new Thickness(6, 4, 8, 4),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { StepLook.Glyph("\uE76B", 12, Look.Muted), Look.Words("Back", 15, 20, Look.Muted) },
            },
        };
        AutomationProperties.SetName(back, "Back");
        back.Click += (_, _) => Back?.Invoke();
        // Added after the scroller, so the back button stays drawn above the scrolling step.
        Children.Add(back);

        // The way out is a key that means it.
        var back_via_escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
        // The key is marked handled so Escape goes no further once it has meant Back.
        back_via_escape.Invoked += (_, e) => { e.Handled = true; Back?.Invoke(); };
        KeyboardAccelerators.Add(back_via_escape);
    }

    /// <summary>
    /// Each step gets the page to itself, centred, with the page scrolled back to its top.
    /// </summary>
    public void Show(FrameworkElement step)
    {
        // A step already on the page is left as it is.
        if (room.Children.Count == 1 && ReferenceEquals(room.Children[0], step))
        {
            // Returning early keeps the person's scroll position when the same step is shown
            // again.
            return;
        }

        // Clearing releases the previous step from the room, so that step can be shown again
        // later.
        room.Children.Clear();

        step.HorizontalAlignment = HorizontalAlignment.Center;
        step.VerticalAlignment = VerticalAlignment.Center;
        room.Children.Add(step);
        // Scrolls to a vertical offset of 0 at once, with the animation disabled.
        scroll.ChangeView(null, 0, null, true);
    }
}
