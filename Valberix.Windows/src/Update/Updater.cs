using System.Diagnostics;
using System.IO.Compression;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Valberix.Core;
using Valberix.Install;
using Valberix.Windows.Fleet;

namespace Valberix.Windows.Update;

/// <summary>
/// The self-update of an installed build. It records the build's first good start (its window drew)
/// for the launcher; reads the release channel now and then; takes an offered build only when its
/// manifest is signed (<see cref="TesterManifest"/>), its download has the manifest's size and
/// SHA-256 (<see cref="TesterMark.ZipRefusal"/>), it unpacks as the build the manifest names, and
/// its own trust rule lets it in (<see cref="TesterMark.UpdateRefusal"/>); stages it as next; and,
/// once the window has been away a while and no write is on its way (<see cref="UpdateSwap"/>),
/// hands over to the launcher, which starts the staged build after this process ends.
/// </summary>
internal sealed class Updater
{
    /// <summary>How often the channel is read.</summary>
    static readonly TimeSpan ReadEvery = TimeSpan.FromHours(4);
    /// <summary>How long the window is away before a ready build takes over.</summary>
    static readonly TimeSpan AwayFor = TimeSpan.FromMinutes(10);
    /// <summary>How soon a swap held for a write is asked again.</summary>
    static readonly TimeSpan WriteWait = TimeSpan.FromSeconds(5);
    const string Who = "app";

    readonly InstallFolder folder;
    readonly BuildInfo build;
    readonly IFleetSource source;
    readonly Window window;
    readonly UpdateSwap swap = new();
    readonly DispatcherQueueTimer reads;
    readonly DispatcherQueueTimer checks;
    bool reading;
    string? said;

    /// <summary>This build and the install folder it runs from; null when it runs from no install (a developer's copy).</summary>
    public static (InstallFolder, BuildInfo)? ThisInstall()
    {
        var here = AppContext.BaseDirectory;
        return InstallFolder.Holding(here) is { } folder && BuildInfo.Read(here) is { } build ? (folder, build) : null;
    }

