/*
 * Declares the JSON shapes exchanged with a hub. Two query records drop their optional fields from
 * the output when those fields are null. Three response envelopes pair required identifying fields
 * with arrays of rows. Each row is an untyped map from name to JsonElement, so its fields stay raw
 * JSON instead of being bound to a class.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Overview query parameters; unset fields are left out of the JSON.
/// </summary>
public sealed record HubWireOverviewQuery
{
    /// <summary>
    /// When Base is null the key is left out of the JSON rather than written as null, but an empty
    /// string is still sent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("base")]
    public string? Base { get; init; }

    /// <summary>
    /// Changes is a nullable long, so a zero is still written while a null leaves the key out.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("changes")]
    public long? Changes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("rest")]
    public string? Rest { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("tasks")]
    public string? Tasks { get; init; }
}

/// <summary>
/// Raw notes rows wire envelope.
/// </summary>
public sealed record HubWireNotes
{
    [JsonPropertyName("agent")]
    public required string Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Each required member must be set in the object initializer, and Revision is a non-nullable
    /// long, so it is always written, even when it is zero.
    /// </summary>
    [JsonPropertyName("revision")]
    public required long Revision { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("text")]
    public string? Text { get; init; }

    /// <summary>
    /// Versions has no null-omission attribute, so it is always written. Record equality compares
    /// this array by reference, so two envelopes holding equal rows in separate arrays are not
    /// equal.
    /// </summary>
    [JsonPropertyName("versions")]
    public required Dictionary<string, JsonElement>[] Versions { get; init; }
}

/// <summary>
/// Raw read-ledger older-row envelope.
/// </summary>
public sealed record HubWireOlderRows
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("from")]
    public required long From { get; init; }

    [JsonPropertyName("list")]
    public required string List { get; init; }

    [JsonPropertyName("mark")]
    public required string Mark { get; init; }

    /// <summary>
    /// A null Messages removes the key, but an empty array is still written as [], so the JSON can
    /// tell an absent list from one with no rows.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("messages")]
    public Dictionary<string, JsonElement>[]? Messages { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("needs")]
    public Dictionary<string, JsonElement>[]? Needs { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("reports")]
    public Dictionary<string, JsonElement>[]? Reports { get; init; }
}

/// <summary>
/// Query parameters for reading older ledger rows.
/// </summary>
public sealed record HubWireOlderRowsQuery
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// HubWireOlderRows.From is required, but this query's From is optional and left out when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("from")]
    public long? From { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("list")]
    public string? List { get; init; }
}

/// <summary>
/// Owner chat wire envelope.
/// </summary>
public sealed record HubWireOwnerChat
{
    [JsonPropertyName("agent")]
    public required string Agent { get; init; }

    /// <summary>
    /// Cursor is a double, unlike the long revision and offset fields elsewhere in this file, and a
    /// null leaves it out.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("cursor")]
    public double? Cursor { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("items")]
    public required Dictionary<string, JsonElement>[] Items { get; init; }
}
