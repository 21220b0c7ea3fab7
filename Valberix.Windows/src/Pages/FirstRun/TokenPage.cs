/*
 * Draws the first-run cloud steps in one column and redraws only what has changed. Show derives a
 * TokenView from the setup state, sets the mark and width, and rebuilds the controls through Build
 * when NewViewAfter reports a new view. It then fills in the part for the current mode. Token
 * modes get step lines, a paste field that sends the token to the store, and a warning. Fleet and
 * list modes draw cards and a press that calls MakeFleet, and build mode hands off to BuildView.
 * ShowFleet and ShowList share the drawnFleet key, which each rebuild clears.
 */
using System.Linq;

using Valberix.Owner;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>The cloud pages: give a token, choose the servers, build. 460 wide for the token
/// and the list, 800 for the fleet, 700 while the build runs.</summary>
internal sealed class TokenPage : IStepView
{
    /// <summary>
    /// The host supplies the store that every press, tap and paste reports to, plus Holds and
    /// ReduceMotion.
    /// </summary>
    private readonly StepHost host;
    private readonly StepColumn column = new(width: StepLook.Width);
    private readonly BuildView build;
    private readonly FleetSelect hubSelect = new("first-run-fleet-hub");
    private readonly FleetSelect managersSelect = new("first-run-fleet-manager");
    private readonly ServerBoxes fleet = new();
    private readonly TextBlock warning = StepControls.Warning("");
    /// <summary>
    /// paste and press are set only while the current view draws them; Build clears both, and Enter
    /// relies on that to decide what Enter does.
    /// </summary>
    private PasteField? paste;
    private Button? press;
    private TokenView? view;
    /// <summary>
    /// Key of the last drawn fleet or list content; null makes the next ShowFleet or ShowList draw
    /// even if nothing changed.
    /// </summary>
    private string? drawnFleet;
    /// <summary>
    /// The last mark drawn, so the column's mark tile is replaced only when the view's mark
    /// changes.
    /// </summary>
    private StepMark? mark;

    public TokenPage(StepHost host)
    {
        this.host = host;
        build = new BuildView(host);
    }

    public FrameworkElement View => column;

    public void Show(SetupState state, SetupScreen screen)
    {
        TokenView shown = TokenView.Of(state);
        if (mark != shown.Mark)
        {
            // A provider logo gives a size 48 cloud tile; without a provider a quiet mark shows.
            column.Mark = shown.Provider is { } logo ? SetupParts.CloudTile(logo, 48) : SetupParts.QuietMark();
            mark = shown.Mark;
        }
        bool buildPage = shown.Mode == TokenMode.Build;
        // For example, fleet gives 800 and build 700, while token, managers token and list all
        // fall to 460.
        column.Width = shown.Mode switch { TokenMode.Fleet => 800, TokenMode.Build => 700, _ => 460 };
        // On the build page the waits come from the build view and the detail line is dropped.
        column.Show(screen.Title, buildPage ? build.Waits(state) : screen.Waits, line: buildPage ? null : screen.Detail, host.ReduceMotion());
        if (shown.NewViewAfter(view))
        {
            // Leaving the build page for another mode stops the build view's ticking; a
            // build-to-build change keeps it running.
            if (view?.Mode == TokenMode.Build && !buildPage) build.Tick(on: false);
            view = shown;
            // Clearing the key makes the freshly emptied column draw its cards below, even if
            // their content is unchanged.
            drawnFleet = null;
            Build(shown, screen);
        }
        switch (shown.Mode)
        {
            case TokenMode.Build: build.Show(state); break;
            case TokenMode.Fleet: ShowFleet(state, screen); break;
            case TokenMode.List: ShowList(state, screen); break;
            case TokenMode.Token or TokenMode.ManagersToken:
                // The warning TextBlock is kept across rebuilds; only its text and visibility
                // change, and it collapses when there is no warning.
                warning.Text = screen.Warning ?? "";
                warning.Visibility = screen.Warning is null ? Visibility.Collapsed : Visibility.Visible;
                break;
        }
    }

