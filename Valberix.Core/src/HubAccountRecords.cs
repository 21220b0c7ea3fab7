using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valberix.Core;

public sealed class SystemClock : IStoreClock
{
    /// <summary>
    /// One stateless instance serves every store.
    /// </summary>
    public static readonly SystemClock Shared = new();

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <summary>
    /// These are seconds since the system started, taken from a monotonic count that wall-clock
    /// changes leave alone. For example, 90500 ms reads as 90.5.
    /// </summary>
    public double Uptime => Environment.TickCount64 / 1000.0;

    public Task Delay(TimeSpan delay, CancellationToken cancel) =>
        Task.Delay(delay, cancel);
}

/// <summary>Everything one <see cref="AppStore"/> is made of. Records, so a test builds one and
/// changes one field, and the client and the service assemble theirs the same way rather than
/// apiece.</summary>
public sealed record StoreSettings
{
    /// <summary>The folder the store keeps its data in.</summary>
    public required string Folder { get; init; }

    /// <summary>Where the key is kept, so a test holds its own key and an unsigned build the
    /// machine's.</summary>
    public required IDeviceKeyStore Keys { get; init; }

    /// <summary>The label this client gives the hub, this program's own when unset.</summary>
    public string? ClientLabel { get; init; } = "valberix-windows/1";

    /// <summary>
    /// A with-expression copies the reference, so settings derived from one another share this
    /// options object and the clock.
    /// </summary>
    public HubClientOptions Client { get; init; } = new();

    public IStoreClock Clock { get; init; } = SystemClock.Shared;

    /// <summary>
    /// Tailscale, Context, AnswersHealth and Box have no default. They stay null unless the
    /// assembler sets them.
    /// </summary>
    public ITailscaleStatus Tailscale { get; init; }

    /// <summary>Sends a remembered link through the hub's own picker.</summary>
    public ScreenContext Context { get; init; }

    /// <summary>Whether the hub on the other end of a remembered <c>.local</c> address answers,
    /// which is the whole of the decision whether the row stays.</summary>
    internal Func<Uri, CancellationToken, Task<bool>> AnswersHealth { get; init; }

    /// <summary>What a replaced column is dismantled with, set by the app's assembly.</summary>
    public ISecretBox Box { get; init; }

    /// <summary>This surface's bidding besides the always ones, word for word as the hub
    /// spells them (<c>accounts</c>, <c>sync</c>).</summary>
    public IReadOnlyList<string> Can { get; init; } = [];

    /// <summary>Whether the hub is sent no invitation, and the first linking's screens go
    /// unshown.</summary>
    public bool Welcome { get; init; }

    /// <summary>What is told of a remembered host the answer check had to leave out.</summary>
    public Action<string>? LeftOut { get; init; }

    /// <summary>How often a press waiting for its need looks again whether the need takes writes.</summary>
    public TimeSpan IdentityWait { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>How long a waiting press keeps looking before it is given up.</summary>
    public PressTiming AttemptTiming { get; init; } = new();
}

/// <summary>How long a press waits to be settled: as long as a read stays current.</summary>
public sealed record PressTiming
{
    public TimeSpan SettlementRecheck { get; init; } = StoreState.CurrentFor;
}
