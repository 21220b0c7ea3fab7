using System.Net.Http;
using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Reads;
using Valberix.Remote;
using Valberix.Setup.Cloud;
using Valberix.Setup.Install;

namespace Valberix.Setup.FirstRun;

/// <summary>
/// Members marked required must be set when the settings are built; the nullable ones may stay
/// null, and the rest fall back to their defaults.
/// </summary>
public sealed class SetupSettings
{
    // The things every reachable step needs.
    public required OwnerStore Owner { get; init; }
    public required ISecretBox Box { get; init; }
    public required Valberix.Remote.IRemote Remote { get; init; }
    public required HostKeys HostKeys { get; init; }

    // Where choices live — the hotkey file, plus whatever a later step adds.
    public required SetupRecords Records { get; init; }

    // The gate's wire, and the check's. The check is a seam so a test can say
    // "no daemon" or "never joined" without a daemon; the gate never sees it.
    public required IFleetNet Tailscale { get; init; }
    public required Func<CloudProvider, ICloud> Cloud { get; init; }
    public required Func<CancellationToken, Task<string>> Status { get; init; }

    // The install's seam — a session can be handed its own installer factory.
    public Func<InstallPlan, string, char[], Installer>? Installer { get; init; }

    // Who joined, and how. ConnectOwner hands a launched hub's own address to
    // the owner side the instant it is live, so "Install hub" names it and no
    // one goes looking.
    public Func<Uri, Task>? ConnectOwner { get; init; }
    public OwnerReads.ICalls? Calls { get; init; }
    public Func<MobileSnapshot>? Fleet { get; init; }

    // The crossing of the gate: forgetting a hub, and the join's clock.
    public Action<Uri, bool>? ForgetHub { get; init; }
    public InstallerClock? JoinClock { get; init; }

    // The hub client the discover step listens with, and its end.
    public HubClient Hub { get; init; } = new();

    // Defaults to in-memory, so a seam without one is a free choice rather than
    // a persisted one: the bootstrap calls, the step writes, the next run reads.
    public ISetupChoices Choices { get; init; } = new MemoryChoices();

    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
    /// <summary>
    /// Task.Delay fits this shape directly; replacing it and Now lets a test run the polling
    /// without real waiting.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Pause { get; init; } = Task.Delay;

    // How many times the join step reads the join-server's host list, and how
    // long it waits between reads — a call must be told when to stop listening.
    public int JoinReads { get; init; } = 60;
    /// <summary>
    /// With the defaults, 60 reads ten seconds apart wait about ten minutes in all, plus however
    /// long each read itself takes.
    /// </summary>
    public TimeSpan JoinReadEvery { get; init; } = TimeSpan.FromSeconds(10);
}
