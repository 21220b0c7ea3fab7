/*
 * Records giving the JSON wire shape of queries and bodies, each property mapped to a fixed key
 * through JsonPropertyName. Members marked required must be set in the object initializer.
 * Nullable members tagged WhenWritingNull are left out of the output when null instead of being
 * written as null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWirePageSettingsQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageSkillsQuery
{
    [JsonPropertyName("agent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageStandingQuery
{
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
/// This record has no members, so it serializes to an empty object {}.
/// </summary>
public sealed record HubWirePageStateQuery;

public sealed record HubWirePageTeamQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageTriggerQuery
{
    [JsonPropertyName("before")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Before { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Before and Limit are independent: setting Limit to 20 with Before null writes "limit":20 and
    /// no "before" key.
    /// </summary>
    [JsonPropertyName("limit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Limit { get; init; }
}

public sealed record HubWirePageTriggersQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageVaultQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePauseChatAppsBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("paused")]
    public required bool Paused { get; init; }

    /// <summary>
    /// Because RequestId is required, System.Text.Json deserialization fails if the "request_id"
    /// key is absent.
    /// </summary>
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWirePeople
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("owner")]
    public required Dictionary<string, System.Text.Json.JsonElement> Owner { get; init; }

    [JsonPropertyName("people")]
    public required Dictionary<string, System.Text.Json.JsonElement>[] People { get; init; }
}
