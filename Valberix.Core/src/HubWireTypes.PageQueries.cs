/*
 * Immutable request records that System.Text.Json serializes into snake_case JSON objects for hub
 * commands. The JsonPropertyName attributes set each key. Properties marked required must be
 * assigned in the object initializer, and the serializer always writes them. Nullable properties
 * carrying WhenWritingNull are left out of the JSON entirely when null. As records, two instances
 * with equal property values compare equal, and a `with` expression builds a changed copy.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Wire-shaped request envelopes for hub commands.
/// JSON property names are snake_case via <see cref="JsonPropertyNameAttribute"/>;
/// optional fields are nullable and omitted from the wire when null.
/// </summary>
public sealed record HubWireOwnerDeviceBody
{
    /// <summary>
    /// Optional on wire; omitted when null.
    /// </summary>
    [JsonPropertyName("address")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Address { get; init; }

    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// WhenWritingNull drops only null, so Delete = false is still sent as "delete":false. Only an
    /// unset Delete is left out of the JSON.
    /// </summary>
    [JsonPropertyName("delete")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Delete { get; init; }

    [JsonPropertyName("device")]
    public required string Device { get; init; }

    /// <summary>
    /// Optional on wire; omitted when null.
    /// </summary>
    [JsonPropertyName("label")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Label { get; init; }

    /// <summary>
    /// RequestId is required at construction and has no ignore condition, so "request_id" appears
    /// in every serialized body.
    /// </summary>
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

/// <summary>
/// The paging fields After, Before and Limit are each left out when null. A zero is still written,
/// so After = 0 produces "after":0 rather than no key.
/// </summary>
public sealed record HubWirePageAgentMessagesQuery
{
    [JsonPropertyName("after")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? After { get; init; }

    [JsonPropertyName("agent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("before")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Before { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("limit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Limit { get; init; }
}


/// <summary>
/// Serializes to an object whose only key is "db", such as {"db":"main"}. The Checks, ChatApps and
/// ChatLink queries below have the same shape.
/// </summary>
public sealed record HubWirePageArtifactsQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}


public sealed record HubWirePageCapacityQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("expertise")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Expertise { get; init; }

    [JsonPropertyName("login")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Login { get; init; }

    [JsonPropertyName("needs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Needs { get; init; }
}


public sealed record HubWirePageChatAppsQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}


public sealed record HubWirePageChatLinkQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}


public sealed record HubWirePageChecksQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}


/// <summary>
/// Has the same paging fields and null handling as HubWirePageAgentMessagesQuery but no "agent"
/// key.
/// </summary>
public sealed record HubWirePageConversationQuery
{
    [JsonPropertyName("after")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? After { get; init; }

    [JsonPropertyName("before")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Before { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("limit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Limit { get; init; }
}
