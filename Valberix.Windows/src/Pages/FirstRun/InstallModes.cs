/*
 * Picks the install card from the SetupScreen the state produced, then builds a key that changes
 * when that card's shown content changes. Of tests control ids in a fixed order, and the first
 * match wins. After that it reads the install state to fall back to Build, Checks or Wait. Key
 * joins the mode with the fields that card renders.
 */
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>What card the install screen shows, as decided by the state's own view of the screen.</summary>
internal static class InstallModes
{
    public static InstallMode Of(SetupState s, SetupScreen screen)
    {
        bool Has(string id) => screen.Controls.Any(c => c.Id == id);
        if (Has("first-run-managers-token")) return InstallMode.ManagersToken;
        if (Has("install-network-key-steps")) return InstallMode.Network;
        if (Has("first-run-install-again")) return InstallMode.Stop;
        if (Has("install-network-sign-in")) return InstallMode.Approve;
        var install = s.Install;
        // Build needs the bare "Building your fleet" screen with no controls, detail or warning.
        // While running, the state must also be Shaped and need no network key. When stopped, a
        // checklist must exist.
        var build = screen.Title == "Building your fleet" && screen.Controls.Count == 0 &&
                    screen.Detail is null && screen.Warning is null &&
                    (install.Running
                        ? s.Shaped && !install.NeedsNetworkKey
                        : install.Checklist is not null);
        if (build) return InstallMode.Build;
        // A stopped run whose checklist did not pass shows the checks, and everything else waits.
        if (!install.Running && install.Checklist is not null && !install.Passed) return InstallMode.Checks;
        return InstallMode.Wait;
    }

    /// <summary>What makes a view differ from another, for everything the state reports as exact words.</summary>
    public static string Key(InstallMode mode, SetupState s, SetupScreen screen)
    {
        var install = s.Install;
        // Each control adds its id, words, line and its lines joined by "/", and null Lines adds
        // an empty segment.
        string Controls() => string.Join(",", screen.Controls.Select(c =>
            $"{c.Id}={c.Words}={c.Line}={string.Join("/", c.Lines ?? [])}"));
        // Approve takes the hub's sign-in URL, or the managers one when the hub has none. Build,
        // Wait and any other mode without a case key on the mode name alone.
        return mode switch
        {
            InstallMode.ManagersToken => $"{mode}|{s.ManagersToken}",
            InstallMode.Stop => $"{mode}|{install.Failure}|" +
                                string.Join(",", install.Steps.Select(p => $"{p.Step}={p.State}={p.Title}")),
            InstallMode.Network => $"{mode}|{s.Key.Made}|{s.Key.Busy}|{screen.Warning}|{Controls()}",
            InstallMode.Approve =>
                $"{mode}|{(install.NetworkSignIn ?? s.ManagerInstall.NetworkSignIn)?.Url}|{Controls()}",
            InstallMode.Checks => $"{mode}|{install.Checklist?.Summary}|" +
                                  $"{string.Join(",", install.Checklist?.Checks.Select(c => $"{c.Check}={c.State}={c.Says}={c.Fix}") ?? [])}|" +
                                  Controls(),
            _ => mode.ToString(),
        };
    }
}