    private void Build(TokenView shown, SetupScreen screen)
    {
        // Rebuilding drops every child and both handles to the old paste field and press, so Enter
        // cannot reach controls that are no longer shown.
        column.Controls.Children.Clear();
        paste = null;
        press = null;
        switch (shown.Mode)
        {
            case TokenMode.List:
                break;
            case TokenMode.Fleet:
                // The card choosers clear and draw in ShowFleet.
                break;
            case TokenMode.Build:
                column.Controls.Children.Add(build.Boxes);
                break;
            case TokenMode.Token or TokenMode.ManagersToken:
            {
                // Only the first steps control and the first paste control on the screen are used.
                SetupControl? steps = screen.Controls.FirstOrDefault(c => c.Kind == SetupControlKind.Steps);
                SetupControl? input = screen.Controls.FirstOrDefault(c => c.Kind == SetupControlKind.Paste);
                if (steps?.Lines is { } lines)
                    column.Controls.Children.Add(SetupParts.Steps(lines, StepLook.FieldWidth, steps.Id));
                if (input is not null)
                {
                    bool managers = shown.Mode == TokenMode.ManagersToken;
                    // A token is accepted only at 20 or more characters with no space, so a
                    // 19-character string is refused. The managers flag, fixed when the field is
                    // built, picks which store call receives it.
                    paste = new PasteField(input.Words, input.Id, t => t.Length >= 20 && !t.Contains(' '),
                        token =>
                        {
                            if (!managers) host.Store.SendTokenAsync(token);
                            else host.Store.SendManagersTokenAsync(token);
                        });
                    column.Controls.Children.Add(paste.Field);
                    if (shown.Provider is { } provider) column.Controls.Children.Add(SetupParts.Guide(provider));
                }
                column.Controls.Children.Add(warning);
                break;
            }
        }
    }

    private void ShowFleet(SetupState state, SetupScreen screen)
    {
        string hubShown = ManagerName.Shown(state.ManagerName);
        string manager = ManagerName.AgentName(state.ManagerName) ?? "manager";
        // The cards are found by id, not by position; a missing manager control just leaves that
        // card out.
        SetupControl? hub = screen.Controls.FirstOrDefault(c => c.Id == "first-run-fleet-hub");
        SetupControl? managerControl = screen.Controls.FirstOrDefault(c => c.Id == "first-run-fleet-manager");
        string? presses = screen.Controls.FirstOrDefault(c => c.Id == "cloud-choice-press")?.Words;
        // Everything the card content depends on; the cards redraw only when it changes.
        string key = string.Join("|", state.ServersStep, manager, hubShown, hub?.Line, managerControl?.Line,
            presses, screen.Warning, state.Cloud?.Choices.Count, state.ManagersCloud?.Choices.Count);
        if (key == drawnFleet) return;
        drawnFleet = key;
        // Old panels are emptied before the column is cleared, except the shared ServerBoxes,
        // which is reused and redrawn by Draw.
        foreach (Panel stale in column.Controls.Children.OfType<Panel>())
            if (stale is not ServerBoxes) stale.Children.Clear();
        column.Controls.Children.Clear();
        // Without a hub card or a press, only the warning shows.
        if (hub is null || presses is null)
        {
            if (screen.Warning is not null) column.Controls.Children.Add(StepControls.Warning(screen.Warning));
            return;
        }
        // A hub box is added only when there is a cloud view, and a managers box only when both
        // the manager control and the managers cloud exist, so this list holds zero to two boxes.
        var boxes = new System.Collections.Generic.List<ServerBoxes.BoxChoice>();
        CloudStep.View? cloud = state.Cloud;
        if (cloud is not null)
        {
            hubSelect.Show("Your hub", hub.Line ?? "", FleetSelect.Of(cloud, host.Holds, host.Store.ChooseOffer, host.Store.HubAt));
            boxes.Add(new ServerBoxes.BoxChoice(hubSelect));
        }
        if (managerControl is not null && state.ManagersCloud is { } managers)
        {
            managersSelect.Show(managerControl.Words, managerControl.Line ?? "",
                FleetSelect.Of(managers, host.Holds, host.Store.ChooseManagersOffer, host.Store.ManagersAt));
            boxes.Add(new ServerBoxes.BoxChoice(managersSelect));
        }
        fleet.Draw(state.ServersStep, manager, hubShown, null, boxes);
        column.Controls.Children.Add(fleet);
        if (screen.Warning is not null) column.Controls.Children.Add(StepControls.Warning(screen.Warning));
        // The press is kept in its field so Enter can make the fleet as well.
        press = StepControls.Primary(presses, "cloud-choice-press");
        press.Click += (_, _) => host.Store.MakeFleet();
        column.Controls.Children.Add(press);
        AnotherProject(screen);
    }

