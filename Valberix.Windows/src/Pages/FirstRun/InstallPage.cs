/*
 * Shows the install and checking stages of first run, picking one layout from the setup state and
 * screen and rebuilding its controls only when that layout or its key changes. Show is the way in:
 * it sets the mark, the column's width and placement and its text, then either hands the work to
 * BuildView or calls Draw. Draw clears the column and builds the body for the token, stop,
 * network, checks or sign-in layout. Draw resets paste, again and onwards each time, so Enter acts
 * only on controls from the current drawing. Left stops the build view's ticking.
 */
using global::Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>
/// Every install moment, and checking: the machine being built, an install that stopped, the
/// network key beside its sign-in, the checks, and the sign-in to approve. The rest are one card
/// over a line.
/// </summary>
internal sealed class InstallPage : IStepView
{
    /// <summary>
    /// A one-character glyph built once from its code point, used as the mark on the sign-in rows
    /// in Approve.
    /// </summary>
    private static readonly string NetworkGlyph = char.ConvertFromUtf32(0xE774);

    private readonly StepHost host;
    private readonly BuildView build;
    private readonly StepColumn column = new(StepLook.Width);
    private readonly TextBlock warning = StepControls.Warning("");
    private PasteField? paste;
    private Button? again;
    private Action? onwards;
    /// <summary>
    /// The layout last shown. It stays null until the first Show, and until then Enter can only
    /// reach the paste field.
    /// </summary>
    private InstallMode? mode;
    /// <summary>
    /// What column.Controls currently holds: "Build" for the build boxes, otherwise the key from
    /// InstallModes.Key. It is cleared whenever the layout changes, so the next pass redraws.
    /// </summary>
    private string? drawn;

    /// <summary>The mark drawn, so changing step changes it — and a click does not.</summary>
    private StepMark? mark;
    /// <summary>
    /// The latest state. The sign-in action reads it when clicked, so the link it opens follows the
    /// newest state rather than the state at drawing time.
    /// </summary>
    private SetupState? shown;

    public InstallPage(StepHost host)
    {
        this.host = host;
        build = new BuildView(host);
    }

    public FrameworkElement View => column;

