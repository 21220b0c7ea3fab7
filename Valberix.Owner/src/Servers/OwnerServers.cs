namespace Valberix.Owner.Servers;

/// <summary>
/// Outcome of removing a server file.
/// </summary>
public sealed record ServerRemoveReceipt(
    bool Ok,
    string RequestId,
    string Server,
    bool Removed,
    string? Revision = null,
    string? Sha256 = null);

/// <summary>Ask to keep a shape for a given base hash and step.</summary>
public sealed record KeepShapeAsk(
    string BaseSha256,
    string Step);

/// <summary>
/// Outcome of a fleet-wide shape step.
/// </summary>
public sealed record FleetShapeReceipt(
    bool Ok,
    string RequestId,
    string Step,
    bool HubShared,
    string? Revision,
    string? Sha256,
    bool? RootStep = null);

/// <summary>
/// Ask to run commands for a named agent.
/// </summary>
public sealed record MachineCommandAsk(
    string Agent,
    string Note);

/// <summary>
/// Outcome of a machine update request, with the desired revision when one was accepted.
/// </summary>
public sealed record MachineUpdateReceipt(
    bool Ok,
    string RequestId,
    string Agent,
    string State,
    string? DesiredRevision = null);

/// <summary>
/// Outcome of asking to start one manager agent.
/// </summary>
public sealed record ManagerStartReceipt(
    bool Ok,
    string RequestId,
    string Agent,
    string State);
