using Valberix.Install;
using Valberix.Windows.Fleet;
using Valberix.Windows.Navigation;
using Valberix.Windows.Update;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Valberix.Windows;

public partial class App : Application
{
    Window? window;
    Updater? updater;

    /// <summary>Where <see cref="Note"/> writes when the process is asked for a log; null when it is not.</summary>
    static readonly string? DebugLog = Proofs.Variable("VALBERIX_DEBUG_LOG");

    internal static void Note(string line)
    {
        // Without the variable this does nothing, and a failed write is swallowed so noting never
        // throws.
        if (DebugLog is null) return;
        try { System.IO.File.AppendAllText(DebugLog, line + Environment.NewLine); }
        catch (System.Exception) { }
    }

    /// <summary>
    /// The synchronization context the UI thread's continuations are posted through.
    /// </summary>
    readonly ExitSafeContext context;

    /// <summary>
    /// Where a failure of the store's dispose is reported.
    /// </summary>
    readonly System.Action<System.Exception> disposeFailed;

    public App()
    {
        // The queue is taken on the constructing thread; everything posted through the context
        // runs there.
        var queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        void thatTriesToTell(System.Exception e)
        {
            if (DebugLog is not null)
                Note(e.ToString());
            CrashReports.Ended("app", e, (who, line) => InstallFolder.ForUser().Log(who, line), CrashReports.End);
        }
        void thatTriesNotToDrop(System.Exception e)
        {
            CrashReports.Dropped("app", "a continuation", e, (who, line) => InstallFolder.ForUser().Log(who, line));
        }
        void thatTriesTodisposeFailed(System.Exception e)
        {
            CrashReports.Dropped("app", "the store's dispose", e, (who, line) => InstallFolder.ForUser().Log(who, line));
        }
        disposeFailed = thatTriesTodisposeFailed;
        QueueGuard.Fault = thatTriesToTell;
        QueueGuard.Note = Note;
        QueueGuard.Dropped = e =>
            CrashReports.Dropped("app", "a callback of the queue", e, (who, line) => InstallFolder.ForUser().Log(who, line));
        context = new ExitSafeContext(
            work =>
            {
                // This returns false once the queue no longer accepts work, which lets the context
                // report the work as dropped.
                bool accepted() => queue.TryEnqueue(() => work());
                return accepted();
            },
            Note, thatTriesToTell, thatTriesNotToDrop);
        // This replaces the context Main set on this thread, so continuations go through
        // ExitSafeContext from here on.
        SynchronizationContext.SetSynchronizationContext(context);
        // Once the queue starts shutting down, nothing more is posted to it.
        queue.ShutdownStarting += (_, _) =>
        {
            // The context and QueueGuard stop posting together; the window's own exit closes the
            // same pair (297).
            context.BeginExit();
            QueueGuard.BeginExit();
        };
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            if (DebugLog is not null)
                Note(e.Exception.ToString());
            CrashReports.Ended("app", e.Exception, (who, line) => InstallFolder.ForUser().Log(who, line), CrashReports.End);
        };
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // A build the release channel marks as ending before its first good start
        // logs that and exits at once.
        var mine = Updater.ThisInstall();
        // Only a build equal to EndsBeforeGoodStart stops here, with exit code 3 and before any
        // window or source exists.
        if (mine is { } install
            && ReleaseChannel.EndsBeforeGoodStart == install.Item2.Build)
        {
            install.Item1.Log("app", $"build {install.Item2.Build} ends before its first good start, as the proofs ask (the way back)");
            Environment.Exit(3);
        }

        // The app id is taken before the window is made.
        WindowsEntries.TakeAppId();

        // The fleet comes from the sample when asked for, else from the store.
        var store = StoreSource.FromProofs();
        IFleetSource source;
        try
        {
            // The sample is used only when the variable is exactly "1"; otherwise a store is
            // created only if FromProofs gave none.
            source = Proofs.Variable("VALBERIX_SAMPLE") == "1"
                ? new SampleSource()
                : store ?? (store = StoreSource.Create());
        }
        catch (Exception e)
        {
            // The failure is noted in the debug log and rethrown, so it still reaches the crash
            // handling.
            Note(e.ToString());
            throw;
        }

        // Whether this process is the relaunch after an update.
        var arguments = Environment.GetCommandLineArgs();
        // This is an ordinal prefix match, so a suffixed argument also counts, and the first such
        // argument is kept whole.
        var updated = arguments.FirstOrDefault(a => a.StartsWith("--after-update", StringComparison.Ordinal));

        try
        {
            window = new MainWindow(source, History.Asked(arguments),
                () =>
                {
                    context.BeginExit();
                    QueueGuard.BeginExit();
                },
                disposeFailed);
        }
        catch (Exception e)
        {
            Note(e.ToString());
            throw;
        }
        // A later start of the app hands its activation to this window.
        if (window is MainWindow main && main.DispatcherQueue is { } here)
            OneCopyGate.Hand(activation =>
                UiQueue.Enqueue(here, () => main.ActivatedAgain(activation)));
        if (mine is { } folder)
            updater = new Updater(folder.Item1, folder.Item2, source, window, updated is null ? null : updated);
        // After an update the window is shown without taking focus.
        if (updated is not null && updater is not null)
            Updater.ShowWithoutActivation(window);
        else
            window.Activate();
        // The store starts after the window is shown, so a slow or failed start never delays the
        // window.
        if (store is { } realized)
        {
            // The store is started, and the reason noted when it does not start.
            if (await realized.StartAsync() is { } why)
                Note($"the store did not start: {why}");
        }
    }
}

/// <summary>
/// The process's entry: decides whether this copy runs, then starts the application.
/// </summary>
public static class AppStart
{
    [DllImport("Microsoft.ui.xaml.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
    static extern void XamlCheckProcessRequirements();

    // Whether this copy runs is decided before the application starts.
    [STAThread]
    static int Main(string[] args)
    {
        // The XAML requirements check and the COM wrappers come before any WinRT object is made.
        XamlCheckProcessRequirements();
        WinRT.ComWrappersSupport.InitializeComWrappers();
        bool andContinues;
        try
        {
            andContinues = OneCopyGate.Decide(args);
        }
        catch (System.Exception e)
        {
            // When the decision fails, this copy goes on.
            OneCopyGate.Say($"the decision stopped at an error, and this start goes on: {e.GetType().Name}: {e.Message}");
            // A failed decision lets this copy run, so two copies may run rather than none.
            andContinues = true;
        }
        if (!andContinues)
            return 75;
        Application.Start(start =>
        {
            // Continuations get a dispatcher context before App exists; App's constructor replaces
            // it.
            SynchronizationContext.SetSynchronizationContext(
                new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            new App();
        });
        return 0;
    }
}
