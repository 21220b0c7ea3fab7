/*
 * Drives the step that connects Tailscale: a Connect button, a sign-in hint, a retry link and a
 * warning, each shown only when the screen lists its id and no sign-in wait is running. Connect
 * runs host.Tailscale.ConnectAsync under a fresh cancellation source held in the press state,
 * which also blocks a second start. Left cancels that wait, stops Tailscale and freezes the page.
 * When a wait returns normally, a stop message goes to the store; otherwise the last shown state
 * is redrawn so the hidden controls can return.
 */
using Valberix.Setup.FirstRun;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Valberix.Windows.Pages.FirstRun;

internal sealed class NetworkPage : IStepView
{
    private readonly StepHost host;
    private readonly StepColumn column = new(StepLook.Width) { Mark = StepMarks.Network() };
    private readonly Button connect = StepControls.Primary("Connect Tailscale", "first-run-network-connect");
    private readonly TextBlock signIn = StepLook.Words("Sign in to Tailscale to continue.", Look.Muted, 15, 21, false);
    private readonly Button again = StepControls.Link("Open Tailscale again", "first-run-network-again");
    private readonly TextBlock warning = StepControls.Warning("");

    /// What the person did at the sign-in wait, and who owns the wait: the
    /// click that opened it, a Finish sweeping it away, or nothing. Nothing
    /// else about the network may change while it is running.
    private abstract record Press
    {
        public sealed record Idle : Press { public static readonly Idle Instance = new(); }
        public sealed record Running(CancellationTokenSource Cancel) : Press;
        public sealed record Left : Press { public static readonly Left Instance = new(); }
    }

    private Press press = Press.Idle.Instance;
    /// <summary>
    /// Last state and screen passed to Show, kept so Connect can redraw after its wait.
    /// </summary>
    private (SetupState, SetupScreen)? shown;
    private bool Busy => press is Press.Running;

    public NetworkPage(StepHost host)
    {
        this.host = host;
        column.Controls.Children.Add(connect);
        signIn.Margin = new Thickness(0, -5, 0, 0);
        column.Controls.Children.Add(signIn);
        column.Controls.Children.Add(again);
        column.Controls.Children.Add(warning);

        // Both buttons start the same sign-in wait.
        connect.Click += (_, _) => Connect();
        again.Click += (_, _) => Connect();
    }

    public FrameworkElement View => column;

    public void Show(SetupState state, SetupScreen screen)
    {
        // After Left the page ignores every further Show.
        if (press is Press.Left) return;
        shown = (state, screen);
        column.Show(screen.Title, screen.Waits, screen.Detail, host.ReduceMotion());

        // While a wait runs all three controls are hidden, whatever the screen lists.
        connect.Visibility = Busy || !screen.Controls.Any(c => c.Id == "first-run-network-connect") ? Visibility.Collapsed : Visibility.Visible;
        signIn.Visibility = Busy || !screen.Controls.Any(c => c.Id == "first-run-network-sign-in") ? Visibility.Collapsed : Visibility.Visible;
        again.Visibility = Busy || !screen.Controls.Any(c => c.Id == "first-run-network-again") ? Visibility.Collapsed : Visibility.Visible;

        warning.Text = screen.Warning ?? "";
        warning.Visibility = screen.Warning is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public bool Enter()
    {
        // Enter does nothing while busy or when the screen lacks the connect control, since both
        // hide the button.
        if (connect.Visibility != Visibility.Visible) return false;
        Connect();
        return true;
    }

    private async void Connect()
    {
        // A click during a wait, or any after Left, returns without starting another.
        if (press is not Press.Idle) return;
        var run = new Press.Running(new CancellationTokenSource());
        press = run;
        var cancel = run.Cancel.Token;
        host.Store.PressConnect();
        string? stop = null;
        var ended = false;
        try
        {
            stop = await host.Tailscale.ConnectAsync(cancel);
            // Only a normal return sets this; a cancellation leaves it false.
            ended = true;
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Resets only if press is still this run, so a Left set during the wait is kept; the
            // source is disposed on every exit.
            if (press == run) press = Press.Idle.Instance;
            run.Cancel.Dispose();
        }
        // Example: Left during the wait cancels the token, the caught OperationCanceledException
        // leaves ended false, and the method returns without touching the store.
        if (!ended || cancel.IsCancellationRequested || press is Press.Left) return;
        // A null result redraws the last screen so the controls hidden while busy can reappear.
        if (stop is not null) host.Store.NetworkStopped(stop);
        else if (shown is var (state, screen)) Show(state, screen);
    }

    /// Finish is taking the screen: the wait must stop here, not outlive it.
    public void Left()
    {
        if (press is Press.Running run) run.Cancel.Cancel();
        press = Press.Left.Instance;
        host.Tailscale.Stop();
    }
}
