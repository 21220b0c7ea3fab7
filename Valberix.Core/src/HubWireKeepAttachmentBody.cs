using System.Text.Json.Serialization;

namespace Valberix.Core;

/// <summary>
/// Request body for <c>POST /v1/agents/chatapp/provision/keep-attachment</c> — keep or discard a pending provision
/// after AddToDB (App §39.5.3d).
/// </summary>
public sealed record HubWireKeepAttachmentBody
{
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    /// <summary>
    /// Required even when false, so a body missing "keep" fails deserialization instead of silently
    /// meaning discard.
    /// </summary>
    [JsonPropertyName("keep")]
    public required bool Keep { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
