using Valberix.Owner.Reads;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;
using Valberix.Setup.Network;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valberix.Setup.Servers
{
    /// <summary>One server that exists as a <see cref="CloudExisting"/> at the provider but not yet as a row
    /// in the owner's <see cref="ServerList"/>.</summary>
    /// <remarks>
    /// <para><paramref name="Server"/> carries which server it is; <paramref name="Unfit"/> is why it cannot
    /// be used, in the words the operator sees about their own server.</para>
    ///
    /// <para><paramref name="Reuse"/> is the door's fact — <c>null</c> unless a socket has probed this one, and
    /// then either a reusable platform or why there is none.</para>
    ///
    /// <para><paramref name="Chosen"/> is the operator's selection and is <c>false</c> for all but one row.</para></remarks>
    public sealed record AddServerExistingRow(CloudExisting Server, string Unfit,
                                              CloudReuse Reuse, bool Chosen)
    {
        /// <summary>Whether <b>Use this server</b> can be pressed for this row.</summary>
        /// <remarks>
        /// Either shape of the door suffices: <paramref name="Reuse"/> — the socket already showed a reusable
        /// platform — or an address on a server with no <paramref name="Unfit"/> verdict.
        ///
        /// <para>Neither shape is permission: pressing the button is the question, and
        /// <see cref="CloudReuse.Reject"/> is the answer one of them gets.</para></remarks>
        public bool Usable
            => Reuse != null || Unfit == null && !string.IsNullOrEmpty(Server.Ipv4);

        /// <summary>The one line of detail: the server's summary and, if any, the door's verdict.</summary>
        public string Detail
            => string.Join(" · ", new[] { Server.Summary, Unfit }.Where(s => !string.IsNullOrEmpty(s)));
    }

    /// <summary>
    /// The NEW section: add another server, chosen deliberately.
    ///
    /// <para>This is <see cref="FirstRunView"/> directed at the provider rail rather than at the teams list —
    /// the same default (build a Hetzner server), the same single line of progress.</para>
    ///
    /// <para>The record is immutable in the same way <see cref="FirstRunView"/> is, and for the same reason:
    /// the panel renders a snapshot while a probe runs, so a refresh mid-flight must never edit the snapshot
    /// it is reading.</para></summary>
    public sealed record AddServerView
    {
        /// <summary>The provider that began the action.  See <see cref="FirstRunView.Provider"/>.</summary>
        public CloudProvider? Provider { get; init; }

        /// <summary>The provider choice, forwarded to <see cref="FirstRunView.Cloud"/>.</summary>
        public required CloudStep.View Cloud { get; init; }

        /// <summary>VPS setup is open, either directly or as the first control inside a create-server request.</summary>
        public bool VpsOpen { get; init; }

        /// <summary>VPS setup state, forwarded from <see cref="FirstRunView.Vps"/>.</summary>
        public VpsView Vps { get; init; } = VpsView.Start;

        /// <summary>Whether to ask for a credential — the same gate <see cref="FirstRunView.AsksKey"/> is.</summary>
        public bool AsksKey { get; init; }

        /// <summary>The credential form, forwarded to <see cref="FirstRunView.Key"/>.</summary>
        public KeyView Key { get; init; } = KeyView.Start;

        /// <summary>Whether to ask who the hub is — the same gate <see cref="FirstRunView.AsksHub"/> is.</summary>
        public bool AsksHub { get; init; }

        /// <summary>The door's own install — the same split <see cref="FirstRunView.Install"/> makes for the
        /// teams door's.</summary>
        public InstallView Install { get; init; } = InstallView.None;

        /// <summary>Forwarded from <see cref="FirstRunView.BuiltByProvider"/>.</summary>
        public bool BuiltByProvider { get; init; }

        /// <summary>Forwarded from <see cref="FirstRunView.HandsOver"/>: the build is handed to the provider and
        /// waits for its own time.</summary>
        public bool HandsOver { get; init; }

        /// <summary>Forwarded from <see cref="FirstRunView.Installed"/>.</summary>
        public bool Installed { get; init; }

        /// <summary>Forwarded from <see cref="FirstRunView.InstalledServer"/>.</summary>
        public string InstalledServer { get; init; }

        /// <summary>The owner's server rows, as last read from the owner.</summary>
        public ServerList Servers { get; init; }

        /// <summary>The network scan shown in the provider chooser.</summary>
        public IReadOnlyList<PcNetwork.Device> Devices { get; init; } = Array.Empty<PcNetwork.Device>();

        /// <summary>Forwarded from <see cref="FirstRunView.Known"/>.</summary>
        public FleetKnown Known { get; init; }

        /// <summary>The provider's existing servers that are not yet rows, one of which the operator may choose.</summary>
        public IReadOnlyList<AddServerExistingRow> ExistingRows { get; init; } = Array.Empty<AddServerExistingRow>();

        /// <summary>Forwarded from <see cref="FirstRunView.Placing"/>.</summary>
        public bool Placing { get; init; }

        /// <summary>Forwarded from <see cref="FirstRunView.PlacingAgent"/>.</summary>
        public string PlacingAgent { get; init; }

        // ── the spin (UI), forwarded ──

        /// <summary>Forwarded from <see cref="FirstRunView.Builds"/>.</summary>
        public bool Builds => Cloud.Stage is CloudStep.Stage.Making or CloudStep.Stage.Joining;

        /// <summary>Forwarded from <see cref="FirstRunView.Runs"/> (UI): the provider build or the UI's own install.</summary>
        public bool Runs => Builds || Install.Running || HandsOver || AsksHub;

        /// <summary><b>Layer (gate — button state).</b> Once a provider connection exists, Hetzner may ask for
        /// another project token. Other providers remain single-account.</summary>
        public bool CanAskAnotherProject => Provider == CloudProvider.Hetzner 
                                            && !Runs && !AsksKey && !VpsOpen
                                            && Cloud.Stage == CloudStep.Stage.Choosing
                                            && Cloud.TokenTaken;
        /// <summary>
        /// The chosen id is matched ordinally, so ids differing only in case never match. Returns
        /// null when nothing is chosen or the id is not among ExistingRows. With duplicate ids, the
        /// first row wins.
        /// </summary>
        public AddServerExistingRow ChosenRow =>
            Cloud.Chosen is string id
                ? ExistingRows.FirstOrDefault(r => string.Equals(r.Server.Id, id, StringComparison.Ordinal))
                : null;
        /// <summary>
        /// With a chosen id, the matching row must exist and be Usable. An id that matches no row
        /// leaves ChosenRow null, so `?.Usable == true` is false and the button stays off. With no
        /// choice, only a provider offer enables it. Anything running, an open credential or VPS
        /// form, or any stage but Choosing disables it.
        /// </summary>
        public bool CanPressChoice =>
            !Runs && !AsksKey && !VpsOpen && Cloud.Stage == CloudStep.Stage.Choosing
            && (Cloud.Chosen is not null
                ? ChosenRow?.Usable == true
                : Cloud.Offer is not null);
        /// <summary>
        /// The label is keyed on Cloud.ChosenServer, while CanPressChoice is keyed on Cloud.Chosen.
        /// The two members are read independently.
        /// </summary>
        public string PressLabel => Cloud.ChosenServer is null ? "Make the server" : "Use this server";

        /// <summary>Where the operator is: the step the rail is on.</summary>
        public AddServerPhase Phase
            => Install.Running ? AddServerPhase.Joining
             : HandsOver ? AddServerPhase.HandsOver
             : Installed ? AddServerPhase.Installed
             : Install.Failure is not null ? AddServerPhase.JoinStopped
             : VpsOpen ? AddServerPhase.Vps
             : Provider is null ? AddServerPhase.Providers
             : AsksKey ? AddServerPhase.Key
             : Builds ? AddServerPhase.Building
             : AsksHub ? AddServerPhase.AsksHub
             : AddServerPhase.Provider;

        /// <summary>The progress row the panel prints, forwarded from <see cref="FirstRunView.Progress"/>;
        /// <c>null</c> when nothing runs.  Elapsed time is computed at the moment of rendering.</summary>
        public FleetBuildRow Progress(DateTimeOffset now)
        {
            // Installed and HandsOver are checked before Builds and Install.Running, so a finished
            // or handed-over flow shows Ready even if either flag is still set. Phase checks
            // Install.Running first, so with both set it reports Joining while this row reads
            // Ready.
            if (Installed || HandsOver)
                return FleetBuildRow.Ready;
            // The Joining stage only sets the flag on the same Building row. Both stages count
            // steps from JoinPlanIds.
            if (Builds)
                return FleetBuildRow.Building(Cloud.Stage == CloudStep.Stage.Joining, JoinPlanIds);
            if (Install.Running)
            {
                // The clamp keeps elapsed time from going negative when now precedes RunningSince.
                // For example, a start at 10:00:05 rendered with a now of 10:00:03 gives -2
                // seconds, which becomes 0.
                double elapsed = Math.Max(0, (now - Install.RunningSince).TotalSeconds);
                // When Phases yields no InstallPhases, the row falls back to Starting. It counts
                // the same JoinPlanIds the build row uses, so the step count does not jump.
                return Install.Phases(elapsed) is InstallPhases s
                    ? FleetBuildRow.Installing(s, PlacingAgent, BuiltByProvider)
                    : FleetBuildRow.Starting(JoinPlanIds, BuiltByProvider);
            }
            // This also covers AsksHub and a stopped install. Runs counts AsksHub as running, yet
            // no progress row is printed for it.
            return null;
        }

        /// <summary>The step ids of the <see cref="InstallPlan.Join"/> plan, planned once here so the build
        /// row and the install row count the same steps.</summary>
        internal static readonly IReadOnlyList<string> JoinPlanIds = InstallPlan.Join(new InstallTarget("server", "root", 22, false), "", "", null).Steps
            .Select(s => s.Id).ToList();
    }
}