    /// <summary>The cloud-choice kind: one row per listed server and a chosen new server
    /// under them; a press on a listed server chooses it, and the listed servers not chosen are dimmed.</summary>
    private void ShowList(SetupState state, SetupScreen screen)
    {
        // The key joins every control's id, words, line and mark plus the warning, so any change
        // of choice redraws the list.
        string key = string.Join("|", screen.Controls.Select(c => c.Id + c.Words + c.Line + c.Marked)) + screen.Warning;
        if (key == drawnFleet) return;
        drawnFleet = key;
        column.Controls.Children.Clear();
        SetupControl? serverCard = screen.Controls.FirstOrDefault(c => c.Id == "cloud-choice-new");
        if (serverCard is null)
        {
            if (screen.Warning is not null) column.Controls.Children.Add(StepControls.Warning(screen.Warning));
            return;
        }
        var rows = new System.Collections.Generic.List<SetupParts.Row>();
        // Every card except the new-server card counts as a listed server, in screen order.
        var servers = screen.Controls.Where(c => c.Kind == SetupControlKind.Card && c.Id != "cloud-choice-new").ToList();
        foreach (SetupControl server in servers)
            rows.Add(new SetupParts.Row(Radio(server.Marked), server.Words, server.Line, MinHeight: 56, Id: server.Id));
        // The new server row goes last. The dimming and the presses below rely on this order.
        rows.Add(new SetupParts.Row(Radio(serverCard.Marked), "New server", serverCard.Words, MinHeight: 56, Id: serverCard.Id));
        Border card = SetupParts.Card(rows);
        // Rows and servers are paired by position; Zip stops at the shorter list, so the trailing
        // new-server row gets no dimming and no tap.
        if (card.Child is StackPanel cards)
            foreach ((Grid row, SetupControl server) in cards.Children.OfType<Grid>().Zip(servers))
            {
                if (!server.Marked) row.Opacity = 0.45;
                // A fully transparent brush, rather than none, lets taps land anywhere on the row.
                row.Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0, 0, 0, 0));
                // The store gets the id without its cloud-choice- prefix, so cloud-choice-42 gives
                // 42.
                string id = server.Id["cloud-choice-".Length..];
                row.Tapped += (_, _) => host.Store.ChooseExisting(id);
            }
        column.Controls.Children.Add(card);
        if (screen.Warning is not null) column.Controls.Children.Add(StepControls.Warning(screen.Warning));
        // A missing press control gives a press with empty text rather than no press.
        string text = screen.Controls.FirstOrDefault(c => c.Id == "cloud-choice-press")?.Words ?? "";
        press = StepControls.Primary(text, "cloud-choice-press");
        press.Click += (_, _) => host.Store.MakeFleet();
        column.Controls.Children.Add(press);
        AnotherProject(screen);
    }

    /// <summary>Hetzner's link for servers in another project: its token is asked for anew.</summary>
    private void AnotherProject(SetupScreen screen)
    {
        // Nothing is added when the screen has no project link control.
        if (screen.Controls.FirstOrDefault(c => c.Id == "cloud-choice-project") is not { } project) return;
        Button link = StepControls.Link(project.Words, project.Id);
        link.Click += (_, _) => host.Store.AskAnotherProject();
        column.Controls.Children.Add(link);
    }

    // The radio tiles are a glyph each.
    private static string Radio(bool on) => char.ConvertFromUtf32(on ? 0xECCB : 0xECCA);

    /// <summary>
    /// Returns whether Enter was handled. Fleet and list modes make the fleet only once a press is
    /// drawn, and build mode defers to the build view. Otherwise the paste field decides, and with
    /// no paste field the result is false.
    /// </summary>
    public bool Enter()
    {
        if (view is { } shown)
            switch (shown.Mode)
            {
                case TokenMode.Fleet or TokenMode.List when press is not null:
                    host.Store.MakeFleet();
                    return true;
                case TokenMode.Build:
                    return build.Enter();
            }
        return paste?.Enter() == true;
    }

    /// <summary>
    /// Leaving the page stops the build view's ticking, whatever mode is showing.
    /// </summary>
    public void Left() => build.Tick(on: false);
}
