using System.ComponentModel;
using System.IO;
using System.Threading;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Windows.Fleet;
using Valberix.Windows.Navigation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using static System.Threading.Interlocked;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>The first-run room: a screen without chrome, with the back arrow in the room's own corner and a progress bar at its top. Escape backs, Enter takes what stands declared.</summary>
internal sealed class FirstRunHost : Grid {
    private readonly SetupStore store;
    private readonly Action<string> named;
    private readonly StepHost host;
    private readonly StepProgress progress = new();
    private readonly Button back;
    private readonly Grid room = new();
    private readonly ScrollViewer scroll;
    private readonly Func<SetupState?>? sample;
    private readonly global::Windows.UI.ViewManagement.UISettings settings = new();
    private IStepView? view;
    private SetupPage? shown;
    private string? namedAs;
    private DispatcherQueueTimer? poll;
    private int reading;
    private bool open;

    public FirstRunHost(SetupStore store, PcTailscale pc, TailscaleSetup tailscale, Action addThisPc, Action joinWithACode,
        DispatcherQueue queue, Action<string> named, nint window = 0, Func<CloudProvider, bool>? holds = null, Func<SetupState>? sample = null) {
        this.store = store;
        this.named = named;
        this.sample = sample;
        host = new StepHost {
            Store = store, Pc = pc, Tailscale = tailscale, AddThisPc = addThisPc, JoinWithACode = joinWithACode,
            ReduceMotion = () => !settings.AnimationsEnabled, Queue = queue, Window = window,
            Holds = holds ?? (_ => false),
        };
        Background = Look.CanvasBrush;
        // The room scrolls on its own, vertically only, and is never shorter than the view.
        scroll = new ScrollViewer {
            Content = room,
            HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsTabStop = false,
        };
        // Keeping the room at least as tall as the viewport lets the centred page sit in the
        // middle of the visible area.
        scroll.SizeChanged += (_, e) => room.MinHeight = e.NewSize.Height;
        Children.Add(scroll);
        // This local shadows the field, and the Escape closure captures it. Both name the same
        // button.
        var back = new Button {
            Style = StepControls.Plain,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(22, 20, 0, 0),
            Padding = new Thickness(6, 4, 8, 4),
            Content = new StackPanel {
                Orientation = Orientation.Horizontal, Spacing = 7,
                Children = { StepLook.Glyph("\uE76B", 12, Look.Muted), Look.Words("Back", 15, 20, Look.Muted, false, false) },
            },
        };
        this.back = back;
        AutomationProperties.SetName(back, "Back");
        AutomationProperties.SetAutomationId(back, "setup-back");
        back.Click += (_, _) => store.Back();
        Children.Add(back);
        progress.HorizontalAlignment = HorizontalAlignment.Right;
        progress.VerticalAlignment = VerticalAlignment.Top;
        progress.Margin = new Thickness(0, 25, 0, 0);
        Children.Add(progress);
        // Escape backs while the back arrow shows; Enter goes to the page's own answer.
        KeyboardAccelerators.Add(Key(global::Windows.System.VirtualKey.Escape, () => {
            if (back.Visibility != Visibility.Visible) return false;
            store.Back();
            return true;
        }));
        KeyboardAccelerators.Add(Key(global::Windows.System.VirtualKey.Enter, AnswerStanding));
        settings.AnimationsEnabledChanged += (_, _) => UiQueue.Enqueue(queue, Show);
        Loaded += (_, _) => {
            // The guard stops a second Loaded without an Unloaded between from subscribing to
            // Changed twice. After Close, a new Loaded opens the room again.
            if (open) return;
            open = true;
            store.Changed += Changed;
            // The PC is read once on load, since polling runs only on the Pc page.
            ReadPcAsync();
            Show();
        };
        Unloaded += (_, _) => Close();
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the redraw is queued onto it.
    /// </summary>
    private void Changed(object? sender, SetupState state) =>
        UiQueue.Enqueue(host.Queue, Show);

    /// <summary>Leave the room: stop listening, stop polling, let the page go and stop the Tailscale setup. The store keeps its state for the next time.</summary>
    public void Close() {
        if (!open) return;
        open = false;
        store.Changed -= Changed;
        poll?.Stop();
        view?.Left();
        view = null;
        // Clearing shown makes the next open build its page view afresh.
        shown = null;
        namedAs = null;
        host.Tailscale.Stop();
    }

    /// <summary>A key wired to one action: takes it if it acted, passes the key on if not.</summary>
    private static KeyboardAccelerator Key(global::Windows.System.VirtualKey key, Func<bool> act) {
        var accel = new KeyboardAccelerator { Key = key };
        accel.Invoked += (_, e) => e.Handled = act();
        return accel;
    }

    /// <summary>Enter answers what the page stands on, and nothing on screen answers nothing.</summary>
    private bool AnswerStanding() => view?.Enter() == true;

    private void Show() {
        if (!open) return;
        var sampled = sample?.Invoke();
        var s = sampled ?? store.State;
        // A sample, when given, stands in for the store: its own installs say whether the room is building.
        var building = sampled is null ? store.Runs : sampled.Install.Running || sampled.ManagerInstall.Running;
        var screen = sampled is null
            ? SetupScreens.Of(s, store.Runs, store.ShowsBuild)
            : SetupScreens.Of(s, building, false);
        // The page view is replaced only when the page changes, and the scroll goes back to the
        // top for the new one.
        if (s.Page != shown) {
            view?.Left();
            view = Routes.Step(s.Page)?.Invoke(host);
            room.Children.Clear();
            if (view is not null) {
                view.View.HorizontalAlignment = HorizontalAlignment.Center;
                view.View.VerticalAlignment = VerticalAlignment.Center;
                room.Children.Add(view.View);
            }
            shown = s.Page;
            scroll.ChangeView(null, 0, null, disableAnimation: true);
        }
        if (screen.Title != namedAs) {
            namedAs = screen.Title;
            named(screen.Title);
        }
        // Escape checks this visibility, so while building it cannot back out either.
        back.Visibility = screen.Back && !building ? Visibility.Visible : Visibility.Collapsed;
        progress.Show(screen.Progress);
        // The 56 of top padding keeps the room's content clear of the progress bar when one shows.
        room.Padding = new Thickness(0, screen.Progress is null ? 0 : 56, 0, 0);
        view?.Show(s, screen);
        Poll(s.Page == SetupPage.Network);
    }

    private void Poll(bool on) {
        if (!on) { poll?.Stop(); return; }
        if (poll is null) {
            poll = host.Queue.CreateTimer();
            poll.Interval = TimeSpan.FromSeconds(2);
            poll.IsRepeating = true;
            // The task is discarded because ReadPcAsync catches its expected failures itself.
            poll.OnTick(() => _ = ReadPcAsync());
        }
        if (!poll.IsRunning) poll.Start();
    }

    /// <summary>Reads this PC; a call while one is still in hand is dropped.</summary>
    private async Task ReadPcAsync() {
        // Exchange returns the old value, and 1 means a read is still in flight. With a 2 s poll
        // and a 10 s limit, up to four ticks can be dropped this way.
        if (Exchange(ref reading, 1) == 1) return;
        try {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Task.Run keeps any synchronous part of ReadAsync off the UI thread.
            var advice = await Task.Run(() => host.Pc.ReadAsync(limit.Token));
            // The room may have closed during the read. A late result is then dropped rather than
            // written into the store.
            if (open) store.ReadPc(advice, host.Pc.Installed);
        } catch (Exception e) when (e is OperationCanceledException or Win32Exception or IOException) {
        } finally {
            // The flag is reset in finally so that a failed or cancelled read does not block every
            // later one.
            Exchange(ref reading, 0);
        }
    }
}
