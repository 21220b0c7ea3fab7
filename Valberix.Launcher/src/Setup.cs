using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Valberix.Core;
using Valberix.Install;

namespace Valberix.Launcher;

internal static class Setup
{
    /// <summary>
    /// The installer: the build is checked against its signed manifest,
    /// unpacked beside the install and moved into builds\. "current" names it
    /// when no build can run, "next" otherwise. Then the launcher is placed,
    /// the Start menu and uninstall entries are written, and a start follows.
    /// </summary>
    /// <returns>0 done · 1 Windows did not start what was asked ·
    /// 2 the build is not trusted, and nothing on this PC changed ·
    /// 3 the build was refused, or its folder could not be written</returns>
    public static int Run(Stream build, string[] args)
    {
        // Always this user's folder, wherever the setup runs from.
        InstallFolder folder = InstallFolder.ForUser();
        bool chooses = true;
        long? asked = null;
        long built;
        // The signed manifest that this setup carries.
        WindowsManifest signed;
        string? unpacking = null;
        // A setup installs under the launchers' gate; while a launcher waits
        // for a build's first good start, it installs nothing.
        using Mutex gate = new(false, "Local\\Valberix.Launcher");
        using EventWaitHandle waits = new(false, EventResetMode.ManualReset, "Local\\Valberix.Launcher.WaitsForAFirstStart");
        // When it passes, the gate is not held, and the finally below must not release it.
        chooses = Program.TakeOrPass(gate, waits) == Gate.Held;
        try
        {
            folder.Log("setup", "starts: " + Environment.ProcessPath
                + (chooses ? "" : "; a launcher waits for a new build's first good start, and this setup passes it"));
            try
            {
                // Checked before any folder is created, so a refusal with 2 leaves builds\ and the
                // pointers untouched.
                signed = SignedManifest(build);
            }
            catch (ReleaseUntrusted refusal)
            {
                folder.Log("setup", "refused: " + refusal.Message
                    + " This tester setup installs nothing, and nothing on this PC changed");
                CrashReports.TakeBack("setup", CrashReports.Windows, folder);
                return 2;
            }

            // An untrusted setup was refused above, so only a trusted one starts the launcher
            // while it passes.
            if (!chooses)
            {
                folder.Log("setup", "this setup installs nothing while that launcher waits, and only starts the launcher; a setup run after that build's first good start or end installs this build");
                return StartLauncher(folder, args);
            }

            Directory.CreateDirectory(folder.Builds);
            Directory.CreateDirectory(folder.Updates);
            // A new name for each run, under updates\; the finally removes it on every path, and a
            // launcher's cleanup removes what a killed setup left.
            string alongside = Path.Combine(folder.Updates, "setup-" + Guid.NewGuid().ToString("N"));
            try
            {
                string into = Path.Combine(alongside, "build");
                Directory.CreateDirectory(alongside);
                // Asked again before builds\ changes; a refusal at either point returns 3.
                string? onScreens = TesterMark.SetupRefusal(folder);
                if (onScreens != null) throw new BuildRefused(onScreens);
                BuildInfo info;
                {
                    // The build must be the one that the signed manifest names.
                    info = BuildUnpack.Unpack(build, into,
                        new BuildInfo(signed.Version, signed.Build, signed.Arch));
                    if (info.Arch != "arm64")
                        throw new BuildRefused($"it is a build for {info.Arch}, and this setup runs as arm64");
                    bool? tester = TesterMark.Read(into);
                    // A build.json with no tester mark (null) is refused, as is false.
                    if (tester != true) throw new BuildRefused("its build.json does not say \"tester\": true");
                    folder.Log("setup", $"build {info.Line}: unpacked; its size and SHA-256 are the ones of its manifest, which the tester key signed, and its build.json names that build and says \"tester\": true");
                }
                // Every path that leaves the try without setting this returns, so it is always set
                // below.
                built = info.Build;

                LaunchPlan.SetupKeep? keeps = LaunchPlan.SetupKeeps(folder, info.Build);
                if (keeps is LaunchPlan.SetupKeep keep)
                {
                    folder.Log("setup", $"build {info.Build} is not newer than the installed build or the one that"
                        + " waits for its first start, or it failed here: no build folder and no pointer changes");
                    // Nothing is moved, so the launcher to place comes from the plan and may be
                    // null.
                    asked = keep.Launcher;
                }
                else
                {
                    string? onDisk = TesterMark.SetupRefusal(folder);
                    if (onDisk != null) throw new BuildRefused(onDisk);
                    string folderOfThis = folder.BuildFolder(info.Build);
                    // A leftover folder of the same build is replaced, unless
                    // an app runs from it.
                    if (Directory.Exists(folderOfThis))
                    {
                        var running = Program.AppsIn(folderOfThis);
                        foreach (Process p in running) p.Dispose();
                        if (running.Count > 0)
                            throw new BuildRefused($"build {info.Build} runs from its folder, or a process whose file this setup"
                                + " cannot read runs, and this setup does not replace that folder under it");
                        // Set before each step, so that a refusal's log says what a failed delete
                        // or move left behind.
                        unpacking = $"the old builds\\{info.Build} is gone, or a part of it";
                        Directory.Delete(folderOfThis, recursive: true);
                    }
                    Directory.Move(into, folderOfThis);
                    unpacking = $"builds\\{info.Build} holds this build, and no pointer names it";
                    InstallFolder.PointerState state = folder.ReadState();
                    long? now = state.Pointers.Current;
                    // A folder without a current build that can run gets this
                    // one as current, unless it failed here; otherwise "next"
                    // names it.
                    if ((now is not long done || !File.Exists(folder.AppOf(done)))
                        && !state.Failed.Contains(info.Build))
                    {
                        folder.SetCurrent(info.Build);
                        folder.Log("setup", $"build {info.Build} is in builds\\{info.Build}, and it is current");
                    }
                    else
                    {
                        folder.SetNext(info.Build);
                        folder.Log("setup", state.Failed.Contains(info.Build)
                            ? $"build {info.Build} is in builds\\{info.Build}, and \"next\" names it, but it failed on this PC "
                              + $"before, so no start takes it; build {now} stays current"
                            : $"build {info.Build} is in builds\\{info.Build}, and it starts at the next start; "
                              + $"build {now} is current until its first good start");
                    }
                    asked = LaunchPlan.InstalledLauncher(folder);
                }
            }
            catch (Exception e) when (e is BuildRefused or IOException or UnauthorizedAccessException)
            {
                folder.Log("setup", "refused: " + e.Message + "; " + (unpacking ?? "nothing on this PC changed"));
                CrashReports.TakeBack("setup", CrashReports.Windows, folder);
                return 3;
            }
            finally
            {
                // Runs after success too: the build was moved out of it by then.
                Program.RemoveFolder(alongside);
            }

            if (asked is long taken)
            {
                if (folder.PlaceLauncher(taken))
                    folder.Log("setup", $"the launcher of build {taken} is at the top of the folder");
            }

            WindowsEntries.WriteStartMenuEntry(folder);
            {
                // The uninstall entry names the current build, or else the
                // build whose launcher was placed.
                BuildInfo? answer = (folder.Current ?? asked) is long pointed
                    ? BuildInfo.Read(folder.BuildFolder(pointed))
                    : null;
                if (answer != null) WindowsEntries.WriteUninstallEntry(folder, answer);
                folder.Log("setup", "the Start menu entry (" + WindowsEntries.StartMenuEntry
                    + ") and the entry of Windows' list of installed apps are written; "
                    + "no step asked for an administrator");
            }
        }
        finally
        {
            if (chooses) gate.ReleaseMutex();
        }

        // --no-start leaves nothing running.
        if (args.Contains("--no-start")) return 0;
        // The placed launcher is this build's, so the start runs here with no arguments. Otherwise
        // the placed launcher starts as its own process, and the setup's arguments decide only
        // --no-start.
        if (asked == built)
            return Start.Run(folder, [], "setup");
        if (asked is null)
            folder.Log("setup", "no build that a start goes to has its program, "
                + "so no launcher was placed: this setup starts the launcher that is at the top of the folder");
        return StartLauncher(folder, args, asked);
    }

