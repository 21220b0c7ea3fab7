/*
 * Records that carry the JSON bodies of hub requests, each property bound to a fixed snake_case
 * key by JsonPropertyName. System.Text.Json writes properties in declaration order, and each
 * record declares its keys alphabetically, so the output keys come out sorted; adding a property
 * out of order changes that. Required members must be set in the initializer, and deserialization
 * fails if such a key is missing.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireReloadTeamBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("revision")]
    public required string Revision { get; init; }
}

/// <summary>
/// Has the same three keys and types as the machine removal body; only the record type tells them
/// apart.
/// </summary>
public sealed record HubWireRemoveAgentBody
{
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWireRemoveMachineBody
{
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWireRemoveOwnerHandleBody
{
    [JsonPropertyName("app")]
    public required string App { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// A null value drops the "delete" key entirely instead of writing null, so the body has three
    /// forms: key absent, true or false.
    /// </summary>
    [JsonPropertyName("delete")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Delete { get; init; }

    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWireRemoveSkillBody
{
    [JsonPropertyName("agent")]
    public required string Agent { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}

public sealed record HubWireRenameAgentBody
{
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    /// <summary>
    /// As with Delete, a null Spelling omits the key rather than sending "spelling": null.
    /// </summary>
    [JsonPropertyName("spelling")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Spelling { get; init; }
}
