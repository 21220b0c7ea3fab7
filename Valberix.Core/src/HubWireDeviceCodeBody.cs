namespace Valberix.Core;

using System.Text.Json.Serialization;

/// <summary>What names a hardware change being consented.</summary>
public sealed record HubWireDeviceCodeBody
{
    /// <summary>
    /// Both fields are required; JSON missing either fails to deserialize.
    /// </summary>
    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }
}
