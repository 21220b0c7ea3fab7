/*
 * Request and receipt records for renaming an agent. The receipt's Changes list may be null.
 */
using System.Text.Json;
using Valberix.Core;

namespace Valberix.Owner.Agents;

public sealed record AgentRenameAsk(string Agent, string NewName, bool Commit);
public sealed record AgentRenameReceipt(bool Ok, string? Error, string Text, string Reason, string CurrentName, string NewName, IReadOnlyList<string>? Changes);
