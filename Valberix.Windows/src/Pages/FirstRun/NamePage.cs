/*
 * Shows the step where the manager name is typed, under a mark drawn for the agent name derived
 * from it. Each keystroke goes to the store through TypeName, and Show then refreshes the mark,
 * the error state and whether Continue is offered. Both the Continue button and the Enter key go
 * through Enter, which advances with ChooseName only when the stored name yields an agent name.
 */
using Valberix.Setup.FirstRun;
using Valberix.Windows.Marks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Valberix.Windows.Pages.FirstRun;

internal sealed class NamePage : IStepView
{
    private readonly StepHost host;
    private readonly StepColumn column = new(StepLook.Width);
    private readonly StepField field = new("Name", "first-run-name");
    private readonly TextBlock label = StepLook.Words("Manager name", Look.Muted, 15, 21, false);
    private readonly Button next = StepControls.Primary("Continue", "first-run-name-continue");
    private AgentGlyph? mark;
    private string? markFor;
    /// <summary>
    /// Set on the first Show so the box is filled from state once; later Shows leave typed text
    /// alone.
    /// </summary>
    private bool loaded;

    public NamePage(StepHost host)
    {
        this.host = host;
        label.Width = 380;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.TextAlignment = TextAlignment.Left;
        label.Margin = new Thickness(0, 0, 0, -9);
        column.Controls.Children.Add(label);
        column.Controls.Children.Add(field);
        column.Controls.Children.Add(next);

        field.Box.TextChanged += (_, _) => host.Store.TypeName(field.Box.Text);
        next.Click += (_, _) => Enter();
    }

    public FrameworkElement View => column;

    public void Show(SetupState state, SetupScreen screen)
    {
        column.Show(screen.Title, screen.Waits, screen.Detail, host.ReduceMotion());
        if (!loaded)
        {
            loaded = true;
            // If this differs from the empty box it raises TextChanged, which echoes the name back
            // to the store through TypeName.
            field.Box.Text = state.ManagerName;
            // Puts the caret after the last character.
            field.Box.SelectionStart = field.Box.Text.Length;
            // Focus waits for the box's Loaded event, when it is in the visual tree.
            field.Box.Loaded += (_, _) => field.Box.Focus(FocusState.Programmatic);
        }
        // The mark tracks the derived agent name. Drawn once per name, then
        // just swapped in.
        var asked = Setup.Install.ManagerName.AgentName(state.ManagerName) ?? "manager";
        if (asked != markFor) { markFor = asked; mark = StepLook.AgentMark(asked, 72); column.Mark = mark; }
        // First throws if the screen lacks the "first-run-name" control, so each screen shown here
        // must include it.
        field.Wrong = screen.Controls.First(c => c.Id == "first-run-name").Marked;
        var allowed = screen.Controls.Any(c => c.Id == "first-run-name-continue");
        // Opacity 0 keeps Continue's layout space; disabling hit tests and input, plus the Raw
        // accessibility view, keep it out of clicks and screen readers.
        next.Opacity = allowed ? 1 : 0;
        next.IsHitTestVisible = next.IsEnabled = allowed;
        AutomationProperties.SetAccessibilityView(next, allowed ? AccessibilityView.Content : AccessibilityView.Raw);
    }

    public bool Enter()
    {
        // Reads the name from store state, not the box; a null agent name refuses the step and
        // returns false.
        if (Setup.Install.ManagerName.AgentName(host.Store.State.ManagerName) is null) return false;
        host.Store.ChooseName();
        return true;
    }
}
