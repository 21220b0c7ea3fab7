using Valberix.Setup.FirstRun;
using Microsoft.UI.Xaml;

namespace Valberix.Windows.Pages.FirstRun;

// One wizard step's view, shown for the setup's state and screen.
internal interface IStepView
{
    FrameworkElement View { get; }

    /// <summary>
    /// Enter and Left have empty defaults, so a step overrides them only if it handles Enter or
    /// must tidy up when left.
    /// </summary>
    void Show(SetupState state, SetupScreen screen);

    // Whether the step took the Enter key itself.
    public bool Enter() => false;

    // Called when the step is left.
    public void Left()
    {
    }
}
