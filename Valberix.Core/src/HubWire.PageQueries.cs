/*
 * Declares immutable query records that System.Text.Json reads and writes under lowercase property
 * names. Every record requires a db string. The optional agent, after, limit, path or person
 * fields are left out of the output when null, so an unset field never appears as an explicit
 * null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Valberix.Core;

namespace Valberix.Core;

public sealed record HubWirePageGoalQuery
{
    /// <summary>
    /// Being required, Db must be set in every object initializer, and System.Text.Json
    /// deserialization fails when db is absent.
    /// </summary>
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageHomesQuery
{
    [JsonPropertyName("agent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageEventsQuery
{
    /// <summary>
    /// Nullable so that "not set" differs from zero: null omits the key, while 0 is written as
    /// "after":0.
    /// </summary>
    [JsonPropertyName("after")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? After { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Same rule as After: a null Limit sends no limit key, but 0 is serialized.
    /// </summary>
    [JsonPropertyName("limit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Limit { get; init; }
}

public sealed record HubWirePageHealthQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageDevicesQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageDiagnosticsQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageHostsQuery
{
    [JsonPropertyName("agent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageKnowledgeQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// A null Path omits the key; an empty string is still written.
    /// </summary>
    [JsonPropertyName("path")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Path { get; init; }
}

public sealed record HubWirePageKpisQuery
{
    [JsonPropertyName("agent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageLessonsQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageConversationsQuery
{
    [JsonPropertyName("agent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Agent and Person are independent, so a payload may carry either, both or neither beside db.
    /// </summary>
    [JsonPropertyName("person")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Person { get; init; }
}
