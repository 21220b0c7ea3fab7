using Valberix.Owner.Reads;

namespace Valberix.Owner.Agents;

/// <summary>What one provider's heartbeat says now: the configured provider next
/// to the one the machine reports while its status is current.</summary>
public sealed record ProviderState(string? Configured, string? Loaded, bool Pending, bool Known)
{
    /// <param name="machine">The provider's report, if it has one.</param>
    /// <param name="time">Now, as Unix seconds.</param>
    public ProviderState(string? configured, MachineStatus? machine, double time) : this(
        configured,
        machine != null && machine.IsCurrent(time) ? machine.Runtime.Name : null,
        machine is { SettingsPending: true } current && current.IsCurrent(time) && current.SettingsPending == true,
        machine != null && machine.IsCurrent(time))
    { }

    /// <summary>
    /// A stale status clears Known and Loaded, so an agent is never confirmed without a current
    /// heartbeat.
    /// </summary>
    public bool IsConfirmed => Known && Loaded == Configured && !Pending;
    /// <summary>
    /// For example, configured "claude" with a loaded "codex" gives "codex"; a stale status gives
    /// null.
    /// </summary>
    public string? SwitchingFrom => Loaded != null && Loaded != Configured ? Loaded : null;
}

public sealed record ServerPrepareReceipt(bool Ok, string? RequestId, string? Agent, string? Server, string? Runtime, long Job);
