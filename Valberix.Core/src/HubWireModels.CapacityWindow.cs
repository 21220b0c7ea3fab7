/*
 * Defines immutable records that System.Text.Json maps to and from snake_case JSON objects for
 * capacity windows, workload counts, chat-app status, chat linking and check request bodies.
 * Members marked required must be set in object initializers, while each nullable member carries
 * JsonIgnore WhenWritingNull, so serialization drops that key when it is null instead of writing
 * null. No conversion or validation happens here; values pass through as plain numbers, strings
 * and raw JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireCapacityWindow
{
    [JsonPropertyName("label")]   public required string   Label             { get; init; }
    [JsonPropertyName("remaining_percent")][JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public double? RemainingPercent { get; init; }
    /// <summary>
    /// ResetsAt stays a raw double, and nothing here converts it to a date or time.
    /// </summary>
    [JsonPropertyName("resets_at")]       [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public double? ResetsAt          { get; init; }
    /// <summary>
    /// UsedPercent and RemainingPercent are set independently, and nothing here checks that they
    /// add up to 100.
    /// </summary>
    [JsonPropertyName("used_percent")]    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public double? UsedPercent       { get; init; }
    [JsonPropertyName("window_minutes")]  [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public long?   WindowMinutes    { get; init; }
}

public sealed record HubWireCapacityWorkload
{
    [JsonPropertyName("open")]  public required long    Open   { get; init; }
    /// <summary>
    /// A null Tasks omits the key, while an empty array is written as []; Open is not checked
    /// against the array length.
    /// </summary>
    [JsonPropertyName("tasks")] [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public long[]? Tasks { get; init; }
}

public sealed record HubWireChatApps
{
    /// <summary>
    /// Each account is kept as a map of raw JsonElement values, so any account shape passes through
    /// without a typed model.
    /// </summary>
    [JsonPropertyName("accounts")]      public required Dictionary<string,JsonElement>[] Accounts     { get; init; }
    [JsonPropertyName("bridge_seen")]   [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public double? BridgeSeen { get; init; }
    [JsonPropertyName("db")]            public required string  Db            { get; init; }
    [JsonPropertyName("inbound_today")] public required long    InboundToday  { get; init; }
    [JsonPropertyName("paused")]        public required bool    Paused        { get; init; }
}

public sealed record HubWireChatLink
{
    [JsonPropertyName("db")]      public required string Db       { get; init; }
    /// <summary>
    /// Error, Expires, Qr and State are all optional and disappear from output when null, so a body
    /// may carry only db.
    /// </summary>
    [JsonPropertyName("error")]   [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? Error    { get; init; }
    [JsonPropertyName("expires")] [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public double? Expires  { get; init; }
    [JsonPropertyName("qr")]      [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? Qr       { get; init; }
    [JsonPropertyName("state")]   [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? State    { get; init; }
}

public sealed record HubWireCheckMachineBody
{
    [JsonPropertyName("db")]         public required string Db        { get; init; }
    /// <summary>
    /// Both members are required and non-nullable, so serialized output always contains db and
    /// request_id.
    /// </summary>
    [JsonPropertyName("request_id")] public required string RequestId { get; init; }
}

public sealed record HubWireCheckMcpServerBody
{
    [JsonPropertyName("agent")]      [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public string? Agent { get; init; }
    [JsonPropertyName("db")]         public required string Db        { get; init; }
    [JsonPropertyName("name")]       public required string Name      { get; init; }
    [JsonPropertyName("request_id")] public required string RequestId { get; init; }
    /// <summary>
    /// Server reuses the save request's field record; a null Server omits the key entirely.
    /// </summary>
    [JsonPropertyName("server")]     [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)] public HubWireSaveMcpServerBodyServerFields? Server { get; init; }
}
