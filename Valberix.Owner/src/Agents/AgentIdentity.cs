using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

// Agents-page Identity panel: the avatar under an agent box, carried as a filename.
public sealed record AgentIdentityInput(string Agent, string Member, string[] Members, string Avatar);
/// <summary>
/// RequestId may be null; under strict nullability every other field must be a non-null string when
/// read.
/// </summary>
public sealed record AgentIdentityAsk(string? RequestId, string User, string Client, string Member, string FileName, string Avatar);
