namespace Valberix.Owner.Reads;

using System.Collections.Immutable;

/// <summary>
/// <c>POST /api/daemon/test   { "agent": "claude" }</c> — a check of one agent on the owner's machine. 60/tenant/min.
/// </summary>
public sealed record CheckAsk(string Agent, string Note);

/// <summary>An ask that was sent.</summary>
public sealed record CheckReceipt(
    bool Ok,
    string RequestId,
    string? Agent = null,
    MachineCheck? Check = null);
