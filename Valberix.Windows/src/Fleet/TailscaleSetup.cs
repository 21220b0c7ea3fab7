using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Valberix.Install;
using Valberix.Setup.Network;

namespace Valberix.Windows.Fleet;

/// <summary>
/// Puts Tailscale on this PC and signs it in. This is the one place in the app that runs an installer
/// handed to it over the network, so the installer is never run until Tailscale Inc.'s signature on it
/// has been checked. An answer that is not from Tailscale's own download server is refused, and so is
/// an installer that fails its check.
/// </summary>
internal sealed partial class TailscaleSetup : IDisposable
{
    /// <summary>Tailscale's own download server does not list an installer for this PC.</summary>
    public const string NoInstaller = "Tailscale's own download page did not give the installer.";

    public const string NotTailscales = "That download is not signed by Tailscale, so this PC did not open it. Nothing was installed.";

    /// <summary>Where the sign-in page lives. The app opens nothing at any other address.</summary>
    public const string SignInHost = "login.tailscale.com";

    private readonly PcTailscale probe;
    private readonly Func<HttpMessageHandler>? handler;
    private readonly string? downloads;
    private readonly object gate = new();

    private Phase phase = Idle;
    private long runs;

    public TailscaleSetup(
        PcTailscale tailscale,
        Func<HttpMessageHandler>? handler = null,
        string? downloads = null)
    {
        probe = tailscale;
        this.handler = handler;
        this.downloads = downloads;
    }

    public static string CannotDownload(string says) =>
        "Tailscale's installer could not be downloaded: " + says;

    public static string CannotOpen(string path) =>
        "This PC could not open " + path + ". Open it yourself to install Tailscale.";

    /// <summary>Windows Installer, taken from the system folder.</summary>
    private static string Msiexec => Path.Combine(Environment.SystemDirectory, "msiexec.exe");

    /// <summary>
    /// Installs Tailscale when the CLI is not there yet, then signs in. Returns why the install was
    /// refused, or null.
    /// </summary>
    public async Task<string?> ConnectAsync(CancellationToken cancel)
    {
        if (!probe.Installed)
        {
            var (refused, installed) = await InstallOnceAsync(cancel);
            // A null refusal with nothing installed covers cancellation, disposal and a nonzero
            // msiexec exit. Sign-in is skipped in all three, and the caller still gets null.
            if (refused != null || !installed) return refused;
        }

        await SignInAsync(cancel);
        return null;
    }

    /// <summary>
    /// Kills whatever console is running now and moves on to the next phase. A held console is
    /// returned rather than disposed, so the caller disposes it outside the lock.
    /// </summary>
    private Process? MoveLocked(Phase next)
    {
        Process? held = null;
        switch (phase)
        {
            case Phase.Holding h:
                // A held console belongs to this object, so it is killed and handed back for
                // disposal. A watched one is killed but not disposed here.
                Kill(h.Program);
                held = h.Program;
                break;
            case Phase.Watching w:
                Kill(w.Program);
                break;
        }
        phase = next;
        return held;
    }

    private async Task<(string? Refused, bool Installed)> InstallOnceAsync(CancellationToken cancel)
    {
        TaskCompletionSource<(string? Refused, bool Installed)>? mine = null;
        Process? held = null;
        Task<(string? Refused, bool Installed)> install;
        lock (gate)
        {
            if (phase is Phase.Disposed) return (null, false);
            if (phase is Phase.Installing i)
            {
                install = i.Install;
            }
            else
            {
                // Continuations run asynchronously, so SetResult does not run other waiters' code
                // inline on this thread.
                mine = new(TaskCreationOptions.RunContinuationsAsynchronously);
                install = mine.Task;
                held = MoveLocked(new Phase.Installing(install));
            }
        }
        // Disposed outside the lock so a slow handle release never holds the gate.
        held?.Dispose();

        // Cancelling a waiter only stops its wait; the running install goes on for its owner.
        if (mine == null)
        {
            // An install is already running: wait on it instead of starting a second installer.
            try { return await install.WaitAsync(cancel); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return (null, false); }
        }

        try
        {
            var done = await InstallAsync(cancel);
            // Back to Idle before the result is published, so a waiter that resumes and calls
            // again can start a new install.
            Installed(install);
            mine.SetResult(done);
            return done;
        }
        catch (Exception e)
        {
            Installed(install);
            mine.SetException(e);
            throw;
        }
    }

    private void Installed(Task<(string? Refused, bool Installed)> install)
    {
        // Clears only its own install. A later install or a disposal that happened meanwhile is
        // left as it is.
        lock (gate)
            if (phase is Phase.Installing i && i.Install == install) phase = Idle;
    }

    private bool Closed()
    {
        lock (gate) return phase is Phase.Disposed;
    }

