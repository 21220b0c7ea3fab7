using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Valberix.Windows.Pages.FirstRun;

// One wizard step's column: the mark, then the title and the line under it, then its own controls.
internal sealed class StepColumn : StackPanel
{
    private readonly ContentControl mark;
    private readonly StepTitle title;
    private readonly TextBlock detail;

    // The controls under the title.
    public StackPanel Controls { get; } = new()
    {
        Spacing = StepLook.Gap,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    // The mark shown above the title.
    public UIElement? Mark { get => mark.Content as UIElement; set => mark.Content = value; }

    public StepColumn(double width)
    {
        // The mark is only a picture, so keyboard focus passes it by.
        mark = new ContentControl
        {
            IsTabStop = false,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        title = new StepTitle();
        // The line under the title starts empty and collapsed, taking no room until Show hands it
        // words.
        detail = StepLook.Words("");
        Width = width;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        // This moves the title down by 3 and pulls the next piece up by 3, so the 22-high words
        // sit centred in a 28-high line without changing the column's height.
        title.Margin = new Thickness(0, (StepLook.TitleLine - StepLook.Title) / 2, 0, -(StepLook.TitleLine - StepLook.Title) / 2);
        detail.Margin = new Thickness(0, 6, 0, 0);
        detail.Visibility = Visibility.Collapsed;
        // 18 / 2 = 9 above the controls.
        Controls.Margin = new Thickness(0, StepLook.Gap / 2, 0, 0);
        Children.Add(mark);
        Children.Add(title);
        Children.Add(detail);
        Children.Add(Controls);
    }

    public void Show(string words, bool waits, string? line, bool reduceMotion)
    {
        title.Show(words, waits, reduceMotion);
        // Only null hides the line; an empty string leaves an empty block and its 6 top margin in
        // place.
        detail.Text = line ?? "";
        detail.Visibility = line is null ? Visibility.Collapsed : Visibility.Visible;
    }
}

// The title under a step's mark: a still line, or, while the step waits and motion is allowed, the same
// words with a shimmer of light moving across them.
internal sealed class StepTitle : Grid
{
    /// <summary>
    /// The still face and the shimmering face share one cell, and only one is ever visible.
    /// </summary>
    private readonly TextBlock still = StepLook.Words("", null, StepLook.Title, StepLook.TitleLine, true);
    private readonly Marks.ShimmerText moving = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };

    public StepTitle()
    {
        // Both faces share font, size, line height and weight so the words stay put when the faces
        // swap; keep them matched.
        still.FontFamily = Look.Display;
        TextBlock words = moving.Words;
        words.FontFamily = Look.Display;
        words.FontSize = StepLook.Title;
        words.LineHeight = StepLook.TitleLine;
        words.FontWeight = FontWeights.SemiBold;
        words.Foreground = Look.Muted;
        // The light sweeps in the normal text colour across words shown muted.
        moving.Light = Look.TextColor;
        Children.Add(still);
        Children.Add(moving);
        // Each step's title is a level-one heading, so screen readers can jump to it.
        AutomationProperties.SetHeadingLevel(this, AutomationHeadingLevel.Level1);
    }

    public void Show(string words, bool waits, bool reduceMotion)
    {
        // With reduced motion a waiting step shows the still face, which is muted to mark that it
        // waits.
        bool ticking = waits && !reduceMotion;
        still.Text = words;
        still.Foreground = waits ? Look.Muted : Look.Text;
        still.Visibility = ticking ? Visibility.Collapsed : Visibility.Visible;
        moving.Text = words;
        moving.Shimmer = ticking;
        moving.Visibility = ticking ? Visibility.Visible : Visibility.Collapsed;
        // The step is named by its words, whichever face shows them.
        AutomationProperties.SetName(this, words);
    }
}
