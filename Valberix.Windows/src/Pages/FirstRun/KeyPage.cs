/*
 * Builds the first-run step where a Tailscale API key is pasted: a column holding numbered steps,
 * a paste field, a box of policy lines to copy and a warning. Show reads the current SetupScreen
 * and shows or hides each part by whether the screen lists its control id. Pasted tokens go to the
 * store through SendKeyAsync, and Enter only acts while the paste field is showing.
 */
using Valberix.Setup.FirstRun;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;

#pragma warning disable CA1416
namespace Valberix.Windows.Pages.FirstRun;

internal sealed class KeyPage : IStepView
{
    private readonly StepHost host;
    private readonly StepColumn column = new(StepLook.Width) { Mark = StepMarks.Network() };
    private readonly StackPanel steps = SetupParts.Steps(SetupScreens.KeySteps, StepLook.FieldWidth, "first-run-key-steps");
    private readonly PasteField paste;
    private readonly PolicyLinesBox policy = new();
    private readonly TextBlock warning = StepControls.Warning("");

    public KeyPage(StepHost host)
    {
        this.host = host;
        // The third argument is true only for text starting with "tskey-api-" under ordinal,
        // case-sensitive comparison; the fourth hands a token to the store's SendKeyAsync.
        paste = new PasteField(
            "Paste it here",
            "first-run-tailscale-key",
            t => t.StartsWith("tskey-api-", StringComparison.Ordinal),
            token => host.Store.SendKeyAsync(token));
        column.Controls.Children.Add(steps);
        column.Controls.Children.Add(paste.Field);
        column.Controls.Children.Add(policy.View);
        column.Controls.Children.Add(warning);
    }

    public FrameworkElement View => column;

    public void Show(SetupState state, SetupScreen screen)
    {
        column.Show(screen.Title, screen.Waits, screen.Detail, host.ReduceMotion());
        var key = screen.Controls.Any(c => c.Id == "first-run-tailscale-key");
        // The steps list and the paste field share one visibility, both shown only when the screen
        // lists the key control.
        steps.Visibility = paste.Field.Visibility = key ? Visibility.Visible : Visibility.Collapsed;
        // FirstOrDefault gives null when the screen has no lines control, which collapses the
        // whole box.
        policy.Show(screen.Controls.FirstOrDefault(c => c.Id == "first-run-key-lines"));
        warning.Text = screen.Warning ?? "";
        warning.Visibility = screen.Warning is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A hidden field short-circuits to false without calling paste.Enter.
    /// </summary>
    public bool Enter() => paste.Field.Visibility == Visibility.Visible && paste.Enter();
}

/// The policy lines to copy, in a bordered monospace box with a note above
/// and a Copy button below. A successful copy turns the button to "Copied".
internal sealed class PolicyLinesBox
{
    public StackPanel View { get; } = new() { Spacing = 18 };
    private readonly TextBlock lines = Look.Words("", 13, 18, mono: true);
    private readonly TextBlock says = StepControls.Warning("");
    private readonly Button copy;
    /// <summary>
    /// Whether the lines now shown were copied; cleared whenever different lines arrive.
    /// </summary>
    private bool copied;

    public PolicyLinesBox()
    {
        lines.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        lines.IsTextSelectionEnabled = true;
        AutomationProperties.SetAutomationId(lines, "policy-lines");
        copy = StepControls.Primary("Copy", "policy-lines-copy");
        copy.Click += (_, _) => Copy();

        View.Children.Add(says);
        View.Children.Add(new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(4),
            Background = Look.CanvasBrush,
            BorderBrush = Look.Line,
            BorderThickness = new Thickness(0.5),
            Child = lines
        });
        View.Children.Add(copy);
    }

    public void Show(SetupControl? control)
    {
        View.Visibility = control is null ? Visibility.Collapsed : Visibility.Visible;
        // Returns early when the text is unchanged, so repeated Show calls keep a "Copied" label.
        // A null Line counts as "", so with empty lines the note is not updated either.
        if (control is null || lines.Text == (control.Line ?? "")) return;
        says.Text = control.Words; lines.Text = control.Line ?? "";
        copied = false; ShowCopy();
    }

    private void Copy()
    {
        // A failed copy leaves the label and flag as they were.
        if (!ClipboardText.Copy(lines.Text)) return;
        copied = true; ShowCopy();
    }

    private void ShowCopy()
    {
        var was = copied ? "Copied" : "Copy";
        // The label text changes only when the button content is a Border holding a TextBlock;
        // otherwise only the automation name changes.
        if (copy.Content is Border b && b.Child is TextBlock t) t.Text = was;
        AutomationProperties.SetName(copy, was);
    }
}
