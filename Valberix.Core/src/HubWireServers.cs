/*
 * Maps the parts of the servers output this code reads into typed members, leaving each server
 * entry and the join data as raw JsonElement maps for callers to inspect.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Typed subset of <c>servers</c> HTTP output.
/// Nested values are <see cref="JsonElement"/>.
/// </summary>
public sealed record HubWireServers
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// When absent on read it stays null, and when null it is left out of written JSON.
    /// </summary>
    [JsonPropertyName("desired_revision")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DesiredRevision { get; init; }

    [JsonPropertyName("join")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, JsonElement>? Join { get; init; }

    /// <summary>
    /// Each array element is one server's object keyed by property name; being required,
    /// deserialization throws if the key is missing.
    /// </summary>
    [JsonPropertyName("servers")]
    public required Dictionary<string, JsonElement>[] Servers { get; init; }

    /// <summary>
    /// Read from a JSON number into a double.
    /// </summary>
    [JsonPropertyName("time")]
    public required double Time { get; init; }
}
