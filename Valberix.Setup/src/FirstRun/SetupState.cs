using System.Collections.Generic;
using Valberix.Setup.Cloud;
using Valberix.Setup.Install;
using Valberix.Setup.Network;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// A record, so each change is a new copy made with `with`. Equality compares every property, and
/// it compares the set in ManagersFull by reference rather than by its contents.
/// </summary>
public sealed record SetupState
{
    public SetupPage Page { get; init; }

    public CloudProvider? TokenOf { get; init; }

    public SetupPage? After { get; init; }

    public CloudProvider? AfterProvider { get; init; }

    public bool Named { get; init; }

    /// <summary>
    /// This has a value from the start, but HubName ignores it and stays null until Named is set.
    /// </summary>
    public string ManagerName { get; init; } = "Juno";

    /// <summary>
    /// Likewise, ChosenAi ignores this default and stays null until ChoseAi is set.
    /// </summary>
    public string AiProvider { get; init; } = Setup.Install.AiProvider.CLAUDE;

    public bool ChoseAi { get; init; }

    /// <summary>
    /// This only counts once Shaped is set. Before that, OneServer and MakesManagersServer are both
    /// false whatever this holds.
    /// </summary>
    public ServersStep ServersStep { get; init; } = ServersStep.Two;

    public bool Shaped { get; init; }

    /// <summary>
    /// Null is kept apart from false here and in PcReady, so readers of these must handle three
    /// states rather than two.
    /// </summary>
    public bool? SendsReports { get; init; }

    public bool? PcReady { get; init; }

    public PcNetwork.Standing? Pc { get; init; }

    public NetworkView Network { get; init; } = NetworkView.Start;

    public KeyView Key { get; init; } = KeyView.Start;

    public bool HoldsFleetKey { get; init; }

    public bool FleetKeyEnded { get; init; }

    public CloudStep.View? Cloud { get; init; }

    public CloudStep.View? ManagersCloud { get; init; }

    public CloudProvider? ManagersProvider { get; init; }

    public CloudProvider? ManagersToken { get; init; }

    public string? ManagersRefusal { get; init; }

    public bool ManagersMoreShown { get; init; }

    /// <summary>
    /// Each new state gets its own empty set. Copies made with `with` share this same instance,
    /// because the record copy is shallow.
    /// </summary>
    public IReadOnlySet<CloudProvider> ManagersFull { get; init; } = new HashSet<CloudProvider>();

    public MadeServer? ManagersServer { get; init; }

    public string? ManagersHub { get; init; }

    public VpsView Vps { get; init; } = VpsView.Start;

    /// <summary>
    /// The install and the manager's install are tracked apart, and both start at None.
    /// </summary>
    public InstallView Install { get; init; } = InstallView.None;

    public InstallView ManagerInstall { get; init; } = InstallView.None;

    /// <summary>
    /// Whether an install has been started. The window stays open past that point, so
    /// the foreground step is what says when the work ended and the password goes -
    /// FleetInstall's second build and the hub installs both report results into this,
    /// and neither of them is on screen; a close earlier than this one prompts.
    /// </summary>
    public bool Began { get; init; }

    /// <summary>
    /// Whether the hub has had the channel to build the agent on its own server - the
    /// line that lets the step be Finished while its own installs are still winding
    /// down in the background, which Began alone would not leave room for.
    /// </summary>
    public bool HubBuilt { get; init; }

    /// <summary>
    /// Whether the hub is told - built, running and holding the keys - before the
    /// window goes, which is the line a window-backed run puts between pages that may
    /// close and pages that may not.
    /// </summary>
    public bool HandedOver { get; init; }

    /// <summary>
    /// Whether the hub has answered - that its service runs and that it kept a copy.
    /// The go-ahead is given before it does, because holding the window for that would
    /// hold it for longer without the operator gaining anything by it.
    /// </summary>
    public bool HubAnswers { get; init; }

    /// <summary>
    /// Whether the hub has been asked to open once it has answered - the notice can
    /// arrive when there is nothing left to hand. The attempt is made once; whatever
    /// was said stays on screen.
    /// </summary>
    public bool OpenAsked { get; init; }

    /// <summary>What the hub answered - a keyword, for the running page.</summary>
    public string? HandedTo { get; init; }

    /// <summary>
    /// Why the first install could not carry on, when it could not - stopped at the
    /// first knock, because its result is what tells the second build which machine to
    /// walk from, and to walk the raw host after a half-built install finish instead.
    /// </summary>
    public string? Failure { get; init; }

    /// <summary>
    /// For example, with Shaped false and ServersStep.One, this is still false.
    /// </summary>
    public bool OneServer => Shaped && ServersStep == ServersStep.One;

    /// <summary>
    /// Which steps give the manager a server of its own is decided by
    /// ServersSteps.ManagersOwnServer, not here.
    /// </summary>
    public bool MakesManagersServer => Shaped && ServersSteps.ManagersOwnServer(ServersStep);

    /// <summary>The AI tool carried for each server - none where they ask for the server first.</summary>
    public string? ChosenAi => ChoseAi ? AiProvider : null;

    /// <summary>The system built on the hub's server - none where they ask for it first.</summary>
    public string? HubName => Named ? Setup.Install.ManagerName.AgentName(ManagerName) : null;

    /// <summary>Whether closing this window is the way to end this process.</summary>
    public bool HoldsWindow => Page == SetupPage.Installing;

    /// <summary>
    /// The page this state is on, by the name the shell and the automation report it
    /// under - one definition for both, so the two cannot drift apart. The models stay
    /// resident between page swaps, so this is recomputed rather than stored: a value
    /// kept on the state would say the page you came from until something remembered to
    /// replace it, where recomputing says this one every time.
    /// </summary>
    public string PageName => Page switch
    {
        SetupPage.Welcome => "welcome",
        SetupPage.ErrorReports => "errorReports",
        SetupPage.Name => "name",
        SetupPage.AiProvider => "aiProvider",
        SetupPage.Servers => "servers",
        SetupPage.Network => "network",
        SetupPage.Key => "key",
        SetupPage.Cloud => "cloud",
        // The page of this step is two different pages under different names - its
        // token placeholder, which asks for and then tests the first token, and its
        // building placeholder, which waits while the providers are asked - and which
        // one this is rests on the cloud step's stage rather than on the page paired
        // with either of them.
        SetupPage.Token => Cloud?.Stage is CloudStep.Stage.Making or CloudStep.Stage.Joining
            ? "building"
            : "token",
        SetupPage.Vps => "vps",
        _ => "installing",
    };

    /// <summary>The steps this page belongs to, or <c>null</c> when it is none.</summary>
    public SetupProgress? Progress =>
        FirstRunSteps.Of(PageName, Named) is { } step && FirstRunSteps.InFlow.IndexOf(step) is var index and >= 0
            ? new SetupProgress(FirstRunSteps.Names, index)
            : null;

    /// <summary>Whether the cloud step is building: making its server or waiting for it to join.</summary>
    public bool CloudBuilds => Cloud?.Stage is CloudStep.Stage.Making or CloudStep.Stage.Joining;

    /// <summary>
    /// Whether the fleet's machines are listed - in the flow that builds it rather than
    /// the one that finds it; what the window shows of them is MachinesOf's account,
    /// which keeps the fleet's key less.
    /// </summary>
    public bool ShowsFleet => Shaped && (Cloud?.Existing.Count ?? 0) == 0;
}