    /// <summary>
    /// Downloads the MSI into a folder of its own, refuses it unless it is signed by Tailscale Inc.,
    /// and otherwise runs it. The download is held open read-only from the signature check until
    /// msiexec has finished, so nothing changes it in between.
    /// </summary>
    private async Task<(string? Refused, bool Installed)> InstallAsync(CancellationToken cancel)
    {
        var arch = PcNetwork.Arch(RuntimeInformation.OSArchitecture);
        if (arch == null) return (CannotDownload(NoInstaller), false);

        // A new handler is made per call and disposed with the client. There is no client timeout,
        // so only the token ends a request. The 1 MiB (1,048,576 bytes) cap limits the buffered
        // listing; the installer is streamed and not held by this cap.
        using var client = new HttpClient(
            (handler ?? ProviderHandler.Create).Invoke(),
            disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            MaxResponseContentBufferSize = 1024 * 1024,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Valberix (Windows)");

        PcNetwork.Installer installer;
        try
        {
            using var listing = await client.GetAsync(
                PcNetwork.Packages,
                HttpCompletionOption.ResponseContentRead,
                cancel);
            // Checked after redirects, so a listing served from any other host is refused.
            if (!FromTailscale(listing))
                return (CannotDownload(NoInstaller), false);

            var listed = await listing.Content.ReadAsStringAsync(cancel);
            var offered = PcNetwork.InstallerFor(arch, listed);
            if (offered == null) return (CannotDownload(NoInstaller), false);
            installer = offered;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return (null, false); }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            // An OperationCanceledException that the token did not cause lands here as a plain
            // download failure.
            return (CannotDownload(e.Message), false);
        }

        // A new GUID folder per attempt, so Remove deletes only this attempt's files.
        var folder = Path.Combine(downloads ?? AppFolders.Downloads, Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, installer.File);
        try
        {
            Directory.CreateDirectory(folder);
            using var answer = await client.GetAsync(
                installer.Address,
                HttpCompletionOption.ResponseHeadersRead,
                cancel);
            if (!FromTailscale(answer))
            {
                Remove(folder);
                return (CannotDownload(NoInstaller), false);
            }
            await using var from = await answer.Content.ReadAsStreamAsync(cancel);
            // CreateNew into a fresh folder fails rather than overwriting, so the file checked is
            // always the one this call wrote.
            await using var to = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await from.CopyToAsync(to, cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            Remove(folder);
            return (null, false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException
            or UnauthorizedAccessException or OperationCanceledException)
        {
            Remove(folder);
            return (CannotDownload(e.Message), false);
        }

        FileStream held;
        // Reopened read-only with FileShare.Read and kept open until msiexec exits, so no one can
        // write to or delete the file between the signature check and the install. Other readers,
        // msiexec among them, can still open it.
        try { held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Remove(folder);
            return (CannotDownload(e.Message), false);
        }

        bool signed;
        // Runs off the calling thread without the token; cancellation is checked once the result
        // is in. An IO, access or crypto error counts as unsigned.
        try { signed = await Task.Run(() => Publisher.SignedBy(held, "Tailscale Inc.", "CA"), CancellationToken.None); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
        { signed = false; }
        if (!signed || cancel.IsCancellationRequested || Closed())
        {
            held.Dispose();
            Remove(folder);
            // A signed file is only skipped because of cancellation or disposal, so no refusal is
            // reported.
            return (signed ? null : NotTailscales, false);
        }

        Process? install;
        try
        {
            // Run directly by full system path, and the path passed as a separate argument so
            // spaces in it stay intact.
            var start = new ProcessStartInfo(Msiexec) { UseShellExecute = false };
            foreach (var argument in new[] { "/i", path, "/passive", "/norestart" })
                start.ArgumentList.Add(argument);
            install = Process.Start(start);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            install = null;
        }
        // The folder is kept here because the message names the path for the user to open, and the
        // read lock is released first so they can.
        if (install == null)
        {
            held.Dispose();
            return (CannotOpen(path), false);
        }

        // Waits to the end no matter how this is cancelled: the installer is running by now.
        using (install)
        {
            await install.WaitForExitAsync(CancellationToken.None);
            held.Dispose();
            Remove(folder);
            var code = install.ExitCode;
            // msiexec exits with 3010 when the install succeeded but a restart is needed; both
            // codes count as installed.
            return (null, code == 0 || code == 3010);
        }
    }

    /// <summary>
    /// Only an OK answer from https://pkgs.tailscale.com counts. Redirects are followed, so the address
    /// checked is the one at the end of the chain.
    /// </summary>
    internal static bool FromTailscale(HttpResponseMessage answer)
    {
        if (answer.StatusCode != HttpStatusCode.OK) return false;
        var address = answer.RequestMessage?.RequestUri;
        return address is { Scheme: "https", Host: "pkgs.tailscale.com" };
    }

    private static void Remove(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private bool Starts(long run)
    {
        lock (gate) return phase is Phase.Starting g && g.Run == run;
    }

    private bool Watch(long run, Process process)
    {
        lock (gate)
        {
            if (phase is not Phase.Starting g || g.Run != run) return false;
            phase = new Phase.Watching(run, process);
            return true;
        }
    }

    /// <summary>
    /// Decides what becomes of a console whose wait has ended: <see cref="Settled.Left"/> when this run
    /// no longer watches it, <see cref="Settled.Held"/> when it is still running, and
    /// <see cref="Settled.Ended"/> otherwise.
    /// </summary>
    private Settled Settle(long run, Process process, bool running)
    {
        lock (gate)
        {
            // A stale run or a different process means another caller has taken over this console.
            if (phase is not Phase.Watching w || w.Run != run || w.Program != process) return Settled.Left;
            if (running && !HasEnded(process))
            {
                phase = new Phase.Holding(process);
                return Settled.Held;
            }
            // Back to Starting, so the same run may start its next console.
            phase = new Phase.Starting(run);
            return Settled.Ended;
        }
    }

    private void Ended(Process process)
    {
        lock (gate)
        {
            // Only a held console is let go here.
            if (phase is not Phase.Holding h || h.Program != process) return;
            phase = Idle;
        }
        // Disposing is fire-and-forget: a handle that never comes back must not hang the caller or be
        // needed for anything it does next.
        _ = Task.Run(process.Dispose);
    }

    /// <summary>Whether this exact console is the one being watched or held now.</summary>
    private bool Holds(Process process)
    {
        lock (gate)
            return (phase is Phase.Watching w && w.Program == process)
                || (phase is Phase.Holding h && h.Program == process);
    }

    private static async Task Pause(CancellationToken cancel)
    {
        // Cancellation just ends the pause early; the caller checks state itself.
        try { await Task.Delay(TimeSpan.FromSeconds(2), cancel); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The address tailscale handed off must be Tailscale's own sign-in page before this PC hands it to
    /// the browser's opener. The path after the host is not checked.
    /// </summary>
    internal static Uri? LoginLink(string line)
    {
        foreach (var word in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // A cheap ordinal prefix test before parsing each word.
            if (!word.StartsWith("https://", StringComparison.Ordinal)) continue;
            if (!Uri.TryCreate(word, UriKind.Absolute, out var address)) continue;
            if (address.Scheme != Uri.UriSchemeHttps) continue;
            // Uri.Host is lowercase and must match exactly, so another host or a subdomain is
            // refused.
            if (address.Host != SignInHost) continue;
            // Only port 443 is accepted, and a "user@" part before the host is refused.
            if (!address.IsDefaultPort || address.UserInfo.Length != 0) continue;
            return address;
        }
        return null;
    }

    /// <summary>
    /// Stops any sign-in console, a held one included, but leaves this object usable. Does nothing while
    /// installing or after disposal.
    /// </summary>
    public void Stop()
    {
        Process? held;
        lock (gate)
        {
            // An installer run is never killed by Stop; it runs to the end.
            if (phase is Phase.Disposed or Phase.Installing) return;
            held = MoveLocked(Idle);
        }
        held?.Dispose();
    }

    private static void Kill(Process process)
    {
        try { if (!process.HasExited) process.Kill(); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    private static bool HasEnded(Process process)
    {
        try { return process.HasExited; }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return true; }
    }

    public void Dispose()
    {
        Process? held;
        lock (gate)
        {
            if (phase is Phase.Disposed) return;
            // An install still running sees Closed() after its signature check and skips msiexec.
            // Installed() then leaves Disposed in place.
            held = MoveLocked(new Phase.Disposed());
        }
        held?.Dispose();
    }

    private static readonly Phase Idle = new Phase.Idle();

    private string Cli() => probe.Program();

    /// <summary>What this object is doing now.</summary>
    private abstract record Phase
    {
        private Phase()
        {
        }

        /// <summary>This object has been disposed.</summary>
        public sealed record Disposed : Phase;

        /// <summary>Nothing in progress.</summary>
        public sealed record Idle : Phase;

        public sealed record Installing(Task<(string? Refused, bool Installed)> Install) : Phase;
        /// <summary>
        /// A sign-in run between consoles.
        /// </summary>
        public sealed record Starting(long Run) : Phase;
        /// <summary>
        /// The console this run is waiting on.
        /// </summary>
        public sealed record Watching(long Run, Process Program) : Phase;
        /// <summary>
        /// A console still running after its run stopped waiting; this object owns and disposes it.
        /// </summary>
        public sealed record Holding(Process Program) : Phase;
    }

    /// <summary>The answers <see cref="Settle"/> can give.</summary>
    private enum Settled
    {
        /// <summary>Nothing to do for this run: it no longer watches the console.</summary>
        Left,
        Held,
        Ended,
    }
}
