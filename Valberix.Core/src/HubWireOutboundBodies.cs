namespace Valberix.Core;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>Seat-authored HubWire login save body.</summary>
public sealed record HubWireSaveLoginBody
{
    /// <summary>
    /// Members are declared in alphabetical order of their JSON names, and System.Text.Json writes
    /// them in declaration order, so moving a member changes the emitted key order. This member has
    /// no ignore condition, so it is always written, and reading a body without it throws because
    /// it is required.
    /// </summary>
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    /// <summary>
    /// Required strings are never omitted: an empty value is still written as "db": "".
    /// </summary>
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>Omitted when null.</summary>
    [JsonPropertyName("delete"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Delete { get; init; }

    /// <summary>Omitted when null.</summary>
    [JsonPropertyName("form"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Form { get; init; }

    /// <summary>
    /// Required, so the compiler rejects an initializer that leaves it unset.
    /// </summary>
    [JsonPropertyName("login")]
    public required string Login { get; init; }

    /// <summary>
    /// Always written, even when every optional field is omitted.
    /// </summary>
    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    /// <summary>Omitted when null.</summary>
    [JsonPropertyName("site"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Site { get; init; }

    /// <summary>Omitted when null.</summary>
    [JsonPropertyName("title"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; init; }
}

/// <summary>
/// Seat-authored HubWire MCP-server save body.
/// </summary>
public sealed record HubWireSaveMcpServerBody
{
    /// <summary>
    /// Keeps the same alphabetical declaration order as the login body. Add new members in that
    /// order to keep the emitted key order stable.
    /// </summary>
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>Omitted when null.</summary>
    [JsonPropertyName("delete"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Delete { get; init; }

    /// <summary>
    /// Always written, including when Server is null and the server key is omitted.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    /// <summary>
    /// Omitted entirely (not <c>null</c>) when absent — never <c>"server": null</c>.
    /// </summary>
    [JsonPropertyName("server"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HubWireSaveMcpServerBodyServerFields? Server { get; init; }
}

/// <summary>
/// Flattened <c>HubWireSaveMcpServerBody.server</c> (stdio + HTTP union).
/// Each optional is omitted on the wire when null and never emits <c>null</c>.
/// </summary>
public sealed record HubWireSaveMcpServerBodyServerFields
{
    /// <summary>Argument array — omitted when null.</summary>
    [JsonPropertyName("args"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Args { get; init; }

    /// <summary>Omitted when null.</summary>
    [JsonPropertyName("auth"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Auth { get; init; }

    /// <summary>Omitted when null.</summary>
    [JsonPropertyName("command"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Command { get; init; }

    /// <summary>Omitted when null.</summary>
    [JsonPropertyName("env"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? Env { get; init; }

    /// <summary>Opaque SSE/streamable key — omitted when null.</summary>
    [JsonPropertyName("key"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Key { get; init; }

    /// <summary>Opaque SSE/streamable mint — omitted when null.</summary>
    [JsonPropertyName("mint"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Mint { get; init; }

    /// <summary>Opaque SSE/streamable header field — omitted when null.</summary>
    [JsonPropertyName("mint_field"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MintField { get; init; }

    /// <summary>Omitted when null.</summary>
    [JsonPropertyName("runtimes"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Runtimes { get; init; }

    /// <summary>Omitted when null.</summary>
    [JsonPropertyName("title"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; init; }

    /// <summary>Opaque SSE/streamable URL — omitted when null.</summary>
    [JsonPropertyName("url"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Url { get; init; }
}
