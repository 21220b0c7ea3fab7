/*
 * Records that define the JSON bodies exchanged on the wire, with System.Text.Json attributes
 * mapping each property to a snake_case field name. Members marked required must be set in the
 * object initializer, and System.Text.Json throws a JsonException when reading JSON that lacks one
 * of them. Nullable members marked WhenWritingNull are left out of the output when null, and read
 * back as null when absent.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireGoalStateBody
{
    [JsonPropertyName("action")]
    public required string Action { get; init; }

    [JsonPropertyName("base_revision")]
    public required long BaseRevision { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Note is the one optional field here, so a body without it serializes with only action,
    /// base_revision, db and request_id.
    /// </summary>
    [JsonPropertyName("note")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Note { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWireGoal
{
    [JsonPropertyName("db")] public required string Db { get; init; }

    /// <summary>
    /// Goal, History and Spends hold raw JsonElement values, so their contents are not checked
    /// against any type and callers must read each element themselves.
    /// </summary>
    [JsonPropertyName("goal")]
    public required Dictionary<string, JsonElement> Goal { get; init; }

    /// <summary>
    /// History and Spends are arrays of loose objects; an empty JSON array gives an empty C# array,
    /// while a missing field fails because they are required.
    /// </summary>
    [JsonPropertyName("history")]
    public required Dictionary<string, JsonElement>[] History { get; init; }

    [JsonPropertyName("spends")]
    public required Dictionary<string, JsonElement>[] Spends { get; init; }
}

public sealed record HubWireGoogleFinishBody
{
    [JsonPropertyName("code")] public required string Code { get; init; }

    [JsonPropertyName("db")] public required string Db { get; init; }

    [JsonPropertyName("request_id")] public required string RequestId { get; init; }

    [JsonPropertyName("state")] public required string State { get; init; }
}

public sealed record HubWireGoogleGrantBody
{
    /// <summary>
    /// Every member except Db and RequestId is dropped from the written JSON when null, so the body
    /// carries only the fields that were set.
    /// </summary>
    [JsonPropertyName("access")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, JsonElement>? Access { get; init; }

    [JsonPropertyName("account")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Account { get; init; }

    [JsonPropertyName("base_sha256")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseSha256 { get; init; }

    [JsonPropertyName("db")] public required string Db { get; init; }

    [JsonPropertyName("folder")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Folder { get; init; }

    [JsonPropertyName("request_id")] public required string RequestId { get; init; }

    [JsonPropertyName("service")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Service { get; init; }
}

public sealed record HubWireForgetLessonBody
{
    [JsonPropertyName("db")] public required string Db { get; init; }

    [JsonPropertyName("request_id")] public required string RequestId { get; init; }

    [JsonPropertyName("why")] public required string Why { get; init; }
}

public sealed record HubWireGeneration
{
    [JsonPropertyName("db")] public required string Db { get; init; }

    /// <summary>
    /// Only a null UiFeatures is omitted; an empty array is still written as [].
    /// </summary>
    [JsonPropertyName("ui_features")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? UiFeatures { get; init; }
}
