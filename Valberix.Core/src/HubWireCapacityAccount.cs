/*
 * Typed shapes of one account and one agent in a hub capacity report, read and written with
 * System.Text.Json under the snake_case names in their attributes. Each optional member is left
 * out of written JSON while null, and a missing one reads back as null. A required member missing
 * from the input makes deserialization throw a JsonException, though an empty array still counts
 * as present. Record equality compares the array members by reference, so two reads of the same
 * JSON are not equal.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// One account of a capacity report: its routes, its windows, its samples and the identity it
/// claims. Group, labels, routes, windows, samples and state must be present when reading.
/// </summary>
public sealed record HubWireCapacityAccount
{
    /// <summary>
    /// Null and empty differ: a null array is not written at all, while an empty one is written as
    /// [].
    /// </summary>
    [JsonPropertyName("emails"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Emails { get; init; }

    [JsonPropertyName("error"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; init; }

    /// <summary>
    /// A report without "group" fails as a whole rather than giving a null account group.
    /// </summary>
    [JsonPropertyName("group")]
    public required string Group { get; init; }

    [JsonPropertyName("label"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Label { get; init; }

    /// <summary>
    /// Kept apart from the single optional label; this list is always read, even when empty.
    /// </summary>
    [JsonPropertyName("labels")]
    public required string[] Labels { get; init; }

    [JsonPropertyName("mismatch"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Mismatch { get; init; }

    [JsonPropertyName("plan"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Plan { get; init; }

    [JsonPropertyName("provider"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Provider { get; init; }

    /// <summary>
    /// Nullable so a time the hub left out stays distinct from zero; the same holds for retry_at
    /// and until.
    /// </summary>
    [JsonPropertyName("read_at"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ReadAt { get; init; }

    [JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("retry_at"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? RetryAt { get; init; }

    /// <summary>
    /// Account routes use HubWireCapacityRouteRef, while agent routes use HubWireCapacityRoute; the
    /// two are not interchangeable.
    /// </summary>
    [JsonPropertyName("routes")]
    public required HubWireCapacityRouteRef[] Routes { get; init; }

    [JsonPropertyName("samples")]
    public required HubWireCapacitySample[] Samples { get; init; }

    /// <summary>
    /// Absent reads as null, not false, so callers can tell an unstated flag from a false one.
    /// </summary>
    [JsonPropertyName("stale"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Stale { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("until"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Until { get; init; }

    [JsonPropertyName("windows")]
    public required HubWireCapacityWindow[] Windows { get; init; }
}

/// <summary>
/// One agent of a capacity report: the routes it may use and what holds it. Only agent and routes
/// must be present when reading.
/// </summary>
public sealed record HubWireCapacityAgent
{
    /// <summary>
    /// An agent is read with much less: any member but agent and routes may be missing.
    /// </summary>
    [JsonPropertyName("account"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Account { get; init; }

    [JsonPropertyName("active"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Active { get; init; }

    [JsonPropertyName("agent")]
    public required string Agent { get; init; }

    [JsonPropertyName("eligible"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Eligible { get; init; }

    [JsonPropertyName("expertise"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Expertise { get; init; }

    /// <summary>
    /// A nested object; when the hub sends none, the agent carries null here.
    /// </summary>
    [JsonPropertyName("hold"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HubWireCapacityHold? Hold { get; init; }

    [JsonPropertyName("projects"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HubWireCapacityMembership[]? Projects { get; init; }

    [JsonPropertyName("reports_to"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReportsTo { get; init; }

    [JsonPropertyName("role"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Role { get; init; }

    /// <summary>
    /// Required like the account's routes, with a different element type.
    /// </summary>
    [JsonPropertyName("routes")]
    public required HubWireCapacityRoute[] Routes { get; init; }

    [JsonPropertyName("seen_at"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SeenAt { get; init; }

    [JsonPropertyName("title"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; init; }

    /// <summary>
    /// Like every optional array here, null when missing and never filled with an empty array on
    /// read.
    /// </summary>
    [JsonPropertyName("why_not"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? WhyNot { get; init; }

    [JsonPropertyName("workload"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HubWireCapacityWorkload? Workload { get; init; }
}
