/*
 * Records for moving an agent: the candidate targets offered, the move request, and the receipts
 * returned for a move or a hub share. MoveTarget derives two flags from its Kind and ShareHub
 * values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Valberix.Owner;

namespace Valberix.Owner.Agents;

public sealed record MoveTarget(string Name, bool Hub, int Agents, bool To, IReadOnlyList<string> Why, IReadOnlyList<string> Waits, string? Kind = null, bool? ShareHub = null)
{
    /// <summary>
    /// IsMac is computed from Kind and is never written to JSON. A null Kind gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsMac => Kind == "mac";
    /// <summary>
    /// True only when Kind is exactly "server-api" and ShareHub is not true. For example, Kind
    /// "server-api" with ShareHub null gives true, but with ShareHub true it gives false.
    /// </summary>
    [JsonIgnore]
    public bool NeedsService => Kind is "server-api" && ShareHub != true;
}

public sealed record MoveTargets(string From, string Chosen, IReadOnlyList<MoveTarget> Targets, string Kind, MoveWaiting Waiting, IReadOnlyList<string> BlockedBy);

public sealed record AgentMoveAsk(string Agent, string? To, bool Commit, string? Operation, bool ShareHub);

public sealed record AgentMoveReceipt(bool Ok, string? Reason, string? Notice, IReadOnlyList<string> Steps, string? Output, bool? ServiceFiles, bool? ShareHub);

public sealed record HubShareReceipt(bool Shared, string Hub, string? Joined, string? Output, string Text, bool? Restarted = null);
