/*
 * Defines immutable records that System.Text.Json serializes as hub wire bodies, mapping each
 * PascalCase property to a fixed snake_case key through JsonPropertyName. Members marked required
 * must be set in the object initializer or the C# compiler rejects the construction. Optional
 * members are nullable and carry JsonIgnore WhenWritingNull, so a null value drops its key from
 * the output instead of writing null.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Db, Server, BaseSha256 and RequestId always appear in the JSON; Runtime is written only when it
/// is non-null.
/// </summary>
public sealed record HubWireMoveAgentBody
{
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("runtime")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Runtime { get; init; }

    [JsonPropertyName("server")]
    public required string Server { get; init; }
}

/// <summary>
/// Kind and Provider are always written, while Address and Label are written only when set.
/// </summary>
public sealed record HubWireModelAccount
{
    [JsonPropertyName("address")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Address { get; init; }

    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("label")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Label { get; init; }

    [JsonPropertyName("provider")]
    public required string Provider { get; init; }
}

public sealed record HubWireMessageBody
{
    /// <summary>
    /// A null array omits the attachments key entirely, whereas an empty array is still written as
    /// [].
    /// </summary>
    [JsonPropertyName("attachments")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long[]? Attachments { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("recipient")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Recipient { get; init; }

    /// <summary>
    /// The replaces_request_id key is written only when a value is set.
    /// </summary>
    [JsonPropertyName("replaces_request_id")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReplacesRequestId { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("text")]
    public required string Text { get; init; }
}

public sealed record HubWireMachines
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("desired_revision")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DesiredRevision { get; init; }

    /// <summary>
    /// Each machine is a dictionary of raw JsonElement values, so its fields pass through as
    /// arbitrary JSON rather than typed members.
    /// </summary>
    [JsonPropertyName("machines")]
    public required Dictionary<string, JsonElement>[] Machines { get; init; }
}

public sealed record HubWireMachineAccessBody
{
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Because Delete is a nullable bool, the delete key has three wire states: absent, false, or
    /// true.
    /// </summary>
    [JsonPropertyName("delete")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Delete { get; init; }

    [JsonPropertyName("machine")]
    public required string Machine { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("screen_sharing")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ScreenSharing { get; init; }

    /// <summary>
    /// SshPort and SshUser are written only when set, so each can be omitted independently.
    /// </summary>
    [JsonPropertyName("ssh_port")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? SshPort { get; init; }

    [JsonPropertyName("ssh_user")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SshUser { get; init; }
}
