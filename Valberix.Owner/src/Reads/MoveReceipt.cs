namespace Valberix.Owner.Reads;

/// <summary>A move's private answer: the agent was retired or re-lived elsewhere. This is not a
/// replicated public row.</summary>
public sealed record MoveReceipt(bool Ok, string RequestId, string Agent, string Server, string Runtime,
    long Job, string Revision, string Sha256, string? Was = null);
