/*
 * Describes the places an agent could move to, the reason it must wait, and the full listing for
 * one database and agent. Each record overrides Equals and GetHashCode so that its list members go
 * through AgentPatterns.SequenceEquals and SequenceHash. The default record comparison would only
 * compare list references.
 */
namespace Valberix.Owner.Agents;

/// <summary>Where this agent could move.</summary>
public sealed record MoveTarget(string Name, bool Hub, int Agents, bool To, IReadOnlyList<string> Why, IReadOnlyList<string> Waits, string? Kind = null, bool? ShareHub = null)
{
    /// <summary>
    /// JsonIgnore keeps these computed flags out of serialized output, and IsMac is false when Kind
    /// is null or any other spelling.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsMac => Kind == "mac";
    /// <summary>
    /// True only for a hub target whose Waits includes "service", so a non-hub target waiting on
    /// service gives false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool NeedsService => Hub && Waits.Contains("service");

    public bool Equals(MoveTarget? other) => other is not null
        && Name == other.Name && Hub == other.Hub && Agents == other.Agents && To == other.To
        && Kind == other.Kind && ShareHub == other.ShareHub
        && AgentPatterns.SequenceEquals(Why, other.Why) && AgentPatterns.SequenceEquals(Waits, other.Waits);
    /// <summary>
    /// Hashes the same members that Equals compares, so equal targets always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, Hub, Agents, To, Kind, ShareHub,
        AgentPatterns.SequenceHash(Why), AgentPatterns.SequenceHash(Waits));
}
/// <summary>Why the agent cannot move right now.</summary>
public sealed record MoveWaiting(string Server, IReadOnlyList<string> Waits)
{
    public bool Equals(MoveWaiting? other) => other is not null
        && Server == other.Server && AgentPatterns.SequenceEquals(Waits, other.Waits);
    public override int GetHashCode() => HashCode.Combine(Server, AgentPatterns.SequenceHash(Waits));
}

public sealed record MoveTargets(string Db, string Agent, IReadOnlyList<MoveTarget> Servers, string? Server = null,
                                 MoveWaiting? Waiting = null, IReadOnlyList<string>? Stays = null)
{
    /// <summary>The gate's feature name.</summary>
    public const string Feature = "agent_move_targets";
    /// <summary>The hub sharing gate's feature name.</summary>
    public const string ShareFeature = "agent_move_share_hub";
    /// <summary>The cross-server switch's feature name.</summary>
    public const string MoveFeature = "agent_move";

    /// <summary>Whether the listing offers anywhere to move to.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool OffersMoves => Stays is null || Stays.Count == 0;

    /// <summary>
    /// Equals(Waiting, other.Waiting) is the static object overload, so a null Waiting on either
    /// side is handled before MoveWaiting's own Equals runs.
    /// </summary>
    public bool Equals(MoveTargets? other) => other is not null
        && Db == other.Db && Agent == other.Agent && Server == other.Server
        && Equals(Waiting, other.Waiting)
        && AgentPatterns.SequenceEquals(Servers, other.Servers) && AgentPatterns.SequenceEquals(Stays, other.Stays);
    public override int GetHashCode() => HashCode.Combine(Db, Agent, Server, Waiting, AgentPatterns.SequenceHash(Servers), AgentPatterns.SequenceHash(Stays));
}
