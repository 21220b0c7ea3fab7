namespace Valberix.Owner.Agents;

// Agents-page Runtime panel: an active surface per box for each agent.
public sealed record RuntimeSwitch(string Box, string Status, string Detail, string LastAt);
public sealed record AgentBoxes(string Agent, RuntimeSwitch[] Boxes);
public sealed record AgentRuntimeAsk(string? RequestId, string User, string Client, string Actor, AgentBoxes[] Agents);

// What the host reports back after a card applies.
public sealed record ReportedModel(string Agent, string Surface, string BrainKey);

// Each agent's remembered vault grants.
public sealed record VaultGrant(string Agent, string Status = "", string Name = "");

/// <summary>
/// Serializes as an object wrapping the list under "models", not as a bare array.
/// </summary>
internal sealed record RuntimeModels(IReadOnlyList<ReportedModel> Models);

// Agents-page advanced panels. The join panel carries the server's address.
public sealed record ScreenSettingsInput(string ServerIp);

// The settings panel: whether the agent may define its own settings files.
public sealed record AgentSettingsAsk(string? RequestId, string User, string Client, string Agent, string Mode);
public sealed record AgentSettingsInput(string Agent, string Mode);
/// <summary>
/// Error has a default, so it may be missing on read and is left out of the written JSON when null.
/// </summary>
public sealed record TeamSettingsReceipt(bool Ok, string? Error = null);
