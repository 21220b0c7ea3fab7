/*
 * Shows a sign-in code in large selectable text beside a Copy button. A click copies the code,
 * turns the button to "Copied", and restarts a one-shot two-second timer whose tick turns it back
 * to "Copy". The click handler, the timer and unloading all go through Say, so the visible label
 * and the accessible name always change together.
 */
using Valberix.Windows.Fleet;
using Valberix.Windows.Navigation;
using Valberix.Windows.Pages.FirstRun;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using GridLength = Microsoft.UI.Xaml.GridLength;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;

namespace Valberix.Windows.Pages.Agents.Setup;

/// <summary>
/// The sign-in code, readable at arm's length and copyable in one step.
/// </summary>
internal sealed class CodeBox : Grid
{
    private readonly Button copy;
    private readonly DispatcherQueueTimer back;

    public CodeBox(string code, string id)
    {
        Width = 380;
        HorizontalAlignment = HorizontalAlignment.Center;
        Padding = new Thickness(18, 12, 12, 12);
        CornerRadius = new CornerRadius(6);
        Background = Look.Brush(Look.White(.05));
        BorderBrush = Look.Line;
        BorderThickness = new Thickness(1);

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new TextBlock
        {
            Text = code,
            FontFamily = Look.Display,
            FontSize = 22,
            LineHeight = 28,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = 136,
            Foreground = Look.Text,
            IsTextSelectionEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(text, id);
        row.Children.Add(text);

        copy = SetupParts.Standard("Copy", id + "-copy");
        // The timer comes from the current thread's dispatcher queue, so the box must be built on
        // the UI thread; the tick then runs there too and can touch the button.
        back = DispatcherQueue.GetForCurrentThread().CreateTimer();
        back.Interval = TimeSpan.FromSeconds(2);
        back.IsRepeating = false;
        UiQueue.OnTick(back, () => Say("Copy"));
        copy.Click += (_, _) =>
        {
            // When the copy reports failure, the label and the timer are left as they are, so the
            // button never claims "Copied" for nothing.
            if (!ClipboardText.Copy(code, true)) { return; }
            Say("Copied");
            // Stop before Start restarts the count: a second click 1.5 s after the first keeps
            // "Copied" until 3.5 s instead of reverting at 2 s.
            back.Stop();
            back.Start();
        };
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        Children.Add(row);
        // Once the box is unloaded, no tick can fire, and a box that is shown again starts from
        // "Copy".
        Unloaded += (_, _) => { back.Stop(); Say("Copy"); };
    }

    /// <summary>Sets the copy button's words and its accessible name.</summary>
    private void Say(string words)
    {
        // Only a Border holding a TextBlock gets its visible text changed; any other content keeps
        // its text, and only the accessible name follows.
        if (copy.Content is Border { Child: TextBlock label }) { label.Text = words; }
        AutomationProperties.SetName(copy, words);
    }
}
