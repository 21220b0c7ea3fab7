/*
 * Request body for a server key swap, pairing the Wish string with base_sha256, Db and request_id.
 */
using System.Text.Json.Serialization;

namespace Valberix.Core;

public sealed record HubWireServerKeySwapBody
{
    /// <summary>
    /// Kept as a plain string; the record does not check its format or length.
    /// </summary>
    [JsonPropertyName("base_sha256")]
    public required string BaseSha256 { get; init; }

    [JsonPropertyName("db")]
    public required string Db { get; init; }

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("wish")]
    public required string Wish { get; init; }
}
