using Valberix.Setup.Cloud;
using Valberix.Setup.Install;
using Valberix.Setup.Network;

namespace Valberix.Setup.FirstRun;

/// <summary>What a cloud build depends on: the provider's cloud, the fleet
/// network, this PC's tunnel status, the app's public line, the kept build
/// records, the clock, a pause, and an optional policy place.</summary>
public sealed record CloudDeps(
    Func<CloudProvider, ICloud> Cloud,
    IFleetNet Tailscale,
    Func<CancellationToken, Task<string>> Status,
    Func<string> AppPublicLine,
    KeptRecords<BuildRecord> Builds,
    Func<DateTimeOffset> Now,
    Func<TimeSpan, CancellationToken, Task> Pause,
    PolicyPlace? Policy = null);
