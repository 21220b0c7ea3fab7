/*
 * Hosts the manager setup flow as one page: a scrolling, centred step column, a top-left Back
 * button and a top progress strip, all redrawn from the setup's current view. Loading the page
 * opens it by starting the setup's run and subscribing to its changes, and unloading closes it and
 * undoes both. Each change is posted to the dispatcher queue and goes through Show, which maps the
 * view to a screen. Show rebuilds the controls through Draw only when the screen's shape string
 * differs from the last one drawn, and otherwise just refreshes live parts such as the steps bar.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Valberix.Owner.Reads;
using Valberix.Setup.Agents;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Windows.Fleet;
using Valberix.Windows.Pages.FirstRun;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Windows.UI.ViewManagement;

namespace Valberix.Windows.Pages.Agents.Setup;

/// <summary>
/// Shared state across calls: drawn and markOf cache the last shape and mark so repeated Shows skip
/// rebuilding, and onwards and paste decide what Enter does.
/// </summary>
internal sealed class ManagerSetupPage : Grid {
    private readonly ManagerSetup setup;
    private readonly DispatcherQueue queue;
    private readonly Action<string> named;
    private readonly Action changed;
    /// <summary>
    /// Sits over the scroll area at the top; Show pads the room by 56 whenever the screen has
    /// progress to show, so content starts below it.
    /// </summary>
    private readonly StepProgress progress = new();
    private readonly Grid room = new();
    private readonly StepColumn column = new(StepLook.Width);
    private readonly ScrollViewer scroll;
    private readonly Button back;
    private readonly List<Button> cardButtons = [];
    private readonly TextBlock warning = StepControls.Warning("");
    private readonly UISettings settings = new();
    private string? drawn;
    private string? markOf;
    private string? namedAs;
    private PasteField? paste;
    private (string Id, string Value)? pasteOf;
    private ManagerNamePage? namePage;
    private Action? onwards;
    private StepsBar? bar;
    /// <summary>
    /// Starts closed, so a Show before Loaded, or after Unloaded, draws nothing.
    /// </summary>
    private Life life = Life.Closed.Instance;

    public ManagerSetup Setup => setup;

    public ManagerSetupPage(ManagerSetup setup, DispatcherQueue queue, Action<string> named, Action changed) {
        this.setup = setup;
        this.queue = queue;
        this.named = named;
        this.changed = changed;
        Background = Look.CanvasBrush;
        scroll = new ScrollViewer {
            Content = room,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsTabStop = false
        };
        // Keeps the room at least as tall as the viewport, so the vertically centred column stays
        // centred when its content is short.
        scroll.SizeChanged += (_, e) => room.MinHeight = e.NewSize.Height;
        Children.Add(scroll);
        column.HorizontalAlignment = HorizontalAlignment.Center;
        column.VerticalAlignment = VerticalAlignment.Center;
        room.Children.Add(column);
        back = new Button {
            Style = StepControls.Plain,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(22, 20, 0, 0),
            Padding = new Thickness(6, 4, 8, 4),
            Visibility = Visibility.Collapsed,
            Content = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = {
                    StepLook.Glyph("\uE76B", 12, Look.Muted),
                    Look.Words("Back", 15, 20, Look.Muted)
                }
            }
        };
        AutomationProperties.SetName(back, "Back");
        AutomationProperties.SetAutomationId(back, "agent-setup-back");
        back.Click += (_, _) => Back();
        Children.Add(back);
        progress.HorizontalAlignment = HorizontalAlignment.Center;
        progress.VerticalAlignment = VerticalAlignment.Top;
        progress.Margin = new Thickness(0, 25, 0, 0);
        Children.Add(progress);
        AutomationProperties.SetAutomationId(this, "agent-setup");
        KeyboardAccelerators.Add(Enter());
        var escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escape.Invoked += (_, e) => {
            // Escape only acts while Back is shown, and otherwise leaves the key unhandled for
            // others to see.
            if (back.Visibility != Visibility.Visible) {
                return;
            }
            Back();
            e.Handled = true;
        };
        KeyboardAccelerators.Add(escape);
        Loaded += (_, _) => Open();
        Unloaded += (_, _) => Close();
    }

    private KeyboardAccelerator Enter() {
        var accelerator = new KeyboardAccelerator { Key = VirtualKey.Enter };
        accelerator.Invoked += (_, e) => {
            // A paste field gets Enter first; if it consumes the key, the current onwards action
            // does not run.
            if (paste?.Enter() ?? false) {
                e.Handled = true;
                return;
            }
            // With no onwards action, the key stays unhandled and can reach other accelerators.
            if (onwards == null) {
                return;
            }
            onwards();
            e.Handled = true;
        };
        return accelerator;
    }

    /// <summary>
    /// The server step goes back within itself; every other screen goes back to naming.
    /// </summary>
    private void Back() {
        if (setup.View.Page?.Kind == AgentSetupPage.Server && setup.Server is { } server) {
            server.Back();
        } else {
            setup.BackToName();
        }
    }

    /// <summary>
    /// True when the system turns animations off; it is passed to the column and the steps bar on
    /// every Show.
    /// </summary>
    private bool Reduced => !settings.AnimationsEnabled;

    /// <summary>
    /// True once open with no pending hold, either because the view was answered at open or because
    /// the one-second hold has run out.
    /// </summary>
    private bool Held => life is Life.Open { Hold: null };

    private void Open() {
        // Loaded can fire again without an Unloaded in between, and the guard stops a second run
        // and duplicate subscriptions.
        if (life is Life.Open) {
            return;
        }
        setup.Visit();
        setup.Changed += Changed;
        settings.AnimationsEnabledChanged += AnimationsChanged;
        DispatcherQueueTimer? hold = null;
        // When the view has no answer yet, the column stays collapsed for up to one second, until
        // the view is answered or this one-shot timer clears the hold.
        if (!setup.View.Answered) {
            hold = queue.CreateTimer();
            hold.Interval = TimeSpan.FromSeconds(1);
            hold.IsRepeating = false;
            hold.OnTick(() => {
                // The tick is ignored if the page has closed or reopened with a different timer
                // since, so a stale timer cannot clear a newer hold.
                if (life is not Life.Open held || held.Hold != hold) {
                    return;
                }
                hold.Stop();
                life = held with { Hold = null };
                Show();
            });
        }
        // Life is set before the timer starts and before Show runs, so both see the page as open
        // with this hold.
        life = new Life.Open(OwnedRun.Start(setup.RunAsync), hold);
        hold?.Start();
        Show();
    }

    public void Close() {
        if (life is not Life.Open open) {
            return;
        }
        // Life goes closed first, so any Show already queued on the dispatcher returns early.
        life = Life.Closed.Instance;
        setup.Changed -= Changed;
        settings.AnimationsEnabledChanged -= AnimationsChanged;
        open.Reads.End();
        open.Hold?.Stop();
        bar?.Rest();
    }

    /// <summary>
    /// Clearing the shape cache forces the next Show to redraw every control with the new animation
    /// setting.
    /// </summary>
    private void AnimationsChanged(UISettings sender, UISettingsAnimationsEnabledChangedEventArgs args) => UiQueue.Enqueue(queue, () => {
        drawn = null;
        Show();
    });

    /// <summary>
    /// Setup changes are posted to the dispatcher queue, so drawing runs on the UI thread; the
    /// owner's changed callback follows each redraw.
    /// </summary>
    private void Changed(object? sender, ManagerSetupView view) => UiQueue.Enqueue(queue, () => {
        Show();
        changed();
    });

    private void Show() {
        if (life is not Life.Open) {
            return;
        }
        var view = setup.View;
        var shown = ManagerSetupScreens.Of(view);
        progress.Show(shown.Progress);
        room.Padding = new Thickness(0, shown.Progress == null ? 0 : 56, 0, 0);
        // Local drawn is whether the column is visible; the cached shape is the field this.drawn.
        var drawn = shown.Drawn && (view.Answered || Held);
        column.Visibility = drawn ? Visibility.Visible : Visibility.Collapsed;
        back.Visibility = drawn && shown.Back ? Visibility.Visible : Visibility.Collapsed;
        // The owner's naming callback fires only when the title actually changes.
        if (shown.Title != namedAs) {
            namedAs = shown.Title;
            named(shown.Title);
        }
        if (!drawn) {
            return;
        }
        var isName = shown.Name == "name";
        // The mark key picks what sits above the title: the name's own mark, a provider logo, or
        // the agent's mark, which is 96 while making and 48 otherwise; it is rebuilt only when the
        // key changes.
        var mark = isName ? "name:" + ManagerNamePage.MarkOf(view)
            : shown.Logo is string logo ? "logo:" + logo
            : (shown.Making ? "making:" : "agent:") + view.Agent;
        if (mark != markOf) {
            markOf = mark;
            column.Mark = isName ? StepLook.AgentMark(ManagerNamePage.MarkOf(view), side: 72)
                : shown.Logo is string icon ? ProviderPage.Logo(icon, 48, 12)
                : StepLook.AgentMark(view.Agent, shown.Making ? 96 : 48);
        }
        column.Show(shown.Title, shown.Waits, shown.Detail, Reduced);
        // The shape is the screen name plus each control's kind, id, words, marked state and
        // lines, so a change in any of them redraws; the name screen always keys as "name" and
        // keeps its page.
        var shape = isName ? "name"
            : shown.Name + "|"
              + string.Join(",", shown.Controls.Select(c => c.Kind + c.Id + c.Words + c.Marked + string.Join("/", c.Lines ?? [])));
        if (shape != this.drawn) {
            this.drawn = shape;
            Draw(view, shown);
        } else if (bar != null) {
            // With an unchanged shape, only the live bar's position is pushed, which keeps the bar
            // and its animation in place.
            if (shown.Controls.FirstOrDefault(c => c.Kind == SetupControlKind.Bar) is { } live) {
                bar.Show(Part(live), Reduced);
            }
        }
        // Card buttons follow Busy on every Show, not only when drawn, so a redraw is not needed
        // to lock them.
        foreach (var button in cardButtons) {
            button.IsEnabled = !view.Busy;
        }
        if (isName) {
            namePage?.Show(view, shown);
        }
        warning.Text = shown.Warning ?? "";
        warning.Visibility = shown.Warning == null ? Visibility.Collapsed : Visibility.Visible;
        // A pending opening taken from the setup launches its link and copies its code, once per
        // take.
        if (setup.TakeOpening() is { } opening) {
            OpenSignIn(opening.Item1, opening.Item2);
        }
    }

    /// <summary>
    /// Reads the bar's line as a plain non-negative integer: "3" gives 3, while "-1", " 3" or "3.0"
    /// give null, since NumberStyles.None allows no sign, spaces or decimal point.
    /// </summary>
    private static int? Part(SetupControl bar) => int.TryParse(bar.Line, NumberStyles.None, CultureInfo.InvariantCulture, out var part) ? part : null;

    private void Draw(ManagerSetupView view, ManagerSetupScreen screen) {
        // The old bar is rested before it is dropped, so it stops its work before its controls
        // leave the tree.
        bar?.Rest();
        bar = null;
        // The previous paste field is kept aside so that a field with the same id and words can be
        // reused instead of rebuilt.
        var kept = paste;
        var keptOf = pasteOf;
        paste = null;
        pasteOf = null;
        onwards = null;
        column.Controls.Children.Clear();
        cardButtons.Clear();
        if (screen.Name == "name") {
            // The name page is built once and reused across redraws; Enter on that screen goes to
            // its own Enter.
            namePage ??= new ManagerNamePage(setup);
            column.Controls.Children.Add(namePage.Field);
            column.Controls.Children.Add(warning);
            column.Controls.Children.Add(namePage.Next);
            onwards = () => namePage.Enter();
            return;
        }
        // All cards go into one row at the top, ahead of every other control, whatever their order
        // in the screen.
        var cards = screen.Controls.Where(c => c.Kind == SetupControlKind.Card).ToList();
        if (cards.Count > 0) {
            column.Controls.Children.Add(Cards(cards, view.Busy));
        }
        foreach (var control in screen.Controls.Where(c => c.Kind != SetupControlKind.Card)) {
            switch (control.Kind) {
                case SetupControlKind.Bar:
                    bar = new StepsBar(control.Lines ?? []);
                    bar.Show(Part(control), Reduced);
                    column.Controls.Children.Add(bar);
                    break;
                case SetupControlKind.Steps:
                    column.Controls.Children.Add(SetupParts.Steps(control.Lines ?? [], StepLook.FieldWidth, control.Id, OpenSignIn));
                    break;
                case SetupControlKind.Paste:
                    // Each paste id brings its own check: a Tailscale key must start with
                    // "tskey-api-", a cloud token must be at least 20 characters with no space,
                    // and anything else must parse as a login code and is only taken while the
                    // setup takes codes.
                    paste = kept != null && keptOf is (var keptId, var keptWords) && keptId == control.Id && keptWords == control.Words
                        ? kept
                        : control.Id == "add-server-tailscale-key"
                        ? new PasteField(control.Words, control.Id, t => t.StartsWith("tskey-api-", StringComparison.Ordinal), key => _ = setup.Server?.SendKeyAsync(key))
                        : control.Id == "add-server-cloud-token"
                        ? new PasteField(control.Words, control.Id, t => t.Length >= 20 && !t.Contains(' '), token => _ = setup.Server?.SendTokenAsync(token))
                        : new PasteField(
                            control.Words,
                            control.Id,
                            text => MachineLogin.CodeOf(text) != null,
                            code => _ = setup.SendCodeAsync(code),
                            () => setup.TakesCode);
                    pasteOf = (control.Id, control.Words);
                    column.Controls.Children.Add(paste.Field);
                    break;
                case SetupControlKind.Code:
                    column.Controls.Children.Add(new CodeBox(control.Words, control.Id));
                    break;
                // The key's policy lines and the install's network row, as the first run's key and
                // install pages draw theirs; the warning stays below, where each Show renews it.
                case SetupControlKind.Muted when control.Id == "add-server-key-lines":
                    var lines = new PolicyLinesBox();
                    lines.Show(control);
                    column.Controls.Children.Add(lines.View);
                    break;
                case SetupControlKind.Muted or SetupControlKind.Row when control.Id == "install-network-row":
                    column.Controls.Children.Add(InstallPage.NetworkRow(control, null));
                    break;
                case SetupControlKind.Button:
                    var button = StepControls.Primary(control.Words, control.Id);
                    var id = control.Id;
                    // Each Button replaces onwards, so Enter presses the last button drawn. The server
                    // step's sign-in opens its link.
                    Action press = id == "install-network-sign-in"
                        ? () => { if (setup.Server?.Now.Install.NetworkSignIn is { } join) OpenSignIn(join.Url, null); }
                        : () => _ = setup.PressAsync(id);
                    onwards = press;
                    button.Click += (_, _) => press();
                    column.Controls.Children.Add(button);
                    break;
            }
        }
        // The warning goes just above the last retry button drawn, or at the end of the column
        // when there is none.
        var before = column.Controls.Children.IndexOf(column.Controls.Children.OfType<Button>()
            .LastOrDefault(b => AutomationProperties.GetAutomationId(b) is "agent-setup-install-again" or "agent-setup-share-again" or "agent-setup-again"));
        if (before >= 0) {
            column.Controls.Children.Insert(before, warning);
        } else {
            column.Controls.Children.Add(warning);
        }
    }

    private Grid Cards(IReadOnlyList<SetupControl> cards, bool busy) {
        var grid = new Grid { ColumnSpacing = 14 };
        // Each card gets its own equal-width column, so three cards split the row into thirds.
        for (var i = 0; i < cards.Count; i++) {
            var card = cards[i];
            // A provider's card names it after this prefix; the server step's cards are pressed by
            // their ids, with the first run's cloud glyphs: a cloud's tile, else the server's.
            var provider = card.Id.StartsWith("agent-setup-provider-", StringComparison.Ordinal) ? card.Id["agent-setup-provider-".Length..] : null;
            var cloud = card.Id.StartsWith("add-server-cloud-", StringComparison.Ordinal) ? CloudProviders.FromRaw(card.Id["add-server-cloud-".Length..]) : null;
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var button = StepControls.Card(
                StepControls.CardLine(provider is not null ? ProviderPage.Logo(provider, 28, 7)
                    : cloud is { } cloudProvider ? SetupParts.CloudTile(cloudProvider, 28) : SetupParts.ServerCardTile(), card.Words, card.Marked, card.Line),
                card.Words,
                card.Id);
            button.IsEnabled = !busy;
            cardButtons.Add(button);
            button.Click += (_, _) => _ = provider is null ? setup.PressAsync(card.Id) : setup.ChooseAsync(provider);
            Grid.SetColumn(button, i);
            grid.Children.Add(button);
        }
        return grid;
    }

    /// <summary>
    /// Does nothing without a sign-in link; otherwise it tells the setup the link was opened before
    /// launching it with the shown code.
    /// </summary>
    private void OpenSignIn() {
        var status = setup.View.SignIn;
        if (status?.Link is not { } link) {
            return;
        }
        setup.Opened();
        OpenSignIn(link, status.ShownCode);
    }

    /// <summary>
    /// The code goes on the clipboard before the browser opens, and the launch is not awaited.
    /// </summary>
    private static void OpenSignIn(Uri link, string? code) {
        if (code != null) {
            ClipboardText.Copy(code);
        }
        _ = Launcher.LaunchUriAsync(link);
    }

    /// <summary>
    /// Page lifetime: Closed is one shared instance, and Open owns the running reads, which Close
    /// ends, along with the optional hold timer.
    /// </summary>
    private abstract record Life {
        public sealed record Closed : Life {
            public static readonly Closed Instance = new();
        }

        public sealed record Open(OwnedRun Reads, DispatcherQueueTimer? Hold) : Life;
    }
}
