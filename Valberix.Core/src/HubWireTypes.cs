/*
 * Declares immutable records that map hub JSON payloads to C# through System.Text.Json, binding
 * each property to a snake_case key with JsonPropertyName. Required members must be set when an
 * instance is created. Optional members are nullable and are left out of serialized output when
 * null. Loosely shaped sections are held as dictionaries of JsonElement, so their contents stay
 * unparsed. The records share no state and hold no logic.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// App and Verified are left out when null, so the output has no key for them rather than a null
/// value.
/// </summary>
public sealed record HubWireGoogleStart
{
    [JsonPropertyName("app")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? App { get; init; }

    /// <summary>
    /// Being a double, a fractional value such as 12.5 keeps its fraction.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public required double ExpiresAt { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("url")]
    public required string Url { get; init; }

    [JsonPropertyName("verified")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Verified { get; init; }
}

/// <summary>
/// Account and Service drop out when null, so a body with only the required members set serializes
/// to exactly the db, redirect_uri and request_id keys.
/// </summary>
public sealed record HubWireGoogleStartBody
{
    [JsonPropertyName("account")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Account { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("redirect_uri")]
    public required string RedirectUri { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("service")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Service { get; init; }
}

/// <summary>
/// Both members are optional, so an instance with neither set serializes to an empty object.
/// </summary>
public sealed record HubWireHeadQuery
{
    [JsonPropertyName("head")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Head { get; init; }

    [JsonPropertyName("tasks")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Tasks { get; init; }
}

public sealed record HubWireHealth
{
    [JsonPropertyName("backup")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Collections.Generic.Dictionary<string, JsonElement>? Backup { get; init; }

    [JsonPropertyName("backups_enabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? BackupsEnabled { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Being required and non-nullable, Helpers and Warnings are always written, as an empty array
    /// when they have no entries.
    /// </summary>
    [JsonPropertyName("helpers")]
    public required System.Collections.Generic.Dictionary<string, JsonElement>[] Helpers { get; init; }

    [JsonPropertyName("hub")]
    public required System.Collections.Generic.Dictionary<string, JsonElement> Hub { get; init; }

    [JsonPropertyName("ok")]
    public required bool Ok { get; init; }

    [JsonPropertyName("revision")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Revision { get; init; }

    [JsonPropertyName("time")]
    public required double Time { get; init; }

    [JsonPropertyName("warnings")]
    public required System.Collections.Generic.Dictionary<string, JsonElement>[] Warnings { get; init; }
}

public sealed record HubWireHistory
{
    [JsonPropertyName("agent")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("more")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? More { get; init; }

    /// <summary>
    /// Records and Results are each omitted when null, so a payload may carry either one, both or
    /// neither.
    /// </summary>
    [JsonPropertyName("records")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Collections.Generic.Dictionary<string, JsonElement>[]? Records { get; init; }

    [JsonPropertyName("results")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public System.Collections.Generic.Dictionary<string, JsonElement>[]? Results { get; init; }
}
