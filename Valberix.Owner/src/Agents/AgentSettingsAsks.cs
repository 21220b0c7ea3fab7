/*
 * Value-equal records carrying agent setting requests; each agent record pairs a BaseSha256 string
 * with at most one new value.
 */
namespace Valberix.Owner.Agents;

internal sealed record AgentVaultAsk(string BaseSha256, string Vault);

internal sealed record AgentVaultCreateAsk(string BaseSha256, bool VaultCreate);

internal sealed record AgentRuntimeAsk(string BaseSha256, string Runtime);

internal sealed record AgentRenameAsk(string BaseSha256, string Name, string? Spelling = null);

internal sealed record AgentRemovalAsk(string BaseSha256);

/// <summary>
/// Unlike the agent records above, this one names the agent directly and carries no BaseSha256.
/// </summary>
internal sealed record ServerPrepareAsk(string Agent, string Runtime);
