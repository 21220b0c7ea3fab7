/*
 * Read-only result carrying request, agent, server, revision and hash values, each set once from
 * the primary constructor.
 */
namespace Valberix.Owner.Agents;

/// <summary>
/// With AgentsJson, keys become snake_case (request_id, hub_shared), and a null Was or Runtime is
/// left out.
/// </summary>
public sealed class HubShareReceipt(bool Ok, string RequestId, string Agent, string Server, bool HubShared,
    bool RootStep, string Revision, string Sha256, string? Was = null, string? Runtime = null)
{
    public bool Ok { get; } = Ok;
    public string RequestId { get; } = RequestId;
    public string Agent { get; } = Agent;
    public string Server { get; } = Server;
    public bool HubShared { get; } = HubShared;
    public bool RootStep { get; } = RootStep;
    public string Revision { get; } = Revision;
    public string Sha256 { get; } = Sha256;
    public string? Was { get; } = Was;
    public string? Runtime { get; } = Runtime;
}
