namespace Valberix.Install;

/// <summary>The launcher's decisions about which build a start hands over to, each made from one read of the install folder's
/// pointers and failed list (<see cref="InstallFolder.ReadState"/>).</summary>
public static class LaunchPlan
{
    /// <summary>The staged build a start should try, when the app is not running: <c>next</c> when it differs from
    /// <c>current</c>, has not failed and is installed; otherwise none.</summary>
    public static long? TriesNext(InstallFolder folder, bool appRuns)
    {
        // While the app runs, no staged build is tried and the folder is not read.
        if (appRuns) return null;
        var store = folder.ReadState();
        // next equal to current means nothing newer is staged. The app must exist in its build
        // folder as well.
        return store.Pointers.Next is { } queued && queued != store.Pointers.Current && !store.Failed.Contains(queued)
            && File.Exists(folder.AppOf(queued)) ? queued : null;
    }

    /// <summary>The build this start hands over to: the queued build when it can be handed to, else <c>current</c>.</summary>
    public static long? PassesTo(InstallFolder folder) => PassesTo(folder, folder.ReadState());

    /// <summary>The queued build when it differs from <c>current</c>, has not failed and is installed; otherwise
    /// <c>current</c>. Decided from one read so a repoint between reads cannot pair one step's pointers with another's
    /// failed list.</summary>
    private static long? PassesTo(InstallFolder folder, InstallFolder.PointerState state) =>
        state.Pointers.Next is { } queued && queued != state.Pointers.Current && !state.Failed.Contains(queued)
            && File.Exists(folder.AppOf(queued)) ? queued : state.Pointers.Current;

    /// <summary>Installed or none: a marker that names a build the copy never put here offers nothing, same as no marker at
    /// all.</summary>
    private static long? Installed(InstallFolder folder, long? named) => named is { } built && File.Exists(folder.AppOf(built)) ? built : null;

    /// <summary>The build a launcher would hand over to (<see cref="PassesTo"/>) when it is installed and has not failed on this
    /// machine; otherwise none.</summary>
    public static long? InstalledLauncher(InstallFolder folder)
    {
        var store = folder.ReadState();
        // PassesTo falls back to current without checking the failed list, hence the next line.
        var passesTo = PassesTo(folder, store);
        // A failed current offers no launcher.
        if (passesTo is { } active && store.Failed.Contains(active)) return null;
        return Installed(folder, passesTo);
    }

    /// <summary>Whether a setup for <paramref name="build"/> is kept waiting: only when the installed <c>current</c> is at or
    /// above <paramref name="build"/>, or the installed <c>next</c> is <paramref name="build"/> or a newer build that has not
    /// failed. Then the answer names the installed, not-failed build this start passes to (or none); otherwise there is no
    /// answer.</summary>
    public static SetupKeep? SetupKeeps(InstallFolder folder, long build)
    {
        var store = folder.ReadState();
        var current = Installed(folder, store.Pointers.Current);
        var queued = Installed(folder, store.Pointers.Next);
        // Example for build 42: an installed current 41 with no next gives no answer; an installed
        // next 42 keeps the setup even if failed; a failed next 43 does not. A null current
        // compares false.
        if (!(current >= build || queued is { } file && file >= build && (file == build || !store.Failed.Contains(file))))
            return null;

        var passesTo = PassesTo(folder, store);
        // Checked again because PassesTo may return a failed current.
        var launcher = passesTo is { } handoff && !store.Failed.Contains(handoff) ? Installed(folder, handoff) : null;
        return new SetupKeep(launcher);
    }

    /// <summary>Whether this start's chain failed here: no first good start, and the launcher did not exit as handed over
    /// (<see cref="OneCopy.HandedOver"/>). One rule shared by every caller, so they cannot disagree about whether this start
    /// marks anything as failed.</summary>
    public static bool Failed(bool goodStart, int exitCode) => !goodStart && exitCode != OneCopy.HandedOver;

    /// <summary>What <see cref="SetupKeeps"/> answers: the build the start passes to, or none.</summary>
    public readonly record struct SetupKeep(long? Launcher);
}