    public Updater(InstallFolder folder, BuildInfo build, IFleetSource source, Window window, string? afterUpdate)
    {
        this.folder = folder;
        this.build = build;
        this.source = source;
        this.window = window;
        if (afterUpdate is not null)
            folder.Log(Who, $"build {build.Line} started after an update ({afterUpdate})");
        // The first good start: the window's first frame has drawn.
        void drawn(object? sender, object e)
        {
            CompositionTarget.Rendering -= drawn;
            folder.FirstGoodStart(build, Who);
        }
        CompositionTarget.Rendering += drawn;

        var queue = window.DispatcherQueue;
        reads = queue.CreateTimer();
        reads.Interval = ReadEvery;
        UiQueue.OnTick(reads, () => _ = ReadAsync());
        reads.Start();
        checks = queue.CreateTimer();
        checks.IsRepeating = false;
        UiQueue.OnTick(checks, Check);
        window.Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated) swap.Away(DateTimeOffset.UtcNow);
            else swap.Here();
            Check();
        };
        window.Closed += (_, _) =>
        {
            swap.Close();
            reads.Stop();
            checks.Stop();
        };
        // A build staged before this start is still ready to take over.
        if (folder.Next is { } staged && staged != build.Build && !folder.Failed.Contains(staged)) swap.BuildReady(staged);
        _ = ReadAsync();
    }

    /// <summary>Shows the window without taking the focus: a start after an update is no start the person asked for.</summary>
    public static void ShowWithoutActivation(Window window) => window.AppWindow.Show(false);

    /// <summary>One reading of the channel; an offered build is taken and staged.</summary>
    async Task ReadAsync()
    {
        if (reading || swap.IsClosed) return;
        reading = true;
        try
        {
            using var http = BuildDownload.NewClient();
            var reading = await TesterManifest.ReadAsync(http, ReleaseChannel.Address, BuildInfo.ThisArch, TesterManifest.Keys,
                new InstalledBuild(build.Version, build.Build), Environment.OSVersion.Version);
            if (reading.Says != said) folder.Log(Who, "the channel: " + (said = reading.Says));
            if (!reading.Offered || reading.Manifest is not { } offer || offer.Build == build.Build) return;
            if (folder.Failed.Contains(offer.Build)) return;
            if (folder.Next != offer.Build && await Task.Run(() => Take(http, offer)) is { } why)
            {
                folder.Log(Who, $"build {offer.Build} is refused: {why}");
                return;
            }
            if (swap.BuildReady(offer.Build)) Check();
        }
        catch (Exception e) when (e is UpdateFailure or HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or BuildRefused)
        {
            folder.Log(Who, "no update: " + e.Message);
        }
        finally { reading = false; }
    }

    /// <summary>Downloads, checks, unpacks and stages an offered build as next; the refusal, or null when it is staged.</summary>
    string? Take(HttpMessageInvoker http, WindowsManifest offer)
    {
        var zip = BuildDownload.FetchAsync(http, offer, folder.Updates).GetAwaiter().GetResult();
        var attempt = Path.GetDirectoryName(zip)!;
        try
        {
            var into = Path.Combine(attempt, "build");
            using (var file = File.OpenRead(zip))
            {
                if (TesterMark.ZipRefusal(file, offer.Size, offer.Sha256) is { } refused) return refused;
                BuildUnpack.Unpack(file, into, new BuildInfo(offer.Version, offer.Build, offer.Arch));
            }
            if (TesterMark.UpdateRefusal(into, out var checkedFiles) is { } untrusted) return untrusted;
            var place = folder.BuildFolder(offer.Build);
            if (Directory.Exists(place)) Directory.Delete(place, recursive: true);
            Directory.CreateDirectory(folder.Builds);
            Directory.Move(into, place);
            folder.SetNext(offer.Build);
            folder.Log(Who, $"build {offer.Version} (build {offer.Build}) is staged as next: its manifest is signed, its download is the size and SHA-256 it names"
                + (checkedFiles > 0 ? $", and {checkedFiles} signed files were checked" : ", and it is a tester build"));
            return null;
        }
        finally
        {
            try { Directory.Delete(attempt, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Asks the swap where it stands and does what it says.</summary>
    void Check()
    {
        checks.Stop();
        var now = DateTimeOffset.UtcNow;
        switch (swap.Check(now, AwayFor, () => source.State.OutboxRequests.Any()))
        {
            case UpdateSwap.Step.WatchAway watch when watch.FirstTime:
                folder.Log(Who, $"build {watch.Build} is ready: it takes over once this window has been away {AwayFor.TotalMinutes:0} minutes");
                break;
            case UpdateSwap.Step.WaitFor wait:
                checks.Interval = wait.Left;
                checks.Start();
                break;
            case UpdateSwap.Step.HoldForWrite:
                checks.Interval = WriteWait;
                checks.Start();
                break;
            case UpdateSwap.Step.Swap go:
                Hand(go.Build, go.Away, now);
                break;
        }
    }

    /// <summary>Starts the launcher to wait for this process and start the staged build, then ends this copy.</summary>
    void Hand(long next, TimeSpan away, DateTimeOffset now)
    {
        try
        {
            var start = new ProcessStartInfo(folder.Launcher) { UseShellExecute = false, WorkingDirectory = folder.Root };
            start.ArgumentList.Add("--after");
            start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            start.ArgumentList.Add("--after-update");
            using var launcher = Process.Start(start) ?? throw new InvalidOperationException("Windows started no launcher");
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            folder.Log(Who, $"build {next} could not be handed to the launcher: {e.Message}");
            if (swap.SwapFailed(now)) Check();
            else folder.Log(Who, $"build {next} stops taking over here after {UpdateSwap.MostLauncherFailures} failed hand-overs");
            return;
        }
        folder.Log(Who, $"build {next} takes over: the window was away {away.TotalMinutes:0} minutes, and the launcher starts it once this copy ends");
        window.Close();
    }
}
