using System;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Windows.Fleet;
using Microsoft.UI.Dispatching;

namespace Valberix.Windows.Pages.FirstRun;

// What every wizard step is handed: the setup's store, the machine's own network pieces, the actions
// the steps can start, and the window they are shown in.
internal sealed class StepHost
{
    public required SetupStore Store { get; init; }

    public required PcTailscale Pc { get; init; }

    public required TailscaleSetup Tailscale { get; init; }

    public required Action AddThisPc { get; init; }

    public required Action JoinWithACode { get; init; }

    /// <summary>
    /// The setting is read each time it is asked for, so a change shows at the next ask.
    /// </summary>
    public required Func<bool> ReduceMotion { get; init; }

    /// <summary>
    /// Work from other threads reaches the steps' controls through this queue, which belongs to the
    /// window's UI thread.
    /// </summary>
    public required DispatcherQueue Queue { get; init; }

    /// <summary>
    /// Unlike the members above, this one may be left unset, which leaves it at zero.
    /// </summary>
    public nint Window { get; init; }

    // Whether a cloud provider is already held; none is unless the host says so.
    public Func<CloudProvider, bool> Holds { get; init; } = _ => false;
}
