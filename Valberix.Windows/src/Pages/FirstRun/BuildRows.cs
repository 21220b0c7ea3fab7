/*
 * Turns the setup state into the rows the setup journal shows while the fleet builds. Of always
 * returns a hub row, and adds a managers row when MakesManagersServer is set and Managers returns
 * one. Hub and Managers each choose a row kind in a fixed order of precedence. Installer phases
 * come from the seconds elapsed between RunningSince and the given now. Waits reports whether any
 * install or managers cloud creation is under way, or whether the managers choice is closed.
 */
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;

namespace Valberix.Windows.Pages.FirstRun;

/// <summary>What the setup journal shows as the fleet builds, derived from the state — no text of its own.</summary>
internal static class BuildRows
{
    public static IReadOnlyList<FleetBuildRow> Of(SetupState s, bool managersChoiceOpen, DateTimeOffset now)
    {
        if (!s.MakesManagersServer) return [Hub(s, now)];
        var managers = Managers(s, managersChoiceOpen, now);
        if (managers is null) return [Hub(s, now)];
        return [Hub(s, now), managers];
    }

    public static FleetBuildRow Hub(SetupState s, DateTimeOffset now)
    {
        // A cloud build outranks install progress. Its flag is true only in the Making stage, so
        // Choosing or no cloud step gives Building(false).
        if (s.CloudBuilds)
            return FleetBuildRow.Building(s.Cloud?.Stage == CloudStep.Stage.Making, HubPlan);
        if (s.Install.Checklist is not null) return FleetBuildRow.Ready;
        // When Phases returns null, no phase can be shown yet, so the row falls back to the whole
        // hub plan as Starting.
        var steps = s.Install.Phases(Seconds(now - s.Install.RunningSince));
        return steps is null ? FleetBuildRow.Starting(HubPlan, s.HubBuilt)
            : FleetBuildRow.Installing(steps, null, s.HubBuilt);
    }

    public static FleetBuildRow? Managers(SetupState s, bool choiceOpen, DateTimeOffset now)
    {
        if (!s.MakesManagersServer || choiceOpen) return null;
        var m = s.ManagerInstall;
        if (m.Checklist is not null) return FleetBuildRow.Ready;
        if (m.Running)
        {
            var name = ManagerName.Shown(s.ManagerName);
            var steps = m.Phases(Seconds(now - m.RunningSince));
            return steps is null ? FleetBuildRow.Starting(JoinPlan, true)
                : FleetBuildRow.Installing(steps, name, true);
        }
        // A managers install that failed and is not running gets no row at all.
        if (m.Failure is not null) return null;
        // Outside Choosing and Making, a row waiting on the hub appears only once ManagersServer
        // is set.
        return s.ManagersCloud?.Stage switch
        {
            CloudStep.Stage.Choosing => FleetBuildRow.Building(false, JoinPlan),
            CloudStep.Stage.Making => FleetBuildRow.Building(true, JoinPlan),
            _ => s.ManagersServer is not null ? FleetBuildRow.WaitsForHub(JoinPlan) : null,
        };
    }

    public static bool Waits(SetupState s, bool managersChoiceOpen)
    {
        var cloud = s.ManagersCloud?.Stage;
        var creating = cloud is CloudStep.Stage.Choosing or CloudStep.Stage.Making;
        // With the managers choice closed, this is true even when nothing is running.
        return s.Install.Running || s.ManagerInstall.Running || creating || !managersChoiceOpen;
    }

    /// <summary>
    /// Clamps a negative span, such as RunningSince 3 s after now, to 0 rather than -3.
    /// </summary>
    private static double Seconds(TimeSpan since) => Math.Max(0, since.TotalSeconds);

    /// <summary>
    /// Built once from a placeholder target, and only the step ids are kept for Starting and
    /// Building rows.
    /// </summary>
    public static readonly IReadOnlyList<string> HubPlan = InstallPlan
        .Hub(new InstallTarget("server", "root", 22, false), "", null)
        .Steps.Select(s => s.Id).ToList();
    public static readonly IReadOnlyList<string> JoinPlan = InstallPlan
        .Join(new InstallTarget("server", "root", 22, false), "", "", null)
        .Steps.Select(s => s.Id).ToList();
}
