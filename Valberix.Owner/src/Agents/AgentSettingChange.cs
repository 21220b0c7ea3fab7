/*
 * Records for one agent setting's before and after values, and for an agent's before and after
 * reporting position.
 */
namespace Valberix.Owner.Agents;

public sealed record AgentSettingChange(string Field, AgentSettingValue Before, AgentSettingValue After);

public sealed record ReportingPosition(string Role, string? ReportsTo = null);

public sealed record ReportingChange(
    string Agent,
    ReportingPosition Before,
    ReportingPosition After);
