/*
 * Request and receipt records for removing an agent. The request carries a Commit flag, and the
 * receipt reports the outcome, a reason and lists of the items affected.
 */
using System.Text.Json;
using Valberix.Core;
using Valberix.Owner.Agents.Vault;

namespace Valberix.Owner.Agents;

public sealed record AgentRemovalAsk(string Agent, bool Commit, string? Operation);
public sealed record AgentRemovalReceipt(bool Ok, string Reason, string Team, string Text, string Kind, string? Machine, IReadOnlyList<string> WillStop, IReadOnlyList<string> WillRemove, IReadOnlyList<string> Keeps, IReadOnlyList<string> Files, IReadOnlyList<string> Needs, IReadOnlyList<string> Outside, bool NeedsRemoteConfirmation);
