/*
 * Declares the JSON request and response shapes exchanged with the hub, mapped with
 * System.Text.Json attributes to snake_case field names. Each record is an immutable init-only
 * data holder with no behaviour. Properties marked required must be set in every object
 * initializer. Optional ones are left out of the serialized JSON when unset. Nested payloads stay
 * as raw JsonElement dictionaries, so their contents pass through without a typed model.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Only Db and RequestId are required here; every other member is dropped from the output when it
/// is null or default.
/// </summary>
public sealed record HubWireRepoBody
{
    /// <summary>
    /// Values are kept as JsonElement, so any JSON shape is accepted and re-emitted unchanged.
    /// </summary>
    [JsonPropertyName("access")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, System.Text.Json.JsonElement>? Access { get; init; }

    [JsonPropertyName("agent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("base_sha256")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Omitted when equal to its type's default value, and read and written by
    /// HubWireStringFieldConverter instead of the serializer's built-in handling.
    /// </summary>
    [JsonPropertyName("level")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonConverter(typeof(HubWireStringFieldConverter))]
    public HubWireField<string> Level { get; init; }

    [JsonPropertyName("repo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Repo { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWireResources
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// required forces the initializer to assign it, but a null array can still be assigned and
    /// would be written as null.
    /// </summary>
    [JsonPropertyName("resources")]
    public required Dictionary<string, System.Text.Json.JsonElement>[] Resources { get; init; }

    [JsonPropertyName("revision")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Revision { get; init; }

    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }
}

public sealed record HubWireResponsibilities
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("limits")]
    public required Dictionary<string, System.Text.Json.JsonElement> Limits { get; init; }

    [JsonPropertyName("responsibilities")]
    public required Dictionary<string, System.Text.Json.JsonElement>[] Responsibilities { get; init; }
}

public sealed record HubWireResponsibility
{
    [JsonPropertyName("cases")]
    public required Dictionary<string, System.Text.Json.JsonElement>[] Cases { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("history")]
    public required Dictionary<string, System.Text.Json.JsonElement>[] History { get; init; }

    [JsonPropertyName("next")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Next { get; init; }

    [JsonPropertyName("responsibility")]
    public required Dictionary<string, System.Text.Json.JsonElement> Responsibility { get; init; }
}

public sealed record HubWireRestoreNotesBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    /// <summary>
    /// This revision is a JSON number, whereas HubWireResources carries revision as an optional
    /// string.
    /// </summary>
    [JsonPropertyName("revision")]
    public required long Revision { get; init; }
}

public sealed record HubWireReviewerMarkBody
{
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    /// <summary>
    /// With no ignore condition, false is still written explicitly.
    /// </summary>
    [JsonPropertyName("reviewer")]
    public required bool Reviewer { get; init; }
}
