/*
 * Gathers the services and timing values an agent server setup flow depends on, and models that
 * flow's state as an immutable view whose flags and phase are recomputed from its fields on each
 * read.
 */
using Valberix.Core;
using Valberix.Remote;
using Valberix.Setup.Cloud;
using Valberix.Setup.FirstRun;
using Valberix.Setup.Install;

namespace Valberix.Setup.Agents;

public sealed class AgentServerSettings
{
    public required ISecretBox Box { get; init; }
    public required IRemote Remote { get; init; }
    public required SetupRecords Records { get; init; }
    public required IFleetNet Tailscale { get; init; }
    public required Func<CloudProvider, ICloud> Cloud { get; init; }
    public required Func<CancellationToken, Task<string>> Status { get; init; }
    /// <summary>
    /// Clock and delay default to UTC time and Task.Delay, and either can be replaced at
    /// construction.
    /// </summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
    public Func<TimeSpan, CancellationToken, Task> Pause { get; init; } = Task.Delay;
    public int HandOverReads { get; init; } = 40;
    public TimeSpan HandOverEvery { get; init; } = TimeSpan.FromSeconds(3);
    public InstallerClock? JoinClock { get; init; }
}

public sealed record AgentServerView
{
    public bool ChoseVps { get; init; }
    public CloudProvider? Provider { get; init; }
    public required CloudStep.View Cloud { get; init; }
    public bool AsksKey { get; init; }
    public KeyView Key { get; init; } = KeyView.Start;
    public bool AsksHub { get; init; }
    public InstallView Install { get; init; } = InstallView.None;
    public bool HandsOver { get; init; }
    public bool Builds => this.Cloud.Stage is CloudStep.Stage.Making or CloudStep.Stage.Joining;
    /// <summary>
    /// Runs adds a running install, hand-over and the hub question to Builds, so it stays true
    /// while any one is active.
    /// </summary>
    public bool Runs => Builds || this.Install.Running || HandsOver || AsksHub;

    /// <summary>
    /// First match wins: a running install outranks HandsOver, so both true gives Joining, and with
    /// ChoseVps false and no install or hand-over state the phase is Ways.
    /// </summary>
    public AgentServerPhase Phase =>
        this.Install.Running ? AgentServerPhase.Joining
        : HandsOver ? AgentServerPhase.HandsOver
        : this.Install.Failure is not null ? AgentServerPhase.JoinStopped
        : ChoseVps && Provider is null ? AgentServerPhase.Providers
        : ChoseVps && AsksKey ? AgentServerPhase.Key
        : ChoseVps && Builds ? AgentServerPhase.Building
        : ChoseVps && AsksHub ? AgentServerPhase.AsksHub
        : ChoseVps ? AgentServerPhase.Provider
        : AgentServerPhase.Ways;
}
