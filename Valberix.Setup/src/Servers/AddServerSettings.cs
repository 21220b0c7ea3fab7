/*
 * Holds the dependencies and tuning values for adding one more server; required members must be
 * set when the object is created, and the rest fall back to null or the defaults shown.
 */
namespace Valberix.Setup.Servers;

using Valberix.Owner.Reads;

/// <summary>Settings for adding one more server.</summary>
public sealed class AddServerSettings
{
    /// <summary>
    /// Marked required, so an object initializer that leaves any of these out does not compile.
    /// </summary>
    public required Uri Hub { get; init; }
    public required OwnerReads.ICalls Calls { get; init; }
    public required Valberix.Core.ISecretBox Box { get; init; }
    public required Valberix.Remote.IRemote Remote { get; init; }
    public required FirstRun.SetupRecords Records { get; init; }
    public required FirstRun.IFleetNet Tailscale { get; init; }
    public required Func<Cloud.CloudProvider, Cloud.ICloud> Cloud { get; init; }
    /// <summary>
    /// These optional hooks stay null unless the creator supplies them.
    /// </summary>
    public Cloud.MadeServers? MadeServers { get; init; }
    public Cloud.InstallEnds? InstallEnds { get; init; }
    public Func<ServerEntry, string>? HubInstallEnd { get; init; }
    public Func<CancellationToken, Task>? Refresh { get; init; }
    public Func<string, CancellationToken, Task<bool>>? PlaceServer { get; init; }
    public string PlacingAgent { get; init; } = "";
    public Action<string>? NoteJoined { get; init; }
    public Install.InstallerClock? JoinClock { get; init; }
    /// <summary>
    /// The initializer runs per instance, so each settings object gets its own MemoryChoices unless
    /// one is passed in.
    /// </summary>
    public FirstRun.ISetupChoices Choices { get; init; } = new FirstRun.MemoryChoices();
    public required Func<CancellationToken, Task<string>> Status { get; init; }
    public Func<bool> SameHub { get; init; } = () => true;
    public Func<bool> Fresh { get; init; } = () => true;
    /// <summary>
    /// By default these read real UTC time and wait with Task.Delay.
    /// </summary>
    public Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
    public Func<TimeSpan, CancellationToken, Task> Pause { get; init; } = Task.Delay;
    /// <summary>
    /// At the defaults, 40 reads spaced 3 seconds apart add up to 120 seconds.
    /// </summary>
    public int HandOverReads { get; init; } = 40;
    public TimeSpan HandOverEvery { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan VpsWaitEvery { get; init; } = TimeSpan.FromSeconds(15);
}
