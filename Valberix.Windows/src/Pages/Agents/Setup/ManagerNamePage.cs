using Valberix.Setup.Install;
using Valberix.Setup.Agents;
using Valberix.Setup.FirstRun;
using Valberix.Windows.Pages.FirstRun;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Valberix.Windows.Pages.Agents.Setup;

/// <summary>
/// The name screen of the first-run manager setup window: one Name box that
/// passes every keystroke to the setup, and a Continue button.
/// </summary>
internal sealed class ManagerNamePage
{
    private readonly ManagerSetup setup;
    private bool loaded;

    public StepField Field { get; } = new("Name", "agent-setup-name");

    public Button Next { get; } = StepControls.Primary("Continue", "agent-setup-name-continue");

    public ManagerNamePage(ManagerSetup setup)
    {
        this.setup = setup;
        // The first fill in Show also raises TextChanged, so the setup gets the same text back.
        Field.Box.TextChanged += (_, _) => setup.TypeName(Field.Box.Text);
        Next.Click += (_, _) => Enter();
    }

    /// <summary>The mark the form is saving under: the typed name's agent
    /// name, or the default when the name has none yet.</summary>
    public static string MarkOf(ManagerSetupView view)
        => ManagerName.AgentName(view.TypedName) ?? "manager";

    /// <summary>
    /// Shows the screen: the first time the typed name is filled in and the
    /// box takes focus; the box is marked when its control is, and Continue
    /// is there only while the screen carries it.
    /// </summary>
    public void Show(ManagerSetupView view, ManagerSetupScreen screen)
    {
        // Filling only on the first Show keeps later renders from overwriting what is typed or
        // moving the caret.
        if (!loaded)
        {
            loaded = true;
            Field.Box.Text = view.TypedName;
            Field.Box.SelectionStart = Field.Box.Text.Length;
            // Focus waits for Loaded. The handler stays attached, so each reload focuses the box
            // again.
            Field.Box.Loaded += (_, _) => Field.Box.Focus(FocusState.Programmatic);
        }

        // First throws if the screen has no name control, so every screen shown here must carry
        // one.
        Field.Wrong = screen.Controls.First(c => c.Id == "agent-setup-name").Marked;

        // While the screen carries no continue control the button is invisible
        // and inert, so the page holds exactly the controls the screen exports.
        bool chosen = screen.Controls.Any(c => c.Id == "agent-setup-name-continue");
        // Opacity 0 rather than Collapsed keeps the button's room, so the layout does not shift
        // when it appears.
        Next.Opacity = chosen ? 1 : 0;
        Next.IsHitTestVisible = chosen;
        Next.IsEnabled = chosen && !view.Busy;
        AutomationProperties.SetAccessibilityView(Next,
            chosen ? AccessibilityView.Content : AccessibilityView.Raw);
    }

    /// <summary>Continue: only when the typed name makes an agent name and
    /// the setup is not busy.</summary>
    public bool Enter()
    {
        // Checked again here because Enter is public and can be called without the button.
        if (ManagerName.AgentName(setup.View.TypedName) is null) { return false; }
        if (setup.View.Busy) { return false; }
        // Not awaited. True only means the name step was started.
        setup.TakeNameAsync(CancellationToken.None);
        return true;
    }
}
