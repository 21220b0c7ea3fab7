/*
 * Declares immutable records that map capacity data to and from JSON with snake_case key names via
 * System.Text.Json attributes. Members marked required must be set when an instance is created,
 * and on reading, System.Text.Json rejects JSON that lacks their keys. Nullable members carry
 * WhenWritingNull, so a null value drops its key from the output instead of writing null.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Agent, Route and Stale are always written; Error and ReadAt appear only when they have a value.
/// </summary>
public sealed record HubWireCapacitySample
{
    [JsonPropertyName("agent")]
    public required string Agent { get; init; }

    /// <summary>
    /// A key omitted on write because it was null reads back as null, so round-tripping keeps the
    /// value.
    /// </summary>
    [JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; init; }

    [JsonPropertyName("read_at"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ReadAt { get; init; }

    [JsonPropertyName("route")]
    public required string Route { get; init; }

    [JsonPropertyName("stale")]
    public required bool Stale { get; init; }
}

/// <summary>
/// Only Route, Stale and State are required; the other eight members are optional and omitted when
/// null.
/// </summary>
public sealed record HubWireCapacityRoute
{
    [JsonPropertyName("account_email"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccountEmail { get; init; }

    [JsonPropertyName("account_email_read_at"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? AccountEmailReadAt { get; init; }

    [JsonPropertyName("group"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Group { get; init; }

    [JsonPropertyName("read_at"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ReadAt { get; init; }

    [JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("retry_at"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? RetryAt { get; init; }

    [JsonPropertyName("route")]
    public required string Route { get; init; }

    [JsonPropertyName("runtime"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Runtime { get; init; }

    [JsonPropertyName("stale")]
    public required bool Stale { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("until"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Until { get; init; }
}

/// <summary>
/// Every member is nullable and omitted when null, so a hold with nothing set serializes as an
/// empty object {}.
/// </summary>
public sealed record HubWireCapacityHold
{
    [JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("retry_at"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? RetryAt { get; init; }

    [JsonPropertyName("route"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Route { get; init; }

    /// <summary>
    /// The "task" key holds an integer that fits in a long, unlike the double-valued time keys.
    /// </summary>
    [JsonPropertyName("task"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Task { get; init; }

    [JsonPropertyName("until"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Until { get; init; }
}

public sealed record HubWireCapacityMembership
{
    [JsonPropertyName("project")]
    public required string Project { get; init; }

    [JsonPropertyName("role")]
    public required string Role { get; init; }
}

/// <summary>
/// Both keys must be present when reading, or deserialization fails with a JsonException.
/// </summary>
public sealed record HubWireCapacityRouteRef
{
    [JsonPropertyName("agent")]
    public required string Agent { get; init; }

    [JsonPropertyName("route")]
    public required string Route { get; init; }
}
