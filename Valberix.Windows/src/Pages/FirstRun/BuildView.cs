using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BoxChoice = Valberix.Windows.Pages.FirstRun.ServerBoxes.BoxChoice;
using Valberix.Windows.Fleet;
using Valberix.Setup.Install;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>Building at last: the build lines, and the manager server's own choice beside them.</summary>
internal sealed class BuildView {
    public const double Width = 700;

    private readonly StepHost host;
    private readonly ServerBoxes boxes = new();
    private readonly FleetSelect managersSelect = new("first-run-build-manager");
    private readonly Button managersPress;
    private readonly Button moreLink;
    private readonly StackPanel moreSteps = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
    private DispatcherQueueTimer? clock;
    private string? drawn;
    private SetupState? state;
    private bool choiceOpen;

    public BuildView(StepHost host) {
        this.host = host;
        // The label starts empty; Show fills it with the manager's name.
        managersPress = StepControls.Primary("", "first-run-build-manager-press");
        managersPress.Click += (_, _) => host.Store.MakeManagersServerAgain();
        moreLink = StepControls.Link(SetupScreens.HetznerMore, "first-run-build-more");
        moreLink.Click += (_, _) => host.Store.ShowManagersMore();
        moreSteps.Children.Add(SetupParts.Steps(SetupScreens.HetznerMoreSteps, 270, null, null));
        var note = Look.Words("Hetzner answers by hand, in its business hours. An account younger than a month cannot ask yet.", 12, 16, Look.Muted, false, true);
        note.TextAlignment = TextAlignment.Center;
        note.MaxWidth = 270;
        moreSteps.Children.Add(note);
    }

    public FrameworkElement Boxes => boxes;

    /// <summary>Whether the build still keeps the operator here, the manager's open choice counted in.</summary>
    public bool Waits(SetupState s) => BuildRows.Waits(s, host.Store.ManagersChoiceOpen);

    public void Show(SetupState s) {
        state = s;
        choiceOpen = host.Store.ManagersChoiceOpen;
        var manager = ManagerName.Shown(s.ManagerName);
        var agent = ManagerName.AgentName(s.ManagerName) ?? "manager";
        var rows = BuildRows.Of(s, choiceOpen, DateTimeOffset.UtcNow);
        // A fleet failure is either an outright refusal or one provider's cloud refusal; only the message in hand is shown.
        var failure = choiceOpen ? (s.ManagersRefusal ?? s.ManagersCloud?.Failure) : null;
        // Hetzner's own allowance refusal — the account's ceiling, not a limit of ours — is the one it is true to.
        var limited = choiceOpen && s.ManagersFull.Contains(CloudProvider.Hetzner)
            && failure == new CloudException(CloudFailure.Full, CloudProvider.Hetzner).Message;
        IReadOnlyList<FleetSelect.Choice> ways = choiceOpen && s.ManagersCloud is { } c
            ? FleetSelect.Of(c, host.Holds, host.Store.ChooseManagersOffer, host.Store.ManagersAt)
            : [];
        // Everything that shapes the boxes goes into the key. The rows change with the clock and
        // are left out, so an unchanged key only refreshes the lines rather than redrawing the
        // boxes.
        var key = string.Join("|", s.ServersStep, agent, manager, choiceOpen, failure, limited, s.ManagersMoreShown, ways.Count, s.ManagersCloud?.Offer?.Key);
        if (key != drawn) {
            drawn = key;
            IReadOnlyList<BoxChoice>? panels = null;
            if (choiceOpen && s.ManagersCloud?.Offer is { } offer) {
                managersSelect.Show(SetupScreens.ManagersServer(manager), offer.Pick(null), ways);
                var words = SetupScreens.MakeManagersServer(manager);
                // The visible label changes only when the content is a Border holding a TextBlock.
                // The automation name is set either way.
                if (managersPress.Content is Border { Child: TextBlock label }) label.Text = words;
                AutomationProperties.SetName(managersPress, words);
                FrameworkElement? follow = limited ? (s.ManagersMoreShown ? moreSteps : moreLink) : null;
                // Only the second box carries a choice. The first slot stays null.
                panels = [null, new BoxChoice(managersSelect, failure, managersPress, follow)];
            }
            boxes.Draw(s.ServersStep, agent, manager, rows, panels);
        } else {
            boxes.Lines(rows);
        }
        // Every Show restarts the clock, so the row times keep moving while the view stands.
        Tick(true);
    }

    public void Tick(bool on) {
        // Stopping keeps the timer, and the next Tick(true) starts the same one again.
        if (!on) { clock?.Stop(); return; }
        if (clock is null) {
            clock = host.Queue.CreateTimer();
            clock.Interval = TimeSpan.FromSeconds(20);
            clock.IsRepeating = true;
            // The tick reads the fields when it fires, so it always redraws from the latest Show's
            // state and choice.
            clock.OnTick(() => { if (state is { } s) boxes.Lines(BuildRows.Of(s, choiceOpen, DateTimeOffset.UtcNow)); });
        }
        if (!clock.IsRunning) clock.Start();
    }

    /// <summary>Enter makes the manager server when an offer stands in the open choice. Nothing held answers nothing, so the keyboard's Enter can never mean what the mouse's would not.</summary>
    public bool Enter() {
        // This is the same condition under which Show puts the press button up, so Enter acts only
        // where that button stands.
        if (!choiceOpen || state?.ManagersCloud?.Offer is null) return false;
        host.Store.MakeManagersServerAgain();
        return true;
    }
}