    public void Show(SetupState state, SetupScreen screen)
    {
        shown = state;
        var view = InstallModes.Of(state, screen);
        // Only the token layout with a known provider gets a provider mark; every other case uses
        // the quiet mark.
        var now = view == InstallMode.ManagersToken && state.ManagersToken is { } token
            ? StepMark.Of(token) : StepMark.Quiet;
        // The mark element is rebuilt only when the computed mark differs, so repeated Show calls
        // with the same mark keep the same element.
        if (mark != now)
        {
            column.Mark = now.Provider is { } provider ? SetupParts.CloudTile(provider, 48) : SetupParts.QuietMark();
            mark = now;
        }

        // Building has boxes — they want the width the welcome page gets; every other screen
        // fits the reading column. And the picture drops from the middle to somewhere above it.
        column.Width = view == InstallMode.Build ? BuildView.Width : StepLook.Width;
        // Raised layouts sit at the top with a 104 top and 40 bottom margin; the rest are centred
        // with no margin.
        var raised = view is InstallMode.Stop or InstallMode.Network
            or InstallMode.Checks or InstallMode.Approve;
        column.VerticalAlignment = raised ? VerticalAlignment.Top : VerticalAlignment.Center;
        column.Margin = new Thickness(0, raised ? 104 : 0, 0, raised ? 40 : 0);

        // While building, the waits come from the build view's reading of the state instead of
        // from the screen.
        column.Show(screen.Title, view == InstallMode.Build ? build.Waits(state) : screen.Waits,
            screen.Detail, host.ReduceMotion());

        // Leaving Build stops its ticking. Clearing drawn forces the new layout to draw even if
        // its key matches an older one.
        if (view != mode)
        {
            if (mode == InstallMode.Build)
            {
                build.Tick(false);
            }
            mode = view;
            drawn = null;
        }

        if (view == InstallMode.Build)
        {
            // The build boxes are added once per entry into Build, and later passes only refresh
            // them. The early return also skips the warning update.
            if (drawn == null)
            {
                column.Controls.Children.Clear();
                paste = null;
                again = null;
                onwards = null;
                column.Controls.Children.Add(build.Boxes);
                drawn = "Build";
            }
            build.Show(state);
            return;
        }

        // A redraw happens only when the key changes. An unchanged key keeps the existing paste
        // field, and whatever was typed into it, across refreshes.
        var key = InstallModes.Key(view, state, screen);
        if (key != drawn)
        {
            drawn = key;
            Draw(view, state, screen);
        }

        // The warning text is refreshed on every pass, even without a redraw. Stop and Network
        // never add this block; Network puts the warning into its row instead.
        warning.Text = screen.Warning ?? "";
        warning.Visibility = screen.Warning == null || view is InstallMode.Stop or InstallMode.Network
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Nulling paste, again and onwards here means Enter can only reach controls that this drawing
    /// creates.
    /// </summary>
    private void Draw(InstallMode view, SetupState state, SetupScreen screen)
    {
        column.Controls.Children.Clear();
        paste = null;
        again = null;
        onwards = null;
        switch (view)
        {
            case InstallMode.ManagersToken:
                // The steps list is optional; without a Steps control or its lines, the field
                // comes first.
                var steps = screen.Controls.FirstOrDefault(c => c.Kind == SetupControlKind.Steps);
                if (steps?.Lines != null)
                {
                    column.Controls.Children.Add(SetupParts.Steps(steps.Lines,
                        StepLook.FieldWidth, steps.Id));
                }
                // The token is accepted when it has at least 20 characters and no space, so "abc
                // def" is refused. Sending is fire-and-forget; its task is discarded.
                paste = new PasteField("Paste it here", "first-run-managers-token",
                    t => t.Length >= 20 && !t.Contains(' '),
                    token => _ = host.Store.SendManagersTokenAsync(token));
                column.Controls.Children.Add(paste.Field);
                if (state.ManagersToken is { } provider)
                {
                    column.Controls.Children.Add(SetupParts.Guide(provider));
                }
                // The warning goes last, below the field and the guide.
                column.Controls.Children.Add(warning);
                break;

            case InstallMode.Stop:
                column.Controls.Children.Add(Stop(state.Install));
                break;

            case InstallMode.Network:
                column.Controls.Children.Add(Network(state, screen));
                break;

            case InstallMode.Checks:
                column.Controls.Children.Add(Checks(state.Install.Checklist));
                // The open button appears only when the screen offers "first-run-open". Its line
                // is optional and may be null.
                if (screen.Controls.FirstOrDefault(c => c.Id == "first-run-open") is { } open)
                {
                    column.Controls.Children.Add(OpenApp(open, screen.Controls.FirstOrDefault(c => c.Id == "first-run-open-line")));
                }
                column.Controls.Children.Add(warning);
                break;

            case InstallMode.Approve:
                column.Controls.Children.Add(Approve(screen));
                column.Controls.Children.Add(warning);
                break;

            default:
                column.Controls.Children.Add(warning);
                break;
        }
    }

    // What was tried, step by step, and the stop itself with a way to try again.
    private StackPanel Stop(InstallView install)
    {
        // The tried steps card appears only when there is at least one step.
        var panel = new StackPanel { Width = 460, Spacing = 22, HorizontalAlignment = HorizontalAlignment.Center };
        if (install.Steps.Count > 0)
        {
            var tried = new StackPanel();
            tried.Children.Add(SetupParts.SectionTitle("Your hub"));
            tried.Children.Add(SetupParts.Card(install.Steps.Select(step =>
            {
                // Each state maps to a glyph, a word and a colour. Any other state gets the
                // waiting glyph and no word, so the row below gets no state label.
                var (mark, words, color) = step.State switch
                {
                    ProgressState.Done => (SetupParts.DoneGlyph, "Done", Look.Muted),
                    ProgressState.Failed => (SetupParts.FailedGlyph, "Failed", Look.Orange),
                    ProgressState.Waiting => (SetupParts.WaitingGlyph, "Waiting", Look.Muted),
                    _ => (SetupParts.WaitingGlyph, "", Look.Muted),
                };
                var state = Look.Words(words, 14, 20);
                state.Foreground = color;
                AutomationProperties.SetAutomationId(state, $"install-step-{step.Step}-state");
                return new SetupParts.Row(mark, step.Title, null, null,
                    words.Length == 0 ? null : state, false, null, 40,
                    $"install-step-{step.Step}");
            }), SetupParts.FormWidth));
            panel.Children.Add(tried);
        }

        // Kept in the field so that Enter in Stop retries just as a click does.
        again = StepControls.Primary("Try again", "install-again");
        again.Click += (_, _) => host.Store.InstallAgain();
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        actions.Children.Add(again);

        var card = SetupParts.Card(new[]
        {
            new SetupParts.Row(SetupParts.WarningGlyph, "The install stopped", null, install.Failure,
                Id: "install-stopped", TitleSize: 14, Tall: true),
        }, SetupParts.FormWidth);
        // The button row is placed inside the card's last grid. Two auto rows are added so row 1
        // exists; the actions sit under the failure text from column 1, spanning two columns. If
        // the card has another shape, no button shows, but again is still set, so Enter still
        // retries.
        if (card.Child is StackPanel row && row.Children.LastOrDefault() is Grid grid)
        {
            Grid.SetColumnSpan(actions, 2);
            Grid.SetColumn(actions, 1);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(actions, 1);
            grid.Children.Add(actions);
        }
        panel.Children.Add(card);
        return panel;
    }

    // Where the network stopped, and where the key comes from with a field to paste it.
    private StackPanel Network(SetupState state, SetupScreen screen)
    {
        var panel = new StackPanel { Spacing = 18 };
        if (screen.Controls.FirstOrDefault(c => c.Id == "install-network-row") is { } row)
        {
            panel.Children.Add(NetworkRow(row, screen.Warning));
        }

        // While the key is busy, no steps or field are drawn, and paste stays null.
        if (!state.Key.Busy)
        {
            panel.Children.Add(SetupParts.Steps(SetupScreens.KeySteps, StepLook.FieldWidth,
                "install-network-key-steps"));
            // Only text starting with the fixed prefix is accepted, compared case-sensitively.
            paste = new PasteField("Paste it here", "install-network-key",
                t => t.StartsWith("tskey-api-", StringComparison.Ordinal),
                token => _ = host.Store.SendKeyAsync(token));
            panel.Children.Add(paste.Field);
        }

        if (screen.Controls.FirstOrDefault(c => c.Id == "first-run-key-lines") is { } key)
        {
            var lines = new PolicyLinesBox();
            lines.Show(key);
            panel.Children.Add(lines.View);
        }

        // The retry button exists only when the screen asks for it. Otherwise again stays null and
        // Enter falls through to the paste field.
        if (screen.Controls.Any(c => c.Id == "install-again-key"))
        {
            again = StepControls.Primary("Install again", "install-again-key");
            again.Click += (_, _) => host.Store.InstallAgain();
            panel.Children.Add(again);
        }
        return panel;
    }

    // The row that says the server is not on the network, with its line and the warning under it.
    internal static Border NetworkRow(SetupControl row, string? warning) => SetupParts.Card(new[]
    {
        new SetupParts.Row(SetupParts.WarningGlyph, row.Words, row.Line, warning,
            Id: row.Id, TitleSize: 14, Tall: true),
    }, SetupParts.FormWidth);

    private StackPanel Checks(VerifyChecklist checklist)
    {
        // The header is a single-cell grid: the title and the right-aligned verdict overlap in one
        // row.
        var panel = new StackPanel { Width = 460, HorizontalAlignment = HorizontalAlignment.Center };
        var header = new Grid();
        header.Children.Add(SetupParts.SectionTitle("Checks"));
        // With no checks the verdict reads "Not checked", but its colour still follows IsReady.
        var verdict = Look.Words(
            checklist.Checks.Count == 0 ? "Not checked" : checklist.IsReady ? "Ready" : "Not ready",
            12, 16, checklist.IsReady ? Look.Green : Look.Orange);
        verdict.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetAutomationId(verdict, "verify-line");
        header.Children.Add(verdict);
        panel.Children.Add(header);
        panel.Children.Add(new TextBlock
        {
            Text = checklist.Summary, FontSize = 12, Foreground = Look.Muted,
            Margin = new Thickness(2, 0, 0, 8), TextWrapping = TextWrapping.Wrap,
        });

        panel.Children.Add(SetupParts.Card(checklist.Checks.Select(check =>
        {
            // Failed outranks Warned. A check that is neither failed nor warned reads "Ready" in
            // muted text.
            var note = Look.Words(check.Failed ? "Failed" : check.Warned ? "Warning" : "Ready",
                12, 16, check.Failed ? Look.Orange
                : check.Warned ? Look.Brush(global::Windows.UI.Color.FromArgb(255, 255, 214, 10))
                : Look.Muted);
            // The fix text is shown only for checks that did not pass.
            return new SetupParts.Row(check.Failed ? SetupParts.FailedGlyph
                : check.Warned ? SetupParts.WarningGlyph : SetupParts.DoneGlyph,
                check.Title, check.Says, check.Passed ? null : check.Fix,
                note, false, null, 40, "verify-" + check.Check, 14, true, 12);
        }), SetupParts.FormWidth));
        return panel;
    }

    // One button to open the app, with its line below it when there is one.
    private StackPanel OpenApp(SetupControl open, SetupControl? line)
    {
        var panel = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        var button = StepControls.Primary(open.Words, open.Id);
        button.Click += (_, _) => host.Store.OpenApp();
        panel.Children.Add(button);
        if (line != null)
        {
            panel.Children.Add(SetupParts.Quiet(line.Words, line.Id));
        }
        return panel;
    }

    // The sign-in. Where it stopped is said, and the row below it has the button that opens the address.
    private Border Approve(SetupScreen screen)
    {
        // Only row controls are used. The first becomes the stopped line with the warning glyph;
        // each later one gets the network glyph and the open button.
        var controls = screen.Controls.Where(c => c.Kind == SetupControlKind.Row).ToList();

        // The button's label is the first line of the last row, or "Open link" when that row has
        // no lines.
        var press = StepControls.Primary(
            controls.Last().Lines?.FirstOrDefault() ?? "Open link", "install-network-sign-in-open");
        // The sign-in address is looked up at run time: the install's sign-in comes first, then
        // the manager install's. With no address, nothing is launched.
        onwards = () =>
        {
            if (shown is { } now
                && (now.Install.NetworkSignIn ?? now.ManagerInstall.NetworkSignIn)?.Url is { } url)
            {
                _ = Launcher.LaunchUriAsync(url);
            }
        };
        press.Click += (_, _) => onwards?.Invoke();

        return SetupParts.Card(controls.Select((row, at) => at == 0
            ? new SetupParts.Row(SetupParts.WarningGlyph, row.Words,
                Id: row.Id, TitleSize: 14)
            : new SetupParts.Row(NetworkGlyph, row.Words, Id: row.Id,
                Accessory: press, MinHeight: 56, TitleSize: 14)), SetupParts.FormWidth);
    }

    /// <summary>
    /// Returns true when Enter was handled: the build view first, then retry, then the sign-in
    /// link, then the paste field.
    /// </summary>
    public bool Enter()
    {
        if (mode is { } view)
        {
            if (view == InstallMode.Build)
            {
                return build.Enter();
            }
            // Retry happens only when a retry control was drawn in this layout.
            if ((view == InstallMode.Network || view == InstallMode.Stop) && again != null)
            {
                host.Store.InstallAgain();
                return true;
            }
            if (view == InstallMode.Approve && onwards != null)
            {
                onwards();
                return true;
            }
        }
        // With no paste field, Enter is reported as not handled.
        return paste?.Enter() ?? false;
    }

    /// <summary>
    /// Leaving the page stops the build ticking, the same as switching away from Build in Show.
    /// </summary>
    public void Left() => build.Tick(false);
}
