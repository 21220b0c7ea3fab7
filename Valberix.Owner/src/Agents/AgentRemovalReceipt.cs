/*
 * Outcome of an agent removal request; Server and Job default to null.
 */
namespace Valberix.Owner.Agents;

public sealed record AgentRemovalReceipt(
    bool Ok,
    string RequestId,
    string Agent,
    string Revision,
    string Sha256,
    string? Server = null,
    long? Job = null);
