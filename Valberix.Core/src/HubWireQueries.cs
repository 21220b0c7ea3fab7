/*
 * Records here describe query objects written as JSON through System.Text.Json, each carrying a
 * required string under the key "db". Optional parameters use the WhenWritingNull condition, so a
 * null value drops its key from the output instead of writing null.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Because Db is required, an object initializer building this record must set it or the code does
/// not compile.
/// </summary>
public sealed record HubWirePageMachinesQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageNotesQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageOwnerChatQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Since is a double, so fractional values are kept; left null, no "since" key is written.
    /// </summary>
    [JsonPropertyName("since")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Since { get; init; }
}

public sealed record HubWirePagePeopleQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageProfileOrdersQuery
{
    [JsonPropertyName("agent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageProfilesQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageReleasesQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageResourcesQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageResponsibilitiesQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageResponsibilityQuery
{
    /// <summary>
    /// Before and Limit are each written only when set, so setting Limit alone yields just "db" and
    /// "limit".
    /// </summary>
    [JsonPropertyName("before")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Before { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("limit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Limit { get; init; }
}

public sealed record HubWirePageRolesQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}

public sealed record HubWirePageServersQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }
}
