using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Valberix.Core;
using Valberix.Install;

namespace Valberix.Launcher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] a)
    {
        string[] args = a;
        Assembly here = typeof(Program).Assembly;
        // Decided by the same resource that Run checks, so the crash report's part always matches
        // the path that Run takes.
        bool setup = here.GetManifestResourceInfo("build.zip") != null;
        // Every unhandled failure of a run goes into the crash report of its
        // part: the setup's or the launcher's.
        return CrashReports.First(
            setup ? "setup" : "launcher",
            () => Run(args));
    }

    /// <summary>
    /// A setup carries the build as a resource and installs it. The launcher
    /// runs on the install folder that it lies in.
    /// </summary>
    private static int Run(string[] a)
    {
        using Stream? build = typeof(Program).Assembly
            .GetManifestResourceStream("build.zip");
        if (build != null)
            return Setup.Run(build, a);

        // The launcher's own folder is the install, so a copied launcher works on the folder that
        // it lies in.
        InstallFolder here = new(Path.GetDirectoryName(Environment.ProcessPath)!);
        // Only the single argument "--uninstall" removes; with anything beside it, the arguments
        // go to a start.
        if (a is ["--uninstall"])
            return Removal.Run(here);
        return Start.Run(here, a, "launcher");
    }

    /// <summary>
    /// All the launchers of this folder run one after the other, so that only
    /// one build is ever chosen and started at a time. The mutex is per
    /// session.
    /// </summary>
    internal static void Take(Mutex gate)
    {
        // An AbandonedMutexException still gives this thread the mutex, so a launcher that died
        // holding the gate blocks no one, and the caller must still release it.
        try { gate.WaitOne(); }
        catch (AbandonedMutexException) { }
    }


    /// <summary>
    /// Takes the launch gate, unless the event says that a launcher waits for
    /// a build's first good start: then the caller passes and takes nothing.
    /// </summary>
    internal static Gate TakeOrPass(Mutex gate, EventWaitHandle waiting)
    {
        int which;
        // When both are signalled, WaitAny returns the lowest index, so a free gate wins over a
        // set event. Only an abandoned gate counts as taken.
        try { which = WaitHandle.WaitAny([gate, waiting]); }
        catch (AbandonedMutexException m) when (m.MutexIndex == 0) { which = 0; }

        // The event is set: a launcher waits for a build's first good start.
        if (which != 0) return Gate.BehindANewBuild;
        // The gate is held: an event left set without a waiter is cleared.
        waiting.Reset();
        // The caller owns the mutex now and must release it on this same thread.
        return Gate.Held;
    }

    /// <summary>
    /// The processes of the app that run from this install's builds\, and
    /// those whose file cannot be read. Another install's copy of the app is
    /// neither stopped nor counted.
    /// </summary>
    internal static List<Process> Apps(InstallFolder folder) => AppsIn(folder.Builds);

    /// <summary>
    /// The separator is added to the prefix, so a folder such as "builds2" beside it does not
    /// match. Paths compare case-insensitively, as on Windows.
    /// </summary>
    internal static List<Process> AppsIn(string builds)
    {
        List<Process> mine = [];
        // GetProcessesByName takes the name without ".exe".
        string name = Path.GetFileNameWithoutExtension("Valberix.App.exe");
        foreach (Process p in Process.GetProcessesByName(name))
        {
            string? file;
            // No access, or a process that ended in between: its file is
            // unknown, and it counts.
            try { file = p.MainModule?.FileName; }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            { file = null; }
            // An unknown file counts as this install's, so cleanup keeps its folders and removal
            // tries to stop it.
            if (file is null || file.StartsWith(builds + "\\",
                StringComparison.OrdinalIgnoreCase))
            {
                // Kept processes belong to the caller, who must dispose them.
                mine.Add(p);
                continue;
            }
            // A process of this name that runs from elsewhere is not kept.
            p.Dispose();
        }
        return mine;
    }

    /// <summary>
    /// Removes a folder when it is there; one that cannot go stays.
    /// </summary>
    internal static void RemoveFolder(string path)
    {
        // A locked or denied folder is left without a word; callers that need to know check
        // Directory.Exists afterwards.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    internal static void RemoveFile(string path)
    {
        // File.Delete does not throw for a file that is not there, so a missing file needs no
        // check.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

internal static class Start
{
    /// <summary>
    /// What a launcher does: it waits for the process that --after names,
    /// then chooses and starts a build under the launch gate. While another
    /// launcher waits for a build's first good start, it starts the build
    /// that the other one waits for and changes nothing.
    /// </summary>
    public static int Run(InstallFolder folder, string[] args, string errors)
    {
        // Everything but --after and its process id goes to the app.
        List<string> build = [];
        int? freedPid = null;
        for (int i = 0; i < args.Length; i++)
        {
            // "--after" counts only with a plain digit string after it (NumberStyles.None: no sign
            // or spaces). Otherwise it goes to the app as it is, and a repeated one keeps the last
            // id.
            if (args[i] == "--after" && i + 1 < args.Length
                && int.TryParse(args[i + 1], NumberStyles.None,
                    CultureInfo.InvariantCulture, out int pid))
            {
                freedPid = pid;
                i++;
            }
            else
                build.Add(args[i]);
        }

        // The wait comes before the gate, so a launcher that waits for an old app holds nothing.
        if (freedPid is int ended)
            WaitForEnd(ended);

        // The same name as in Removal and Setup; "Local\" keeps it to this session.
        Mutex gate = new(false, "Local\\Valberix.Launcher");
        try
        {
            // Set while a launcher waits for a build's first good start.
            EventWaitHandle settling = new(false, EventResetMode.ManualReset,
                "Local\\Valberix.Launcher.WaitsForAFirstStart");
            Gate what = Program.TakeOrPass(gate, settling);
            try
            {
                // A run that passes chooses nothing and holds no gate.
                if (what == Gate.BehindANewBuild)
                {
                    long? passesTo = LaunchPlan.PassesTo(folder);
                    folder.Log(errors, "another launcher waits for a new build's first good start: this start goes to build "
                        + (passesTo is long to ? InstallFolder.Number(to) : "(none)")
                        + " (the one that it waits for, not an older one), and changes nothing");
                    // Without the gate this start reads only the pointer of the build that is
                    // being tried, and writes nothing.
                    return StartCurrent(folder, passesTo, build, errors);
                }
                try
                {
                    // A start with --after follows the end of an app, so the check for copies that
                    // still run is skipped.
                    return Choose(folder, build, freedPid != null, errors);
                }
                finally
                {
                    // Reached only when the gate is held; the passing branch returns above without
                    // a release.
                    gate.ReleaseMutex();
                }
            }
            finally
            {
                settling.Dispose();
            }
        }
        finally
        {
            gate.Dispose();
        }
    }

    /// <summary>
    /// Waits for the end of the process that --after names. One that has
    /// ended already or cannot be opened is not waited for.
    /// </summary>
    private static void WaitForEnd(int pid)
    {
        try { using Process freed = Process.GetProcessById(pid); freed.WaitForExit(); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        { }
    }

    private static int Choose(InstallFolder folder, List<string> build, bool afterOrder, string errors)
    {
        // Cleanup comes before the pointers are read, and never removes what "current" or "next"
        // names.
        CleanUp(folder, errors);
        long? current = folder.Current;
        // A copy of the app that already runs on this user's store takes the
        // start over; a pending build then waits for the update's own restart.
        bool peersBehind = !afterOrder
            && OneCopy.GateHeld(OneCopy.UserStore);
        long? next = LaunchPlan.TriesNext(folder, peersBehind);
        if (next is long offer)
        {
            // A failed try falls back to the current build.
            if (TryNew(folder, offer, current, build, errors) != Tried.Failed)
                return 0;
        }
        else if (peersBehind && folder.Next is long deferredNext && deferredNext != current
            && !folder.Failed.Contains(deferredNext))
            folder.Log(errors, $"build {deferredNext} waits for the update's own restart: "
                + $"an app runs on this user's store, so this start goes to build {current}, "
                + "which hands it to that app");

        return StartCurrent(folder, current, build, errors);
    }

    /// <summary>
    /// Starts the build that this PC runs: a missing folder is a start that
    /// started nothing.
    /// </summary>
    private static int StartCurrent(InstallFolder folder, long? current, List<string> build, string errors)
    {
        if (current is long done && File.Exists(folder.AppOf(done)))
        {
            try
            {
                // The launcher does not wait for the app; disposing the Process object leaves the
                // app running.
                Launch(folder, done, build, errors).Dispose();
                folder.Log(errors, $"started build {done}");
                return 0;
            }
            // Windows did not start the app: 1 is a start that should have
            // worked and did not.
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                folder.Log(errors, $"Windows did not start build {done}: {e.Message}");
                return 1;
            }
        }
        folder.Log(errors, "no build to start: \"current\" names none, or its folder is gone");
        return 1;
    }

    /// <summary>
    /// One try of a build: its app is started, and the launcher waits until
    /// the app says that it started, or until it ends.
    /// </summary>
    private static Tried TryNew(InstallFolder folder, long id, long? current, List<string> build, string errors)
    {
        // Set while this launcher waits, so that other starts pass to this
        // build. Manual-reset: it stays set until the wait ends.
        using EventWaitHandle waits = new(false, EventResetMode.ManualReset, "Local\\Valberix.Launcher.WaitsForAFirstStart");
        using EventWaitHandle goodStart = new(false, EventResetMode.ManualReset, InstallFolder.GoodStartSignal(id));
        Process app;
        try
        {
            app = Launch(folder, id, build, errors);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            folder.Log(errors, $"Windows did not start build {id} ({e.Message}): it is kept as failed and not taken again");
            KeepFailed(folder, id, errors);
            return Tried.Failed;
        }
        using (app)
        {
            folder.Log(errors, $"started build {id}, which waits for its first good start"
                + (current is long c ? $"; build {c} is current" : ""));

            // The app's end or its signal, whichever comes first.
            using ProcessEnd end = new(app);
            // Set only once the app runs, and reset in the finally even when the wait throws, so
            // other starts never pass to a build that nobody waits for.
            waits.Set();
            int which;
            try { which = WaitHandle.WaitAny([end, goodStart]); }
            finally { waits.Reset(); }
            // The end has index 0 and wins a tie, so an app that made itself current and then
            // ended still counts as a good start.
            if (which == 1 || folder.Current == id)
            {
                folder.Log(errors, $"build {id} had its first good start");
                return Tried.GoodStart;
            }
            // ExitCode can be read only after the process has exited.
            app.WaitForExit();
            if (!LaunchPlan.Failed(false, app.ExitCode))
            {
                // A copy of the app that ended without failing gave its
                // start to a copy that already runs: the build is not failed.
                folder.Log(errors, $"build {id} gave this start to the copy of the app that"
                    + " runs and ended (exit code " + app.ExitCode
                    + "): it is not failed, and it waits for the update's"
                    + " own restart");
                return Tried.HandedOver;
            }
            folder.Log(errors, $"build {id} ended before its first good start (exit code {app.ExitCode}): it is kept as "
                + "failed and not taken again"
                + (current is long c2 ? $", and build {c2} starts again" : ""));
            KeepFailed(folder, id, errors);
            return Tried.Failed;
        }
    }

    /// <summary>Marks a build as failed; a failure to write that is logged.</summary>
    private static void KeepFailed(InstallFolder target, long build, string log)
    {
        try { target.MarkFailed(build); }
        catch (Exception io) when (io is IOException or UnauthorizedAccessException)
        { target.Log(log, $"build {build} could not be kept as failed: {io.Message}"); }
    }

    /// <summary>Runs the app of a build from its own folder.</summary>
    private static Process Launch(InstallFolder folder, long build, List<string> args, string log)
    {
        // Without the shell, ArgumentList quotes each argument, so arguments with spaces reach the
        // app whole.
        ProcessStartInfo start = new(folder.AppOf(build))
        {
            UseShellExecute = false,
            WorkingDirectory = folder.BuildFolder(build)
        };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        Process app = Process.Start(start) ?? throw new InvalidOperationException("no process");
        // A start with an argument that begins with "--after-update" still asks for the
        // foreground, but a refusal is not logged.
        Front(folder, app.Id, $"build {build}", log, allow: !args.Any(
            a => a.StartsWith("--after-update", StringComparison.Ordinal)));
        return app;
    }

    /// <summary>
    /// Gives a started process the right to come to the foreground. When
    /// Windows refuses, that is logged, unless <paramref name="allow"/> is
    /// false.
    /// </summary>
    internal static void Front(InstallFolder folder, int pid, string what, string log, bool allow = true)
    {
        if (!WindowsEntries.LetComeToFront(pid, out int error) && allow)
            folder.Log(log, $"Windows did not give {what} the right to come to the front (error {error}): its window opens "
                + "behind the window in front");
    }

    /// <summary>
    /// What a launcher clears away on its folder while no app of it runs:
    /// leftover update folders and the folders of builds that no pointer
    /// ("current" or "next") names.
    /// </summary>
    private static void CleanUp(InstallFolder folder, string log)
    {
        folder.TrimLog();
        if (!Directory.Exists(folder.Root)) return;
        // Half-written files go even while an app runs; only the folders below wait.
        folder.RemoveHalfWritten();
        // Nothing goes while an app of this install runs.
        List<Process> running = Program.Apps(folder);
        bool apps = running.Count > 0;
        // Only the count matters, so the processes are released at once.
        foreach (Process p in running) p.Dispose();
        if (apps) return;

        if (Directory.Exists(folder.Updates))
            foreach (string update in Directory.EnumerateDirectories(folder.Updates))
                Program.RemoveFolder(update);

        if (!Directory.Exists(folder.Builds)) return;
        // What stays is what a pointer names; with no pointer nothing goes.
        HashSet<long> keptIds = [];
        foreach (long? kept in new[] { folder.Current, folder.Next })
            if (kept is { } k) keptIds.Add(k);
        // With no pointer, every build folder would count as unnamed, so none goes.
        if (keptIds.Count == 0) return;
        foreach (string build in Directory.EnumerateDirectories(folder.Builds))
        {
            string name = Path.GetFileName(build);
            // A folder whose name is not a plain number cannot be named by a pointer and goes too.
            if (!long.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out long id)
                || !keptIds.Contains(id))
            {
                Program.RemoveFolder(build);
                // Said only when the folder is gone.
                if (!Directory.Exists(build)) folder.Log(log, "removed the folder of build " + name);
            }
        }
    }
}

internal static class Removal
{
    /// <summary>
    /// Removes an install: its running apps are stopped, the builds, updates,
    /// pointers and entries go. The folder must be this user's, or the one
    /// that the uninstall entry names.
    ///
    /// The launcher cannot delete itself while it runs, so a detached part
    /// waits for it to end and removes the launcher and the folder.
    /// </summary>
    public static int Run(InstallFolder folder)
    {
        // 2: the folder is neither this user's install nor the one the uninstall entry names, and
        // nothing is touched.
        if (!folder.Root.Equals(InstallFolder.ForUser().Root,
                StringComparison.OrdinalIgnoreCase)
            && !WindowsEntries.UninstallEntryIsOurs(folder))
            return 2;
        // Stopped once before the gate and again under it, because a launcher may start an app in
        // between. Running files cannot be deleted.
        EndApps(folder);
        string? script;
        ProcessStartInfo? detached;
        using (Mutex gate = new(false, "Local\\Valberix.Launcher"))
        {
            // Under the launch gate, so that no launcher starts a build while
            // it is removed.
            Program.Take(gate);
            try
            {
                EndApps(folder);
                WindowsEntries.Remove(folder);
                CrashReports.RemoveAll(CrashReports.Windows, folder);
                Program.RemoveFolder(folder.Builds);
                Program.RemoveFolder(folder.Updates);
                foreach (string file in new[] { "current", "previous", "next", "failed", "update.log" })
                    Program.RemoveFile(Path.Combine(folder.Root, file));
                folder.RemoveHalfWritten();
            }
            finally
            {
                gate.ReleaseMutex();
            }

            // The detached part waits for this launcher to end, then removes
            // the launcher and the folder when nothing else is in it.
            script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; "
                + $"Remove-Item -LiteralPath '{Quoted(folder.Launcher)}' -Force -ErrorAction SilentlyContinue; "
                + $"Remove-Item -LiteralPath '{Quoted(folder.Root)}' -ErrorAction SilentlyContinue";
            // Taken from the system folder by full path, not looked up on PATH.
            detached = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,
                "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            // -EncodedCommand reads Base64 of UTF-16LE, which Encoding.Unicode gives, so the
            // script needs no quoting on the command line.
            foreach (string a in new[] {
                "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden",
                "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
                detached.ArgumentList.Add(a);
        }
        // A start that Windows refused is an answer: 1.
        try { Process.Start(detached)?.Dispose(); }
        catch (Win32Exception) { return 1; }
        // 0 means the detached part was started, not that the launcher and the folder are gone.
        return 0;
    }

    /// <summary>
    /// Stops every running app of this install.
    /// </summary>
    private static void EndApps(InstallFolder folder)
    {
        // Each process is stopped, even when another one could not be.
        foreach (Process p in Program.Apps(folder))
        {
            using (p)
            {
                try
                {
                    p.Kill();
                    // Waits until the process has ended, so its files are free before the folders
                    // are deleted.
                    p.WaitForExit();
                }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException)
                {
                    // was not running
                }
            }
        }
    }

    /// <summary>
    /// The path made safe inside the quotes of a powershell literal: every
    /// quote is doubled, also the typographic ones that powershell reads as
    /// quotes.
    /// </summary>
    private static string Quoted(string path) => path.Replace("'", "''")
        .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
        .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");
}
