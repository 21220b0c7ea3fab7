/*
 * Records that give the hub's JSON wire shapes, with each property bound to a fixed snake_case
 * key. The request bodies all carry a db and a request_id, and leave out optional keys when those
 * are null. The response records keep their loosely shaped sub-objects as JsonElement maps instead
 * of typed records. With System.Text.Json, a required member must appear in the JSON on
 * deserialization, and nullable ones may still hold null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireTask
{
    /// <summary>
    /// Goal is read and written through the HubWireTextOrNull converter instead of the default
    /// string handling, and State below uses the same converter.
    /// </summary>
    [JsonPropertyName("goal")] [JsonConverter(typeof(HubWireTextOrNull))]
    public required string? Goal { get; init; }

    [JsonPropertyName("id")]
    public required long Id { get; init; }

    /// <summary>
    /// LastActivity is the only optional member here, so it may be absent on input, and it is left
    /// out of the output when null.
    /// </summary>
    [JsonPropertyName("last_activity")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LastActivity { get; init; }

    /// <summary>
    /// The key must be present on input, but its value may be null. The same holds for Requester.
    /// </summary>
    [JsonPropertyName("owner")]
    public required string? Owner { get; init; }

    [JsonPropertyName("requester")]
    public required string? Requester { get; init; }

    [JsonPropertyName("state")] [JsonConverter(typeof(HubWireTextOrNull))]
    public required string? State { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }
}

public sealed record HubWireTakeReleaseBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWireTakeResourceBody
{
    [JsonPropertyName("agent")]
    public required string Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("resource")]
    public required string Resource { get; init; }
}

public sealed record HubWireTeam
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Each line stays an untyped map of raw JSON values for callers to read.
    /// </summary>
    [JsonPropertyName("lines")]
    public required Dictionary<string, JsonElement>[] Lines { get; init; }

    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }
}

public sealed record HubWireToolGrantBody
{
    /// <summary>
    /// The key is dropped when null, so the server sees it as absent rather than null. The same
    /// applies to BaseSha256 and Tool.
    /// </summary>
    [JsonPropertyName("agents")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Agents { get; init; }

    [JsonPropertyName("base_sha256")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("tool")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Tool { get; init; }
}

public sealed record HubWireTrigger
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Unlike Runs, History may be missing on input and is left out of the output when null.
    /// </summary>
    [JsonPropertyName("history")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, JsonElement>[]? History { get; init; }

    [JsonPropertyName("runs")]
    public required Dictionary<string, JsonElement>[] Runs { get; init; }

    [JsonPropertyName("trigger")]
    public required Dictionary<string, JsonElement> Trigger { get; init; }

    [JsonPropertyName("upcoming")]
    public required double[] Upcoming { get; init; }
}