    private static int StartLauncher(InstallFolder folder, string[] args, long? asked = null)
    {
        // Checked here as well, because the passing path calls this method directly.
        if (args.Contains("--no-start")) return 0;
        Process remote;
        try
        {
            remote = Process.Start(new ProcessStartInfo(folder.Launcher)
            {
                UseShellExecute = false, WorkingDirectory = folder.Root
            }) ?? throw new InvalidOperationException("no process");
        }
        // Windows did not start the launcher: 1, a start that did not work.
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            folder.Log("setup", "Windows did not start the launcher: " + e.Message);
            return 1;
        }
        using (remote)
        {
            Start.Front(folder, remote.Id, asked is long wanted ? $"the launcher of build {wanted}" : "the launcher", "setup");
        }
        return 0;
    }


    /// <summary>
    /// The signed manifest that this setup carries, checked with the tester
    /// keys; the arriving build must have the size and the SHA-256 that it
    /// names.
    /// </summary>
    /// <exception cref="ReleaseUntrusted">
    /// this setup carries no manifest, the manifest is too long, its
    /// signature fails, it holds the build, or the arriving build is not the
    /// one it names.
    /// </exception>
    private static WindowsManifest SignedManifest(Stream incoming)
    {
        using Stream? embedded = typeof(Program).Assembly
            .GetManifestResourceStream("manifest.json");
        if (embedded is null)
            throw new ReleaseUntrusted("This tester setup carries no signed manifest of its build.");
        // A signed manifest is a few kilobytes; a longer one is refused
        // before it is read.
        if (embedded.Length > 64 * 1024)
            throw new ReleaseUntrusted("This tester setup's manifest is too long to be one.");
        byte[] bytes = new byte[embedded.Length];
        // Throws when the stream gives fewer bytes than its length.
        embedded.ReadExactly(bytes);
        WindowsManifest manifest = TesterManifest.Check(bytes, TesterManifest.Keys,
            "https://platform.valberix.example", "arm64");
        if (manifest.Hold)
            throw new ReleaseUntrusted($"Its manifest says that build {manifest.Build} is held by us, and no PC takes a held build.");
        // Null means the build's size and SHA-256 match the manifest.
        string? refused = TesterMark.ZipRefusal(incoming, manifest.Size, manifest.Sha256);
        if (refused != null) throw new ReleaseUntrusted("Its build is not the one that its signed manifest names: " + refused + ".");
        return manifest;
    }
}
