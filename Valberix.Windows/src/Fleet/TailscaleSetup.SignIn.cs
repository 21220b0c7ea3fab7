using System.Diagnostics;

namespace Valberix.Windows.Fleet;

internal sealed partial class TailscaleSetup
{
    /// <summary>
    /// Signs this PC in: runs <c>tailscale up</c> and, when it hands off Tailscale's own sign-in
    /// page (<see cref="LoginLink"/>), opens that page and holds the console while the person signs
    /// in. A console that ends without a page and without success is run again after a pause. A
    /// later sign-in, <see cref="Stop"/> or <see cref="Dispose"/> ends this run.
    /// </summary>
    private async Task SignInAsync(CancellationToken cancel)
    {
        long run;
        Process? held;
        lock (gate)
        {
            if (phase is Phase.Disposed or Phase.Installing) return;
            run = ++runs;
            held = MoveLocked(new Phase.Starting(run));
        }
        held?.Dispose();

        while (Starts(run) && !cancel.IsCancellationRequested)
        {
            Process? console;
            try
            {
                console = Process.Start(new ProcessStartInfo(Cli(), "up")
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true,
                });
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException)
            {
                return;
            }
            if (console is null) return;
            if (!Watch(run, console))
            {
                Kill(console);
                console.Dispose();
                return;
            }

            var link = await LinkAsync(console, cancel);
            if (link is not null && Holds(console))
            {
                try { await global::Windows.System.Launcher.LaunchUriAsync(link); }
                catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException) { }
            }
            switch (Settle(run, console, running: link is not null))
            {
                case Settled.Held:
                    // The console waits for the sign-in to finish; its end lets it go.
                    _ = console.WaitForExitAsync(CancellationToken.None).ContinueWith(_ => Ended(console), TaskScheduler.Default);
                    return;
                case Settled.Left:
                    return;
            }
            var signedIn = HasEnded(console) && console.ExitCode == 0;
            console.Dispose();
            if (signedIn) return;
            await Pause(cancel);
        }
    }

    /// <summary>The sign-in page the console hands off on either stream, or null once it ends without one.</summary>
    private static async Task<Uri?> LinkAsync(Process console, CancellationToken cancel)
    {
        var found = new TaskCompletionSource<Uri?>(TaskCreationOptions.RunContinuationsAsynchronously);
        async Task Read(StreamReader reader)
        {
            try
            {
                while (await reader.ReadLineAsync(cancel) is { } line)
                    if (LoginLink(line) is { } address) { found.TrySetResult(address); return; }
            }
            catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException) { }
        }
        var both = Task.WhenAll(Read(console.StandardOutput), Read(console.StandardError));
        await Task.WhenAny(found.Task, both);
        return found.Task.IsCompleted ? found.Task.Result : null;
    }
}
