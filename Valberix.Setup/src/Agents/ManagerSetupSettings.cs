using Valberix.Owner.Reads;
using Valberix.Setup.FirstRun;
using Valberix.Core;

namespace Valberix.Setup.Agents;

/// <summary>
/// What the manager's first-setup page is given by the app.
/// </summary>
public sealed class ManagerSetupSettings
{
    public required OwnerReads.ICalls Calls { get; init; }
    /// <summary>
    /// Each call returns the current snapshot, or null when none is loaded.
    /// </summary>
    public required Func<MobileSnapshot?> Fleet { get; init; }
    public required ISetupChoices Choices { get; init; }
    public Func<Task>? Refresh { get; init; }
    public Func<bool>? Fresh { get; init; }

    /// <summary>
    /// Whether the current state is in front and still fresh at the time
    /// given.
    /// </summary>
    public static Func<bool> InFront(
        Func<StoreState?> state, Func<DateTimeOffset> now) =>
        () => { var current = state(); return current is { Front: true } && current.IsFresh(now()); };

    public Func<Uri?>? Hub { get; init; }
    public Func<bool>? CanWrite { get; init; }

    /// <summary>
    /// Waits default to real delays. A caller can replace Pause through init.
    /// </summary>
    public ManagerSetupSettings() => Pause = Task.Delay;
    public AgentServerSettings? Server { get; init; }
    public Func<ModelAccount, string, CancellationToken, Task<bool>>? GrantKey { get; init; }
    public Func<TimeSpan, CancellationToken, Task> Pause { get; init; }
}
